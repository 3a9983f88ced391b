using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Torrerix.WPF
{
    /// <summary>
    /// Builds DataGrid columns in code.
    /// </summary>
    public static class DataGridExtensions
    {
        // The grid of each column added here, which SortBy sorts.
        private static readonly ConditionalWeakTable<DataGridColumn, DataGrid> mOwners = new ConditionalWeakTable<DataGridColumn, DataGrid>();

        private static T Add<T>(DataGrid aGrid, T aColumn, string aPath, string aHeader) where T : DataGridBoundColumn
        {
            aColumn.Header = aHeader ?? aPath;
            aColumn.SortMemberPath = aPath;
            aGrid.Columns.Add(aColumn);
            mOwners.Add(aColumn, aGrid);
            return aColumn;
        }

        /// <summary>
        /// A read-only text column showing the property aPath, headed aHeader or else aPath.
        /// </summary>
        public static DataGridTextColumn AddTextColumn(this DataGrid aGrid, string aPath, string aHeader = null)
        {
            var xColumn = new DataGridTextColumn { Binding = new Binding(aPath) { Mode = BindingMode.OneWay }, IsReadOnly = true };
            return Add(aGrid, xColumn, aPath, aHeader);
        }

        /// <summary>
        /// A check box column bound both ways, so a click writes the property aPath at once.
        /// </summary>
        public static DataGridCheckBoxColumn AddCheckBoxColumn(this DataGrid aGrid, string aPath)
        {
            var xBinding = new Binding(aPath) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            return Add(aGrid, new DataGridCheckBoxColumn { Binding = xBinding }, aPath, null);
        }

        public static DataGridTextColumn CenterText(this DataGridTextColumn aColumn)
        {
            var xStyle = new Style(typeof(TextBlock));
            xStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            aColumn.ElementStyle = xStyle;
            return aColumn;
        }

        public static DataGridColumn SetWidthStar(this DataGridColumn aColumn)
        {
            aColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            return aColumn;
        }

        /// <summary>
        /// Sorts the column's grid by it, ascending.
        /// </summary>
        public static void SortBy(this DataGridColumn aColumn)
        {
            DataGrid xGrid;
            if (!mOwners.TryGetValue(aColumn, out xGrid))
                return;
            foreach (var xColumn in xGrid.Columns)
                xColumn.SortDirection = null;
            xGrid.Items.SortDescriptions.Clear();
            xGrid.Items.SortDescriptions.Add(new SortDescription(aColumn.SortMemberPath, ListSortDirection.Ascending));
            aColumn.SortDirection = ListSortDirection.Ascending;
        }
    }
}
