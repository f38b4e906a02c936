using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using C1.Win.TrueDBGrid;
using System.Data;
using C1.Excel;
using System.Drawing.Printing;
using C1.Win.TrueDBGrid.BaseGrid;
using C1.Win.TrueDBGrid.Util;
using C1.Win.TrueDBGrid.Excel;

namespace C1.Win.TrueDBGrid.Excel
{
    /// <summary>
    /// Contains a set of extension methos to save and load various data source to/from excel file.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Saves the content of the grid to the specified excel file with extra options.
        /// </summary>
        /// <param name="grid">The grid control to save the data</param>
        /// <param name="fileName">The name of the file (should have .xlsx extension)</param>
        /// <param name="sheetName">Name of the sheet in the target file that the grid should be saved to.</param>
        /// <param name="ps">If the printerSettings is provided then the printouts will reflect them.</param>
        /// <param name="includeHiddenColumns">Specifies weather or not to include hidden columns in the exported excel</param>
        /// <param name="includeGridCaption">Specifies weather or not to include grid caption row in the exported excel</param>
        /// <param name="useTranslatedValues">Specifies weather or not to use translated value of combo lists for the exported excel</param>
        public static void SaveExcel(this C1TrueDBGrid grid, string fileName, string sheetName = null, PrinterSettings ps = null, bool includeHiddenColumns = false, bool includeGridCaption = false, bool useTranslatedValues = false )
        {
            var exportSettings = ExportSettings.None;

            if( includeHiddenColumns ) exportSettings |= ExportSettings.IncludeHiddenColumns;
            if( includeGridCaption ) exportSettings |= ExportSettings.IncludeGridCaption;
            if( useTranslatedValues ) exportSettings |= ExportSettings.UseTranslateValues;
            grid.SaveExcel(fileName, sheetName, ps, exportSettings);
        }

        /// <summary>
        /// Saves the content of the grid to the specified excel file.
        /// </summary>
        /// <param name="grid">The grid control to save the data</param>
        /// <param name="fileName">The name of the file (should have .xlsx extension)</param>
        public static void SaveExcel( this C1TrueDBGrid grid, string fileName )
        {
            grid.SaveExcel( fileName, null, null, ExportSettings.None );
        }

        /// <summary>
        /// Saves the content of the grid to the specified excel file.
        /// </summary>
        /// <param name="grid">The grid control to save the data</param>
        /// <param name="fileName">The name of the file (should have .xlsx extension)</param>
        /// <param name="sheetName">Name of the sheet in the target file that the grid should be saved to.</param>
        public static void SaveExcel(this C1TrueDBGrid grid, string fileName, string sheetName)
        {
            grid.SaveExcel( fileName, sheetName, null, ExportSettings.None );
        }

        /// <summary>
        /// Saves the content of the grid to the specified excel file.
        /// </summary>
        /// <param name="grid">The grid control to save the data</param>
        /// <param name="fileName">The name of the file (should have .xlsx extension)</param>
        /// <param name="sheetName">Name of the sheet in the target file that the grid should be saved to.</param>
        /// <param name="ps">If the printerSettings is provided then the printouts will reflect them.</param>
        public static void SaveExcel( this C1TrueDBGrid grid, string fileName, string sheetName, PrinterSettings ps )
        {
            grid.SaveExcel( fileName, sheetName, ps, ExportSettings.None );
        }

        /// <summary>
        /// Saves the content of the grid to the specified excel file.
        /// </summary>
        /// <param name="grid">The grid control to save the data</param>
        /// <param name="fileName">The name of the file (should have .xlsx extension)</param>
        /// <param name="sheetName">Name of the sheet in the target file that the grid should be saved to.</param>
        /// <param name="ps">If the printerSettings is provided then the printouts will reflect them.</param>
        /// <param name="exportSettings">Enum to set export options (e.g. including hidden columns, grid caption, translated text)</param>
        public static void SaveExcel(this C1TrueDBGrid grid, string fileName, string sheetName, PrinterSettings ps, ExportSettings exportSettings)
        {
            var exporter = new GridExcelTransfer(grid);
            exporter.ExportExcel(fileName, sheetName, ps, exportSettings);
        }

        /// <summary>
        /// Loads an excel file to the grid data source
        /// </summary>
        /// <param name="grid">The grid control to load the data to</param>
        /// <param name="fileName">The name of the file to load</param>
        /// <param name="sheetName">The sheet to load</param>
        /// <param name="useTranslatedValues">Specifies weather or not to use translated value of combo lists for the imported excel</param>
        public static void LoadExcel( this C1TrueDBGrid grid, string fileName, string sheetName = null, bool useTranslatedValues = false )
        {
            var importer = new GridExcelTransfer( grid );
            importer.ImportExcel( fileName, sheetName, useTranslatedValues );
        }
    }
}

