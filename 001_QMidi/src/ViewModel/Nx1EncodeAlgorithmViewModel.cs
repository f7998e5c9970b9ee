/*
 * Implements IEncodeAlgorithmViewModel with one bindable setting, a mapping flag. The flag starts
 * false and raises a change notification only when its value actually changes.
 */
using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    public class Nx1EncodeAlgorithmViewModel : ViewModelBase, IEncodeAlgorithmViewModel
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

        /// <summary>
        /// There is nothing to set up, so the mapping flag keeps its default of false.
        /// </summary>
        public Nx1EncodeAlgorithmViewModel()
        {

        }

        #endregion
    }
}
