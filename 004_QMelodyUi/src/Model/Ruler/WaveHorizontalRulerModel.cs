/*
 * Bindable parameters for a horizontal ruler drawn along a wave display: pixel scale, major
 * interval, tick divisions, the starting number and an offset for the first tick. Each setter
 * stores its value and raises PropertyChanged by name, with no validation or range checks, so
 * whatever the view or caller writes goes straight to the bindings.
 */
using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Ruler;

public class WaveHorizontalRulerModel : ObservableObject
{
    /// <summary>
    /// These three start at 0 until assigned.
    /// </summary>
    private double _pixelPerSecond;
    private double _majorInterval;
    private double _startNumber;

    public double StartNumber
    {
        get => _startNumber;
        set
        {
            _startNumber = value;
            RaisePropertyChanged("StartNumber");
        }
    }

    private double _startPosition = 1;

    /// <summary>
    /// 目盛りの最初の目盛りのポジションをずらすために使用する数値。
    /// 0.5 だとWaveVisualの始まりに目盛りが見切れてしまう。
    /// </summary>
    public double StartPosition
    {
        get => _startPosition;
        set
        {
            _startPosition = value;
            RaisePropertyChanged("StartPosition");
        }
    }

    private int _divisions = 10;

    /// <summary>
    /// 何分割目盛りを付けるか。
    /// </summary>
    public int Divisions
    {
        get => _divisions;
        set
        {
            _divisions = value;
            RaisePropertyChanged("Divisions");
        }
    }

    public double PixelPerSecond
    {
        get => _pixelPerSecond;
        set
        {
            _pixelPerSecond = value;
            RaisePropertyChanged("PixelPerSecond");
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
}
