/*
 * Exposes two read-only values with fixed defaults, false and "Subpatch"; nothing shown here
 * writes the fields, so both keep those values.
 */
using GalaSoft.MvvmLight;
using System.Windows;

namespace Q_Midi.ViewModel
{
    public class InitialViewModel: ViewModelBase
    {
        private bool _isAppInitial=false;
        private string _subpatchName = "Subpatch";
        public InitialViewModel()
        {

        }
        public bool IsAppInitial
        {
            get
            {
                return _isAppInitial;
            }
        }
        public string SubpatchName
        {
            get
            {
                return _subpatchName;
            }
        }
    }
}
