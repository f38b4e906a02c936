// Stand-in for the grid control's splits, display columns, rows and styles (not the real control).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using C1.Win.TrueDBGrid.BaseGrid;

namespace C1.Win.TrueDBGrid
{
    public enum LineStyleEnum { None, Single }

    public enum ColumnMergeEnum { None, Free, Restricted }

    public enum BorderTypeEnum { None, Flat }

    public enum AlignHorzEnum { General, Near, Center, Far, Justify }

    public enum AlignVertEnum { Top, Center, Bottom }

    /// <summary>
    /// A view of the grid: one display column per data column and one ViewRow per data row.
    /// </summary>
    public class Split
    {
        private readonly List<ViewRow> rows = new List<ViewRow>();

        internal Split(C1TrueDBGrid grid)
        {
            this.Grid = grid;
            this.FooterStyle = new Style(grid.m_styleNormal);
        }

        public C1DisplayColumnCollection DisplayColumns { get; } = new C1DisplayColumnCollection();

        public int ColumnCaptionHeight { get; set; } = 20;

        public Style FooterStyle { get; }

        /// <summary>One row per data row; a row stays as long as the data row does, so its height lasts.</summary>
        public virtual IList<ViewRow> Rows
        {
            get
            {
                var count = this.Grid.RowCount;
                if (this.rows.Count > count)
                {
                    this.rows.RemoveRange(count, this.rows.Count - count);
                }
                while (this.rows.Count < count)
                {
                    this.rows.Add(new ViewRow(this.rows.Count));
                }
                return this.rows;
            }
        }

        internal C1TrueDBGrid Grid { get; }

        /// <summary>The style the cell is drawn with: its display column's style.</summary>
        public Style GetDataCellStyle(ViewRow row, int dataRow, int column, string text) => this.DisplayColumns[column].Style;
    }

    /// <summary>
    /// A split that groups its rows by the grid's GroupedColumns: a group row for each value of the
    /// first (Level 0), nested ones for the next, the data rows under the deepest; each group row is
    /// listed before its rows, groups in the order their values first appear.
    /// </summary>
    public class GroupByView : Split
    {
        internal GroupByView(C1TrueDBGrid grid)
            : base(grid)
        {
        }

        public override IList<ViewRow> Rows
        {
            get
            {
                if (this.Grid.GroupedColumns.Count == 0)
                {
                    return base.Rows;
                }
                var list = new List<ViewRow>();
                this.AddGroups(list, new List<ViewRow>(), base.Rows, 0);
                return list;
            }
        }

        /// <summary>A group row's text.</summary>
        public string getGroupedData(GroupRow row, int dataRow, C1DisplayColumn column) => row.GroupedText;

        /// <summary>The value a group row shows in another column: none is computed.</summary>
        public object GetData(GroupRow row, int column, C1DisplayColumn displayColumn) => string.Empty;

        private void AddGroups(List<ViewRow> list, List<ViewRow> parent, IEnumerable<ViewRow> dataRows, int level)
        {
            var column = this.Grid.GroupedColumns[level];
            foreach (var group in dataRows.GroupBy(r => this.Grid.GetDisplayData(r.DataRowIndex, column, -1)))
            {
                var groupRow = new GroupRow(level, group.Key);
                parent.Add(groupRow);
                list.Add(groupRow);
                if (level + 1 < this.Grid.GroupedColumns.Count)
                {
                    this.AddGroups(list, groupRow.m_rows, group, level + 1);
                }
                else
                {
                    groupRow.m_rows.AddRange(group);
                    list.AddRange(group);
                }
            }
        }
    }

    public class C1DisplayColumnCollection : Collection<C1DisplayColumn>
    {
        public C1DisplayColumn this[C1DataColumn column] => this.First(c => c.m_dataCol == column);
    }

    /// <summary>
    /// How a split shows one data column. FooterStyle is null where the split's is used.
    /// </summary>
    public class C1DisplayColumn
    {
        internal C1DataColumn m_dataCol;

        internal C1DisplayColumn(C1DataColumn column, Style normal, int width)
        {
            this.m_dataCol = column;
            this.Style = new Style(normal);
            this.HeadingStyle = new Style(normal);
            this.Width = width;
        }

        public C1DataColumn DataColumn => this.m_dataCol;

        public string Name => this.m_dataCol.Caption;

        public bool Visible { get; set; } = true;

        public bool Frozen { get; set; }

        public int Width { get; set; }

        public Style Style { get; set; }

        public Style HeadingStyle { get; }

        public Style FooterStyle { get; set; }

        public ColumnMergeEnum Merge { get; set; }
    }

    /// <summary>
    /// How cells look; a new style starts from its parent's settings.
    /// </summary>
    public class Style
    {
        public Style(Style parent)
        {
            this.Font = parent?.Font ?? Control.DefaultFont;
            this.ForeColor = parent?.ForeColor ?? SystemColors.WindowText;
            this.BackColor = parent?.BackColor ?? SystemColors.Window;
            this.WrapText = parent?.WrapText ?? false;
            this.HorizontalAlignment = parent?.HorizontalAlignment ?? AlignHorzEnum.General;
            this.VerticalAlignment = parent?.VerticalAlignment ?? AlignVertEnum.Top;
            this.Borders.BorderType = parent?.Borders.BorderType ?? BorderTypeEnum.None;
        }

        public Font Font { get; set; }

        public Color ForeColor { get; set; }

        public Color BackColor { get; set; }

        public bool WrapText { get; set; }

        public AlignHorzEnum HorizontalAlignment { get; set; }

        public AlignVertEnum VerticalAlignment { get; set; }

        public GridBorder Borders { get; } = new GridBorder();
    }

    public class GridBorder
    {
        public BorderTypeEnum BorderType { get; set; }
    }

    /// <summary>The line drawn between rows.</summary>
    public class GridLines
    {
        public LineStyleEnum Style { get; set; } = LineStyleEnum.Single;
    }
}

namespace C1.Win.TrueDBGrid.BaseGrid
{
    public class ViewRow
    {
        internal ViewRow(int dataRowIndex)
        {
            this.DataRowIndex = dataRowIndex;
        }

        /// <summary>The data row shown, -1 where there is none.</summary>
        public int DataRowIndex { get; }

        /// <summary>Height in pixels, -1 where the row has none of its own.</summary>
        public int Height { get; set; } = -1;

        public bool Visible { get; set; } = true;
    }

    public class GroupRow : ViewRow
    {
        /// <summary>The rows under this group row.</summary>
        internal List<ViewRow> m_rows = new List<ViewRow>();

        internal GroupRow(int level, string groupedText)
            : base(-1)
        {
            this.Level = level;
            this.GroupedText = groupedText;
        }

        public int Level { get; }

        public string GroupedText { get; }
    }
}