/// <summary>
/// Class to export the Grid into a excel file
/// </summary>
internal class GridExcelTransfer
{
    /// <summary>
    /// Wraps an Excel error value such as "#DIV/0!" so it can be stored in a cell, and its ToString
    /// returns only the message so the grid shows the error text itself.
    /// </summary>
    private class ExcelErrorException: Exception
    {
        public ExcelErrorException(string msg)
            : base(msg)   
        {
            
        }


        public override string ToString()
        {
            return Message;
        }
    }

    /// <summary>
    /// State shared by one import or export run; the grid's first split supplies the display
    /// columns and rows.
    /// </summary>
    C1TrueDBGrid integratedGrid;
    Split split;
    C1DisplayColumnCollection columns;
    /// <summary>
    /// Per-column number formats; it is cleared at the start of each export and filled once per
    /// exported column, so a repeated column would throw on Add.
    /// </summary>
    Dictionary<C1DisplayColumn, ColumnFormat> maps;
    XLSheet xlSheet;
    /// <summary>
    /// One entry per exported column, holding the sheet row where the current merge run started, or
    /// -1 when no run is open.
    /// </summary>
    List<int> merges;
    /// <summary>
    /// Sheet column that receives a group row's caption text: the first exported column, or 0 when
    /// there is none.
    /// </summary>
    int groupTextPos;

    /// <summary>
    /// Sheet row of the last data row written, which merge checks compare against; -1 before any
    /// data row is written.
    /// </summary>
    int lastDataRowIdx = -1;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="grid"></param>
    internal GridExcelTransfer(C1TrueDBGrid grid)
    {
        this.integratedGrid = grid;
        this.split = this.integratedGrid.Splits[0];
        this.columns = this.split.DisplayColumns;

        this.maps = new Dictionary<C1DisplayColumn, ColumnFormat>();
    }

