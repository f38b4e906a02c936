using System;
using System.Drawing.Printing;
using System.IO;
using C1.Excel;
using C1.Win.TrueDBGrid;
using C1.Win.TrueDBGrid.Excel;

internal static class Helpers
{
    public static string Temp(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);

    /// <summary>An unbound grid: one column per caption, typed as the first row's values.</summary>
    public static C1TrueDBGrid Grid(string captions, params object[][] rows)
    {
        var grid = new C1TrueDBGrid();
        var names = captions.Split(',');
        for (int c = 0; c < names.Length; c++)
        {
            grid.Columns.Add(new C1DataColumn(names[c], rows.Length > 0 ? rows[0][c].GetType() : typeof(string)));
        }
        grid.AddRows(rows.Length);
        for (int r = 0; r < rows.Length; r++)
        {
            for (int c = 0; c < names.Length; c++)
            {
                grid[r, c] = rows[r][c];
            }
        }
        return grid;
    }

    /// <summary>Saves the grid to a new .xlsx file and reads its first sheet back.</summary>
    public static XLSheet Save(C1TrueDBGrid grid, ExportSettings settings, string sheetName = null, PrinterSettings printer = null)
    {
        var file = Temp(".xlsx");
        grid.SaveExcel(file, sheetName, printer, settings);
        var book = new C1XLBook();
        book.Load(file);
        return book.Sheets[0];
    }
}
