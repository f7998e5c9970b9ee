/*
 * Backs a dialog that asks for an Idb name and whether to create a default Idb. A preview-input
 * command filters typed text, rejecting characters other than word characters and hyphens. The OK
 * command refuses to close the window while the name is null or empty and shows a localized
 * message box instead. On success the window's dialog result is set to true, and the entered
 * values stay on the properties.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Tools;
using QMelody.Ui.Enum;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using QMelody.Ui.View;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// Values are entered through IdbName and IsCreateDefaultIdb, checked by OkClick, and closed
    /// through OkButtonCommand.
    /// </summary>
    public class NewInstrumentViewModel : ViewModelBase
    {
        #region [自定义字段]

        RelayCommand<Window> _okBtnCommand;
        RelayCommand<TextCompositionEventArgs> _previewNameTextInputCommand;

        string _idbName;
        bool _isCreateDefaultIdb;

        #endregion

        #region [Service]

        /// <summary>
        /// UI Dialog Service
        /// </summary>
        private DialogService DialogService
        {
            get
            {
                // Each read returns a new DialogService instance; no instance is kept between
                // calls.
                return new DialogService();
            }
        }

        #endregion

        #region [构造函数]

        /// <summary>
        /// 构造函数
        /// </summary>
        public NewInstrumentViewModel()
        {

        }

        #endregion

        #region [Field]

        /// <summary>
        /// 机种Idb名
        /// </summary>
        public string IdbName
        {
            get
            {
                return _idbName;
            }
            set
            {
                _idbName = value;
                RaisePropertyChanged("IdbName");
            }
        }

        /// <summary>
        /// 是否创建默认Idb
        /// </summary>
        public bool IsCreateDefaultIdb
        {
            get
            {
                return _isCreateDefaultIdb;
            }
            set
            {
                _isCreateDefaultIdb = value;
                RaisePropertyChanged("IsCreateDefaultIdb");
            }
        }


        #endregion

        #region 按钮Event
        /// <summary>
        /// 文字改变 Command
        /// </summary>
        public ICommand PreviewNameTextInputCommand
        {
            get
            {
                if (_previewNameTextInputCommand == null)
                    _previewNameTextInputCommand = new RelayCommand<TextCompositionEventArgs>(
                        execute: e => IdbNameTextInput(e)
                        , keepTargetAlive: false);

                return _previewNameTextInputCommand;
            }
        }
        /// <summary>
        /// 确定 Command
        /// </summary>
        public ICommand OkButtonCommand
        {
            get
            {
                if (_okBtnCommand == null)
                    _okBtnCommand = new RelayCommand<Window>(
                        execute: e => OkClick(e)
                        , keepTargetAlive: false);

                return _okBtnCommand;
            }
        }

        private void IdbNameTextInput(TextCompositionEventArgs e)
        {
            // Matches any run of characters that are not letters, digits, underscore or hyphen.
            // For example, "a" or "-" passes, while "." or a space is blocked.
            Regex regex = new Regex(@"[^\w-]+");
            if (regex.IsMatch(e.Text))
            {
                // Marking the event handled stops the text from reaching the TextBox, so the
                // rejected characters never appear in IdbName.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 确定按钮Event
        /// </summary>
        private void OkClick(Window e)
        {
            var view = e;
            if (view == null) return;
            // The message box keeps the dialog open, so the user can correct the name and press OK
            // again.
            if (string.IsNullOrEmpty(IdbName))
            {
                // Both the message and the title come from resources; the title key is the string
                // form of UiResourceType.Title.
                string msg = ResourceHelp.GetResourceValue<string>(MessageType.M0103);
                string title = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
                DialogService.ShowMessageBox(this, msg, title, MessageBoxButton.OK, MessageBoxImage.Hand, true);
                return;
            }
            // Only reached when the window parameter is not null and the name is not empty.
            view.DialogResult = true;
        }

        #endregion
    }
}
