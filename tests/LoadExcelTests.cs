/*
 * Checks that LoadExcel rebuilds a grid from a workbook. Unbound grids get new columns whose types
 * follow the first data row, and bound sources are refilled with the new rows. Layout written by
 * SaveExcel, such as widths, heights, formats, merges and fonts, comes back on load. Files come
 * either from SaveExcel or straight from NPOI, so both the grid's own layout and plain sheets are
 * read. Other cases cover the permission check made before the file is opened, the choice of
 * sheet, bad values passed to the Error event, and the form cursor being put back after success
 * and after failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using C1.Win.TrueDBGrid;
using C1.Win.TrueDBGrid.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

public class LoadExcelTests
{
    [Fact]
    public void LoadExcel_RebuildsAnUnboundGridFromASavedFile()
    {
        var source = Helpers.Grid("Name,Amount,When", new object[] { "a", 1.5, new DateTime(2020, 1, 2) }, new object[] { "b", 2.0, new DateTime(2021, 3, 4) });
        source.Columns[1].NumberFormat = "0.00";
        source.Columns[2].NumberFormat = "Short Date";
        source.Splits[0].DisplayColumns[0].Width = 150;
        source.Splits[0].Rows[1].Height = 40;
        source.Caption = "Title";
        var file = Helpers.Temp(".xlsx");
        // The caption is written as an extra first row; the captions asserted below show it is
        // read back neither as a column nor as a data row.
        source.SaveExcel(file, null, null, ExportSettings.IncludeGridCaption);
        // Three rows and an Old column, all of which must be replaced, so a RowCount of 2 proves
        // the old rows are dropped.
        var grid = Helpers.Grid("Old", new object[] { "x" }, new object[] { "y" }, new object[] { "z" });

        grid.LoadExcel(file);

        var columns = grid.Columns.Cast<C1DataColumn>();
        Assert.Equal(new[] { "Name", "Amount", "When" }, columns.Select(c => c.Caption));
        // Types follow the first row's values: 1.5 gives double and the date cell gives DateTime.
        Assert.Equal(new[] { typeof(string), typeof(double), typeof(DateTime) }, columns.Select(c => c.DataType));
        Assert.Equal("0.00", grid.Columns[1].NumberFormat);
        Assert.Equal(2, grid.RowCount);
        Assert.Equal(new object[] { "a", 1.5, new DateTime(2020, 1, 2), "b", 2.0, new DateTime(2021, 3, 4) }, grid.Rows.SelectMany(r => r));
        // The width of 150 and the second row's own 40 pixel height survive the round trip.
        Assert.Equal((150, 40), (grid.Splits[0].DisplayColumns[0].Width, grid.Splits[0].Rows[1].Height));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void LoadExcel_RefusesWithoutAddUpdateOrDelete_LeavingTheGridAsItWas(int denied)
    {
        var grid = Helpers.Grid("Name", new object[] { "kept" });
        // Each case denies exactly one permission: 0 turns off AllowAddNew, 1 AllowUpdate and 2
        // AllowDelete.
        grid.AllowAddNew = denied != 0;
        grid.AllowUpdate = denied != 1;
        grid.AllowDelete = denied != 2;

        // The path is a new temp name with no file behind it, so getting NotSupportedException
        // rather than an IO error shows the check runs before the file is opened.
        Assert.Throws<NotSupportedException>(() => grid.LoadExcel(Helpers.Temp(".xlsx")));

        Assert.Equal(("Name", "kept"), (grid.Columns[0].Caption, grid[0, 0]));
    }

    [Fact]
    public void LoadExcel_ReadsTheNamedOrFirstSheet_AndEachKindOfValue()
    {
        var workbook = new HSSFWorkbook();
        // The first sheet holds one marker value, expected back later when an empty sheet name is
        // given.
        workbook.CreateSheet("First").CreateRow(0).CreateCell(0).SetCellValue("first");
        var sheet = workbook.CreateSheet("Values");
        var dateStyle = workbook.CreateCellStyle();
        dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd");
        for (int r = 0; r < 2; r++)
        {
            var row = sheet.CreateRow(r);
            row.CreateCell(0).SetCellValue("a\nb");
            row.CreateCell(1).SetCellValue(2.5 + r);
            // Row 1's date is the day before 1900-01-01, which is expected back as
            // DateTime.MinValue.
            row.CreateCell(2).SetCellValue(r == 0 ? new DateTime(2020, 1, 2) : new DateTime(1900, 1, 1).AddDays(-1));
            row.GetCell(2).CellStyle = dateStyle;
            row.CreateCell(3).SetCellValue(r == 0);
            row.CreateCell(4).SetCellErrorValue(FormulaError.DIV0.Code);
            if (r == 0)
            {
                row.CreateCell(5).SetCellValue("text");
            }
            else
            {
                row.CreateCell(5).SetCellValue(5.0);
            }
            // A blank trailing cell adds no column: seven cells per row give six columns.
            row.CreateCell(6);
        }
        var file = Helpers.Temp(".xls");
        using (var stream = File.Create(file))
        {
            workbook.Write(stream);
        }
        var grid = new C1TrueDBGrid();

        grid.LoadExcel(file, "Values");

        // With no heading row, captions are made from the column position and row 0 is read as
        // data.
        Assert.Equal(new[] { "Column0", "Column1", "Column2", "Column3", "Column4", "Column5" }, grid.Columns.Cast<C1DataColumn>().Select(c => c.Caption));
        // Types come from row 0: the error cell gives an Exception column, and column 5 is string
        // because row 0 holds text there.
        Assert.Equal(new[] { typeof(string), typeof(double), typeof(DateTime), typeof(bool), typeof(Exception), typeof(string) }, grid.Columns.Cast<C1DataColumn>().Select(c => c.DataType));
        // The lone \n in the cell is read back as \r\n.
        Assert.Equal(new object[] { "a\r\nb", 2.5, new DateTime(2020, 1, 2), true, "text" }, new[] { 0, 1, 2, 3, 5 }.Select(c => grid[0, c]));
        // Row 1's 5.0 stays a double although its column is string.
        Assert.Equal((DateTime.MinValue, 5.0), (grid[1, 2], grid[1, 5]));
        // The error cell is shown as Excel's error text.
        Assert.Equal("#DIV/0!", grid.GetDisplayData(0, grid.Columns[4], -1));

        // An empty sheet name falls back to the first sheet.
        grid.LoadExcel(file, string.Empty);
        Assert.Equal("first", grid[0, 0]);
    }

    public class Item
    {
        public string Name { get; set; }

        public int Count { get; set; }
    }

    public static IEnumerable<object[]> BoundSources()
    {
        var table = new DataTable("T");
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Count", typeof(int));
        table.Rows.Add("old", 9);
        var set = new DataSet();
        set.Tables.Add(table.Copy());
        // The DataSet case passes the table name as data member; each source starts with one old
        // row that must be gone after loading.
        yield return new object[] { table, null };
        yield return new object[] { set, "T" };
        yield return new object[] { new BindingList<Item> { new Item { Name = "old", Count = 9 } }, null };
    }

    [Theory]
    [MemberData(nameof(BoundSources))]
    public void LoadExcel_RefillsABoundSource_GoingOnPastValuesItCannotTake(object source, string member)
    {
        var file = Helpers.Temp(".xlsx");
        // Count is written from doubles, with text in the second row, so "bad" cannot be stored in
        // the bound int column.
        Helpers.Grid("Name,Count", new object[] { "Alpha", 1.0 }, new object[] { "b", "bad" }).SaveExcel(file);
        var grid = new C1TrueDBGrid();
        grid.SetDataBinding(source, member);
        // Translation maps the stored "A" to the shown "Alpha", so loading the shown text must
        // store "A".
        grid.Columns[0].ValueItems.Translate = true;
        grid.Columns[0].ValueItems.Values.Add(new ValueItem("A", "Alpha"));
        var errors = new List<Exception>();
        grid.Error += (sender, e) => errors.Add(e.Exception);

        // The third argument lets loading go on past a bad value: the failure reaches Error once
        // and the row is still added with its Name.
        grid.LoadExcel(file, null, true);

        Assert.Equal(2, grid.RowCount);
        // The 1.0 read from the sheet is stored as the int 1 that the bound column takes.
        Assert.Equal(new object[] { "A", 1, "b" }, new[] { grid.GetData(0, grid.Columns[0], -1), grid.GetData(0, grid.Columns[1], -1), grid.GetData(1, grid.Columns[0], -1) });
        Assert.Single(errors);
        // Once loading is over, a bad value set directly throws a FormatException again instead of
        // going to Error.
        Assert.ThrowsAny<FormatException>(() => grid.Columns[1].Value = "later");
    }

    [Fact]
    public void LoadExcel_SkipsGroupRows_SetsMergesAndSheetDefaults_AndRestoresTheCursor()
    {
        var source = Helpers.Grid("Region,Sales", new object[] { "N", 1.0 }, new object[] { "N", 2.0 }, new object[] { "S", 3.0 });
        // Grouping makes SaveExcel write group rows, which loading must skip: only the three data
        // rows come back, with Sales read as text.
        source.GroupedColumns.Add(source.Columns[0]);
        source.Splits[0].DisplayColumns[0].Merge = ColumnMergeEnum.Free;
        source.RowHeight = 25;
        source.DefColWidth = 70;
        source.Font = new Font(System.Drawing.FontFamily.GenericSerif, 12);
        var file = Helpers.Temp(".xlsx");
        source.SaveExcel(file);
        // The grid sits on a form whose Hand cursor must be the same after loading as before.
        var form = new Form { Cursor = Cursors.Hand };
        var grid = new C1TrueDBGrid();
        form.Controls.Add(grid);

        grid.LoadExcel(file);

        Assert.Equal(new object[] { "N", "1", "N", "2", "S", "3" }, grid.Rows.SelectMany(r => r));
        Assert.Equal((ColumnMergeEnum.Free, ColumnMergeEnum.None), (grid.Splits[0].DisplayColumns[0].Merge, grid.Splits[0].DisplayColumns[1].Merge));
        Assert.Equal((25, 70, 12f), (grid.RowHeight, grid.DefColWidth, grid.Font.SizeInPoints));
        Assert.Equal(Cursors.Hand, form.Cursor);
        // A missing file makes loading fail, and the cursor is still restored.
        Assert.ThrowsAny<IOException>(() => grid.LoadExcel(Helpers.Temp(".xlsx")));
        Assert.Equal(Cursors.Hand, form.Cursor);
    }
}
