/*
 * Holds the title and percentage a progress view binds to, and raises a change notification on
 * every set so the view updates. Percentage is stored as given, without clamping.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace QMelody.Ui.ViewModel
{
    public class ProgressViewModel: ViewModelBase
    {
        private double _percentage;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string _title = string.Empty;

        /// <summary> 
        /// Title
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }

        /// <summary> 
        /// 进度值
        /// </summary>
        public double Percentage
        {
            get => _percentage;
            set
            {
                _percentage = value; 
                RaisePropertyChanged(nameof(Percentage));
            }
        }
    }
}
