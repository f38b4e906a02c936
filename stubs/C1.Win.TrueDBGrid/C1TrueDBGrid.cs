// Stand-in for the grid control C1TrueDBGrid (not the real control): a plain Windows Forms control
// that holds its columns, rows and values itself and draws nothing. Only what the library calls, and
// what a caller needs to set a grid up, is here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using C1.Win.TrueDBGrid.Util;

namespace C1.Win.TrueDBGrid
{
    /// <summary>
    /// A grid bound to a DataTable, a DataSet table or a list, or unbound, holding its values as
    /// objects. Splits[0] is its one split.
    /// </summary>
    public class C1TrueDBGrid : Control
    {
        /// <summary>The style that every other style starts from: the grid's font and colours.</summary>
        internal Style m_styleNormal;
        private readonly List<object[]> unboundRows = new List<object[]>();
        private object dataSource;
        private IList records;
        private PropertyDescriptorCollection properties;
        private int currentRow;

        public C1TrueDBGrid()
        {
            this.m_styleNormal = new Style(null) { Font = this.Font };
            this.CaptionStyle = new Style(this.m_styleNormal);
            this.Splits = new Split[] { new GroupByView(this) };
            this.Columns = new C1DataColumnCollection(this);
        }

        /// <summary>Raised when a value can't be stored; the failure is thrown unless a handler sets Handled.</summary>
        public event EventHandler<ErrorEventArgs> Error;

        public IList<Split> Splits { get; }

        public C1DataColumnCollection Columns { get; }

        public Collection<C1DataColumn> GroupedColumns { get; } = new Collection<C1DataColumn>();

        public bool AllowAddNew { get; set; } = true;

        public bool AllowUpdate { get; set; } = true;

        public bool AllowDelete { get; set; } = true;

        public int RowHeight { get; set; } = 20;

        public int DefColWidth { get; set; } = 100;

        public string Caption { get; set; }

        public int CaptionHeight { get; set; } = 20;

        public Style CaptionStyle { get; }

        public bool ColumnFooters { get; set; }

        public GridLines RowDivider { get; } = new GridLines();

        public List<Style> Styles { get; } = new List<Style>();

        /// <summary>A DataTable, a DataSet (with DataMember naming its table) or a list; null when unbound.</summary>
        public object DataSource
        {
            get => this.dataSource;
            set => this.SetDataBinding(value, this.DataMember);
        }

        public string DataMember { get; private set; }

        public bool IsBoundMode => this.records != null;

        /// <summary>The unbound rows, each holding one value per column.</summary>
        public List<object[]> Rows => this.unboundRows;

        public int RowCount => this.IsBoundMode ? this.records.Count : this.unboundRows.Count;

        public object this[int row, int column]
        {
            get
            {
                var values = this.unboundRows[row];
                return column < values.Length ? values[column] : null;
            }
            set
            {
                var values = this.unboundRows[row];
                if (column >= values.Length)
                {
                    Array.Resize(ref values, column + 1);
                    this.unboundRows[row] = values;
                }
                values[column] = value;
            }
        }

        /// <summary>Binds the grid to a source; its columns come from the source's fields.</summary>
        public void SetDataBinding(object dataSource, string dataMember)
        {
            this.dataSource = dataSource;
            this.DataMember = dataMember;
            this.records = dataSource is DataSet set ? set.Tables[dataMember].DefaultView : (dataSource as IListSource)?.GetList() ?? dataSource as IList;
            this.properties = this.records == null ? null : ListBindingHelper.GetListItemProperties(this.records);
            this.Columns.Clear();
            foreach (PropertyDescriptor property in this.properties ?? new PropertyDescriptorCollection(null))
            {
                this.Columns.Add(new C1DataColumn(property.Name, property.PropertyType));
            }
        }

        /// <summary>Unbinds the grid; its columns stay.</summary>
        public void SetDataBinding()
        {
            this.dataSource = this.records = null;
            this.properties = null;
            this.DataMember = null;
        }

        public void BeginUpdate() => this.SuspendLayout();

        public void EndUpdate() => this.ResumeLayout();

        public void AddRows(int count)
        {
            for (int i = 0; i < count; i++)
            {
                this.unboundRows.Add(new object[this.Columns.Count]);
            }
        }

        /// <summary>Appends a record to the bound source and makes it current.</summary>
        public void AddNewRec()
        {
            ((IBindingList)this.records).AddNew();
            this.currentRow = this.records.Count - 1;
        }

