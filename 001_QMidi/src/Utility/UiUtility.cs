/*
 * Walks the WPF element trees for the view models' mouse and drag handlers: the nearest ancestor of
 * a type and the element of a type under a point (through QMelody.Ui's UiHelpers), and the first
 * descendant of a type.
 */
using System.Windows;
using System.Windows.Media;
using QMelody.Ui.Utils;

namespace Q_Midi.Utility
{
    public static class UiUtility
    {
        /// <summary>
        /// Returns the nearest ancestor of child that is a T, or null when there is none.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            return UiHelpers.TryFindParent<T>(child);
        }

        /// <summary>
        /// Returns the element of type T that holds the topmost element hit at point (relative to
        /// reference), which may be the hit element itself, or null when nothing of type T is there.
        /// </summary>
        public static T TryFindFromPoint<T>(UIElement reference, Point point) where T : DependencyObject
        {
            return UiHelpers.TryFindFromPoint<T>(reference, point);
        }

        /// <summary>
        /// Returns the first descendant of parent that is a T, searching the visual tree depth first,
        /// or null when there is none.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T;
                if (found != null)
                {
                    return found;
                }

                found = FindVisualChild<T>(child);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
