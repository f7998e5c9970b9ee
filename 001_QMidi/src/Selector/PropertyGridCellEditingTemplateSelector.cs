/*
 * Chooses the editing template for a property-grid cell: ItemsPropertyItem instances, including
 * subclasses, get the items template, and every other item, null included, gets the general
 * property template.
 */
using Q_Midi.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.Selector
{
    public class PropertyGridCellEditingTemplateSelector : DataTemplateSelector
    {
        #region Declaration
        /// <summary>
        /// Both fields back the public properties and hold null until assigned.
        /// </summary>
        private DataTemplate _itemsProperty;
        private DataTemplate _property;
        #endregion

        #region Public Property
        public DataTemplate ItemsPropertyDataTemplate
        {
            get
            {
                return _itemsProperty;
            }
            set
            {
                _itemsProperty = value;
            }
        }

        public DataTemplate PropertyDataTemplate
        {
            get
            {
                return _property;
            }
            set
            {
                _property = value;
            }
        }
        #endregion

        #region Public Method
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            ItemsPropertyItem tmpItem = item as ItemsPropertyItem;
            if (tmpItem != null)
            {
                return _itemsProperty;
            }

            // This is the fallback, so PropertyDataTemplate must be assigned or every non-items
            // cell gets no template.
            return _property;
        }
        #endregion
    }
}
