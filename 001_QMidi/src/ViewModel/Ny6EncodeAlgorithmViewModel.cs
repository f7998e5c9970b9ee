using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    public class Ny6EncodeAlgorithmViewModel : ViewModelBase, IEncodeAlgorithmViewModel
    {
        #region Fields

        #endregion

        #region Properties

        bool _enable;
        public bool EnableMapping
        {
            get { return this._enable; }
            set
            {
                if (this._enable == value)
                {
                    return;
                }
                this._enable = value;
                this.RaisePropertyChanged("EnableMapping");
            }
        }

        #endregion

        #region Commands

        #endregion

        #region Methods

        public Ny6EncodeAlgorithmViewModel()
        {

        }

        #endregion
    }
}
