// Stand-in for the spreadsheet library's file support (not the real library): moves a C1XLBook to
// and from an NPOI workbook (HSSF for .xls, XSSF for .xlsx).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace C1.Excel
{
    /// <summary>
    /// Writes a book into an empty NPOI workbook, sharing one cell style among equal XLStyles; Read
    /// fills a book from a workbook. Column widths map 105 twips (7 pixels) to a character.
    /// </summary>
    internal class XLFile
    {
        private const double TwipsPerCharacter = 105;
        private readonly IWorkbook workbook;
        private readonly Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
        private readonly HashSet<short> paletteUsed = new HashSet<short>();
        private short paletteNext = 63;

        internal XLFile(IWorkbook workbook)
        {
            this.workbook = workbook;
        }

        internal void Write(C1XLBook book)
        {
            this.SetFont(this.workbook.GetFontAt(0), book.DefaultFont, book.DefaultFont.Color);
            foreach (var xlSheet in book.Sheets)
            {
                var sheet = this.workbook.CreateSheet(xlSheet.Name);
                sheet.DefaultRowHeight = (short)xlSheet.DefaultRowHeight;
                sheet.DefaultColumnWidth = xlSheet.DefaultColumnWidth / TwipsPerCharacter;
                sheet.DisplayGridlines = xlSheet.ShowGridLines;
                sheet.RowSumsBelow = xlSheet.OutlinesBelow;
                var print = xlSheet.PrintSettings;
                sheet.PrintSetup.PaperSize = print.PaperKind;
                sheet.PrintSetup.Landscape = print.Landscape;
                sheet.SetMargin(MarginType.LeftMargin, print.MarginLeft);
                sheet.SetMargin(MarginType.RightMargin, print.MarginRight);
                sheet.SetMargin(MarginType.TopMargin, print.MarginTop);
                sheet.SetMargin(MarginType.BottomMargin, print.MarginBottom);
                for (int c = 0; c < xlSheet.Columns.Count; c++)
                {
                    var column = xlSheet.Columns[c];
                    if (column.Width >= 0)
                    {
                        sheet.SetColumnWidth(c, Math.Round(column.Width * 256 / TwipsPerCharacter));
                    }
                    sheet.SetColumnHidden(c, !column.Visible);
                    if (column.Style != null)
                    {
                        sheet.SetDefaultColumnStyle(c, this.GetStyle(column.Style, book));
                    }
                }
                for (int r = 0; r < xlSheet.Rows.Count; r++)
                {
                    var xlRow = xlSheet.Rows[r];
                    var row = sheet.CreateRow(r);
                    if (xlRow.Height >= 0)
                    {
                        row.Height = (short)xlRow.Height;
                    }
                    row.ZeroHeight = !xlRow.Visible;
                    for (int level = 0; level < xlRow.OutlineLevel; level++)
                    {
                        sheet.GroupRow(r, r);
                    }
                }
                foreach (var entry in xlSheet.Cells)
                {
                    var cell = sheet.GetRow(entry.Key.Row).CreateCell(entry.Key.Column);
                    SetValue(cell, entry.Value.Value);
                    if (entry.Value.Style != null)
                    {
                        cell.CellStyle = this.GetStyle(entry.Value.Style, book);
                    }
                }
                // A one-cell or empty range is not a merge.
                foreach (var range in xlSheet.MergedCells.Where(m => m.RowTo >= m.RowFrom && m.ColumnTo >= m.ColumnFrom && (m.RowTo > m.RowFrom || m.ColumnTo > m.ColumnFrom)))
                {
                    sheet.AddMergedRegion(new CellRangeAddress(range.RowFrom, range.RowTo, range.ColumnFrom, range.ColumnTo));
                }
                if (xlSheet.Columns.Frozen > 0 || xlSheet.Rows.Frozen > 0)
                {
                    sheet.CreateFreezePane(xlSheet.Columns.Frozen, xlSheet.Rows.Frozen);
                }
            }
        }

        internal static void Read(C1XLBook book, IWorkbook workbook)
        {
            book.Sheets.Clear();
            book.DefaultFont = ReadFont(workbook.GetFontAt(0), workbook);
            var styles = new Dictionary<short, XLStyle>();
            Func<ICellStyle, XLStyle> getStyle = s => styles.TryGetValue(s.Index, out var style) ? style : styles[s.Index] = ReadStyle(s, workbook, book);
            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                var sheet = workbook.GetSheetAt(i);
                var xlSheet = book.Sheets.Add(sheet.SheetName);
                xlSheet.DefaultRowHeight = sheet.DefaultRowHeight;
                xlSheet.DefaultColumnWidth = (int)Math.Round(sheet.DefaultColumnWidth * TwipsPerCharacter);
                xlSheet.ShowGridLines = sheet.DisplayGridlines;
                xlSheet.OutlinesBelow = sheet.RowSumsBelow;
                var print = xlSheet.PrintSettings;
                print.PaperKind = sheet.PrintSetup.PaperSize;
                print.Landscape = sheet.PrintSetup.Landscape;
                print.MarginLeft = sheet.GetMargin(MarginType.LeftMargin);
                print.MarginRight = sheet.GetMargin(MarginType.RightMargin);
                print.MarginTop = sheet.GetMargin(MarginType.TopMargin);
                print.MarginBottom = sheet.GetMargin(MarginType.BottomMargin);
                var pane = sheet.PaneInformation;
                if (pane != null && pane.IsFreezePane())
                {
                    xlSheet.Columns.Frozen = pane.VerticalSplitPosition;
                    xlSheet.Rows.Frozen = pane.HorizontalSplitPosition;
                }
                foreach (IRow row in sheet)
                {
                    var xlRow = xlSheet.Rows[row.RowNum];
                    xlRow.Height = row.Height;
                    xlRow.Visible = !row.ZeroHeight;
                    xlRow.OutlineLevel = row.OutlineLevel;
                    foreach (var cell in row)
                    {
                        var xlCell = xlSheet[row.RowNum, cell.ColumnIndex];
                        xlCell.Value = ReadValue(cell);
                        xlCell.Style = getStyle(cell.CellStyle);
                    }
                }
                for (int c = 0; c < xlSheet.Columns.Count; c++)
                {
                    var column = xlSheet.Columns[c];
                    column.Width = (int)Math.Round(sheet.GetColumnWidth(c) * TwipsPerCharacter / 256);
                    column.Visible = !sheet.IsColumnHidden(c);
                    var style = sheet.GetColumnStyle(c);
                    // NPOI gives the workbook's default style (index 0, or 15 in .xls) for a column with none.
                    column.Style = style == null || style.Index == 0 || style.Index == 15 ? null : getStyle(style);
                }
                foreach (var range in sheet.MergedRegions)
                {
                    xlSheet.MergedCells.Add(new XLCellRange(range.FirstRow, range.LastRow, range.FirstColumn, range.LastColumn));
                }
            }
        }

        private static void SetValue(ICell cell, object value)
        {
            switch (value)
            {
                case null:
                    break;
                case string text:
                    cell.SetCellValue(text);
                    break;
                case bool flag:
                    cell.SetCellValue(flag);
                    break;
                case DateTime date:
                    cell.SetCellValue(date);
                    break;
                case Exception error:
                    cell.SetCellErrorValue(FormulaError.ForString(error.Message).Code);
                    break;
                case IConvertible number when !(value is Enum) && Type.GetTypeCode(value.GetType()) >= TypeCode.SByte && Type.GetTypeCode(value.GetType()) <= TypeCode.Decimal:
                    cell.SetCellValue(number.ToDouble(null));
                    break;
                default:
                    cell.SetCellValue(value.ToString());
                    break;
            }
        }

        private static object ReadValue(ICell cell)
        {
            // A formula cell gives only its cached result here. The formula itself is not kept,
            // unlike the library, whose cells keep their formulas.
            switch (cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType)
            {
                case CellType.Numeric:
                    return DateUtil.IsADateFormat(cell.CellStyle.DataFormat, cell.CellStyle.GetDataFormatString()) ? (object)(DateUtil.IsValidExcelDate(cell.NumericCellValue) ? cell.DateCellValue.Value : DateTime.MinValue) : cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Error:
                    return new Exception(FormulaError.ForInt(cell.ErrorCellValue).String);
                default:
                    return null;
            }
        }

        private ICellStyle GetStyle(XLStyle style, C1XLBook book)
        {
            var key = style.Key;
            if (this.styles.TryGetValue(key, out var cellStyle))
            {
                return cellStyle;
            }
            cellStyle = this.styles[key] = this.workbook.CreateCellStyle();
            var font = this.workbook.CreateFont();
            var xlFont = style.Font ?? book.DefaultFont;
            this.SetFont(font, xlFont, style.ForeColor.A != 0 ? style.ForeColor : xlFont.Color);
            cellStyle.SetFont(font);
            if (style.BackColor.A != 0)
            {
                cellStyle.FillPattern = FillPattern.SolidForeground;
                if (cellStyle is XSSFCellStyle xssfStyle)
                {
                    xssfStyle.SetFillForegroundColor(new XSSFColor(Rgb(style.BackColor)));
                }
                else
                {
                    cellStyle.FillForegroundColor = this.PaletteIndex(style.BackColor);
                }
            }
            cellStyle.BorderTop = Border(style.BorderTop);
            cellStyle.BorderBottom = Border(style.BorderBottom);
            cellStyle.BorderLeft = Border(style.BorderLeft);
            cellStyle.BorderRight = Border(style.BorderRight);
            cellStyle.WrapText = style.WordWrap;
            cellStyle.Alignment = (HorizontalAlignment)Enum.Parse(typeof(HorizontalAlignment), style.AlignHorz.ToString());
            cellStyle.VerticalAlignment = (VerticalAlignment)Enum.Parse(typeof(VerticalAlignment), style.AlignVert.ToString());
            if (!string.IsNullOrEmpty(style.Format))
            {
                cellStyle.DataFormat = this.workbook.CreateDataFormat().GetFormat(style.Format);
            }
            return cellStyle;
        }

        private static XLStyle ReadStyle(ICellStyle cellStyle, IWorkbook workbook, C1XLBook book)
        {
            var font = ReadFont(cellStyle.GetFont(workbook), workbook);
            var filled = cellStyle.FillPattern != FillPattern.NoFill;
            return new XLStyle(book)
            {
                Font = font,
                ForeColor = font.Color,
                BackPattern = filled ? XLPattern.Solid : XLPattern.None,
                BackColor = filled ? ToColor(cellStyle.FillForegroundColorColor?.RGB) : Color.Empty,
                BorderTop = Line(cellStyle.BorderTop),
                BorderBottom = Line(cellStyle.BorderBottom),
                BorderLeft = Line(cellStyle.BorderLeft),
                BorderRight = Line(cellStyle.BorderRight),
                WordWrap = cellStyle.WrapText,
                AlignHorz = Enum.TryParse(cellStyle.Alignment.ToString(), out XLAlignHorz alignHorz) ? alignHorz : XLAlignHorz.General,
                AlignVert = Enum.TryParse(cellStyle.VerticalAlignment.ToString(), out XLAlignVert alignVert) ? alignVert : XLAlignVert.Bottom,
                Format = cellStyle.GetDataFormatString(),
            };
        }

        private void SetFont(IFont font, XLFont xlFont, Color color)
        {
            font.FontName = xlFont.FontName;
            font.FontHeightInPoints = xlFont.FontSize;
            font.IsBold = xlFont.Bold;
            font.IsItalic = xlFont.Italic;
            font.Underline = xlFont.Underline ? FontUnderlineType.Single : FontUnderlineType.None;
            if (color.A == 0)
            {
                return;
            }
            if (font is XSSFFont xssfFont)
            {
                xssfFont.SetColor(new XSSFColor(Rgb(color)));
            }
            else
            {
                font.Color = this.PaletteIndex(color);
            }
        }

        private static XLFont ReadFont(IFont font, IWorkbook workbook)
        {
            var color = font is XSSFFont xssfFont ? (IColor)xssfFont.GetXSSFColor() : font.Color == short.MaxValue ? null : ((HSSFFont)font).GetHSSFColor((HSSFWorkbook)workbook);
            return new XLFont(font.FontName, (float)font.FontHeightInPoints, font.IsBold, font.IsItalic, font.Underline != FontUnderlineType.None, ToColor(color?.RGB));
        }

        /// <summary>
        /// The .xls palette index of a colour: an entry that holds it, else the next free entry from the
        /// top of the palette, else the nearest entry once all are taken.
        /// </summary>
        private short PaletteIndex(Color color)
        {
            var palette = ((HSSFWorkbook)this.workbook).GetCustomPalette();
            var index = palette.FindColor(color.R, color.G, color.B)?.Indexed ?? -1;
            while (index < 0 && this.paletteNext >= 8)
            {
                if (this.paletteUsed.Add(this.paletteNext))
                {
                    index = this.paletteNext;
                    palette.SetColorAtIndex(index, color.R, color.G, color.B);
                }
                this.paletteNext--;
            }
            index = index < 0 ? palette.FindSimilarColor(color.R, color.G, color.B).Indexed : index;
            this.paletteUsed.Add(index);
            return index;
        }

        /// <summary>
        /// Every border other than None is written as a hair line, and Line reads any border back
        /// as Hair, so other line styles are lost on a save and load, unlike the library, which
        /// keeps each line style.
        /// </summary>
        private static BorderStyle Border(XLLineStyle line) => line == XLLineStyle.None ? BorderStyle.None : BorderStyle.Hair;

        private static XLLineStyle Line(BorderStyle border) => border == BorderStyle.None ? XLLineStyle.None : XLLineStyle.Hair;

        private static byte[] Rgb(Color color) => new[] { color.R, color.G, color.B };

        private static Color ToColor(byte[] rgb) => rgb == null ? Color.Empty : Color.FromArgb(rgb[0], rgb[1], rgb[2]);
    }
}
