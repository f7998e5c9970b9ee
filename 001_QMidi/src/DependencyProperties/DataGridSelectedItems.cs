/*
 * Attached property that pushes a list into a DataGrid's selection. Whenever a different list is
 * assigned, the change callback clears the grid's selected rows and selects each item of the new
 * list. The flow is one-way and happens only on assignment: edits made later inside the same list
 * do not reach the grid, and selection changes in the grid do not update the list.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.DependencyProperties
{
    public class DataGridSelectedItems
    {
        public static readonly DependencyProperty DataGridSelectedItemsProperty =
               DependencyProperty.RegisterAttached(
               "DataGridSelectedItems",
               typeof(IList),
               typeof(DataGridSelectedItems),
               new PropertyMetadata(null, DataGridSelectedItemChange));

        public static IList GetDataGridSelectedItems(DependencyObject obj)
        {
            return (IList)obj.GetValue(DataGridSelectedItemsProperty);
        }

        public static void SetDataGridSelectedItems(DependencyObject obj, IList value)
        {
            obj.SetValue(DataGridSelectedItemsProperty, value);
        }

        private static void DataGridSelectedItemChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property can be set on any element, but only a DataGrid is handled; other
            // targets are ignored.
            if (!(d is DataGrid dataGrid))
            {
                return;
            }

            // Clearing comes before the null check, so assigning null empties the grid's
            // selection.
            dataGrid.SelectedItems.Clear();
            var selectedItems = GetDataGridSelectedItems(dataGrid);
            if (selectedItems == null) return;
            foreach (var item in selectedItems)
            {
                dataGrid.SelectedItems.Add(item);
            }
        }
    }
}