        /// <summary>Commits the current record.</summary>
        public void UpdateData()
        {
            (this.records[this.currentRow] as IEditableObject)?.EndEdit();
            (this.records as ICancelAddNew)?.EndNew(this.currentRow);
        }

        /// <summary>Removes the current record.</summary>
        public void Delete()
        {
            this.currentRow = Math.Min(this.currentRow, this.records.Count - 1);
            this.records.RemoveAt(this.currentRow);
        }

        /// <summary>The value stored for a row and column; the third argument is not used here.</summary>
        public object GetData(int row, C1DataColumn column, int split)
        {
            var index = this.Columns.IndexOf(column);
            return this.IsBoundMode ? this.properties[index].GetValue(this.records[row]) : this[row, index];
        }

        /// <summary>The text shown: the value formatted with the column's NumberFormat.</summary>
        public string GetDisplayData(int row, C1DataColumn column, int split)
        {
            var value = this.GetData(row, column, split);
            var format = NumberFormat.MapFormat(column.NumberFormat);
            return value is IFormattable formattable && format != null ? formattable.ToString(format, null) : Convert.ToString(value);
        }

        internal object GetCurrentValue(C1DataColumn column) => this.GetData(this.currentRow, column, -1);

        /// <summary>
        /// Stores a value in the current record, converted to the field's type; a failure raises Error.
        /// </summary>
        internal void SetCurrentValue(C1DataColumn column, object value)
        {
            var index = this.Columns.IndexOf(column);
            if (!this.IsBoundMode)
            {
                this[this.currentRow, index] = value;
                return;
            }
            try
            {
                var property = this.properties[index];
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (value != null && !type.IsInstanceOfType(value))
                {
                    value = Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
                }
                property.SetValue(this.records[this.currentRow], value);
            }
            catch (Exception exception)
            {
                var args = new ErrorEventArgs(exception);
                this.Error?.Invoke(this, args);
                if (!args.Handled)
                {
                    throw;
                }
            }
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// The grid's data columns; each added column gets a display column in every split.
    /// </summary>
    public class C1DataColumnCollection : Collection<C1DataColumn>
    {
        private readonly C1TrueDBGrid grid;

        internal C1DataColumnCollection(C1TrueDBGrid grid)
        {
            this.grid = grid;
        }

        /// <summary>The column with that caption, else null.</summary>
        public C1DataColumn this[string name] => this.FirstOrDefault(c => c.Caption == name);

        protected override void InsertItem(int index, C1DataColumn item)
        {
            base.InsertItem(index, item);
            item.Grid = this.grid;
            foreach (var split in this.grid.Splits)
            {
                split.DisplayColumns.Insert(index, new C1DisplayColumn(item, this.grid.m_styleNormal, this.grid.DefColWidth));
            }
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            foreach (var split in this.grid.Splits)
            {
                split.DisplayColumns.RemoveAt(index);
            }
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            foreach (var split in this.grid.Splits)
            {
                split.DisplayColumns.Clear();
            }
        }
    }

    public class C1DataColumn
    {
        public C1DataColumn(string caption, Type dataType)
        {
            this.Caption = caption;
            this.DataType = dataType;
        }

        public string Caption { get; set; }

        public Type DataType { get; set; }

        /// <summary>A .NET format or one of the named formats that NumberFormat.MapFormat knows.</summary>
        public string NumberFormat { get; set; }

        public ValueItems ValueItems { get; } = new ValueItems();

        public string FooterText { get; set; }

        /// <summary>The current record's value.</summary>
        public object Value
        {
            get => this.Grid.GetCurrentValue(this);
            set => this.Grid.SetCurrentValue(this, value);
        }

        internal C1TrueDBGrid Grid { get; set; }
    }

    /// <summary>
    /// With Translate on, values are shown as the display value of the item that holds them.
    /// </summary>
    public class ValueItems
    {
        public bool Translate { get; set; }

        public Collection<ValueItem> Values { get; } = new Collection<ValueItem>();

        /// <summary>The item whose value reads as the text, else null.</summary>
        public ValueItem TranslateValue(string text) => this.Values.FirstOrDefault(v => Convert.ToString(v.Value) == text);

        /// <summary>The value of the item showing the text, else the text itself.</summary>
        internal object getValue(string displayText) => this.Values.FirstOrDefault(v => Convert.ToString(v.DisplayValue) == displayText)?.Value ?? displayText;
    }

    public class ValueItem
    {
        public ValueItem(object value, object displayValue)
        {
            this.Value = value;
            this.DisplayValue = displayValue;
        }

        public object Value { get; set; }

        public object DisplayValue { get; set; }
    }
}
