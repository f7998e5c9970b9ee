/*
 * Holds one ADSR envelope file for display and draws its node curve as blue line segments on a
 * white WriteableBitmap. Assigning AdsrEnvFile redraws the image and sets Time to the last node's
 * abscissa. Changing Size, or a width change from the view, allocates a new bitmap at that size
 * and redraws. Drawing is done with GDI+ directly on the bitmap's back buffer while it is locked.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Size = System.Windows.Size;

namespace Q_Midi.ViewModel
{
  public class EnvelopeItem : ObservableObject
  {
    private int _index;
    private string _filePath = string.Empty;
    private string _name = string.Empty;
    private AdsrEnvFile _envFile;
    private WriteableBitmap _writeableBitmap;
    /// <summary>
    /// Default drawing area of 100 by 21 pixels; both constructors create the bitmap at this size.
    /// </summary>
    private Size _size = new Size(100, 21);
    private double _time;

    private RelayCommand<SizeChangedEventArgs> _sizeChanged;

    public EnvelopeItem()
    {
      _writeableBitmap = new WriteableBitmap((int)_size.Width, (int)_size.Height, 96, 96, PixelFormats.Bgra32, null);
    }

    public EnvelopeItem(string filePath)
    {
      _filePath = filePath;
      _name = System.IO.Path.GetFileName(_filePath);
      _writeableBitmap = new WriteableBitmap((int)_size.Width, (int)_size.Height, 96, 96, PixelFormats.Bgra32, null);
    }

    public string FilePath
    {
      get { return _filePath; }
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

    public AdsrEnvFile AdsrEnvFile
    {
      get
      {
        return _envFile;
      }
      set
      {
        // There is no equality check, so assigning even the same file raises the notice, redraws
        // and recomputes Time.
        _envFile = value;
        RaisePropertyChanged("AdsrEnvFile");
        GenerateEnvelope();
        RefresTime();
      }
    }

    public Size Size
    {
      get
      {
        return _size;
      }
      set
      {
        if (_size == value)
        {
          return;
        }
        _size = value;
        RaisePropertyChanged("Size");
        _writeableBitmap = new WriteableBitmap((int)_size.Width, (int)_size.Height, 96, 96, PixelFormats.Bgra32, null);
        GenerateEnvelope();
      }
    }

    public WriteableBitmap EnvelopeWriteableBitmap
    {
      get
      {
        return _writeableBitmap;
      }
      set
      {
        if (_writeableBitmap == value)
        {
          return;
        }

        _writeableBitmap = value;
        RaisePropertyChanged("EnvelopeWriteableBitmap");
      }
    }

    public double Time
    {
      get { return _time; }
      set
      {
        if (_time == value)
        {
          return;
        }

        _time = value;
        RaisePropertyChanged("Time");
      }
    }

    public RelayCommand<SizeChangedEventArgs> SizeChangedCommand
    {
      get
      {
        return _sizeChanged ?? (_sizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteSizeChanged));
      }
    }

    /// <summary>
    /// Time is the last node's abscissa, or 0 when there is no file or fewer than two nodes.
    /// </summary>
    public void RefresTime()
    {
      if (_envFile == null || _envFile.EnvNodes == null || _envFile.EnvNodes.Count < 2)
      {
        Time = 0;
        return;
      }

      EnvNode endNode = _envFile.EnvNodes[_envFile.EnvNodes.Count - 1];
      Time = endNode.Abscissa;
    }

    public void GenerateEnvelope()
    {
      // Draws nothing and leaves the bitmap as it is when there is no file, no node or a
      // zero-sized area.
      if (_envFile == null || _envFile.EnvNodes == null || _envFile.EnvNodes.Count == 0 || _size.Height == 0 || _size.Width == 0)
      {
        return;
      }

      // The back buffer may be written only while locked; the finally block unlocks it even if
      // drawing throws.
      _writeableBitmap.Lock();

      Bitmap bmp = null;
      try
      {
        // The GDI+ Bitmap is built over the WPF back buffer pointer, so drawing on it writes
        // straight into the WriteableBitmap; Format32bppArgb and Bgra32 share the same byte order.
        bmp = new Bitmap(_writeableBitmap.PixelWidth, _writeableBitmap.PixelHeight, _writeableBitmap.BackBufferStride,
              System.Drawing.Imaging.PixelFormat.Format32bppArgb, _writeableBitmap.BackBuffer);

        using (Graphics g = Graphics.FromImage(bmp))
        {
          g.FillRectangle(System.Drawing.Brushes.White, 0, 0, (float)_size.Width, (float)_size.Height);

          EnvNode endNode = _envFile.EnvNodes[_envFile.EnvNodes.Count - 1];
          // X is scaled so the last node's abscissa reaches the full width, and Y maps ordinate 0
          // to 100 onto the height with 100 at the top. Width 100 and end abscissa 500 give ratioX
          // 0.2, so abscissa 250 draws at x 50. Height 21 gives ratioY 0.21, so ordinate 60 draws
          // at y 8.4.
          double ratioX = _size.Width / endNode.Abscissa;
          double ratioY = _size.Height / 100;

          for (int i = 0; i < _envFile.EnvNodes.Count - 1; i++)
          {
            EnvNode startNode = _envFile.EnvNodes[i];
            double x1 = ratioX * startNode.Abscissa;
            double y1 = (100 - startNode.Ordinate) * ratioY;

            EnvNode endNode1 = _envFile.EnvNodes[i + 1];
            double x2 = ratioX * endNode1.Abscissa;
            double y2 = (100 - endNode1.Ordinate) * ratioY;

            g.DrawLine(System.Drawing.Pens.Blue, (float)x1, (float)y1, (float)x2, (float)y2);
          }

        }

        // Marks the whole image as changed so WPF shows the new pixels after Unlock.
        _writeableBitmap.AddDirtyRect(new Int32Rect(0, 0, _writeableBitmap.PixelWidth, _writeableBitmap.PixelHeight));
      }
      finally
      {
        if (bmp != null)
        {
          bmp.Dispose();
        }
        bmp = null;

        _writeableBitmap.Unlock();
      }
      // Raised after unlocking so that bindings pick up the redrawn image.
      RaisePropertyChanged("EnvelopeWriteableBitmap");
    }

    private void ExecuteSizeChanged(SizeChangedEventArgs e)
    {
      // Follows only width changes of at least one pixel and keeps the current height; it writes
      // _size directly, so no Size change notice is raised.
      if (e.WidthChanged && e.NewSize.Width >= 1)
      {
        _size = new Size(e.NewSize.Width, _size.Height);
        _writeableBitmap = new WriteableBitmap((int)_size.Width, (int)_size.Height, 96, 96, PixelFormats.Bgra32, null);
        GenerateEnvelope();
      }
    }

  }
}
