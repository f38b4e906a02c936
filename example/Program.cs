// Example: saves a small grid to the Excel file named on the command line (.xlsx or .xls), loads
// that file into a second grid and prints the second grid's captions and rows.
using System;
using System.Linq;
using C1.Win.TrueDBGrid;
using C1.Win.TrueDBGrid.Excel;

internal static class Program
{
    private static int Main(string[] args)
    {
        // With no file name there is nothing to write or read back, so the program prints its
        // usage line and exits with code 1.
        if (args.Length == 0)
        {
            Console.WriteLine("usage: mono Example.exe <file.xlsx | file.xls>");
            return 1;
        }

        var grid = new C1TrueDBGrid();
        grid.Columns.Add(new C1DataColumn("Product", typeof(string)));
        // The column formats go out with the file, so whatever survives the round trip shows up in
        // the printed rows: a Price of 2.5 under "0.00" would print as 2.50.
        grid.Columns.Add(new C1DataColumn("Price", typeof(double)) { NumberFormat = "0.00" });
        grid.Columns.Add(new C1DataColumn("Added", typeof(DateTime)) { NumberFormat = "yyyy-MM-dd" });
        object[][] rows =
        {
            new object[] { "Tea", 2.5, new DateTime(2026, 1, 15) },
            new object[] { "Coffee", 3.75, new DateTime(2026, 2, 1) },
            new object[] { "Cocoa", 4.0, new DateTime(2026, 3, 20) },
        };
        // The rows are added before the loop below, so that it writes into rows 0 to 2 that
        // already exist.
        grid.AddRows(rows.Length);
        for (int row = 0; row < rows.Length; row++)
        {
            for (int column = 0; column < rows[row].Length; column++)
            {
                grid[row, column] = rows[row][column];
            }
        }
        grid.SaveExcel(args[0]);

        // A new grid is loaded from the file just saved, so the output shows what the file kept
        // rather than the first grid's values.
        var loaded = new C1TrueDBGrid();
        loaded.LoadExcel(args[0]);
        // The column list is taken once, so the captions and every printed row follow the same
        // column order.
        var columns = loaded.Columns.Cast<C1DataColumn>().ToList();
        Console.WriteLine(string.Join("\t", columns.Select(c => c.Caption)));
        for (int row = 0; row < loaded.RowCount; row++)
        {
            Console.WriteLine(string.Join("\t", columns.Select(c => loaded.GetDisplayData(row, c, -1))));
        }
        return 0;
    }
}
