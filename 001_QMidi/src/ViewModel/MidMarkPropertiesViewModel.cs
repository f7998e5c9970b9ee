using GalaSoft.MvvmLight;
using Q_Midi.View;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MidMarkPropertiesViewModel : ViewModelBase
    {


        #region - Fields -
        private bool _unitChanged;
        private string _markerName = string.Empty;
        private string _markerTime = "3:03:096"; 

        #endregion

        public MidMarkPropertiesViewModel()
        {}
        public string MarkerName
        {
            get { return _markerName; }
            set
            {
                if (_markerName == value) return;
                _markerName = value;
                this.RaisePropertyChanged("MarkerName");
            }
        }
        public string MarkerTime
        {
            get { return _markerTime; }
            set
            {
                if (_markerTime == value)
                    return;
                _markerTime = value;
                this.RaisePropertyChanged("MarkerTime");
            }
        }
        public bool UnitChanged
        {
            get { return _unitChanged; }
            set
            {
                if (_unitChanged == value) return;
                _unitChanged = value;
                this.RaisePropertyChanged("UnitChanged");
            }
        }
    }
}
