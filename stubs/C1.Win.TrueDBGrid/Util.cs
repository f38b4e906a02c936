// Stand-in for the grid control's C1.Win.TrueDBGrid.Util helpers (not the real control).
using System.Drawing;
using C1.Excel;

namespace C1.Win.TrueDBGrid.Util
{
    public static class NumberFormat
    {
        /// <summary>
        /// The .NET format for a column's NumberFormat: the named formats give their .NET equivalents,
        /// null or empty gives null, any other (also "Edit Mask" and "FormatText Event") passes through.
        /// </summary>
        public static string MapFormat(string numberFormat)
        {
            switch (numberFormat)
            {
                case null:
                case "":
                    return null;
                case "General Number": return "G";
                case "Currency": return "C";
                case "Fixed": return "F";
                case "Standard": return "N";
                case "Percent": return "P";
                case "Scientific": return "E";
                case "Short Date": return "d";
                case "Long Date": return "D";
                case "Short Time": return "t";
                case "Long Time": return "T";
                default: return numberFormat;
            }
        }
    }

    public static class FontExtensions
    {
        public static XLFont ToXLFont(this Font font, Color color) => new XLFont(font.Name, font.SizeInPoints, font.Bold, font.Italic, font.Underline, color);

        public static Font ToFont(this XLFont font) => new Font(font.FontName, font.FontSize, (font.Bold ? FontStyle.Bold : 0) | (font.Italic ? FontStyle.Italic : 0) | (font.Underline ? FontStyle.Underline : 0));
    }
}
