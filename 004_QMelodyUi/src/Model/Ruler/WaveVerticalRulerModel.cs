/*
 * Bindable parameters for a vertical ruler: unit type, pixels per scale step, highest number,
 * major interval, center position and label font size. Every setter stores the value and raises
 * PropertyChanged by name on each assignment, without range checks, leaving layout to whatever
 * binds to it.
 */
using GalaSoft.MvvmLight;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Model.Ruler;

public class WaveVerticalRulerModel : ObservableObject
{
    /// <summary>
    /// UnitType, MaxNumber, MajorInterval and CenterPosition start at the default value of their
    /// type (0 for the numbers) until assigned.
    /// </summary>
    private RulerUnitType _unitType;
    /// <summary>
    /// Starts at 100 pixels per scale step.
    /// </summary>
    private double _pixelsPerScale = 100;
    private int _maxNumber;
    private double _majorInterval;
    private double _centerPosition;

    public RulerUnitType UnitType
    {
        get => _unitType;
        set
        {
            _unitType = value;
            RaisePropertyChanged("UnitType");
        }
    }

    public double PixelsPerScale
    {
        get => _pixelsPerScale;
        set
        {
            _pixelsPerScale = value;
            RaisePropertyChanged("PixelsPerScale");
        }
    }

    public int MaxNumber
    {
        get => _maxNumber;
        set
        {
            _maxNumber = value;
            RaisePropertyChanged("MaxNumber");
        }
    }

    public double MajorInterval
    {
        get => _majorInterval;
        set
        {
            _majorInterval = value;
            RaisePropertyChanged("MajorInterval");
        }
    }

    public double CenterPosition
    {
        get => _centerPosition;
        set
        {
            _centerPosition = value;
            RaisePropertyChanged("CenterPosition");
        }
    }

    private double _fontSize = 12;

    /// <summary>
    /// 目盛り文字列列のフォントサイズ。
    /// </summary>
    public double FontSize
    {
        get => _fontSize;
        set
        {
            _fontSize = value;
            RaisePropertyChanged("FontSize");
        }
    }
}
