/*
 * Checks what SaveExcel writes by reading the files back with NPOI or C1XLBook. Captions go on the
 * first row, then data rows follow, as typed values where a column has a NumberFormat and as shown
 * text otherwise. The file extension picks the workbook format. ExportSettings choose hidden
 * columns, the caption row, translated values, the sheet name and the printout. Other cases cover
 * styles, sizes, frozen panes, footers, merges of equal neighbouring cells, and grouped rows with
 * outline levels; sheet row numbers count the caption row only where it is written.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using C1.Excel;
using C1.Win.TrueDBGrid;
using C1.Win.TrueDBGrid.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using PaperSize = System.Drawing.Printing.PaperSize;
using NPOI.XSSF.UserModel;
using Xunit;

public class SaveExcelTests
{
    [Theory]
    [InlineData(".xlsx", typeof(XSSFWorkbook))]
    [InlineData(".xls", typeof(HSSFWorkbook))]
    public void SaveExcel_WritesCaptionsThenRowsAsValuesOrShownText(string extension, Type workbookType)
    {
        // Plain has no NumberFormat, so its 2.5 is expected as text rather than as a number.
        var grid = Helpers.Grid("Name,Amount,When,Plain", new object[] { "a", 1.5, new DateTime(2020, 1, 2), 2.5 });
        grid.Columns[1].NumberFormat = "0.00";
        grid.Columns[2].NumberFormat = "Short Date";
        var file = Helpers.Temp(extension);

        grid.SaveExcel(file);

        IWorkbook workbook;
        using (var stream = File.OpenRead(file))
        {
            workbook = WorkbookFactory.Create(stream);
        }
        // .xlsx gives an XSSF workbook and .xls an HSSF one.
        Assert.IsType(workbookType, workbook);
        var sheet = workbook.GetSheet("Sheet1");
        Assert.Equal(new[] { "Name", "Amount", "When", "Plain" }, sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
        var row = sheet.GetRow(1);
        Assert.Equal("a", row.GetCell(0).StringCellValue);
        Assert.Equal(1.5, row.GetCell(1).NumericCellValue);
        Assert.Equal("0.00", row.GetCell(1).CellStyle.GetDataFormatString());
        Assert.True(DateUtil.IsCellDateFormatted(row.GetCell(2)));
        Assert.Equal(new DateTime(2020, 1, 2), row.GetCell(2).DateCellValue);
        Assert.Equal(CellType.String, row.GetCell(3).CellType);
        // The expected text comes from 2.5.ToString(), so it follows the current culture.
        Assert.Equal(2.5.ToString(), row.GetCell(3).StringCellValue);
        // There is only the heading row and one data row: by default no caption or footer row is
        // written.
        Assert.Equal(1, sheet.LastRowNum);
    }

    [Fact]
    public void ExportSettings_ChooseColumnsCaptionValuesSheetAndPrintout()
    {
        var grid = Helpers.Grid("Name,Secret,Code", new object[] { "a", "s", 1 });
        grid.Splits[0].DisplayColumns[1].Visible = false;
        grid.Columns[2].ValueItems.Translate = true;
        grid.Columns[2].ValueItems.Values.Add(new ValueItem(1, "One"));
        grid.Caption = "Title";
        var printer = new PrinterSettings { PrinterName = "PDF" };
        printer.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169) { RawKind = (int)PaperKind.A4 };
        printer.DefaultPageSettings.Landscape = true;
        printer.DefaultPageSettings.Margins = new Margins(50, 60, 70, 80);

        // With no settings, the hidden Secret column is left out, Code shows its stored 1 rather
        // than the translated One, and no caption row is written.
        var sheet = Helpers.Save(grid, ExportSettings.None);
        Assert.Equal("Sheet1", sheet.Name);
        Assert.Equal(new object[] { "Name", "Code", "a", "1" }, new[] { sheet[0, 0], sheet[0, 1], sheet[1, 0], sheet[1, 1] }.Select(c => c.Value));
        Assert.Equal(2, sheet.Columns.Count);
        Assert.Empty(sheet.MergedCells);

        sheet = Helpers.Save(grid, ExportSettings.IncludeHiddenColumns | ExportSettings.IncludeGridCaption | ExportSettings.UseTranslateValues, "Data", printer);
        Assert.Equal("Data", sheet.Name);
        Assert.Equal(new object[] { "Title", "Name", "Secret", "Code", "One" }, new[] { sheet[0, 0], sheet[1, 0], sheet[1, 1], sheet[1, 2], sheet[2, 2] }.Select(c => c.Value));
        // The caption row is merged across all three columns, Secret now among them.
        Assert.Equal((0, 0, 0, 2), sheet.MergedCells.Select(m => (m.RowFrom, m.RowTo, m.ColumnFrom, m.ColumnTo)).Single());
        // IncludeHiddenColumns writes the column but keeps it hidden; ShowHiddenColumns, used
        // below, makes it visible.
        Assert.False(sheet.Columns[1].Visible);
        var print = sheet.PrintSettings;
        // PaperKind 9 is the A4 raw kind set above; margins given in hundredths of an inch arrive
        // in inches, so 50 becomes 0.5.
        Assert.Equal(((short)9, true, 0.5, 0.6, 0.7, 0.8), (print.PaperKind, print.Landscape, print.MarginLeft, print.MarginRight, print.MarginTop, print.MarginBottom));

        Assert.True(Helpers.Save(grid, ExportSettings.ShowHiddenColumns).Columns[1].Visible);
        grid.Caption = string.Empty;
        // An empty caption writes no caption row even when one is asked for, so headings start at
        // row 0.
        Assert.Equal("Name", Helpers.Save(grid, ExportSettings.IncludeGridCaption)[0, 0].Value);
    }

    [Fact]
    public void Styles_Sizes_FrozenParts_AndFooters_AreWritten()
    {
        var grid = Helpers.Grid("Name,Amount", new object[] { "a", 1.0 }, new object[] { "b", 2.0 });
        var name = grid.Splits[0].DisplayColumns[0];
        name.Frozen = true;
        name.Width = 150;
        name.Style.ForeColor = Color.Red;
        name.Style.BackColor = Color.Yellow;
        name.Style.HorizontalAlignment = AlignHorzEnum.Center;
        name.Style.WrapText = true;
        name.Style.Borders.BorderType = BorderTypeEnum.Flat;
        name.HeadingStyle.Font = new Font(name.HeadingStyle.Font, FontStyle.Bold);
        grid.Caption = "Title";
        grid.CaptionStyle.BackColor = Color.Blue;
        grid.ColumnFooters = true;
        grid.Columns[1].FooterText = "Sum";
        grid.Splits[0].FooterStyle.ForeColor = Color.Green;
        grid.Splits[0].Rows[1].Height = 40;

        // Sheet rows are 0 caption, 1 headings, 2 and 3 data, and 4 footers.
        var sheet = Helpers.Save(grid, ExportSettings.IncludeGridCaption);

        Assert.Equal(Color.Blue.ToArgb(), sheet[0, 0].Style.BackColor.ToArgb());
        // Only the Name heading was made bold.
        Assert.True(sheet[1, 0].Style.Font.Bold);
        Assert.False(sheet[1, 1].Style.Font.Bold);
        var style = sheet[2, 0].Style;
        // A Flat border is written as a hair line.
        Assert.Equal((Color.Red.ToArgb(), Color.Yellow.ToArgb(), XLAlignHorz.Center, true, XLLineStyle.Hair), (style.ForeColor.ToArgb(), style.BackColor.ToArgb(), style.AlignHorz, style.WordWrap, style.BorderTop));
        Assert.Equal(XLLineStyle.None, sheet[2, 1].Style.BorderTop);
        // Sizes are written as 15 times their pixel values: width 150, the first data row at 20
        // and the second at its own 40.
        Assert.Equal((150 * 15, 20 * 15, 40 * 15), (sheet.Columns[0].Width, sheet.Rows[2].Height, sheet.Rows[3].Height));
        // One frozen column and two frozen rows, the caption and the headings.
        Assert.Equal((1, 2), (sheet.Columns.Frozen, sheet.Rows.Frozen));
        Assert.Equal("Sum", sheet[4, 1].Value);
        // The footer cell has no style of its own, so it takes the split's green FooterStyle.
        Assert.Equal(Color.Green.ToArgb(), sheet[4, 1].Style.ForeColor.ToArgb());

        grid.RowDivider.Style = LineStyleEnum.None;
        style = Helpers.Save(grid, ExportSettings.None)[1, 0].Style;
        // Without a row divider the top border goes but the left hair border stays; row 1 is data
        // here because no caption is written.
        Assert.Equal((XLLineStyle.None, XLLineStyle.Hair), (style.BorderTop, style.BorderLeft));
    }

    [Fact]
    public void Merge_FreeRunsAndRestrictedBreaks_ReachTheLastRowBelowACaption()
    {
        var grid = Helpers.Grid("A,B,C", new object[] { "x", "p", "p" }, new object[] { "x", "p", "p" }, new object[] { "y", "p", "p" }, new object[] { "y", "p", "p" });
        grid.Caption = "Title";
        var columns = grid.Splits[0].DisplayColumns;
        columns[0].Merge = ColumnMergeEnum.Free;
        columns[1].Merge = ColumnMergeEnum.Restricted;
        columns[2].Merge = ColumnMergeEnum.Free;

        var sheet = Helpers.Save(grid, ExportSettings.IncludeGridCaption);

        var merged = sheet.MergedCells.Select(m => $"{m.RowFrom}-{m.RowTo}:{m.ColumnFrom}-{m.ColumnTo}").OrderBy(m => m);
        // With the caption on row 0, data fills rows 2 to 5: A merges x,x and y,y; B is all p, but
        // Restricted breaks it where A changes; C merges all four; the caption spans columns 0 to
        // 2.
        Assert.Equal(new[] { "0-0:0-2", "2-3:0-0", "2-3:1-1", "2-5:2-2", "4-5:0-0", "4-5:1-1" }, merged);
    }

    [Fact]
    public void GroupedColumns_WriteEachGroupAboveItsRows_WithOutlineLevels()
    {
        // N appears before S, so the N group is written first.
        var grid = Helpers.Grid("Region,City,Sales", new object[] { "N", "a", 1.0 }, new object[] { "S", "b", 2.0 }, new object[] { "N", "c", 3.0 });
        grid.GroupedColumns.Add(grid.Columns[0]);
        grid.GroupedColumns.Add(grid.Columns[1]);

        var sheet = Helpers.Save(grid, ExportSettings.None);

        var rows = Enumerable.Range(1, 8);
        // Group rows put their value in column 0 and leave column 1 empty; data rows show their
        // Region and City.
        Assert.Equal(new[] { "N", "a", "N", "c", "N", "S", "b", "S" }, rows.Select(r => sheet[r, 0].Text));
        Assert.Equal(new[] { "", "", "a", "", "c", "", "", "b" }, rows.Select(r => sheet[r, 1].Text));
        // Region groups get level 0, City groups level 1, and data rows under both level 2.
        Assert.Equal(new[] { 0, 1, 2, 1, 2, 0, 1, 2 }, rows.Select(r => sheet.Rows[r].OutlineLevel));
    }
}