    /// <summary>
    /// load to grid
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="sheetName"></param>
    /// <param name="useTranslatedValues"></param>
    public void ImportExcel(string fileName, string sheetName, bool useTranslatedValues)
    {
        // Import deletes existing rows, adds new ones and writes values, so all three grid
        // permissions are required before anything is changed.
        if (!this.integratedGrid.AllowAddNew)
        {
            throw new NotSupportedException("Import is not allowed when AllowAddNew is false.");
        }
        if (!this.integratedGrid.AllowUpdate)
        {
            throw new NotSupportedException("Import is not allowed when AllowUpdate is false.");
        }

        if (!this.integratedGrid.AllowDelete)
        {
            throw new NotSupportedException("Import is not allowed when AllowDelete is false.");
        }

        // The form's cursor is saved so that the finally block can restore it even when loading
        // fails.
        var frm = this.integratedGrid.FindForm();
        Cursor savedCursor = null;
        
        if (frm != null)
        {
            savedCursor = frm.Cursor;
        }

        try
        {
            if (frm != null)
            {
                frm.Cursor = Cursors.WaitCursor;
            }
            // Grid errors raised while values are assigned are marked as handled, so a bad cell
            // does not stop the whole import.
            this.integratedGrid.Error += this.OnGridError;
            this.integratedGrid.BeginUpdate();
            var book = new C1XLBook();
            // A file with the .xlsx extension is opened as OpenXml; any other extension is left to
            // the library's default format.
            if (System.IO.Path.GetExtension(fileName).ToLower() == ".xlsx")
            {
                book.Load(fileName, FileFormat.OpenXml);
            }
            else
            {
                book.Load(fileName);
            }
            
            // A null or empty sheet name selects the first sheet, and an unknown name depends on
            // how the library's indexer behaves.
            this.xlSheet = sheetName != null && sheetName.Length > 0 ? book.Sheets[sheetName] : book.Sheets[0];

            // Grouping is not imported! Therefore we need to clear it
            this.integratedGrid.GroupedColumns.Clear(); 

            this.integratedGrid.Font = this.xlSheet.Book.DefaultFont.ToFont();
            this.integratedGrid.RowHeight = C1XLBook.TwipsToPixels(this.xlSheet.DefaultRowHeight);
   
            this.integratedGrid.DefColWidth = C1XLBook.TwipsToPixels(this.xlSheet.DefaultColumnWidth);
            var defaultCaption = "Column";
            // In bound mode the sheet can't add columns, so only as many sheet columns are read as
            // the grid already has; in unbound mode the columns are rebuilt from the sheet.
            int columnCount = this.xlSheet.Columns.Count;
            if (this.integratedGrid.IsBoundMode)
            {
                if (this.integratedGrid.Columns.Count < columnCount)
                {
                    columnCount = this.integratedGrid.Columns.Count;
                }
            }
            else
            {
                this.integratedGrid.Columns.Clear();
            }

            // Frozen rows are taken as header rows: data starts below them, and the last frozen
            // row supplies the captions.
            int firstDataRow = this.xlSheet.Rows.Frozen;
            int rowCount = this.xlSheet.Rows.Count;
            int emptyTrailingColumns = 0;
            var columnTypes = new List<Type>();
            // Each column's type comes from its non-null cells: the first value's type is kept,
            // and mixed types or an all-empty column fall back to string. For example, cells
            // holding double, double and string give a string column.
            for (int iColIdx = 0; iColIdx < columnCount; iColIdx++)
            {
                bool isEmpty = true;
                Type columnType = null;
                for (int rowIdx = firstDataRow; rowIdx < rowCount; rowIdx++)
                {
                    var xlCell = this.xlSheet.GetCell(rowIdx, iColIdx);
                    object value = xlCell != null ? xlCell.Value : null;
                    if (value != null)
                    {
                        isEmpty = false;
                        var valueType = value.GetType();
                        if (columnType == null)
                        {
                            columnType = valueType;
                        }
                        else if (columnType != valueType)
                        {
                            columnType = typeof(string);
                        }
                    }
                }
                if (columnType == null)
                {
                    columnType = typeof(string);
                }
                columnTypes.Add(columnType);
                // Only the run of empty columns at the right end is counted; a non-empty column
                // resets it, so empty columns in the middle are kept.
                if (isEmpty)
                {
                    emptyTrailingColumns++;
                }
                else
                {
                    emptyTrailingColumns = 0;
                }
            }
            columnCount -= emptyTrailingColumns;

            for (int iColIdx = 0; iColIdx < columnCount; iColIdx++)
            {
                string caption = string.Empty;
                // With no frozen header row, or a missing header cell, the caption is "Column"
                // followed by the index, such as Column0.
                if (this.xlSheet.Rows.Frozen > 0)
                {
                    var xlCell = this.xlSheet.GetCell(this.xlSheet.Rows.Frozen - 1, iColIdx);
                    if (xlCell == null)
                    {
                        caption = defaultCaption + iColIdx.ToString();
                    }
                    else
                    {
                        caption = xlCell.Text;
                    }
                }
                else
                {
                    caption = defaultCaption + iColIdx.ToString();
                }
                var xlColumn = this.xlSheet.Columns[iColIdx];
                C1DataColumn dataCol;
                if (!this.integratedGrid.IsBoundMode)
                {
                    dataCol = new C1DataColumn(caption, columnTypes[iColIdx]);
                    this.integratedGrid.Columns.Add(dataCol);
                }
                else
                {
                    dataCol = this.integratedGrid.Columns[iColIdx];
                }
                var displayCol = this.split.DisplayColumns[dataCol];
                // Sheet Columns.Frozen is a count, so only the last frozen column is marked frozen
                // in the grid.
                if (iColIdx == this.xlSheet.Columns.Frozen - 1)
                {
                    displayCol.Frozen = true;
                }
                // A negative width means the sheet column has no width of its own, so the grid
                // keeps its default width.
                if (xlColumn.Width >= 0)
                {
                    displayCol.Width = C1XLBook.TwipsToPixels(xlColumn.Width);
                }
                displayCol.Visible = xlColumn.Visible;
                if (xlColumn.Style != null)
                {
                    displayCol.Style = this.Convert(xlColumn.Style);
                    dataCol.NumberFormat = XLStyle.FormatXLToDotNet(xlColumn.Style.Format);
                }
                else if (this.xlSheet.GetCell(this.xlSheet.Rows.Frozen, iColIdx)?.Style != null)
                {
                    dataCol.NumberFormat = XLStyle.FormatXLToDotNet(this.xlSheet.GetCell(this.xlSheet.Rows.Frozen, iColIdx).Style.Format);
                }
            }
            //all columns visible after import
            foreach( C1DisplayColumn col in this.integratedGrid.Splits[0].DisplayColumns )
                col.Visible = true;

            // Only the deepest outline level holds data rows; the shallower levels are group
            // headers from an export and are skipped.
            int level = 0;
            int dataRowCount = 0;
            for (int rowIdx = firstDataRow; rowIdx < rowCount; rowIdx++)
            {
                var xlRow = this.xlSheet.Rows[rowIdx];
                if (xlRow.OutlineLevel > level)
                {
                    level = xlRow.OutlineLevel;
                    dataRowCount = 0;
                } 
                if (xlRow.OutlineLevel == level)
                {
                    dataRowCount++;
                }
            }

            // Unbound mode first drops the old binding and rows, then pre-creates one row per data row;
            // bound sources are emptied so that AddNewRec can append.
            if (!this.integratedGrid.IsBoundMode)
            {
                // Remove all rows
                this.integratedGrid.SetDataBinding();
                this.integratedGrid.Rows.Clear();
                // Load data
                this.integratedGrid.AddRows(dataRowCount);
            }
            else if (this.integratedGrid.DataSource is DataSet)
            {
                (this.integratedGrid.DataSource as DataSet).Clear();
            }
            else if (this.integratedGrid.DataSource is DataTable)
            {
                (this.integratedGrid.DataSource as DataTable).Clear();
            }
            else
            {
                while (this.integratedGrid.RowCount > 0)
                {
                    this.integratedGrid.Delete();
                }
            }

            int dataRowIdx = 0;
            for (int rowIdx = firstDataRow; rowIdx < rowCount; rowIdx++)
            {
                var xlRow = this.xlSheet.Rows[rowIdx];
                // dataRowIdx moves only for data rows, so grid rows stay packed even when group
                // rows are skipped.
                if (xlRow.OutlineLevel == level)
                {
                    if (this.integratedGrid.IsBoundMode)
                    {
                        this.integratedGrid.AddNewRec();
                    }
                    var viewRow = this.split.Rows[dataRowIdx];
                    if (xlRow.Height >= 0)
                    {
                        viewRow.Height = C1XLBook.TwipsToPixels(xlRow.Height);
                    }
                    viewRow.Visible = xlRow.Visible;
                    for (int colIdx = 0; colIdx < columnCount; colIdx++)
                    {
                        var cell = this.xlSheet.GetCell(rowIdx, colIdx);
                        if (cell != null)
                        {
                            object newData = cell.Value;
                            if (newData is string)
                            {
                                // String cells take the cell's Text rather than its raw value.
                                newData = cell.Text;
                            }
                            // Dates before 1900 are stored as DateTime.MinValue.
                            if ((newData is DateTime) && ((DateTime)newData).Year < 1900)
                            {
                                newData = DateTime.MinValue;
                            }
                            // Bare line feeds become CRLF so that the grid shows the line breaks;
                            // text whose first character is a carriage return also passes this
                            // check.
                            if (newData is string && ((string)newData).IndexOf('\n') > -1 && ((string)newData).IndexOf('\r') < 1)
                            {
                                newData = ((string)newData).Replace("\n", "\r\n");
                            }
                            var cellError = newData as Exception;
                            // Only library error values whose message starts with "#" are wrapped;
                            // other exceptions are stored as they are.
                            if (cellError != null && cellError.Message.StartsWith("#"))
                            {
                                newData = new ExcelErrorException(cellError.Message);
                            }

                            if (this.integratedGrid.IsBoundMode)
                            {
                                var valueItems = this.integratedGrid.Columns[colIdx]?.ValueItems;
                                // With translation on, the shown text is mapped back to the stored
                                // value before it is written.
                                if (useTranslatedValues && valueItems != null && valueItems.Translate)
                                {
                                    newData = valueItems.getValue(newData?.ToString());
                                }
                                this.integratedGrid.Columns[colIdx].Value = newData;
                                // Each cell is committed to the new record as soon as it is
                                // assigned.
                                this.integratedGrid.UpdateData();
                            }
                            else // Unbound mode;
                            {
                                this.integratedGrid[dataRowIdx, colIdx] = newData;
                            }
                        }
                    }
                    dataRowIdx++;
                }
            }

            // build merges
            foreach (XLCellRange cellRange in this.xlSheet.MergedCells)
            {
                // Sheet merges are not rebuilt cell by cell; the first and last columns of each
                // merged range just get free merging.
                this.split.DisplayColumns[cellRange.ColumnFrom].Merge = ColumnMergeEnum.Free;
                this.split.DisplayColumns[cellRange.ColumnTo].Merge = ColumnMergeEnum.Free;
            }

        }
        finally
        {
            // EndUpdate runs even after a failure, because BeginUpdate has already been called;
            // the error handler is removed so that later grid errors are not marked handled.
            this.integratedGrid.EndUpdate();
            this.integratedGrid.Error -= this.OnGridError;
            if (frm != null)
            {
                frm.Cursor = savedCursor;
            }
        }
    }

