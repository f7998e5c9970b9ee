/*
 * Selects a data item in a WPF TreeView by searching item containers depth first from the root,
 * then focusing, selecting and expanding or collapsing the first container found for it.
 */
using System.Windows.Controls;

namespace Q_Midi.Utility
{
    public static class TreeViewUtility
    {
        public static bool SetSelectedItem(this TreeView treeView,object item)
        {
            return SetSelected(treeView, item, false);
        }

        public static bool SetSelectedItem(this TreeView treeView, object item, bool isExpanded)
        {
            return SetSelected(treeView, item, isExpanded);
        }

        private static bool SetSelected(ItemsControl parent, object child, bool isExpanded)
        {
            if (parent == null || child == null)
            {
                return false;
            }

            // ContainerFromItem returns null for items whose containers have not been generated
            // yet, so the search reaches only nodes that already have containers, and a null
            // container ends its branch at the check above.
            TreeViewItem childNode = parent.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
            if (childNode != null)
            {
                childNode.Focus();
                // Through the two-argument overload isExpanded is false, so a found node gets
                // collapsed.
                childNode.IsExpanded = isExpanded;
                childNode.IsSelected = true;
                return true;
            }

            if (parent.Items.Count > 0)
            {
                foreach (object childItem in parent.Items)
                {
                    if (SetSelected(parent.ItemContainerGenerator.ContainerFromItem(childItem) as ItemsControl, child, isExpanded))
                    {
                        return true;
                    }
                }
            }

            // Couldn't Find it
            return false;
        }

    }

}
