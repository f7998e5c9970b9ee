using GalaSoft.MvvmLight;

namespace QMelody.Ui.Model.Piano;

/// <summary>
/// 鋼琴按鍵
/// </summary>
public abstract class AbstractKeyboard : ObservableObject
{
    private int _index;

    /// <summary>
    /// 八度
    /// </summary>
    public int Index
    {
        get => _index;
        set
        {
            _index = value;
            RaisePropertyChanged("Index");
        }
    }

    private int _number;

    /// <summary>
    /// 音高 (MIDI note number)
    /// </summary>
    public int Number
    {
        get => _number;
        set
        {
            _number = value;
            RaisePropertyChanged("Number");
        }
    }

    private string _name;

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            RaisePropertyChanged("Name");
        }
    }

    private double _top;

    public double Top
    {
        get => _top;
        set
        {
            _top = value;
            RaisePropertyChanged("Top");
        }
    }

    private double _left;

    public double Left
    {
        get => _left;
        set
        {
            _left = value;
            RaisePropertyChanged("Left");
        }
    }

    private double _width;

    public double Width
    {
        get => _width;
        set
        {
            _width = value;
            RaisePropertyChanged("Width");
        }
    }

    private double _height;

    public double Height
    {
        get => _height;
        set
        {
            _height = value;
            RaisePropertyChanged("Height");
        }
    }
}