    /// <summary>
    /// Save from grid to outputfile
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="sheetName"></param>
    /// <param name="ps"></param>
    /// <param name="exportSettings"></param>
    public void ExportExcel(string fileName, string sheetName, PrinterSettings ps, ExportSettings exportSettings)
    {
        var frm = this.integratedGrid.FindForm();
        Cursor savedCursor = null;
        
        if (frm != null)
        {
            savedCursor = frm.Cursor;
        }

        try
        {
            this.maps.Clear();
            var book = new C1XLBook();
            // The new book's default sheet is removed so that the named sheet is the only one.
            book.Sheets.Clear();
            var sheetFormat = System.IO.Path.GetExtension(fileName).ToLower() == ".xlsx" 
                                                ? FileFormat.OpenXml 
                                                : FileFormat.Default;

            if (sheetFormat == FileFormat.OpenXml)
            {
                book.CompatibilityMode = CompatibilityMode.Excel2007;
            }

            if (string.IsNullOrEmpty(sheetName))
            {
                sheetName = "Sheet1";
            }

            this.xlSheet = book.Sheets.Add(sheetName);

            if (ps != null)
            {
                var settings = this.xlSheet.PrintSettings;
                settings.PaperKind = (short)ps.DefaultPageSettings.PaperSize.Kind;
                settings.Landscape = ps.DefaultPageSettings.Landscape;
                var margins = ps.DefaultPageSettings.Margins;
                // Page margins are in hundredths of an inch and the sheet wants inches, so a
                // margin of 100 becomes 1.0.
                settings.MarginLeft = margins.Left/100d;
                settings.MarginRight = margins.Right/100d;
                settings.MarginTop = margins.Top/100d;
                settings.MarginBottom = margins.Bottom/100d;
            }
            book.DefaultFont = this.integratedGrid.Font.ToXLFont(this.integratedGrid.ForeColor);
            this.xlSheet.ShowGridLines = true;
            this.xlSheet.DefaultRowHeight = C1XLBook.PixelsToTwips(this.integratedGrid.RowHeight);
        
            this.xlSheet.DefaultColumnWidth = C1XLBook.PixelsToTwips(this.integratedGrid.DefColWidth);

            this.xlSheet.OutlinesBelow = false;

            this.merges = new List<int>();

            int freezeCount = -1;
            this.groupTextPos = -1;

            // A caption row is written only when asked for and when the caption isn't empty; it
            // takes sheet row 0 and moves the headers to row 1.
            var hasCaptionRow = exportSettings.HasFlag(ExportSettings.IncludeGridCaption);
            if (hasCaptionRow && string.IsNullOrEmpty(this.integratedGrid.Caption))
            {
                // Nothing to do!
                hasCaptionRow = false;
            }

            int currentSheetRow = hasCaptionRow ? 1 : 0;

            bool includeHiddenColumns = exportSettings.HasFlag(ExportSettings.IncludeHiddenColumns);
            bool showHiddenColumns = exportSettings.HasFlag(ExportSettings.ShowHiddenColumns);

            var columns = this.columns.Cast<C1DisplayColumn>().Where( c=> includeHiddenColumns || c.Visible).ToList();

            for (int colIdx = 0; colIdx < columns.Count; colIdx++)
            {
                var displayCol = columns[colIdx];
                var col = this.xlSheet.Columns[colIdx];
                this.xlSheet[currentSheetRow, colIdx].Value = displayCol.DataColumn.Caption;
                this.xlSheet[currentSheetRow, colIdx].Style = this.Convert(displayCol.HeadingStyle,null);
                col.Width = C1XLBook.PixelsToTwips(displayCol.Width);
                col.Visible = displayCol.Visible || showHiddenColumns;
                
                // Formats that can't be mapped ("Edit Mask" or "FormatText Event") become null, so
                // their cells are written as display text instead.
                var mapString = NumberFormat.MapFormat(displayCol.DataColumn.NumberFormat);

                // Guid columns get an empty map string, so their values are formatted as text in
                // AddRow.
                if (displayCol.DataColumn.DataType == typeof(Guid))
                    mapString = string.Empty;

                if (mapString == "Edit Mask" || mapString == "FormatText Event")
                    mapString = null;
                                    
                this.maps.Add(displayCol, new ColumnFormat { DotNetFormat = mapString, ExcelFormat = XLStyle.FormatDotNetToXL(mapString, displayCol.DataColumn.DataType) });

                if( (displayCol.Visible || includeHiddenColumns) && this.groupTextPos == -1)
                {
                    this.groupTextPos = colIdx;
                }
                if (displayCol.Frozen)
                {
                    freezeCount = colIdx + 1;
                }
                // One merge slot is added per exported column, with -1 meaning no run is open.
                this.merges.Add(-1);
            }
            if (this.groupTextPos == -1)
            {
                this.groupTextPos = 0;
            }
            this.xlSheet.Rows[currentSheetRow].Height = C1XLBook.PixelsToTwips(this.split.ColumnCaptionHeight);
            if (freezeCount != -1)
            {
                this.xlSheet.Columns.Frozen = freezeCount;
            }

            if (hasCaptionRow)
            {
                // The caption spans all exported columns; with no columns the range ends at -1.
                this.xlSheet.MergedCells.Add(new XLCellRange(0, 0, 0, columns.Count - 1));
                this.xlSheet.Rows[0].Height = C1XLBook.PixelsToTwips(this.integratedGrid.CaptionHeight);
                this.xlSheet[0, 0].Value = this.integratedGrid.Caption;
                this.xlSheet[0, 0].Style = this.Convert(this.integratedGrid.CaptionStyle, null);
            }

            // Rows above the data (the header and any caption) are frozen, and import later reads
            // this count to find the header row.
            this.xlSheet.Rows.Frozen = 1 + currentSheetRow;
            int row2write = 1 + currentSheetRow;
            foreach (ViewRow row in this.split.Rows)
            {
                var groupRow = row as GroupRow;
                // In a group-by view only top-level group rows are written here; AddRow walks
                // their children itself.
                if ( !(this.split is GroupByView) || groupRow == null || groupRow.Level <= 0)
                {
                    this.AddRow(row, ref row2write, exportSettings.HasFlag(ExportSettings.UseTranslateValues), includeHiddenColumns);
                }
            }

            // Footers contain only current aggregation value -- not a group image for all groups at once (like entire footer per group)
            if (this.integratedGrid.ColumnFooters)
            {
                for (int colIdx = 0; colIdx < columns.Count; colIdx++)
                {
                    var displayCol = columns[colIdx];
                    // The footer uses the data column found by the display column's name, and
                    // columns that aren't found are left blank.
                    var dataCol = this.integratedGrid.Columns[displayCol.Name];

                    if (dataCol != null)
                    {
                        var col = this.xlSheet.Columns[colIdx];
                        this.xlSheet[row2write, colIdx].Value = dataCol.FooterText;
                        this.xlSheet[row2write, colIdx].Style = this.Convert(displayCol.FooterStyle ?? this.split.FooterStyle, null);
                        col.Visible = displayCol.Visible || showHiddenColumns;
                    }
                }
            }
            book.Save(fileName, sheetFormat);

        }
        finally
        {
            if (frm != null)
            {
                frm.Cursor = savedCursor;
            }
        }
    }

