// Stand-in for the spreadsheet library's C1.Excel namespace (not the real library): cell styles,
// fonts, and number formats mapped between .NET and Excel.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace C1.Excel
{
    public enum XLLineStyle { None, Hair }

    public enum XLPattern { None, Solid }

    public enum XLAlignHorz { General, Left, Center, Right, Fill, Justify }

    public enum XLAlignVert { Top, Center, Bottom }

    /// <summary>
    /// A font: name, size in points, bold, italic, underline and colour (A == 0 means unset).
    /// </summary>
    public class XLFont
    {
        public XLFont(string fontName, float fontSize, bool bold = false, bool italic = false, bool underline = false, Color color = default(Color))
        {
            this.FontName = fontName;
            this.FontSize = fontSize;
            this.Bold = bold;
            this.Italic = italic;
            this.Underline = underline;
            this.Color = color;
        }

        public string FontName { get; }

        public float FontSize { get; }

        public bool Bold { get; }

        public bool Italic { get; }

        public bool Underline { get; }

        public Color Color { get; }

        internal string Key => string.Join("|", this.FontName, this.FontSize, this.Bold, this.Italic, this.Underline, this.Color.ToArgb());
    }

    /// <summary>
    /// A cell's look. Colours with A == 0 are unset; Format is an Excel number format, null for General.
    /// </summary>
    public class XLStyle
    {
        /// <param name="book">The book the style belongs to.</param>
        public XLStyle(C1XLBook book)
        {
        }

        public XLFont Font { get; set; }

        public Color ForeColor { get; set; }

        public Color BackColor { get; set; }

        public XLPattern BackPattern { get; set; }

        public XLLineStyle BorderTop { get; set; }

        public XLLineStyle BorderBottom { get; set; }

        public XLLineStyle BorderLeft { get; set; }

        public XLLineStyle BorderRight { get; set; }

        public bool WordWrap { get; set; }

        public XLAlignHorz AlignHorz { get; set; }

        public XLAlignVert AlignVert { get; set; } = XLAlignVert.Bottom;

        public string Format { get; set; }

        internal string Key => string.Join("|", this.Font?.Key, this.ForeColor.ToArgb(), this.BackColor.ToArgb(), this.BackPattern, this.BorderTop, this.BorderBottom, this.BorderLeft, this.BorderRight, this.WordWrap, this.AlignHorz, this.AlignVert, this.Format);

        /// <summary>
        /// The Excel format for a .NET format string of a column of the given type: standard formats
        /// ("N2", "C", "d", ...) are spelled out, custom date formats are rewritten, other custom
        /// formats pass through. Null or empty gives null.
        /// </summary>
        public static string FormatDotNetToXL(string dotNetFormat, Type type)
        {
            if (string.IsNullOrEmpty(dotNetFormat))
            {
                return null;
            }
            var isDate = type == typeof(DateTime);
            var standard = Regex.Match(dotNetFormat, @"^([A-Za-z])(\d*)$");
            if (standard.Success && isDate)
            {
                dotNetFormat = CultureInfo.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns(dotNetFormat[0])[0];
            }
            else if (standard.Success)
            {
                var letter = char.ToUpperInvariant(dotNetFormat[0]);
                var digits = standard.Groups[2].Length > 0 ? int.Parse(standard.Groups[2].Value) : letter == 'E' ? 6 : letter == 'D' ? 1 : 2;
                var decimals = digits > 0 ? "." + new string('0', digits) : string.Empty;
                switch (letter)
                {
                    case 'C': return "\"" + CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol + "\"#,##0" + decimals;
                    case 'F': return "0" + decimals;
                    case 'N': return "#,##0" + decimals;
                    case 'P': return "0" + decimals + "%";
                    case 'E': return "0" + decimals + "E+000";
                    case 'D': return new string('0', digits);
                    default: return "General";
                }
            }
            if (!isDate)
            {
                return dotNetFormat;
            }
            return Regex.Replace(dotNetFormat, "'[^']*'|M+|H+|t+", m => m.Value[0] == '\'' ? "\"" + m.Value.Trim('\'') + "\"" : m.Value[0] == 't' ? "AM/PM" : m.Value.ToLowerInvariant());
        }

        /// <summary>
        /// The .NET format for an Excel number format: date formats are rewritten (m is minutes after
        /// h or before s, else month), other formats pass through. General, null or empty give null.
        /// </summary>
        public static string FormatXLToDotNet(string xlFormat)
        {
            if (string.IsNullOrEmpty(xlFormat) || xlFormat == "General")
            {
                return null;
            }
            xlFormat = Regex.Replace(xlFormat, @"\[\$-[0-9A-Fa-f]+\]", string.Empty);
            var tokens = Regex.Matches(xlFormat, "\"[^\"]*\"|AM/PM|A/P|([ymdhs])\\1*|\\\\.|.", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value).ToList();
            var letters = tokens.Select(t => char.ToLowerInvariant(t[0])).ToList();
            if (!letters.Any(c => "ymdhs".IndexOf(c) >= 0))
            {
                return xlFormat;
            }
            bool IsAmPm(string token) => token.Length > 2 && token.Contains("/");
            var twelveHour = tokens.Any(IsAmPm);
            var result = new StringBuilder();
            var previous = ' ';
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var letter = letters[i];
                if (token[0] == '"')
                {
                    result.Append('\'').Append(token.Trim('"')).Append('\'');
                }
                else if (IsAmPm(token))
                {
                    result.Append(token.Length > 3 ? "tt" : "t");
                }
                else if ("ymdhs".IndexOf(letter) >= 0)
                {
                    var next = letters.Skip(i + 1).FirstOrDefault(c => "ymdhs".IndexOf(c) >= 0);
                    var upper = letter == 'm' ? previous != 'h' && next != 's' : letter == 'h' && !twelveHour;
                    result.Append(upper ? token.ToUpperInvariant() : token.ToLowerInvariant());
                    previous = letter;
                }
                else
                {
                    result.Append(token);
                }
            }
            return result.ToString();
        }
    }
}
