/*
 * Picks the error-list cell template from the row's Message: one with detail lines gets the
 * multi-error template, everything else gets the single-error one.
 */
using Q_Midi.Service;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.Selector
{
    public class ErrorListDataGridCellTemplateSelector : DataTemplateSelector
    {
        #region Declaration
        private DataTemplate _single;
        private DataTemplate _multi;
        #endregion

        #region Public Property
        public DataTemplate SingleErrorDataTemplate
        {
            get
            {
                return _single;
            }
            set
            {
                _single = value;
            }
        }

        public DataTemplate MultiErrorDataTemplate
        {
            get
            {
                return _multi;
            }
            set
            {
                _multi = value;
            }
        }
        #endregion

        #region Public Method
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            Message t = item as Message;
            // Non-Message items, null included, fall back to the single-error template rather than
            // null.
            if (t == null)
            {
                return _single;
            }

            // e.g. a message built by MessageService for number 60 carries seven detail lines and
            // so takes the multi template.
            if (t.DetailMessages.Count > 0)
            {
                return _multi;
            }

            return _single;
        }
        #endregion
    }
}