    private void AddRow(ViewRow viewRow, ref int row2write, bool useTranslatedValues, bool includeHiddenColumns, int indentLevel = 0)
    {
        // A row height of -1 means the row has no height of its own, so the grid's row height is
        // used.
        this.xlSheet.Rows[row2write].Height = C1XLBook.PixelsToTwips(viewRow.Height != -1 ? viewRow.Height : this.integratedGrid.RowHeight);

        var groupRow = viewRow as GroupRow;
        if(groupRow == null)
        {
            // A leaf row at indent 0 while columns are grouped is a row outside any group and is
            // skipped.
            if (indentLevel == 0 && this.integratedGrid.GroupedColumns.Count > 0)
            {
                // Skip the dummy line which contains no useful data but verions.
                return;
            }

            var mergeable = false;
            int dataRowIndex = viewRow.DataRowIndex;
            // A data row index of -1 means there is no data behind the row, so nothing is written.
            if (dataRowIndex == -1)
                return;

            var columns = this.columns.Cast<C1DisplayColumn>().Where(c => includeHiddenColumns || c.Visible).ToList();

            for (int colIdx = 0; colIdx < columns.Count; colIdx++)
            {
                var displayCol = columns[colIdx];
                object cellData;

                var valueItems = displayCol.m_dataCol?.ValueItems;
                // Translated values are written as display text; columns with no format use the
                // grid's display text, and formatted columns keep the raw value so that Excel
                // applies the format.
                if (useTranslatedValues && valueItems != null && valueItems.Translate)
                {
                    cellData = this.integratedGrid.GetData(dataRowIndex, displayCol.DataColumn, -1);             
                    cellData = valueItems.TranslateValue(cellData?.ToString())?.DisplayValue;
                }
                else if (string.IsNullOrEmpty(this.maps[displayCol].DotNetFormat))
                {
                    cellData = this.integratedGrid.GetDisplayData(dataRowIndex, displayCol.DataColumn, -1);
                }
                else
                {
                    cellData = this.integratedGrid.GetData(dataRowIndex, displayCol.DataColumn, -1);
                }

                // Null and DBNull are written as empty strings, so cellData is never null below.
                if (cellData == null || DBNull.Value.Equals(cellData))
                {
                    cellData = "";
                }
                if (cellData is Guid)
                {
                    cellData = ((Guid)cellData).ToString(displayCol.DataColumn.NumberFormat);
                }
                this.xlSheet[row2write, colIdx].Value = cellData;
                // Style lookup needs the column's index among all display columns, not its
                // position among the exported ones.
                var style = this.split.GetDataCellStyle(viewRow, dataRowIndex, this.columns.IndexOf(displayCol), cellData.ToString());
                this.xlSheet[row2write,colIdx].Style = this.Convert(style,cellData);
                if (this.integratedGrid.RowDivider.Style == LineStyleEnum.None)
                {
                    this.xlSheet[row2write, colIdx].Style.BorderBottom = XLLineStyle.None;
                    this.xlSheet[row2write, colIdx].Style.BorderTop = XLLineStyle.None;
                }

                this.xlSheet[row2write, colIdx].Style.Format = this.maps[displayCol].ExcelFormat;
                // A merge run grows while the value matches the previous data row; when the value
                // changes, or a Restricted column follows a break in an earlier column, a run
                // longer than one row is closed.
                if (displayCol.Merge != ColumnMergeEnum.None)
                {
                    if (this.merges[colIdx] == -1)
                    {
                        this.merges[colIdx] = row2write;
                    } 
                    else if( ! cellData.Equals(this.xlSheet[this.lastDataRowIdx, colIdx].Value) || (displayCol.Merge == ColumnMergeEnum.Restricted && mergeable))
                    {
                        if (row2write - this.merges[colIdx] > 1)
                        {
                            this.xlSheet.MergedCells.Add(new XLCellRange(this.merges[colIdx], this.lastDataRowIdx, colIdx, colIdx));
                        }
                        this.merges[colIdx] = row2write;
                        mergeable = true;
                    } 
                    else
                    {
                        mergeable = false;
                    }
                    // A run still open when the last row is written is closed here.
                    if(row2write == this.split.Rows.Count + this.xlSheet.Rows.Frozen - 1 && row2write - this.merges[colIdx] >= 1)
                    {
                        this.xlSheet.MergedCells.Add(new XLCellRange(this.merges[colIdx], row2write, colIdx, colIdx));
                    }
                }
            }
            // The last data row written is remembered so that the next row can compare its values
            // and close runs.
            this.lastDataRowIdx = row2write;
        }
        else
        {
            string groupText = groupRow.GroupedText;
            var groupByView = this.split as GroupByView;
            // GroupedColumns is indexed by the group row's level.
            var realcolumn = this.integratedGrid.GroupedColumns[groupRow.Level];
            var realDisplayColumn = this.split.DisplayColumns[realcolumn];
            if (groupByView != null)
            {
                groupText = groupByView.getGroupedData(groupRow, -1, realDisplayColumn);
            }

            // Insert somewhere data
            this.xlSheet[row2write, this.groupTextPos].Value = groupText;
            var dataRowIdx = viewRow.DataRowIndex;
            var style = this.split.GetDataCellStyle(viewRow, dataRowIdx, groupByView.DisplayColumns.IndexOf(realDisplayColumn), groupRow.GroupedText);
            this.xlSheet[row2write, this.groupTextPos].Style = this.Convert(style, groupText);

            var columns = this.columns.Cast<C1DisplayColumn>().Where(fc => includeHiddenColumns || fc.Visible).ToList();
            for (int colIdx = 0; colIdx < columns.Count; colIdx++)
            {
                // A group row breaks every open merge run: runs longer than one row are closed,
                // then every slot is reset.
                if (this.merges[colIdx] != -1)
                {
                    // end merge currently IF unbounded cell is hit
                    if (row2write - this.merges[colIdx] > 1)
                    {
                        this.xlSheet.MergedCells.Add(new XLCellRange(this.merges[colIdx], this.lastDataRowIdx, colIdx, colIdx));
                    }
                }

                // This cells are unbounde!
                this.merges[colIdx] = -1;

                if (colIdx != this.groupTextPos)
                {
                    groupText = groupByView.GetData(groupRow, colIdx, columns[colIdx]).ToString();
                    this.xlSheet[row2write, colIdx].Value = groupText;
                    style = this.split.GetDataCellStyle(viewRow, dataRowIdx, this.columns.IndexOf(columns[colIdx]), groupText);
                    this.xlSheet[row2write, colIdx].Style = this.Convert(style, groupText);
                }
            }
        }
        // The outline level matches the nesting depth, and import reads it to tell data rows from
        // group rows.
        this.xlSheet.Rows[row2write].OutlineLevel = indentLevel;
        row2write++;

        if (groupRow == null)
        {
            return;
        }

        // recursively goes down to level 'leaf'
        indentLevel++;
        // Child rows follow their group row in order, one indent level deeper.
        foreach (ViewRow viewRow2 in groupRow.m_rows)
        {
            this.AddRow(viewRow2, ref row2write, useTranslatedValues, includeHiddenColumns, indentLevel);
        }
        indentLevel--;
    }

