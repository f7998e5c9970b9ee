/*
 * Chooses the display template for a property-grid cell: EnvFilePropertyItem instances, subclasses
 * included, get the env-file template, and every other item, null included, gets the general
 * property template.
 */
using Q_Midi.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.Selector
{
    public class PropertyGridCellTemplateSelector : DataTemplateSelector
    {
        #region Declaration
        /// <summary>
        /// Both fields back the public properties and stay null until a template is assigned.
        /// </summary>
        private DataTemplate _envFileProperty;
        private DataTemplate _property;
        #endregion

        #region Public Property
        public DataTemplate EnvFilePropertyDataTemplate
        {
            get
            {
                return _envFileProperty;
            }
            set
            {
                _envFileProperty = value;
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
            EnvFilePropertyItem tmpItem = item as EnvFilePropertyItem;
            if (tmpItem != null)
            {
                return _envFileProperty;
            }

            // Fallback for all non-env-file cells, so an unassigned PropertyDataTemplate leaves
            // them without a template.
            return _property;
        }
        #endregion
    }
}
