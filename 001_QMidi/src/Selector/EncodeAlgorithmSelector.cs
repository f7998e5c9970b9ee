/*
 * Chooses the WPF data template for an encode-algorithm mapping group by the item's runtime type,
 * returning one of three templates supplied through properties.
 */
using Q_Midi.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.Selector
{
    public class EncodeAlgorithmSelector : DataTemplateSelector
    {
        #region Declaration
        /// <summary>
        /// Each field backs one public property and stays null until a template is assigned.
        /// </summary>
        private DataTemplate _ny6EncodeAlgorithm;
        private DataTemplate _ny7EncodeAlgorithm;
        private DataTemplate _nx1EncodeAlgorithm;
        #endregion

        #region Public Property
        public DataTemplate Ny6EncodeAlgorithmDataTemplate
        {
            get
            {
                return _ny6EncodeAlgorithm;
            }
            set
            {
                _ny6EncodeAlgorithm = value;
            }
        }

        public DataTemplate Ny7EncodeAlgorithmDataTemplate
        {
            get
            {
                return _ny7EncodeAlgorithm;
            }
            set
            {
                _ny7EncodeAlgorithm = value;
            }
        }

        public DataTemplate Nx1EncodeAlgorithmDataTemplate
        {
            get
            {
                return _nx1EncodeAlgorithm;
            }
            set
            {
                _nx1EncodeAlgorithm = value;
            }
        }
        #endregion

        #region Public Method
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Type tests run in this order, so an item matching several of these types gets the
            // first matching template.
            if (item is Nx1EncodeAlgorithmMappingGroup)
            {
                return _nx1EncodeAlgorithm;
            }
            else if (item is Ny6EncodeAlgorithmMappingGroup)
            {
                return _ny6EncodeAlgorithm;
            }
            else if (item is Ny7EncodeAlgorithmMappingGroup)
            {
                return _ny7EncodeAlgorithm;
            }

            // Any other item, including null, gets null, meaning this selector offers no template;
            // an unassigned template property also yields null.
            return null;
        }
        #endregion
    }
}