    private void OnGridError(object sender, C1.Win.TrueDBGrid.ErrorEventArgs e)
    {
        e.Handled = true;
    }

    private XLStyle Convert(Style cellStyle, object cellData)
    {
        if (cellStyle == null)
        {
            return null;
        }

        var mapStyle = new XLStyle(this.xlSheet.Book);
        mapStyle.Font = cellStyle.Font.ToXLFont(cellStyle.ForeColor);
        // Grid borders are either all off or all hairlines; their width and colour are not carried
        // over.
        if (cellStyle.Borders.BorderType == BorderTypeEnum.None)
        {
            mapStyle.BorderTop = mapStyle.BorderBottom = mapStyle.BorderRight = mapStyle.BorderLeft = XLLineStyle.None;
        }
        else
        {
            mapStyle.BorderTop = mapStyle.BorderBottom = mapStyle.BorderRight = mapStyle.BorderLeft = XLLineStyle.Hair;
        }
        // Colours matching the system defaults are not written, so the sheet keeps its own
        // defaults.
        if (cellStyle.ForeColor != System.Drawing.SystemColors.WindowText)
        {
            mapStyle.ForeColor = cellStyle.ForeColor;
        }
        if (cellStyle.BackColor != System.Drawing.SystemColors.Window)
        {
            mapStyle.ForeColor = cellStyle.ForeColor;
            mapStyle.BackColor = cellStyle.BackColor;
        }
        mapStyle.WordWrap = cellStyle.WrapText;
        mapStyle.AlignHorz = cellStyle.HorizontalAlignment == AlignHorzEnum.General
                                                ? XLAlignHorz.General
                                                : cellStyle.HorizontalAlignment == AlignHorzEnum.Center
                                                        ? XLAlignHorz.Center
                                                        : cellStyle.HorizontalAlignment == AlignHorzEnum.Far
                                                            ? XLAlignHorz.Right
                                                            : cellStyle.HorizontalAlignment == AlignHorzEnum.Near
                                                                ? XLAlignHorz.Left
                                                                : XLAlignHorz.Justify;
        mapStyle.AlignVert = cellStyle.VerticalAlignment == AlignVertEnum.Top ? XLAlignVert.Top : cellStyle.VerticalAlignment == AlignVertEnum.Center ? XLAlignVert.Center : XLAlignVert.Bottom;
        return mapStyle;
    }

