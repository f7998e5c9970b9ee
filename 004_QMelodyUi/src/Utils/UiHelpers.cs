/*
 * Helps WPF code find elements in a tree: the element under a point, an element's nearest ancestor
 * of a given type, or its first descendant of a given type. TryFindFromPoint hit-tests the
 * reference element. When the hit is not already a T, it hands it to TryFindParent, which climbs
 * one step at a time through GetParentObject. GetVisualChild searches downward instead, depth
 * first.
 */
using System.Windows;
using System.Windows.Media;

namespace QMelody.Ui.Utils
{
    /// <summary>
    /// 視覺樹的查找
    /// </summary>
    public static class UiHelpers
    {
        /// <summary>
        /// 取得 point (相對於 reference) 處被點擊的元素，或其最近的 T 型別父元素；找不到時傳回 null。
        /// </summary>
        public static T TryFindFromPoint<T>(this UIElement reference, Point point) where T : DependencyObject
        {
            if (reference == null) return null;
            // InputHitTest takes the point in the reference's own coordinates and gives the
            // topmost hit-testable element there, or null.
            var element = reference.InputHitTest(point) as DependencyObject;
            if (element == null) return null;
            if (element is T result) return result;
            return TryFindParent<T>(element);
        }

        /// <summary>
        /// 取得最近的 T 型別父元素；找不到時傳回 null。
        /// </summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var parent = GetParentObject(child);
            while (parent != null)
            {
                if (parent is T result) return result;
                parent = GetParentObject(parent);
            }

            return null;
        }

        /// <summary>
        /// 取得第一個 T 型別的子元素 (含自身)；找不到時傳回 null。
        /// </summary>
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            if (parent == null) return null;
            // The parent itself counts as a match. Each child's whole subtree is searched before
            // the next child, so the result is the first T in that order, not the shallowest one.
            if (parent is T self) return self;

            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                // GetChild returns a DependencyObject, so a child that is not a Visual, such as a
                // Visual3D, is skipped with its subtree.
                if (!(VisualTreeHelper.GetChild(parent, i) is Visual child)) continue;
                var result = GetVisualChild<T>(child);
                if (result != null) return result;
            }

            return null;
        }

        private static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child == null) return null;
            // Content elements have no visual parent, so their parent comes from the content tree
            // first and the logical tree second.
            if (child is ContentElement contentElement)
            {
                var parent = ContentOperations.GetParent(contentElement);
                if (parent != null) return parent;
                return (contentElement as FrameworkContentElement)?.Parent;
            }

            // A visual without a visual parent falls through to its logical parent below.
            if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                var parent = VisualTreeHelper.GetParent(child);
                if (parent != null) return parent;
            }

            return (child as FrameworkElement)?.Parent;
        }
    }
}
