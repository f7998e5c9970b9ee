/*
 * Keyboard key type adding one bindable flag, IsNameVisibility, to its base.
 */
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Piano;

internal class WhiteKey : AbstractKeyboard
{
    private bool _isNameVisibility;

    public bool IsNameVisibility
    {
        get => _isNameVisibility;
        set
        {
            // Notifies on every set, even for an unchanged value.
            _isNameVisibility = value;
            RaisePropertyChanged("IsNameVisibility");
        }
    }
}
