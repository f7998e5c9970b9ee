/*
 * Smaller progress dialog model with only a title, a percentage and a cancel command. Pressing
 * cancel raises CancelProcess, which leaves stopping the work to its subscribers. Setters notify
 * on every assignment, whether or not the value changed.
 */
namespace Q_Midi.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using System;

    public class ProcessWindowViewModel2 : ViewModelBase
    {
        private string _title = string.Empty;
        private double _percentage;
        private RelayCommand _cancel;
        public ProcessWindowViewModel2()
        {
        }
        public event EventHandler CancelProcess;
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
                // Stored as given, with no clamping to 0–100.
                _percentage = value;
                RaisePropertyChanged("Percentage");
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
        private void ExecuteCancel()
        {
            // Raised with null event args; nothing happens when no one has subscribed.
            CancelProcess?.Invoke(this, null);
        }
    }
}
