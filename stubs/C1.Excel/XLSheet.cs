// Stand-in for the spreadsheet library's C1.Excel namespace (not the real library): the in-memory
// book model that src/ calls. File reading and writing is handed on to NPOI (see XLFile.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace C1.Excel
{
    public enum FileFormat { Default, OpenXml }

    public enum CompatibilityMode { Excel2007 }

    /// <summary>
    /// A workbook held in memory; a new book holds one empty sheet, "Sheet1".
    /// </summary>
    public class C1XLBook
    {
        public C1XLBook()
        {
            this.Sheets = new XLSheetCollection(this);
            this.Sheets.Add("Sheet1");
        }

        public XLSheetCollection Sheets { get; }

        public XLFont DefaultFont { get; set; } = new XLFont("Calibri", 11);

        public CompatibilityMode CompatibilityMode { get; set; }

        /// <summary>15 twips make a pixel at 96 dpi.</summary>
        public static int TwipsToPixels(double twips) => (int)Math.Round(twips / 15);

        public static int PixelsToTwips(double pixels) => (int)Math.Round(pixels * 15);

        /// <summary>Loads a .xls or .xlsx file, its format found from its content.</summary>
        public void Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                XLFile.Read(this, WorkbookFactory.Create(stream));
            }
        }

        public void Load(string fileName, FileFormat format)
        {
            using (var stream = File.OpenRead(fileName))
            {
                XLFile.Read(this, format == FileFormat.OpenXml ? (IWorkbook)new XSSFWorkbook(stream) : new HSSFWorkbook(stream));
            }
        }

        /// <summary>Saves the book: Default writes .xls, OpenXml writes .xlsx.</summary>
        public void Save(string fileName, FileFormat format)
        {
            var workbook = format == FileFormat.OpenXml ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            new XLFile(workbook).Write(this);
            using (var stream = File.Create(fileName))
            {
                workbook.Write(stream);
            }
        }
    }

    public class XLSheetCollection : Collection<XLSheet>
    {
        private readonly C1XLBook book;

        internal XLSheetCollection(C1XLBook book)
        {
            this.book = book;
        }

        /// <summary>The sheet with that name, else null.</summary>
        public XLSheet this[string name] => this.FirstOrDefault(s => s.Name == name);

        public XLSheet Add(string name)
        {
            var sheet = new XLSheet(this.book, name);
            this.Add(sheet);
            return sheet;
        }
    }

    /// <summary>
    /// One worksheet; sizes are in twips.
    /// </summary>
    public class XLSheet
    {
        private readonly Dictionary<(int Row, int Column), XLCell> cells = new Dictionary<(int Row, int Column), XLCell>();

        internal XLSheet(C1XLBook book, string name)
        {
            this.Book = book;
            this.Name = name;
        }

        public C1XLBook Book { get; }

        public string Name { get; }

        public int DefaultRowHeight { get; set; } = 300;

        public int DefaultColumnWidth { get; set; } = 960;

        public XLCollection<XLColumn> Columns { get; } = new XLCollection<XLColumn>();

        public XLCollection<XLRow> Rows { get; } = new XLCollection<XLRow>();

        public List<XLCellRange> MergedCells { get; } = new List<XLCellRange>();

        public XLPrintSettings PrintSettings { get; } = new XLPrintSettings();

        public bool ShowGridLines { get; set; } = true;

        public bool OutlinesBelow { get; set; } = true;

        internal IEnumerable<KeyValuePair<(int Row, int Column), XLCell>> Cells => this.cells;

        /// <summary>The cell, created (with its row and column) when it isn't there yet.</summary>
        public XLCell this[int row, int column]
        {
            get
            {
                if (!this.cells.TryGetValue((row, column), out var cell))
                {
                    _ = this.Rows[row];
                    _ = this.Columns[column];
                    cell = this.cells[(row, column)] = new XLCell();
                }
                return cell;
            }
        }

        /// <summary>The cell, or null where there is none.</summary>
        public XLCell GetCell(int row, int column) => this.cells.TryGetValue((row, column), out var cell) ? cell : null;
    }

    /// <summary>
    /// A sheet's rows or columns: Count is the number in use, the indexer creates an item on first use,
    /// and Frozen is the number of frozen items.
    /// </summary>
    public class XLCollection<T> where T : new()
    {
        private readonly List<T> items = new List<T>();

        public int Count => this.items.Count;

        public int Frozen { get; set; }

        public T this[int index]
        {
            get
            {
                while (this.items.Count <= index)
                {
                    this.items.Add(new T());
                }
                return this.items[index];
            }
        }
    }

    /// <summary>
    /// Value is a string, double, bool, DateTime, or for an error cell an Exception with the error text.
    /// </summary>
    public class XLCell
    {
        public object Value { get; set; }

        public string Text => this.Value is Exception error ? error.Message : Convert.ToString(this.Value);

        public XLStyle Style { get; set; }
    }

    public class XLColumn
    {
        /// <summary>Width in twips; negative where the column has none of its own.</summary>
        public int Width { get; set; } = -1;

        public bool Visible { get; set; } = true;

        public XLStyle Style { get; set; }
    }

    public class XLRow
    {
        /// <summary>Height in twips; negative where the row has none of its own.</summary>
        public int Height { get; set; } = -1;

        public bool Visible { get; set; } = true;

        public int OutlineLevel { get; set; }
    }

    public class XLCellRange
    {
        public XLCellRange(int rowFrom, int rowTo, int columnFrom, int columnTo)
        {
            this.RowFrom = rowFrom;
            this.RowTo = rowTo;
            this.ColumnFrom = columnFrom;
            this.ColumnTo = columnTo;
        }

        public int RowFrom { get; }

        public int RowTo { get; }

        public int ColumnFrom { get; }

        public int ColumnTo { get; }
    }

    /// <summary>
    /// Paper, orientation and margins (in inches) of a sheet's printout.
    /// </summary>
    public class XLPrintSettings
    {
        public short PaperKind { get; set; } = 1;

        public bool Landscape { get; set; }

        public double MarginLeft { get; set; }

        public double MarginRight { get; set; }

        public double MarginTop { get; set; }

        public double MarginBottom { get; set; }
    }
}
