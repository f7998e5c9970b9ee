/*
 * Model for a progress dialog. The view binds to a title, a percentage and an optional status
 * line, and the Cancel command forwards the user's request through CancelProcess to whatever runs
 * the work. Every setter raises its notification even when the value is unchanged.
 */
namespace Q_Midi.ViewModel
{
    using GalaSoft.MvvmLight;
    using System;
    using GalaSoft.MvvmLight.CommandWpf;

    public class ProcessWindowViewModel : ViewModelBase
    {
        private double _percentage;
        private bool _showUserState;
        private double _rowHeight;
        private string _title = string.Empty;
        private string _userState = string.Empty;
        private RelayCommand _cancel;
        public ProcessWindowViewModel()
        {
        }
        /// <summary>
		/// 進度視窗。
		/// </summary>
		public string ProcessWindowTitle
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                RaisePropertyChanged("ProcessWindowTitle");
            }
        }
        /// <summary>
        /// 進度值。(0～100)
        /// </summary>
        public double Percentage
        {
            get
            {
                return _percentage;
            }
            set
            {
                // There is no range check: keeping the value within 0–100 is up to the caller, and
                // any value is stored and shown as given.
                _percentage = value;
                RaisePropertyChanged("Percentage");
            }
        }
        /// <summary>
        /// 顯示進度狀態值。
        /// </summary>
        public bool ShowUserState
        {
            get
            {
                return _showUserState;
            }
            set
            {
                // Also recomputes _rowHeight and notifies RowHeight, so the status row opens to 14
                // or collapses to 0 along with the flag.
                _showUserState = value;
                if (_showUserState)
                {
                    _rowHeight = 14;
                }
                else
                {
                    _rowHeight = 0;
                }
                RaisePropertyChanged("ShowUserState");
                RaisePropertyChanged("RowHeight");
            }
        }
        /// <summary>
        /// 進度狀態值。
        /// </summary>
        public string UserState
        {
            get
            {
                return _userState;
            }
            set
            {
                _userState = value;
                RaisePropertyChanged("UserState");
            }
        }
        public double RowHeight
        {
            get
            {
                // The height is rederived from ShowUserState on every read, so a value assigned
                // through the setter is replaced on the next get.
                if (_showUserState)
                {
                    _rowHeight = 14;
                }
                else
                {
                    _rowHeight = 0;
                }
                return _rowHeight;
            }
            set
            {
                _rowHeight = value;
                RaisePropertyChanged("RowHeight");
            }
        }
        /// <summary>
        /// 取消進度請求。
        /// </summary>
        public RelayCommand CancelCommand
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand(ExecuteCancel));
            }
        }

        public event EventHandler CancelProcess;

        private void ExecuteCancel()
        {
            // The event args are null; with no subscribers, the request is dropped.
            CancelProcess?.Invoke(this, null);
        }
    }
}
