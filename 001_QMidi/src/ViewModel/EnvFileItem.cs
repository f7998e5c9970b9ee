/*
 * Holds one envelope file's list position, full path and display name, and raises a change notice
 * when one of them is set to a new value. Setting a value equal to the current one does nothing
 * and raises no notice.
 */
using System.IO;
using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
  public class EnvFileItem : ObservableObject
  {
    private int _index;
    private string _filePath = string.Empty;
    private string _name = string.Empty;

    public EnvFileItem()
    {
    }

    /// <summary>
    /// Takes the display name from the last part of the path, so C:\Sounds\pad.env gives pad.env;
    /// Index stays 0 until the owner renumbers it.
    /// </summary>
    public EnvFileItem(string filePath)
    {
      _filePath = filePath;
      _name = Path.GetFileName(_filePath);
    }

    /// <summary>
    /// Index
    /// </summary>
    public int Index
    {
      get
      {
        return _index;
      }
      set
      {
        if (_index == value)
        {
          return;
        }
        _index = value;
        RaisePropertyChanged("Index");
      }
    }

    /// <summary>
    /// FilePath
    /// </summary>
    public string FilePath
    {
      get
      {
        return _filePath;
      }
      set
      {
        if (_filePath == value)
        {
          return;
        }
        _filePath = value;
        RaisePropertyChanged("FilePath");
      }
    }

    /// <summary>
    /// Name
    /// </summary>
    public string Name
    {
      get
      {
        return _name;
      }
      set
      {
        if (_name == value)
        {
          return;
        }
        _name = value;
        RaisePropertyChanged("Name");
      }
    }
  }
}
