using C1.Win.TrueDBGrid;
using C1.Win.TrueDBGrid.Excel;
using Xunit;

public class SaveExcelTests
{
    [Fact]
    public void Smoke()
    {
        var grid = new C1TrueDBGrid();
        grid.Columns.Add(new C1DataColumn("Name", typeof(string)));
        grid.AddRows(1);
        grid[0, 0] = "x";
        grid.SaveExcel("/tmp/a.xlsx");
        var back = new C1TrueDBGrid();
        back.LoadExcel("/tmp/a.xlsx");
        Assert.Equal("x", back[0, 0]);
    }
}
