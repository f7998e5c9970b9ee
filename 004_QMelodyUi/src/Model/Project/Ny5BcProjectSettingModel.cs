/*
 * Bindable project settings implementing IProjectSettingModel. Each setter stores the value and
 * raises PropertyChanged with the matching property name, so views bound to these three options
 * refresh.
 */
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Model.Project;

public class Ny5BcProjectSettingModel : ObservableObject, IProjectSettingModel
{
    /// <summary>
    /// Starts true, so the option is on until a view or loader clears it.
    /// </summary>
    private bool _isAdSrSmooth = true;

    public bool IsAdSrSmooth
    {
        get => _isAdSrSmooth;
        set
        {
            _isAdSrSmooth = value;
            RaisePropertyChanged("IsAdSrSmooth");
        }
    }

    private string _destinationPath = string.Empty;

    public string DestinationPath
    {
        get => _destinationPath;
        set
        {
            _destinationPath = value;
            RaisePropertyChanged("DestinationPath");
        }
    }

    /// <summary>
    /// New settings default to TimeBaseType.Ms2048 until changed.
    /// </summary>
    private TimeBaseType _timeBase = TimeBaseType.Ms2048;

    public TimeBaseType TimeBase
    {
        get => _timeBase;
        set
        {
            _timeBase = value;
            RaisePropertyChanged("TimeBase");
        }
    }
}