    private Style Convert(XLStyle xlStyle)
    {
        return this.Convert(xlStyle, null);
    }

    private Style Convert(XLStyle xlStyle, object cellData)
    {
        if (xlStyle == null)
        {
            return null;
        }

        // Each imported style starts from the grid's normal style and is added to the grid's
        // Styles collection.
        var cellStyle = new Style(this.integratedGrid.m_styleNormal);
        if (xlStyle.Font != null)
        {
            cellStyle.Font = xlStyle.Font.ToFont();
        }
        // A colour with zero alpha counts as unset; with no fill and no back colour the text falls
        // back to opaque black.
        if (xlStyle.ForeColor.A != 0)
        {
            cellStyle.ForeColor = xlStyle.ForeColor;
        } else if (xlStyle.BackPattern == XLPattern.None)
        {
            if (xlStyle.BackColor.A == 0)
            {
                cellStyle.ForeColor = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            }
        }
        // A back colour is used only when the cell has a fill pattern.
        if (xlStyle.BackPattern != XLPattern.None)
        {
            if (xlStyle.BackColor.A != 0)
            {
                cellStyle.BackColor = xlStyle.BackColor;
            }
        }
        cellStyle.WrapText = xlStyle.WordWrap;
        cellStyle.VerticalAlignment = xlStyle.AlignVert == XLAlignVert.Bottom ? AlignVertEnum.Bottom : xlStyle.AlignVert == XLAlignVert.Center ? AlignVertEnum.Center : AlignVertEnum.Top;
        // Fill alignment is mapped to centre, and anything not listed maps to far.
        cellStyle.HorizontalAlignment = xlStyle.AlignHorz == XLAlignHorz.Center || xlStyle.AlignHorz == XLAlignHorz.Fill ? AlignHorzEnum.Center : xlStyle.AlignHorz == XLAlignHorz.General ? AlignHorzEnum.General : xlStyle.AlignHorz == XLAlignHorz.Left ? AlignHorzEnum.Near : xlStyle.AlignHorz == XLAlignHorz.Justify ? AlignHorzEnum.Justify : AlignHorzEnum.Far;
        this.integratedGrid.Styles.Add(cellStyle);
        return cellStyle;
    }
}

/// <summary>
/// Holds each exported column's .NET format and its Excel equivalent; a null or empty DotNetFormat
/// means display text is exported.
/// </summary>
internal struct ColumnFormat
{
    public string DotNetFormat { get; set; }

    public string ExcelFormat { get; set; }
}
