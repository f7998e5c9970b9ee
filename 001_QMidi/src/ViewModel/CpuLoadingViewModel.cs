using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Audio.Midi;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Color = System.Drawing.Color;
using Size = System.Windows.Size;
using Image = System.Windows.Controls.Image;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Path = System.IO.Path;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// View model for the CPU-loading window. It uses RaisePropertyChanged from ViewModelBase,
    /// called with property names written as strings. Renaming a bound property therefore means
    /// updating every string that names it here as well.
    /// </summary>
    public class CpuLoadingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// The file currently plotted. It is null until Initialize runs, and the drawing methods
        /// return early while it is null.
        /// </summary>
        private MidFile _midFile = null;
        /// <summary>
        /// Every loaded file. Previous and Next cycle through this list, and
        /// RefreshMaxCpuLoadingInfo scans all of it for the overall peak.
        /// </summary>
        private List<MidFile> _midFiles = new List<MidFile>();
        /// <summary>
        /// N in the shift range -N..N. Toolbar names, the visibility map, the menu items and the
        /// "±N" selector entry are all built from it.
        /// </summary>
        private int _pitchShift = 0;

        /// <summary>
        /// Smallest scale step: ticks, milliseconds or percent, depending on the ruler. The scale
        /// pickers start from it and grow it in 1-2-5 steps.
        /// </summary>
        private double _timeBase = 1;
        /// <summary>
        /// GDI+ font used to measure and draw every ruler label. Label sizes, and therefore the
        /// chosen scale spacing, follow its size.
        /// </summary>
        private Font _font = new Font("微軟正黑體", 9F);
        /// <summary>
        /// Size and typeface fed only to GetFormattedText, the WPF-side text builder.
        /// </summary>
        private double _fontSize = 9;
        private Typeface _fontTypeface = new Typeface("微軟正黑體");

        #region Property

        #region MidFileName

        private string _midFileName = string.Empty;
        /// <summary>
        /// File name without its directory, taken from MidFile.FilePath by Initialize and
        /// ShowMidCpuLoading.
        /// </summary>
        public string MidFileName
        {
            get { return _midFileName; }
            set
            {
                // Equal values return early so that no redundant PropertyChanged is raised. Every
                // setter below uses the same guard.
                if (_midFileName == value)
                    return;

                _midFileName = value;
                RaisePropertyChanged("MidFileName");
            }
        }

        #endregion //MidFileName

        #region ToolBarItems

        /// <summary>
        /// Toolbar elements built by InitializeToolBar: the enable-all and disable-all buttons, a
        /// separator, a caption and one toggle button per semitone.
        /// </summary>
        private ObservableCollection<FrameworkElement> _toolbarItems = new ObservableCollection<FrameworkElement>();
        public ObservableCollection<FrameworkElement> ToolBarItems
        {
            get
            {
                return _toolbarItems;
            }
            set
            {
                if (_toolbarItems == value)
                    return;

                _toolbarItems = value;
                RaisePropertyChanged("ToolBarItems");
            }
        }

        #endregion //ToolBarItems

        #region CpuLoadingMaximum

        private double _cpuLoadingMaximum = 0;
        /// <summary>
        /// Peak CPU loading of the plotted file, for the selected shift or for all shifts under
        /// "±N". The value is truncated to two decimals.
        /// </summary>
        public double CpuLoadingMaximum
        {
            get
            {
                return _cpuLoadingMaximum;
            }
            set
            {
                if (_cpuLoadingMaximum == value)
                    return;

                _cpuLoadingMaximum = value;
                RaisePropertyChanged("CpuLoadingMaximum");
            }
        }

        #endregion //CpuLoadingMaximum

        #region CpuLoadingLocation

        private string _cpuLoadingLocation = "00 : 0 : 000";
        /// <summary>
        /// Measure:beat:tick location of that peak within the plotted file.
        /// </summary>
        public string CpuLoadingLocation
        {
            get
            {
                return _cpuLoadingLocation;
            }
            set
            {
                if (_cpuLoadingLocation == value)
                    return;

                _cpuLoadingLocation = value;
                RaisePropertyChanged("CpuLoadingLocation");
            }
        }

        #endregion //CpuLoadingLocation

        #region PitchShiftItem

        /// <summary>
        /// The selected entry of PitchShiftItems: either "±N" for all shifts, or a single signed
        /// integer written as text.
        /// </summary>
        private string _pitchShiftItem = string.Empty;
        public string PitchShiftItem
        {
            get
            {
                return _pitchShiftItem;
            }
            set
            {
                if (_pitchShiftItem == value)
                    return;

                _pitchShiftItem = value;
                RaisePropertyChanged("PitchShiftItem");
                // When the view changes the selection, this call reapplies visibility, refits both
                // axes and redraws. InitializePitchShiftToolBar writes the field directly so that
                // this call does not run.
                RefreshCpuLoadingWavs();
            }
        }

        #endregion //PitchShiftItem

        #region PitchShiftItems

        /// <summary>
        /// Choices for the pitch-shift selector, ordered "±N", N, N-1, ..., -N. When N is 0 the
        /// only choice is "0".
        /// </summary>
        private ObservableCollection<string> _pitchShiftItems = new ObservableCollection<string>();
        public ObservableCollection<string> PitchShiftItems
        {
            get
            {
                return _pitchShiftItems;
            }
            set
            {
                if (_pitchShiftItems == value)
                    return;

                _pitchShiftItems = value;
                RaisePropertyChanged("PitchShiftItems");
            }
        }
        #endregion //PitchShiftItems

        #region ZoomInHorizontallyIsEnabled

        /// <summary>
        /// These four flags gate the zoom commands and the mouse-wheel handlers. The zoom and refit
        /// methods write the fields directly, then call RefreshZoomInOutStatus to notify the view
        /// about all four at once.
        /// </summary>
        private bool _zoomInHorizontallyIsEnabled = true;
        public bool ZoomInHorizontallyIsEnabled
        {
            get
            {
                return _zoomInHorizontallyIsEnabled;
            }
            set
            {
                if (_zoomInHorizontallyIsEnabled == value)
                    return;

                _zoomInHorizontallyIsEnabled = value;
                RaisePropertyChanged("ZoomInHorizontallyIsEnabled");
            }
        }

        #endregion //ZoomInHorizontallyIsEnabled

        #region ZoomOutHorizontallyIsEnabled

        /// <summary>
        /// Zooming out starts disabled because the view starts at ratio 1, which is already the
        /// fully zoomed-out state.
        /// </summary>
        private bool _zoomOutHorizontallyIsEnabled = false;
        public bool ZoomOutHorizontallyIsEnabled
        {
            get
            {
                return _zoomOutHorizontallyIsEnabled;
            }
            set
            {
                if (_zoomOutHorizontallyIsEnabled == value)
                    return;

                _zoomOutHorizontallyIsEnabled = value;
                RaisePropertyChanged("ZoomOutHorizontallyIsEnabled");
            }
        }

        #endregion //ZoomOutHorizontallyIsEnabled

        #region ZoomInVerticallyIsEnabled

        private bool _zoomInVerticallyIsEnabled = true;
        public bool ZoomInVerticallyIsEnabled
        {
            get
            {
                return _zoomInVerticallyIsEnabled;
            }
            set
            {
                if (_zoomInVerticallyIsEnabled == value)
                    return;

                _zoomInVerticallyIsEnabled = value;
                RaisePropertyChanged("ZoomInVerticallyIsEnabled");
            }
        }

        #endregion //ZoomInVerticallyIsEnabled

        #region ZoomOutVerticallyIsEnabled

        private bool _zoomOutVerticallyIsEnabled = false;
        public bool ZoomOutVerticallyIsEnabled
        {
            get
            {
                return _zoomOutVerticallyIsEnabled;
            }
            set
            {
                if (_zoomOutVerticallyIsEnabled == value)
                    return;

                _zoomOutVerticallyIsEnabled = value;
                RaisePropertyChanged("ZoomOutVerticallyIsEnabled");
            }
        }

        #endregion //ZoomOutVerticallyIsEnabled

        #region ScaleUnit

        /// <summary>
        /// Selects the horizontal labels: measure:beat:tick, raw ticks or milliseconds. Internally
        /// the horizontal axis is always kept in ticks.
        /// </summary>
        private MidScaleUnit _hRulerScaleUnit;
        public MidScaleUnit HRulerScaleUnit
        {
            get
            {
                return _hRulerScaleUnit;
            }
            set
            {
                if (_hRulerScaleUnit == value)
                    return;

                _hRulerScaleUnit = value;
                RaisePropertyChanged("HRulerScaleUnit");
                // Changing the unit redraws both the ruler and the panel, because the vertical
                // grid lines follow the ruler's major and minor marks.
                GenerateHRulerContent();
                GenerateWavPanelContent();
            }
        }

        #endregion //ScaleUnit

        #region HRulerSize

        /// <summary>
        /// Pixel size of the horizontal ruler bitmap. WavPanelResize widens it so it spans the
        /// panel plus the vertical-ruler and scroll-bar columns.
        /// </summary>
        private Size _hRulerSize = new Size(610, 24);

        #endregion //HRulerSize

        #region HRulerMargin

        /// <summary>
        /// The first tick is drawn Left pixels in. Left + Right is subtracted from the width to
        /// give the usable ruler width, 543 px with the defaults.
        /// </summary>
        private Thickness _hRulerMargin = new Thickness(42, 0, 25, 0);

        #endregion //HRulerMargin

        #region HRulerStartValue

        /// <summary>
        /// Tick shown at the left edge of the plot. It is kept within 0..(maximum - visible span).
        /// </summary>
        private double _hRulerStartValue = 0;

        #endregion //HRulerStartValue

        #region HRulerPixelPerScale

        /// <summary>
        /// Pixels taken by one _hRulerValuePerScale step at ratio 1. Every conversion multiplies
        /// this by _hRulerRatio.
        /// </summary>
        private double _hRulerPixelPerScale = 1.0;

        #endregion //HRulerPixelPerScale

        #region HRulerValuePerScaleAtCurrentZoomRatio

        /// <summary>
        /// A power of ten of ticks derived from the file length. It is the unit in which
        /// _hRulerPixelPerScale is expressed.
        /// </summary>
        private double _hRulerValuePerScale = 1.0;

        #endregion //HRulerValuePerScaleAtCurrentZoomRatio

        #region HRulerMaximum

        /// <summary>
        /// Last tick of the horizontal range, derived from the file length or from the last curve
        /// node.
        /// </summary>
        private double _hRulerMaximum = 1000;

        #endregion //HRulerMaximum

        #region HRulerMinimum

        /// <summary>
        /// Lower bound used for clamping in ShowCoordinate and for the full-view span in
        /// GetVisibleOffset.
        /// </summary>
        private double _hRulerMinimum = 0;

        #endregion //HRulerMinimum

        #region HRulerZoomRatio

        /// <summary>
        /// Factor applied per zoom level: one wheel notch or one button press doubles or halves
        /// _hRulerRatio.
        /// </summary>
        private double _hRulerZoomRatio = 2.0;

        #endregion //HRulerZoomRatio

        #region HRulerRatio

        /// <summary>
        /// Current horizontal zoom. A value of 1 means the whole range fits; every assignment keeps
        /// it at 1 or above.
        /// </summary>
        private double _hRulerRatio = 1.0;

        #endregion //HRulerRatio

        #region HRulerWriteableBitmap

        private WriteableBitmap _hRulerWriteableBitmap = null;
        /// <summary>
        /// Bitmap the horizontal ruler image binds to. The same instance is redrawn in place until
        /// WavPanelResize replaces it.
        /// </summary>
        public WriteableBitmap HorizontalRulerWriteableBitmap
        {
            get
            {
                return _hRulerWriteableBitmap;
            }
            set
            {
                if (_hRulerWriteableBitmap == value)
                    return;

                _hRulerWriteableBitmap = value;
                RaisePropertyChanged("HorizontalRulerWriteableBitmap");
            }
        }
        #endregion //HRulerWriteableBitmap

        #region VRulerSize

        /// <summary>
        /// Width of the vertical ruler column. WavPanelResize sets its height to the panel height
        /// plus the horizontal scroll-bar height.
        /// </summary>
        private Size _vRulerSize = new Size(36, 233);

        #endregion //VRulerSize

        #region VRulerMargin

        /// <summary>
        /// Top is where the value _vRulerStartValue is drawn. Top + Bottom is subtracted from the
        /// height to give the usable span, 202 px with the defaults.
        /// </summary>
        private Thickness _vRulerMargin = new Thickness(0, 6, 0, 25);

        #endregion //VRulerMargin

        #region VRulerStartValue

        /// <summary>
        /// Percentage at the top of the plot; values decrease downward. It is kept within (minimum
        /// + visible span)..maximum.
        /// </summary>
        private double _vRulerStartValue = 100;

        #endregion //VRulerStartValue

        #region VRulerPixelPerScale

        /// <summary>
        /// Pixels per vertical step at ratio 1, taken from GetVerticalDecimalDrawScale whenever the
        /// axis is refitted.
        /// </summary>
        private double _vRulerPixelPerScale = 53;

        #endregion //VRulerPixelPerScale

        #region VRulerValuePerScale

        /// <summary>
        /// Vertical step in percent, chosen together with _vRulerPixelPerScale.
        /// </summary>
        private double _vRulerValuePerScale = 50;

        #endregion //VRulerValuePerScale

        #region VRulerMaximum

        /// <summary>
        /// Top of the percentage axis. InitialCpuLoadingContent makes it at least 100 and a
        /// multiple of 10; RefreshCpuLoadingWavs rounds it up only when it is above 100.
        /// </summary>
        private double _vRulerMaximum = 100;

        #endregion //VRulerMaximum

        #region VRulerMinimum

        private double _vRulerMinimum = 0;

        #endregion //VRulerMinimum

        #region VRulerZoomRatio

        /// <summary>
        /// Factor per vertical zoom level.
        /// </summary>
        private double _vRulerZoomRatio = 2.0;

        #endregion //VRulerZoomRatio

        #region VRulerRatio

        /// <summary>
        /// Current vertical zoom; it is clamped so it never drops below 1.
        /// </summary>
        private double _vRulerRatio = 1.0;

        #endregion //VRulerRatio

        #region VRulerWriteableBitmap

        private WriteableBitmap _vRulerWriteableBitmap = null;
        /// <summary>
        /// Bitmap the vertical ruler image binds to.
        /// </summary>
        public WriteableBitmap VerticalRulerWriteableBitmap
        {
            get
            {
                return _vRulerWriteableBitmap;
            }
            set
            {
                if (_vRulerWriteableBitmap == value)
                    return;

                _vRulerWriteableBitmap = value;
                RaisePropertyChanged("VerticalRulerWriteableBitmap");
            }
        }

        #endregion //VRulerWriteableBitmap

        #region CpuLoadingVisibleDic

        /// <summary>
        /// Maps each semitone shift to whether its curve is drawn. DrawCpuLoadingWavs skips any
        /// shift that is missing from this map.
        /// </summary>
        private Dictionary<int, bool> _cpuLoadingVisibleDic = new Dictionary<int, bool>();

        #endregion //CpuLoadingVisibleDic

        #region CpuLoadingWavColorDic

        /// <summary>
        /// Curve colour per semitone shift. InitialCpuLoadingWavColors fills it for -12..12.
        /// </summary>
        private Dictionary<int, Color> _cpuLoadingWavColorDic = new Dictionary<int, Color>();

        #endregion //CpuLoadingWavColorDic

        #region WavPanelSize

        /// <summary>
        /// Plot bitmap size in pixels. The default is replaced by the control's actual size when it
        /// loads or resizes.
        /// </summary>
        private Size _wavPanelSize = new Size(556, 215);

        #endregion //WavPanelSize

        #region WavPanelMargin

        /// <summary>
        /// Inner padding of the plot. Curves and grid lie inside the size minus these margins, and
        /// that inner width also sets the horizontal pixel scale.
        /// </summary>
        private Thickness _wavPanelMargin = new Thickness(6, 6, 7, 7);

        #endregion //WavPanelMargin

        #region WavPanelWriteableBitmap

        private WriteableBitmap _wavPanelWriteableBitmap = null;
        /// <summary>
        /// Bitmap the plot image binds to.
        /// </summary>
        public WriteableBitmap WavPanelWriteableBitmap
        {
            get
            {
                return _wavPanelWriteableBitmap;
            }
            set
            {
                if (_wavPanelWriteableBitmap == value)
                    return;

                _wavPanelWriteableBitmap = value;
                RaisePropertyChanged("WavPanelWriteableBitmap");
            }
        }

        #endregion //WavPanelWriteableBitmap

        #region CursorLines

        private ObservableCollection<Line> _cursorLines = new ObservableCollection<Line>();
        /// <summary>
        /// Overlay lines drawn over the plot. ShowCursorLine fills it with one line, and leaving
        /// the panel clears it.
        /// </summary>
        public ObservableCollection<Line> WavPanelCursorLines
        {
            get
            {
                return _cursorLines;
            }
            set
            {
                if (_cursorLines == value)
                    return;

                _cursorLines = value;
                RaisePropertyChanged("WavPanelCursorLines");
            }
        }

        #endregion //CursorLines

        #region TextBlocks

        private ObservableCollection<TextBlock> _textBlocks = new ObservableCollection<TextBlock>();
        /// <summary>
        /// Overlay holding at most one coordinate readout, positioned with Canvas.Left and
        /// Canvas.Top by ShowCoordinate.
        /// </summary>
        public ObservableCollection<TextBlock> WavPanelTextBlocks
        {
            get
            {
                return _textBlocks;
            }
            set
            {
                if (_textBlocks == value)
                    return;

                _textBlocks = value;
                RaisePropertyChanged("WavPanelTextBlocks");
            }
        }

        #endregion //TextBlocks

        #region ContextMenu

        #region EnableContextMenu

        private bool _enableContextMenu = true;
        /// <summary>
        /// Enables the plot's context menu; it is set to false only when the menu would be empty.
        /// </summary>
        public bool EnableContextMenu
        {
            get
            {
                return _enableContextMenu;
            }
            set
            {
                if (_enableContextMenu == value)
                    return;

                _enableContextMenu = value;
                RaisePropertyChanged("EnableContextMenu");
            }
        }

        #endregion //EnableContextMenu

        #region MenuItems

        private ObservableCollection<MenuItem> _menuItems = new ObservableCollection<MenuItem>();
        /// <summary>
        /// Context-menu items: disable all, enable all, then one checkable item per shift.
        /// Item_Click parses each shift item's header back into its shift.
        /// </summary>
        public ObservableCollection<MenuItem> CpuLoadingWavMenuItems
        {
            get
            {
                return _menuItems;
            }
            set
            {
                if (_menuItems == value)
                    return;

                _menuItems = value;
                RaisePropertyChanged("CpuLoadingWavMenuItems");
            }
        }

        #endregion //MenuItems

        #endregion //ContextMenu

        #region HScrollBarValue

        /// <summary>
        /// Added to the panel height to size the vertical ruler, so the ruler also covers the
        /// scroll-bar row.
        /// </summary>
        private double _hScrollBarHeight = 18;
        private double _hScrollBarValue = 0;
        /// <summary>
        /// Horizontal scroll position, equal to _hRulerStartValue in ticks. Maximum is the last
        /// valid start tick and the viewport is the visible span; both are 0 at ratio 1.
        /// </summary>
        public double HScrollBarValue
        {
            get
            {
                return _hScrollBarValue;
            }
            set
            {
                if (_hScrollBarValue == value)
                    return;

                _hScrollBarValue = value;
                RaisePropertyChanged("HScrollBarValue");
            }
        }

        #endregion //HScrollBarValue

        #region HScrollBarMaximum

        private double _hScrollBarMaximum = 100.0;
        /// <summary>
        /// Largest start tick the scroll bar can reach: _hRulerMaximum minus the visible span.
        /// </summary>
        public double HScrollBarMaximum
        {
            get
            {
                return _hScrollBarMaximum;
            }
            set
            {
                if (_hScrollBarMaximum == value)
                    return;

                _hScrollBarMaximum = value;
                RaisePropertyChanged("HScrollBarMaximum");
            }
        }
        #endregion //HScrollBarMaximum

        #region HScrollBarViewportSize

        private double _hScrollBarViewportSize = 20.0;
        /// <summary>
        /// Visible tick span. It makes the thumb size proportional to the share of the range on
        /// screen.
        /// </summary>
        public double HScrollBarViewportSize
        {
            get
            {
                return _hScrollBarViewportSize;
            }
            set
            {
                if (_hScrollBarViewportSize == value)
                    return;

                _hScrollBarViewportSize = value;
                RaisePropertyChanged("HScrollBarViewportSize");
            }
        }
        #endregion //HScrollBarViewportSize

        #region VScrollBarWidth

        /// <summary>
        /// Added to the panel width to size the horizontal ruler.
        /// </summary>
        private double _vScrollBarWidth = 18;

        #endregion //VScrollBarWidth

        #region VScrollBarValue

        private double _vScrollBarValue = 0;
        /// <summary>
        /// Vertical scroll position counting down from the top: value = _vRulerMaximum -
        /// _vRulerStartValue, so 0 shows the top of the axis.
        /// </summary>
        public double VScrollBarValue
        {
            get
            {
                return _vScrollBarValue;
            }
            set
            {
                if (_vScrollBarValue == value)
                    return;
                _vScrollBarValue = value;
                RaisePropertyChanged("VScrollBarValue");
            }
        }

        #endregion //VScrollBarValue

        #region VScrollBarMaximum

        private double _vScrollBarMaximum = 100;
        /// <summary>
        /// Largest vertical scroll value: axis maximum minus the visible percent span.
        /// </summary>
        public double VScrollBarMaximum
        {
            get
            {
                return _vScrollBarMaximum;
            }
            set
            {
                if (_vScrollBarMaximum == value)
                    return;

                _vScrollBarMaximum = value;
                RaisePropertyChanged("VScrollBarMaximum");
            }
        }

        #endregion //VScrollBarMaximum

        #region VScrollBarViewportSize

        private double _vScrollBarViewportSize = 20;
        /// <summary>
        /// Visible percent span, used for the thumb size.
        /// </summary>
        public double VScrollBarViewportSize
        {
            get
            {
                return _vScrollBarViewportSize;
            }
            set
            {
                if (_vScrollBarViewportSize == value)
                    return;

                _vScrollBarViewportSize = value;
                RaisePropertyChanged("VScrollBarViewportSize");
            }
        }

        #endregion //VScrollBarViewportSize

        #region MaxCpuLoading

        private double _maxCpuLoading = 0;
        /// <summary>
        /// Peak CPU loading across every file in _midFiles for the selected shifts, truncated to
        /// two decimals.
        /// </summary>
        public double MaxCpuLoading
        {
            get
            {
                return _maxCpuLoading;
            }
            set
            {
                if (_maxCpuLoading == value)
                    return;

                _maxCpuLoading = value;
                RaisePropertyChanged("MaxCpuLoading");
            }
        }

        #endregion //MaxCpuLoading

        #region MaxCpuLoadingMidFileName

        private string _maxCpuLoadingMidFileName = string.Empty;
        /// <summary>
        /// Name of the file holding that peak. It is empty when no node above 0 was found.
        /// </summary>
        public string MaxCpuLoadingMidFileName
        {
            get
            {
                return _maxCpuLoadingMidFileName;
            }
            set
            {
                if (_maxCpuLoadingMidFileName == value)
                    return;

                _maxCpuLoadingMidFileName = value;
                RaisePropertyChanged("MaxCpuLoadingMidFileName");
            }
        }

        #endregion //MaxCpuLoadingMidFileName

        #region MaxCpuLoadingLocation

        private string _maxCpuLoadingLocation = string.Empty;
        /// <summary>
        /// Measure:beat:tick of that peak within its own file.
        /// </summary>
        public string MaxCpuLoadingLocation
        {
            get
            {
                return _maxCpuLoadingLocation;
            }
            set
            {
                if (_maxCpuLoadingLocation == value)
                    return;

                _maxCpuLoadingLocation = value;
                RaisePropertyChanged("MaxCpuLoadingLocation");
            }
        }

        #endregion //MaxCpuLoadingLocation

        #endregion //Property

        #region Command

        #region PreviousCommand

        private RelayCommand _previous;
        /// <summary>
        /// Each command is created on first read and cached, so the view always binds to one
        /// instance. Each one simply forwards to its Execute method.
        /// </summary>
        public RelayCommand PreviousCommand
        {
            get
            {
                return _previous
                    ?? (_previous = new RelayCommand(
                    () =>
                    {
                        ExecutePrevious();
                    }));
            }
        }

        #endregion //PreviousCommand

        #region NextCommand

        private RelayCommand _next;
        public RelayCommand NextCommand
        {
            get
            {
                return _next
                    ?? (_next = new RelayCommand(
                    () =>
                    {
                        ExecuteNext();
                    }));
            }
        }

        #endregion //NextCommand

        #region ZoomInHorizontalCommand

        private RelayCommand _zoomInHorizontally;
        public RelayCommand ZoomInHorizontallyCommand
        {
            get
            {
                return _zoomInHorizontally
                    ?? (_zoomInHorizontally = new RelayCommand(
                    () =>
                    {
                        ExecuteZoomInHorizontally();
                    }));
            }
        }

        #endregion //ZoomInHorizontalCommand

        #region ZoomOutHorizontalCommand

        private RelayCommand _zoomOutHorizontally;
        public RelayCommand ZoomOutHorizontallyCommand
        {
            get
            {
                return _zoomOutHorizontally
                    ?? (_zoomOutHorizontally = new RelayCommand(
                    () =>
                    {
                        ExecuteZoomOutHorizontally();
                    }));
            }
        }

        #endregion //ZoomOutHorizontalCommand

        #region ZoomInVerticalCommand

        private RelayCommand _zoomInVertically;
        public RelayCommand ZoomInVerticallyCommand
        {
            get
            {
                return _zoomInVertically
                    ?? (_zoomInVertically = new RelayCommand(
                    () =>
                    {
                        ExecuteZoomInVertically();
                    }));
            }
        }

        #endregion //ZoomInVerticalCommand

        #region ZoomOutVerticalCommand

        private RelayCommand _zoomOutVertically;
        public RelayCommand ZoomOutVerticallyCommand
        {
            get
            {
                return _zoomOutVertically
                    ?? (_zoomOutVertically = new RelayCommand(
                    () =>
                    {
                        ExecuteZoomOutVertically();
                    }));
            }
        }

        #endregion //ZoomOutVerticalCommand

        #region HRulerMbtScaleCommand

        private RelayCommand _hRulerMbtScale;
        /// <summary>
        /// The three scale commands only set HRulerScaleUnit; that property's setter does the
        /// redrawing.
        /// </summary>
        public RelayCommand HRulerMbtScaleCommand
        {
            get
            {
                return _hRulerMbtScale
                    ?? (_hRulerMbtScale = new RelayCommand(
                    () =>
                    {
                        ExecuteHRulerMbtScale();
                    }));
            }
        }

        #endregion //HRulerMbtScaleCommand

        #region HRulerMsScaleCommand

        private RelayCommand _hRulerMsScale;
        public RelayCommand HRulerMsScaleCommand
        {
            get
            {
                return _hRulerMsScale
                    ?? (_hRulerMsScale = new RelayCommand(
                    () =>
                    {
                        ExecuteHRulerMsScale();
                    }));
            }
        }

        #endregion //HRulerMsScaleCommand

        #region HRulerTickScaleCommand

        private RelayCommand _hRulerTickScale;
        public RelayCommand HRulerTickScaleCommand
        {
            get
            {
                return _hRulerTickScale
                    ?? (_hRulerTickScale = new RelayCommand(
                    () =>
                    {
                        ExecuteHRulerTickScale();
                    }));
            }
        }

        #endregion //HRulerTickScaleCommand

        #region HRulerLoadedCommand

        private RelayCommand<RoutedEventArgs> _hRulerLoaded;
        /// <summary>
        /// Generic commands receive the arguments of the routed event bound to them and pass them
        /// on unchanged to their handlers.
        /// </summary>
        public RelayCommand<RoutedEventArgs> HRulerLoadedCommand
        {
            get
            {
                return _hRulerLoaded
                    ?? (_hRulerLoaded = new RelayCommand<RoutedEventArgs>(
                    e =>
                    {
                        ExecuteHRulerLoaded(e);
                    }));
            }
        }

        #endregion //HRulerLoadedCommand

        #region HRulerMouseWheelCommand

        private RelayCommand<MouseWheelEventArgs> _hRulerMouseWheel;
        public RelayCommand<MouseWheelEventArgs> HRulerMouseWheelCommand
        {
            get
            {
                return _hRulerMouseWheel
                    ?? (_hRulerMouseWheel = new RelayCommand<MouseWheelEventArgs>(
                    e =>
                    {
                        ExecuteHRulerMouseWheel(e);
                    }));
            }
        }

        #endregion //HRulerMouseWheelCommand

        #region HRulerMouseDownCommand

        private RelayCommand<MouseButtonEventArgs> _hRulerMouseDown;
        public RelayCommand<MouseButtonEventArgs> HRulerMouseDownCommand
        {
            get
            {
                return _hRulerMouseDown
                    ?? (_hRulerMouseDown = new RelayCommand<MouseButtonEventArgs>(
                    e =>
                    {
                        ExecuteHRulerMouseDown(e);
                    }));
            }
        }

        #endregion //HRulerMouseDownCommand

        #region HRulerMouseMoveCommand

        private RelayCommand<MouseEventArgs> _hRulerMouseMove;
        public RelayCommand<MouseEventArgs> HRulerMouseMoveCommand
        {
            get
            {
                return _hRulerMouseMove
                    ?? (_hRulerMouseMove = new RelayCommand<MouseEventArgs>(
                    e =>
                    {
                        ExecuteHRulerMouseMove(e);
                    }));
            }
        }

        #endregion //HRulerMouseMoveCommand

        #region HRulerMouseUpCommand

        private RelayCommand<MouseButtonEventArgs> _hRulerMouseUp;
        public RelayCommand<MouseButtonEventArgs> HRulerMouseUpCommand
        {
            get
            {
                return _hRulerMouseUp
                    ?? (_hRulerMouseUp = new RelayCommand<MouseButtonEventArgs>(
                    e =>
                    {
                        ExecuteHRulerMouseUp(e);
                    }));
            }
        }
        #endregion //HRulerMouseUpCommand

        #region VRulerLoadedCommand

        private RelayCommand<RoutedEventArgs> _vRulerLoaded;
        public RelayCommand<RoutedEventArgs> VRulerLoadedCommand
        {
            get
            {
                return _vRulerLoaded
                    ?? (_vRulerLoaded = new RelayCommand<RoutedEventArgs>(
                    e =>
                    {
                        ExecuteVRulerLoaded(e);
                    }));
            }
        }

        #endregion //VRulerLoadedCommand

        #region VRulerMouseWheelCommand

        private RelayCommand<MouseWheelEventArgs> _vRulerMouseWheel;
        public RelayCommand<MouseWheelEventArgs> VRulerMouseWheelCommand
        {
            get
            {
                return _vRulerMouseWheel
                    ?? (_vRulerMouseWheel = new RelayCommand<MouseWheelEventArgs>(
                    e =>
                    {
                        ExecuteVRulerMouseWheel(e);
                    }));
            }
        }

        #endregion //VRulerMouseWheelCommand

        #region VRulerMouseDownCommand

        private RelayCommand<MouseButtonEventArgs> _vRulerMouseDown;
        public RelayCommand<MouseButtonEventArgs> VRulerMouseDownCommand
        {
            get
            {
                return _vRulerMouseDown
                    ?? (_vRulerMouseDown = new RelayCommand<MouseButtonEventArgs>(
                    e =>
                    {
                        ExecuteVRulerMouseDown(e);
                    }));
            }
        }
        #endregion //VRulerMouseDownCommand

        #region VRulerMouseMoveCommand

        private RelayCommand<MouseEventArgs> _vRulerMouseMove;
        public RelayCommand<MouseEventArgs> VRulerMouseMoveCommand
        {
            get
            {
                return _vRulerMouseMove
                    ?? (_vRulerMouseMove = new RelayCommand<MouseEventArgs>(
                    e =>
                    {
                        ExecuteVRulerMouseMove(e);
                    }));
            }
        }

        #endregion //VRulerMouseMoveCommand

        #region VRulerMouseUpCommand

        private RelayCommand<MouseButtonEventArgs> _vRulerMouseUp;
        public RelayCommand<MouseButtonEventArgs> VRulerMouseUpCommand
        {
            get
            {
                return _vRulerMouseUp
                    ?? (_vRulerMouseUp = new RelayCommand<MouseButtonEventArgs>(
                    e =>
                    {
                        ExecuteVRulerMouseUp(e);
                    }));
            }
        }

        #endregion //VRulerMouseUpCommand

        #region WavPanelLoadedCommand

        private RelayCommand<RoutedEventArgs> _wavPanelLoaded;
        public RelayCommand<RoutedEventArgs> WavPanelLoadedCommand
        {
            get
            {
                return _wavPanelLoaded
                    ?? (_wavPanelLoaded = new RelayCommand<RoutedEventArgs>(
                    e =>
                    {
                        ExecuteWavPanelLoaded(e);
                    }));
            }
        }

        #endregion //WavPanelLoadedCommand

        #region WavPanelSizeChangedCommand

        private RelayCommand<SizeChangedEventArgs> _wavPanelSizeChanged;
        public RelayCommand<SizeChangedEventArgs> WavPanelSizeChangedCommand
        {
            get
            {
                return _wavPanelSizeChanged
                    ?? (_wavPanelSizeChanged = new RelayCommand<SizeChangedEventArgs>(
                    e =>
                    {
                        ExecuteWavPanelSizeChanged(e);
                    }));
            }
        }

        #endregion

        #region WavPanelMouseWheelCommand

        private RelayCommand<MouseWheelEventArgs> _wavPanelMouseWheel;
        public RelayCommand<MouseWheelEventArgs> WavPanelMouseWheelCommand
        {
            get
            {
                return _wavPanelMouseWheel
                    ?? (_wavPanelMouseWheel = new RelayCommand<MouseWheelEventArgs>(
                    e =>
                    {
                        ExecuteWavPanelMouseWheel(e);
                    }));
            }
        }

        #endregion //WavPanelMouseWheelCommand

        #region WavPanelMouseDownCommand

        private RelayCommand<MouseButtonEventArgs> _wavPanelMouseDown;
        public RelayCommand<MouseButtonEventArgs> WavPanelMouseDownCommand
        {
            get
            {
                return _wavPanelMouseDown
                    ?? (_wavPanelMouseDown = new RelayCommand<MouseButtonEventArgs>(
                    e =>
                    {
                        ExecuteWavPanelMouseDown(e);
                    }));
            }
        }

        #endregion //WavPanelMouseDownCommand

        #region WavPanelMouseMoveCommand

        private RelayCommand<MouseEventArgs> _wavPanelMouseMove;
        public RelayCommand<MouseEventArgs> WavPanelMouseMoveCommand
        {
            get
            {
                return _wavPanelMouseMove
                    ?? (_wavPanelMouseMove = new RelayCommand<MouseEventArgs>(
                    e =>
                    {
                        ExecuteWavPanelMouseMove(e);
                    }));
            }
        }

        #endregion //WavPanelMouseMoveCommand

        #region WavPanelMouseUpCommand

        private RelayCommand<MouseButtonEventArgs> _wavPanelMouseUp;
        public RelayCommand<MouseButtonEventArgs> WavPanelMouseUpCommand
        {
            get
            {
                return _wavPanelMouseUp
                    ?? (_wavPanelMouseUp = new RelayCommand<MouseButtonEventArgs>(
                    e =>
                    {
                        ExecuteWavPanelMouseUp(e);
                    }));
            }
        }

        #endregion //WavPanelMouseUpCommand

        #region WavPanelMouseLeaveCommand 

        private RelayCommand<MouseEventArgs> _wavPanelMouseLeave;
        public RelayCommand<MouseEventArgs> WavPanelMouseLeaveCommand
        {
            get
            {
                return _wavPanelMouseLeave
                    ?? (_wavPanelMouseLeave = new RelayCommand<MouseEventArgs>(
                    e =>
                    {
                        ExecuteWavPanelMouseLeave(e);
                    }));
            }
        }

        #endregion //WavPanelMouseLeaveCommand 

        #region HScrollBarSizeChangedCommand

        private RelayCommand<SizeChangedEventArgs> _hScrollBarSizeChanged;
        public RelayCommand<SizeChangedEventArgs> HScrollBarSizeChangedCommand
        {
            get
            {
                return _hScrollBarSizeChanged
                    ?? (_hScrollBarSizeChanged = new RelayCommand<SizeChangedEventArgs>(
                    e =>
                    {
                        ExecuteHScrollBarSizeChanged(e);
                    }));
            }
        }

        #endregion //HScrollBarSizeChangedCommand

        #region HScrollBarScrollCommand

        private RelayCommand<ScrollEventArgs> _hScrollBarScroll;
        public RelayCommand<ScrollEventArgs> HScrollBarScrollCommand
        {
            get
            {
                return _hScrollBarScroll
                    ?? (_hScrollBarScroll = new RelayCommand<ScrollEventArgs>(
                    e =>
                    {
                        ExecuteHScrollBarScroll(e);
                    }));
            }
        }
        #endregion //HScrollBarScrollCommand

        #region VScrollBarSizeChangedCommand

        private RelayCommand<SizeChangedEventArgs> _vScrollBarSizeChanged;
        public RelayCommand<SizeChangedEventArgs> VScrollBarSizeChangedCommand
        {
            get
            {
                return _vScrollBarSizeChanged
                    ?? (_vScrollBarSizeChanged = new RelayCommand<SizeChangedEventArgs>(
                    e =>
                    {
                        ExecuteVScrollBarSizeChanged(e);
                    }));
            }
        }

        #endregion //VScrollBarSizeChangedCommand

        #region VScrollBarScrollCommand

        private RelayCommand<ScrollEventArgs> _vScrollBarScroll;
        public RelayCommand<ScrollEventArgs> VScrollBarScrollCommand
        {
            get
            {
                return _vScrollBarScroll
                    ?? (_vScrollBarScroll = new RelayCommand<ScrollEventArgs>(
                    e =>
                    {
                        ExecuteVScrollBarScroll(e);
                    }));
            }
        }
        #endregion //VScrollBarScrollCommand

        #endregion //Command

        #region Constructor

        /// <summary>
        /// Sets up a default state for use before Initialize: a single "0" pitch-shift item, a
        /// visibility map and menu for shift 0 only, the colour table, and three Bgra32 bitmaps at
        /// the default sizes.
        /// </summary>
        public CpuLoadingViewModel()
        {
            // _pitchShift is still 0 at this point, so only "0" is offered.
            InitializePitchShiftToolBar(_pitchShift);
            InitialCpuLoadingVisibleDic();
            InitialCpuLoadingWavColors();
            // Bgra32 has the same in-memory byte layout as GDI+ Format32bppArgb. That is what lets
            // the drawers wrap these back buffers in System.Drawing bitmaps and draw into them
            // directly.
            _hRulerWriteableBitmap = new WriteableBitmap((int)_hRulerSize.Width, (int)_hRulerSize.Height, 96, 96, PixelFormats.Bgra32, null);
            _vRulerWriteableBitmap = new WriteableBitmap((int)_vRulerSize.Width, (int)_vRulerSize.Height, 96, 96, PixelFormats.Bgra32, null);
            _wavPanelWriteableBitmap = new WriteableBitmap((int)_wavPanelSize.Width, (int)_wavPanelSize.Height, 96, 96, PixelFormats.Bgra32, null);
        }

        #endregion //Constructor
        
        #region Initialize

        /// <summary>
        /// Loads a set of files and a shift range, then fits and draws the chosen file. Call it
        /// before any handler that dereferences _midFile. When selectMidFile is null, midFiles must
        /// not be empty, because its first entry is taken.
        /// </summary>
        public void Initialize(List<MidFile> midFiles, int semitones, MidFile selectMidFile)
        {
            _midFiles = midFiles;
            _midFile = selectMidFile;
            if(_midFile == null)
            {
                // With no explicit selection, the first file in the list is used.
                _midFile = _midFiles[0];
            }

            if(_midFile != null)
            {
                MidFileName = Path.GetFileName(_midFile.FilePath);
            }
            // The map is rebuilt for -semitones..semitones with only shift 0 turned on. For
            // example, semitones 2 gives {-2:false, -1:false, 0:true, 1:false, 2:false}.
            _cpuLoadingVisibleDic.Clear();

            if (semitones > 0)
            {
                for (int i = -1 * semitones; i <= semitones; i++)
                {
                    if (i != 0)
                    {
                        _cpuLoadingVisibleDic.Add(i, false);
                    }
                    else
                    {
                        _cpuLoadingVisibleDic.Add(i, true);
                    }
                }
            }
            else
            {
                // A zero or negative range keeps only the unshifted curve.
                _cpuLoadingVisibleDic.Add(0, true);
            }

            // _pitchShift must be set before anything that later rebuilds lists from it.
            _pitchShift = semitones;
            // Resets the selection to "0" without running RefreshCpuLoadingWavs. It must run
            // before InitialCpuLoadingContent, which reads _pitchShiftItem.
            InitializePitchShiftToolBar(semitones);           
            // Fit first, then draw the rulers and panel, then compute the cross-file peak from the
            // selection just set.
            InitialCpuLoadingContent(_midFile);
            GenerateMidCpuLoading();
            RefreshMaxCpuLoadingInfo();
        }

        #endregion //Initialize

        #region OnPitchShiftItemChanged

        /// <summary>
        /// Applies a new pitch-shift selection. It rewrites the visibility map, finds the peak and
        /// the largest X of the curves now shown, refits both axes with zoom reset to 1, redraws,
        /// and refreshes the cross-file peak.
        /// </summary>
        private void RefreshCpuLoadingWavs()
        {
            double newMaximumY = 0;
            double newMaximumTickX = 0;
            double newMaximumX = 0;
            // "±N" shows every shift and takes the peak over all curves of the file.
            if (_pitchShiftItem.Contains("±"))
            {
                _cpuLoadingVisibleDic.Clear();
                int delta = -1 * _pitchShift;

                for (int i = delta; i <= _pitchShift; i++)
                {
                    // Every shift from -_pitchShift to _pitchShift is turned on.
                    _cpuLoadingVisibleDic.Add(i, true);
                }

                foreach (KeyValuePair<int, List<INode>> keyValuePair in _midFile.CpuLoadings)
                {
                    foreach (INode node in keyValuePair.Value)
                    {
                        // The strict > keeps the first node reached when several share the peak.
                        // newMaximumX separately tracks the largest abscissa, which becomes the
                        // horizontal range.
                        if (node.Ordinate > newMaximumY)
                        {
                            newMaximumY = node.Ordinate;
                            newMaximumTickX = node.Abscissa;
                        }

                        if (node.Abscissa > newMaximumX)
                        {
                            newMaximumX = node.Abscissa;
                        }
                    }
                }    
            }
            else
            {
                int semitones = 0;
                // Text that is neither "±N" nor an integer leaves the map, axes and drawing
                // unchanged.
                if (!int.TryParse(_pitchShiftItem, out semitones))
                    return;

                _cpuLoadingVisibleDic.Clear();
                int delta = -1 * _pitchShift;
                for (int i = delta; i <= _pitchShift; i++)
                {
                    // Only the selected shift stays visible; all others in the range are turned
                    // off.
                    if (i != semitones)
                    {
                        _cpuLoadingVisibleDic.Add(i, false);
                    }
                    else
                    {
                        _cpuLoadingVisibleDic.Add(i, true);
                    }
                }

                int shiftSemitones = Convert.ToInt32(_pitchShiftItem);
                foreach (KeyValuePair<int, List<INode>> keyValuePair in _midFile.CpuLoadings)
                {
                    // Only the curve keyed by the selected shift is scanned, and the loop stops as
                    // soon as that key is found.
                    if (keyValuePair.Key == shiftSemitones)
                    {
                        foreach (INode node in keyValuePair.Value)
                        {
                            if (node.Ordinate > newMaximumY)
                            {
                                newMaximumY = node.Ordinate;
                                newMaximumTickX = node.Abscissa;
                            }

                            if (node.Abscissa > newMaximumX)
                            {
                                newMaximumX = node.Abscissa;
                            }
                        }
                        break;
                    }
                }
            }

            // Truncates to two decimals: 87.456 becomes 8745.6, then 8745, then 87.45.
            CpuLoadingMaximum = (int)(newMaximumY * 100) / 100.0;

            MidiLocation location = _midFile.MidiDataBase.TickToLocation((long)newMaximumTickX);
            // The peak's tick is converted through the file's MIDI data and shown as
            // measure:beat:tick.
            CpuLoadingLocation = location.Measure + ":" + location.Beat + ":" + location.Tick;

            // Usable plot area inside the margins. With the default 556 x 215 panel and margins of
            // 6 and 7 this is 543 x 202.
            double realWidth = _wavPanelSize.Width - _wavPanelMargin.Left - _wavPanelMargin.Right;
            double realHeight = _wavPanelSize.Height - _wavPanelMargin.Top - _wavPanelMargin.Bottom;

            _hRulerRatio = 1.0;
            _hRulerStartValue = 0;
            // The horizontal range ends at the last node of the shown curves, not at the file's
            // total ticks as in InitialCpuLoadingContent.
            _hRulerMaximum = newMaximumX;

            // Takes a power of ten with one digit fewer than a tenth of the range. For 15360
            // ticks: a tenth is 1536 (4 digits), giving 1000 ticks per step, and 543 px then gives
            // about 35.35 px per step. A range under 10 ticks gives a step of 1.
            int hrulerValuePerScaleTemp = (int)(newMaximumX / 10);
            _hRulerValuePerScale = Math.Pow(10, hrulerValuePerScaleTemp.ToString().Length - 1);
            _hRulerPixelPerScale = realWidth / newMaximumX * _hRulerValuePerScale;

            // Peaks above 100 round up to the next multiple of 10, so 123.4 becomes 130. Peaks at
            // or below 100 are used as they are.
            if(newMaximumY > 100 && newMaximumY % 10 != 0)
            {
                newMaximumY = ((int)(newMaximumY / 10) + 1) * 10;
            }
            _vRulerMaximum = newMaximumY;
            _vRulerRatio = 1;
            // The top of the plot starts at the axis maximum, which is the fully zoomed-out view.
            _vRulerStartValue = newMaximumY;

            // Chooses a percent step whose spacing is taller than one label; see
            // GetVerticalDecimalDrawScale for the step sequence.
            DrawScaleProperties scalePropertiesTemp = GetVerticalDecimalDrawScale(realHeight, 0, newMaximumY, _timeBase);
            _vRulerPixelPerScale = scalePropertiesTemp.IntervalLength;
            _vRulerValuePerScale = scalePropertiesTemp.IntervalValue;

            // Both scroll bars collapse to zero because the refit shows the whole range.
            HScrollBarValue = 0;
            HScrollBarMaximum = 0;
            HScrollBarViewportSize = 0;

            VScrollBarValue = 0;
            VScrollBarMaximum = 0;
            VScrollBarViewportSize = 0;

            // Any readout on screen was computed on the old scale, so it is removed.
            _textBlocks.Clear();
            RaisePropertyChanged("WavPanelTextBlocks");

            // At ratio 1 only zooming in is offered, on both axes.
            _zoomInHorizontallyIsEnabled = true;
            _zoomOutHorizontallyIsEnabled = false;
            _zoomInVerticallyIsEnabled = true;
            _zoomOutVerticallyIsEnabled = false;
            RefreshZoomInOutStatus();
            GenerateMidCpuLoading();
            RefreshMaxCpuLoadingInfo();
        }

        #endregion //OnPitchShiftItemChanged

        #region RefreshMaxCpuLoadingInfo

        /// <summary>
        /// Finds the highest node among the selected shifts across every file in _midFiles, and
        /// publishes its value, file name and location. It is reached only with "±N" or an integer
        /// selection, since RefreshCpuLoadingWavs returns early for other text.
        /// </summary>
        private void RefreshMaxCpuLoadingInfo()
        {
            List<int> shiftSemitonesList = new List<int>();
            if (_pitchShiftItem.Contains("±"))
            {
                string sss = _pitchShiftItem;
                int tempIndex = sss.IndexOf("±");
                // Removing the "±" character leaves N: "±3" becomes 3, which covers shifts -3..3.
                int semitones = Convert.ToInt32(sss.Remove(tempIndex, 1));
                int delta = -1 * semitones;

                for (int i = delta; i <= semitones; i++)
                {
                    shiftSemitonesList.Add(i);
                }
            }
            else
            {
                int semitones = Convert.ToInt32(_pitchShiftItem);
                shiftSemitonesList.Add(semitones);
            }
            
            MidFile targetMidFile = null;
            double maximumY = 0;
            double maximumTickX = 0;
            // The strict > keeps the first match among equal peaks, in order of shifts and then
            // files.
            foreach (int shiftSemitones in shiftSemitonesList)
            {                
                foreach (MidFile midFile in _midFiles)
                {
                    foreach (KeyValuePair<int, List<INode>> keyValuePair in midFile.CpuLoadings)
                    {
                        if (keyValuePair.Key == shiftSemitones)
                        {
                            foreach (INode node in keyValuePair.Value)
                            {
                                if (node.Ordinate > maximumY)
                                {
                                    maximumY = node.Ordinate;
                                    maximumTickX = node.Abscissa;
                                    targetMidFile = midFile;
                                }
                            }
                            // Curve keys are unique, so scanning one file stops once the matching
                            // key is found.
                            break;
                        }
                    }
                }
            }
            MaxCpuLoading = (int)(maximumY * 100) / 100.0;
            // If no matching curve had a node above 0, the file name and location are cleared.
            if (targetMidFile == null)
            {
                MaxCpuLoadingMidFileName = MaxCpuLoadingLocation = string.Empty;
                return;
            }
            MaxCpuLoadingMidFileName = Path.GetFileName(targetMidFile.FilePath);

            MidiLocation location = targetMidFile.MidiDataBase.TickToLocation((long)maximumTickX);
            MaxCpuLoadingLocation = location.Measure + ":" + location.Beat + ":" + location.Tick;
        }

        #endregion //RefreshMaxCpuLoadingInfo

        #region RefreshZoomInOutStatus

        /// <summary>
        /// Raises change notices for all four zoom flags. Callers write these flags through their
        /// fields, not through the setters.
        /// </summary>
        private void RefreshZoomInOutStatus()
        {
            RaisePropertyChanged("ZoomInHorizontallyIsEnabled");
            RaisePropertyChanged("ZoomOutHorizontallyIsEnabled");
            RaisePropertyChanged("ZoomInVerticallyIsEnabled");
            RaisePropertyChanged("ZoomOutVerticallyIsEnabled");
        }

        #endregion //RefreshZoomInOutStatus

        #region Initial Pitch Shift

        /// <summary>
        /// Rebuilds the selector items. For N = 2 they are "±2", "2", "1", "0", "-1", "-2"; for N
        /// of 0 or less there is just "0".
        /// </summary>
        private void InitializePitchShiftToolBar(int pitchShift)
        {           
            _pitchShiftItems.Clear();

            if (pitchShift > 0)
            {
                int delta = -1 * pitchShift;

                string pitchShiftAll = "±" + pitchShift.ToString();
                _pitchShiftItems.Add(pitchShiftAll);

                for (int i = pitchShift; i >= delta; i--)
                {
                    string pitchShiftOne = i.ToString();
                    _pitchShiftItems.Add(pitchShiftOne);
                }
            }
            else
            {
                _pitchShiftItems.Add("0");
            }            
            // The selection is reset through the field so the setter's RefreshCpuLoadingWavs does
            // not run. The notices are raised by hand just below.
            _pitchShiftItem = "0";

            RaisePropertyChanged("PitchShiftItems");
            RaisePropertyChanged("PitchShiftItem");
            RefreshZoomInOutStatus();
        }

        #endregion //Initial Pitch Shift

        #region Initial CpuLoading Visibles

        /// <summary>
        /// Builds a new visibility map with every shift in -_pitchShift.._pitchShift turned on. It
        /// also builds a context menu with the two bulk items followed by one checked item per
        /// shift.
        /// </summary>
        private void InitialCpuLoadingVisibleDic()
        {
            _cpuLoadingVisibleDic = new Dictionary<int, bool>();

            // The collection is replaced rather than cleared, so the notice at the end makes the
            // view bind to the new instance.
            _menuItems = new ObservableCollection<MenuItem>();
            MenuItem disableAllMenuItem = CreateDisableAllMenuItem();
            MenuItem enableAllMenuItem = CreateEnableAllMenuItem();
            _menuItems.Add(disableAllMenuItem);
            _menuItems.Add(enableAllMenuItem);

            int delta = -1 * _pitchShift;
            for (int shiftSemitones = delta; shiftSemitones <= _pitchShift; shiftSemitones++)
            {
                _cpuLoadingVisibleDic.Add(shiftSemitones, true);
                MenuItem menuItem = CreatePitchShiftMenuItem(shiftSemitones);
                _menuItems.Add(menuItem);
            }

            // The two bulk items are always added here, so this branch always ends with the menu
            // enabled.
            if(_menuItems.Count <= 0)
            {
                _enableContextMenu = false;
            }
            else
            {
                _enableContextMenu = true;
            }

            RaisePropertyChanged("CpuLoadingWavMenuItems");
            RaisePropertyChanged("EnableContextMenu");
        }

        #endregion //Initial CpuLoading Visibles

        #region Initial CPU Loading Wav Colors

        /// <summary>
        /// Assigns a fixed colour to every shift from -12 to 12. DrawCpuLoadingWavs looks colours
        /// up with the indexer, so every visible shift it draws must be one of these keys.
        /// </summary>
        private void InitialCpuLoadingWavColors()
        {
            _cpuLoadingWavColorDic = new Dictionary<int, Color>();

            _cpuLoadingWavColorDic.Add(0, System.Drawing.Color.Blue);
            _cpuLoadingWavColorDic.Add(12, System.Drawing.Color.Aqua);
            _cpuLoadingWavColorDic.Add(11, System.Drawing.Color.Aquamarine);
            _cpuLoadingWavColorDic.Add(10, System.Drawing.Color.Brown);
            _cpuLoadingWavColorDic.Add(9, System.Drawing.Color.Cyan);
            _cpuLoadingWavColorDic.Add(8, System.Drawing.Color.ForestGreen);
            _cpuLoadingWavColorDic.Add(7, System.Drawing.Color.Fuchsia);
            _cpuLoadingWavColorDic.Add(6, System.Drawing.Color.LightGreen);
            _cpuLoadingWavColorDic.Add(5, System.Drawing.Color.Indigo);
            _cpuLoadingWavColorDic.Add(4, System.Drawing.Color.Khaki);
            _cpuLoadingWavColorDic.Add(3, System.Drawing.Color.LightBlue);
            _cpuLoadingWavColorDic.Add(2, System.Drawing.Color.LightPink);
            _cpuLoadingWavColorDic.Add(1, System.Drawing.Color.Green);
            _cpuLoadingWavColorDic.Add(-12, System.Drawing.Color.Lime);
            _cpuLoadingWavColorDic.Add(-11, System.Drawing.Color.Maroon);
            _cpuLoadingWavColorDic.Add(-10, System.Drawing.Color.MidnightBlue);
            _cpuLoadingWavColorDic.Add(-9, System.Drawing.Color.MistyRose);
            _cpuLoadingWavColorDic.Add(-8, System.Drawing.Color.Navy);
            _cpuLoadingWavColorDic.Add(-7, System.Drawing.Color.Orange);
            _cpuLoadingWavColorDic.Add(-6, System.Drawing.Color.Purple);
            _cpuLoadingWavColorDic.Add(-5, System.Drawing.Color.RoyalBlue);
            _cpuLoadingWavColorDic.Add(-4, System.Drawing.Color.SeaGreen);
            _cpuLoadingWavColorDic.Add(-3, System.Drawing.Color.SkyBlue);
            _cpuLoadingWavColorDic.Add(-2, System.Drawing.Color.SpringGreen);
            _cpuLoadingWavColorDic.Add(-1, System.Drawing.Color.Red);
        }

        #endregion //Initial CPU Loading Wav Colors

        #region CreateToggleButton
        /// <summary>
        /// 建立免轉調按鈕
        /// </summary>
        /// <param name="name"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        private ToggleButton CreateToggleButton(string name, string text)
        {
            // The name carries the button's index, which ToggleButton_Click parses back into a
            // shift.
            ToggleButton toggleButton = new ToggleButton
            {
                Name = name,
                Content = text
            };
            toggleButton.Click += ToggleButton_Click;

            return toggleButton;
        }

        #endregion //CreateToggleButton

        #region ToggleButton_Click
        /// <summary>
        /// 免轉調按鈕click事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton toggleButton = sender as ToggleButton;
            if (toggleButton == null) return;

            int toggleButtonIndex = 0;
            // Names are "toggleButton" + (shift + _pitchShift), so subtracting _pitchShift gives
            // back the shift. With _pitchShift 3, "toggleButton0" gives 0 - 3 = -3. Names that do
            // not parse, or shifts missing from the map, change nothing.
            if (int.TryParse(toggleButton.Name.Replace("toggleButton", ""), out toggleButtonIndex))
            {
                toggleButtonIndex = toggleButtonIndex - _pitchShift;
                if (_cpuLoadingVisibleDic.ContainsKey(toggleButtonIndex))
                {
                    // The buttons are created without IsThreeState, so IsChecked has a value after
                    // a click.
                    _cpuLoadingVisibleDic[toggleButtonIndex] = toggleButton.IsChecked.Value;
                }
            }

            // Only the panel is redrawn, because the rulers do not depend on which curves are
            // visible.
            GenerateWavPanelContent();
        }

        #endregion //ToggleButton_Click

        #region CreateButton

        /// <summary>
        /// Builds the icon button that turns every curve on. Button_Click recognises it by its name
        /// prefix "enableAll".
        /// </summary>
        private Button CreateEnableAllButton()
        {
            Image image = new Image();
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri("../Images/Toolbar/Tick.png", UriKind.Relative);
            bitmapImage.EndInit();
            image.Height = 16;
            image.Width = 16;
            image.Stretch = Stretch.Fill;
            image.Source = bitmapImage;

            Button button = new Button
            {
                Content = image,
                Name = "enableAllButton",
                ToolTip = "Enable All"
            };

            button.Click += Button_Click;
            return button;
        }

        /// <summary>
        /// Builds the icon button that turns every curve off. Button_Click recognises it by its
        /// name prefix "disableAll".
        /// </summary>
        private Button CreateDisableAllButton()
        {
            Image image = new Image();
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri("../Images/Toolbar/Close.png", UriKind.Relative);
            bitmapImage.EndInit();
            image.Height = 16;
            image.Width = 16;
            image.Stretch = Stretch.Fill;
            image.Source = bitmapImage;

            Button button = new Button
            {
                Content = image,
                Name = "disableAllButton",
                ToolTip = "Disable All"
            };

            button.Click += Button_Click;
            return button;
        }
        #endregion

        #region InitializeToolBar
        /// <summary>
        /// 初始化免轉調的ToolBar
        /// </summary>
        /// <param name="pitchShift">轉調</param>
        private void InitializeToolBar(int pitchShift)
        {
            // Rebuilds the toolbar: the two bulk buttons, then, for N of 0 or more, a separator, a
            // caption and checked toggle buttons for -N..N.
            _toolbarItems.Clear();

            Button enableAllButton = CreateEnableAllButton();
            Button disableAllButton = CreateDisableAllButton();
            _toolbarItems.Add(enableAllButton);
            _toolbarItems.Add(disableAllButton);

            if (pitchShift >= 0)
            {
                Separator separator = new Separator
                {
                    Background = System.Windows.Media.Brushes.Gray
                };
                _toolbarItems.Add(separator);

                TextBlock textBlock = new TextBlock
                {
                    FontWeight = FontWeights.Bold,
                    Text = "Pitch Shift : ",
                    VerticalAlignment = VerticalAlignment.Center
                };
                _toolbarItems.Add(textBlock);

                int delta = -1 * pitchShift;
                for (int shiftSemitones = delta; shiftSemitones <= pitchShift; shiftSemitones++)
                {
                    // The index in the name is shift + N, so it is never negative. For example,
                    // shift -2 with N 2 is named "toggleButton0".
                    string toggleButtonName = "toggleButton" + (shiftSemitones + pitchShift).ToString();
                    ToggleButton tglButton = CreateToggleButton(toggleButtonName, shiftSemitones.ToString());
                    tglButton.Width = 26;
                    tglButton.IsChecked = true;
                    tglButton.ToolTip = "Pitch Shift : " + shiftSemitones.ToString() + " semitones";

                    _toolbarItems.Add(tglButton);
                }
            }

            RaisePropertyChanged("ToolBarItems");
        }
        #endregion //InitializeToolBar

        #region Button_Click
        /// <summary>
        /// 免轉調按鈕click事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Bulk toolbar action: sets every entry in the visibility map, mirrors the state onto
            // every toggle button, and redraws the panel.
            Button button = sender as Button;
            if (button == null) return;

            if (button.Name.StartsWith("enableAll"))
            {
                // The keys are copied first, so the values are not written while the dictionary's
                // Keys collection is being enumerated.
                List<int> keys = new List<int>();
                foreach(int key in _cpuLoadingVisibleDic.Keys)
                {
                    keys.Add(key);
                }

                foreach(int key in keys)
                {
                    _cpuLoadingVisibleDic[key] = true;
                }
                keys.Clear();
                keys = null;

                // Setting IsChecked in code does not raise the buttons' Click event, so
                // ToggleButton_Click does not run for each one.
                for (int i = 0; i < _toolbarItems.Count; i++)
                {
                    FrameworkElement frameworkElement = _toolbarItems[i];
                    if (frameworkElement is ToggleButton)
                    {
                        (frameworkElement as ToggleButton).IsChecked = true;
                    }
                }
            }
            else if (button.Name.StartsWith("disableAll"))
            {
                List<int> keys = new List<int>();
                foreach (int key in _cpuLoadingVisibleDic.Keys)
                {
                    keys.Add(key);
                }

                foreach (int key in keys)
                {
                    _cpuLoadingVisibleDic[key] = false;
                }
                keys.Clear();
                keys = null;

                for (int i = 0; i < _toolbarItems.Count; i++)
                {
                    FrameworkElement frameworkElement = _toolbarItems[i];
                    if (frameworkElement is ToggleButton)
                    {
                        (frameworkElement as ToggleButton).IsChecked = false;
                    }
                }
            }

            // Redraws the panel once, whichever button was pressed.
            GenerateWavPanelContent();
        }
        #endregion //Button_Click

        #region Initial Menu Item

        /// <summary>
        /// Bulk items are recognised by Name in Item_Click, because their headers are not numbers.
        /// </summary>
        private MenuItem CreateDisableAllMenuItem()
        {
            MenuItem menuItem = new MenuItem
            {
                Header = "Disable All",
                Name = "disableAllMenuItem"
            };
            menuItem.Click += Item_Click;

            return menuItem;
        }

        private MenuItem CreateEnableAllMenuItem()
        {
            MenuItem menuItem = new MenuItem
            {
                Header = "Enable All",
                Name = "enableAllMenuItem"
            };
            menuItem.Click += Item_Click;

            return menuItem;
        }

        /// <summary>
        /// The item is checkable, so WPF toggles IsChecked before Click. Item_Click then copies the
        /// new state into the visibility map.
        /// </summary>
        private MenuItem CreatePitchShiftMenuItem(int shiftSemitones)
        {
            MenuItem menuItem = new MenuItem
            {
                Header = shiftSemitones.ToString(),
                IsCheckable = true,
                IsChecked = true
            };
            menuItem.Click += Item_Click;

            return menuItem;
        }
        #endregion //Initial Menu Item

        #region Item_Click

        /// <summary>
        /// Handles every context-menu item. A numeric header toggles that shift from the item's new
        /// check state. Otherwise the enable-all or disable-all item sets every shift and syncs the
        /// check marks of the other items.
        /// </summary>
        private void Item_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = e.Source as MenuItem;
            if (menuItem != null)
            {
                int toggleButtonIndex = 0;
                // A header that parses as an integer is a shift item. Shifts missing from the map
                // are ignored.
                if (int.TryParse(menuItem.Header.ToString(), out toggleButtonIndex))
                {
                    if (_cpuLoadingVisibleDic.ContainsKey(toggleButtonIndex))
                    {
                        _cpuLoadingVisibleDic[toggleButtonIndex] = menuItem.IsChecked;
                    }
                }
                else
                {
                    // The owning ContextMenu is found with the utility's TryFindParent. If it is
                    // not found, only the map changes and the check marks stay as they were.
                    var parentMenu = Q_Midi.Utility.UiUtility.TryFindParent<ContextMenu>(menuItem);
                    if (menuItem.Name == "enableAllMenuItem")
                    {
                        // The keys are copied before the values are written, for the same reason
                        // as in Button_Click.
                        List<int> keys = new List<int>();
                        foreach (int key in _cpuLoadingVisibleDic.Keys)
                        {
                            keys.Add(key);
                        }

                        foreach (int key in keys)
                        {
                            _cpuLoadingVisibleDic[key] = true;
                        }
                        keys.Clear();
                        keys = null;

                        if (parentMenu != null)
                        {
                            foreach (MenuItem item in parentMenu.Items)
                            {
                                // The bulk items are skipped, and every other item is treated as a
                                // shift item.
                                if (item.Name == "enableAllMenuItem" || item.Name == "disableAllMenuItem")
                                    continue;
                                item.IsChecked = true;
                            }
                        }
                    }
                    else if (menuItem.Name == "disableAllMenuItem")
                    {
                        List<int> keys = new List<int>();
                        foreach (int key in _cpuLoadingVisibleDic.Keys)
                        {
                            keys.Add(key);
                        }

                        foreach (int key in keys)
                        {
                            _cpuLoadingVisibleDic[key] = false;
                        }
                        keys.Clear();
                        keys = null;

                        if (parentMenu != null)
                        {
                            foreach (MenuItem item in parentMenu.Items)
                            {
                                if (item.Name == "enableAllMenuItem" || item.Name == "disableAllMenuItem")
                                    continue;
                                item.IsChecked = false;
                            }
                        }
                    }
                }

                // The panel is redrawn for any item raised by a MenuItem.
                GenerateWavPanelContent();
            }
        }
        #endregion //Item_Click

        #region HorizontalZoomInOut
        /// <summary>
        /// 依特定位置進行水平放大/縮小
        /// </summary>
        /// <param name="privot">放大/縮小的標準位置</param>
        /// <param name="zoomLevel">放大/縮小倍率</param>
        private void HorizontalZoomInOut(double privot, int zoomLevel)
        {
            // A zoom level of 0 changes nothing.
            if (zoomLevel == 0)
                return;

            // Usable ruler width: 610 - 42 - 25 = 543 px with the defaults.
            double hRulerActualWidth = _hRulerSize.Width - _hRulerMargin.Left - _hRulerMargin.Right;

            double zoomTemp = 1;
            if (zoomLevel > 0)
            {
                // Each level multiplies the ratio by _hRulerZoomRatio. Ratio 1 at level 1 gives 2,
                // ratio 4 at level -1 gives 2, and level 2 (two wheel notches) multiplies by 4.
                zoomTemp = _hRulerRatio * Math.Pow(_hRulerZoomRatio, zoomLevel);
            }
            else
            {
                zoomTemp = _hRulerRatio * Math.Pow(_hRulerZoomRatio, zoomLevel);
                // Zooming out never goes below the fitted view.
                if (zoomTemp < 1)
                {
                    zoomTemp = 1.0;
                }
            }

            // The new start keeps the pivot tick at the same pixel. With range 15360, 1000 ticks
            // per 35.35 px and pivot 7680 at ratio 1, posX is 42 + 271.5. At ratio 2 the start
            // becomes 7680 - 271.5 / 70.7 x 1000 = 3840, so ticks 3840..11520 are shown.
            double posX = TickToPosX(privot);
            double startValueTemp = privot - (posX - _hRulerMargin.Left) / (_hRulerPixelPerScale * zoomTemp) * _hRulerValuePerScale;
            // At ratio 1 the start is pinned to 0 so the full range is shown.
            if (zoomTemp <= 1)
            {
                zoomTemp = 1.0;
                startValueTemp = 0;
            }
            else
            {
                if (startValueTemp < 0)
                {
                    startValueTemp = 0;
                }
                // Tick span visible at the new ratio. The start is clamped so the view never runs
                // past _hRulerMaximum.
                double visibleOffset = hRulerActualWidth / (_hRulerPixelPerScale * zoomTemp) * _hRulerValuePerScale;
                if (startValueTemp > _hRulerMaximum - visibleOffset)
                {
                    startValueTemp = _hRulerMaximum - visibleOffset;
                }
            }

            _hRulerRatio = zoomTemp;
            _hRulerStartValue = startValueTemp;

            // The scroll bar mirrors the start tick. Its maximum is the last valid start and its
            // viewport is the visible span, which sizes the thumb proportionally.
            HScrollBarValue = startValueTemp;
            if (_hRulerRatio > 1)
            {
                double visibleOffset = GetVisibleOffset();
                HScrollBarViewportSize = visibleOffset;
                HScrollBarMaximum = _hRulerMaximum - visibleOffset;
            }
            else
            {
                HScrollBarMaximum = 0;
                HScrollBarViewportSize = 0;
            }

            // The ruler is drawn first and then the panel; both read the new start and ratio.
            GenerateHRulerContent();
            GenerateWavPanelContent();

            if (_hRulerRatio <= 1)
            {
                _zoomInHorizontallyIsEnabled = true;
                _zoomOutHorizontallyIsEnabled = false;
            }
            else
            {
                // Zoom-in is turned off once one tick would span more than the whole usable ruler
                // width (over 543 px per tick with the defaults).
                if (_hRulerPixelPerScale * zoomTemp / _hRulerValuePerScale > hRulerActualWidth / 1)
                {
                    _zoomInHorizontallyIsEnabled = false;
                    _zoomOutHorizontallyIsEnabled = true;
                }
                else
                {
                    _zoomInHorizontallyIsEnabled = true;
                    _zoomOutHorizontallyIsEnabled = true;
                }
            }

            RefreshZoomInOutStatus();
        }

        #endregion //HorizontalZoomInOut

        #region VerticalZoomInOut
        /// <summary>
        /// 依特定位置進行垂直放大/縮小
        /// </summary>
        /// <param name="privot">放大/縮小的標準位置</param>
        /// <param name="zoomLevel">放大/縮小倍率</param>
        private void VerticalZoomInOut(double privot, int zoomLevel)
        {
            // A zoom level of 0 changes nothing.
            if (zoomLevel == 0)
                return;

            // Usable ruler height: 233 - 6 - 25 = 202 px with the defaults.
            double vRulerActualHeight = _vRulerSize.Height - _vRulerMargin.Top - _vRulerMargin.Bottom;

            // Same factor per level as the horizontal zoom, clamped to ratio 1.
            double zoomTemp = _vRulerRatio * Math.Pow(_vRulerZoomRatio, zoomLevel);

            if (zoomTemp < 1)
            {
                zoomTemp = 1;
            }

            // Keeps the pivot percentage at its pixel, then rounds the top to a whole percent.
            // With the fitted 20.2 px per 10 % and pivot 50: posY = 6 + 101, the new top is 50 +
            // 101 / 40.4 x 10 = 75, and the span is 50, so 25..75 is shown.
            double posY = PercentageToPosY(privot);
            double startValueTemp = privot + (posY - _vRulerMargin.Top) / (_vRulerPixelPerScale * zoomTemp) * _vRulerValuePerScale;
            startValueTemp = AlignToUnit(startValueTemp, 1);
            double visibleOffset = vRulerActualHeight / (_vRulerPixelPerScale * zoomTemp) * _vRulerValuePerScale;
            // Clamped so the top stays at or below the maximum and the bottom at or above the
            // minimum.
            if (startValueTemp > _vRulerMaximum)
            {
                startValueTemp = _vRulerMaximum;
            }
            else if (startValueTemp <= _vRulerMinimum + visibleOffset)
            {
                startValueTemp = _vRulerMinimum + visibleOffset;
            }

            _vRulerRatio = zoomTemp;
            _vRulerStartValue = startValueTemp;

            // The scroll value counts down from the top: maximum 100 with top 75 gives 25.
            VScrollBarValue = _vRulerMaximum - startValueTemp;
            if (_vRulerRatio > 1)
            {
                double visibleOffset2 = GetVerticalVisibleOffset();
                VScrollBarViewportSize = visibleOffset2;
                VScrollBarMaximum = _vRulerMaximum - visibleOffset2;
            }
            else
            {
                VScrollBarMaximum = 0;
                VScrollBarViewportSize = 0;
            }

            GenerateVRulerContent();
            GenerateWavPanelContent();

            if (_vRulerRatio <= 1)
            {
                _zoomInVerticallyIsEnabled = true;
                _zoomOutVerticallyIsEnabled = false;
            }
            else
            {
                // Zoom-in stops once one percent takes more than a third of the ruler height. With
                // 20.2 px per 10 % and a height of 233, that happens at ratio 64.
                if ((_vRulerPixelPerScale * zoomTemp) / _vRulerValuePerScale > _vRulerSize.Height / 3)
                {
                    _zoomInVerticallyIsEnabled = false;
                    _zoomOutVerticallyIsEnabled = true;
                }
                else
                {
                    _zoomInVerticallyIsEnabled = true;
                    _zoomOutVerticallyIsEnabled = true;
                }
            }

            RefreshZoomInOutStatus();
        }

        #endregion //VerticalZoomInOut

        #region ShowCoordinate

        /// <summary>
        /// Builds the single readout for a pointer position. It clamps the tick and percentage into
        /// the ruler ranges, formats them in the current unit, and places the text beside the
        /// pointer, flipping to the other side near the panel edges.
        /// </summary>
        private void ShowCoordinate(System.Windows.Point pt, double tick, double percentage)
        {
            if (tick < _hRulerMinimum)
            {
                tick = _hRulerMinimum;
            }
            else if (tick > _hRulerMaximum)
            {
                tick = _hRulerMaximum;
            }

            if (percentage < _vRulerMinimum)
            {
                percentage = _vRulerMinimum;
            }
            else if (percentage > _vRulerMaximum)
            {
                percentage = _vRulerMaximum;
            }

            _textBlocks.Clear();
            TextBlock textBlockTemp = null;            

            // The percentage is shown as a whole number; exact halves round down, see AlignToUnit.
            double percentageTemp = AlignToUnit(percentage, 1);

            if (percentageTemp > _vRulerMaximum)
            {
                percentageTemp = _vRulerMaximum;
            }
            else if (percentageTemp < _vRulerMinimum)
            {
                percentageTemp = _vRulerMinimum;
            }

            switch (_hRulerScaleUnit)
            {
                // The MBT and Time formats need the file's MIDI data. Without it, no readout is
                // added.
                case MidScaleUnit.MBT:
                {
                    if (_midFile != null && _midFile.MidiDataBase != null)
                    {
                        MidiLocation location = _midFile.MidiDataBase.TickToLocation((long)tick);
                        // Gives text such as "45% @ 3:2:120".
                        string mbt = percentageTemp + "% @ " + location.Measure + ":" + location.Beat + ":" + location.Tick;
                        textBlockTemp = new TextBlock { Text = mbt };
                    }
                }
                break;
                case MidScaleUnit.Tick:
                {
                    // The Tick format prints the tick, which the caller has already rounded to a
                    // whole tick.
                    string tickText = tick + "ticks, " + percentageTemp.ToString() + "%";
                    textBlockTemp = new TextBlock { Text = tickText };
                }
                break;
                case MidScaleUnit.Time:
                {
                    if (_midFile != null && _midFile.MidiDataBase != null)
                    {
                        // The Time format converts the tick to milliseconds and rounds to a whole
                        // millisecond.
                        double timeTemp = _midFile.MidiDataBase.CalculateTickToTime((long)tick);
                        timeTemp = AlignToUnit(timeTemp, 1);
                        string time = timeTemp.ToString();
                        textBlockTemp = new TextBlock { Text = time + "ms, " + percentageTemp.ToString() + "%" };
                    }
                }
                break;
            }

            if (textBlockTemp != null)
            {
                _textBlocks.Add(textBlockTemp);

                // The readout is placed 10 px right of and 16 px below the pointer.
                double leftTemp = pt.X + 10;
                double topTemp = pt.Y + 16;

                SizeF size = GetWavPanelStringSize(textBlockTemp.Text);

                // It flips left when it would overflow: pointer X 500 with text 80 px wide on a
                // 556 px panel gives 510 + 80 > 556, so left becomes 420.
                if (leftTemp + size.Width > _wavPanelSize.Width)
                {
                    leftTemp = pt.X - size.Width;
                }

                // It flips above the pointer in the same way when it would pass the bottom edge.
                if (topTemp + size.Height > _wavPanelSize.Height)
                {
                    topTemp = pt.Y - size.Height;
                }

                Canvas.SetLeft(textBlockTemp, leftTemp);
                Canvas.SetTop(textBlockTemp, topTemp);
            }
            // This notice is raised even when nothing was added, so a cleared readout disappears.
            RaisePropertyChanged("WavPanelTextBlocks");
        }

        #endregion //ShowCoordinate

        #region ShowCursorLine
        /// <summary>
        /// Replaces the overlay with one red, full-height vertical line. Its X is
        /// WavPanelTickToPosX of the argument.
        /// </summary>
        private void ShowCursorLine(double ms)
        {
            _cursorLines.Clear();
            double xPos = WavPanelTickToPosX(ms);
            Line line = new Line
            {
                Stroke = System.Windows.Media.Brushes.Red,
                StrokeThickness = 1,
                X1 = xPos,
                X2 = xPos,
                Y2 = _wavPanelSize.Height
            };
            _cursorLines.Add(line);

            RaisePropertyChanged("WavPanelCursorLines");
        }
        #endregion //ShowCursorLine

        #region ShowMidCpuLoading
        /// <summary>
        /// 進行呈現CPU Loading的將作檔
        /// </summary>
        /// <param name="midFile">待呈現CPU Loading的將作檔</param>
        private void ShowMidCpuLoading(MidFile midFile)
        {
            // Switches the plotted file, refits both axes to it and redraws. The cross-file peak
            // is not recomputed, because it depends only on _midFiles and the selection, and
            // neither changes here.
            _midFile = midFile;
            if (_midFile != null)
            {
                MidFileName = Path.GetFileName(_midFile.FilePath);
            }            
            InitialCpuLoadingContent(_midFile);
            GenerateMidCpuLoading();
        }
        #endregion //ShowMidCpuLoading

        #region ExecutePrevious
        /// <summary>
        /// 呈現CPU Loading的前一個將作檔
        /// </summary>
        private void ExecutePrevious()
        {
            // There is nothing to switch to with one file or none.
            if (_midFiles.Count <= 1)
                return;

            // If the current file is not in the list, nothing happens.
            int index = _midFiles.IndexOf(_midFile);

            if (index != -1)
            {
                int targetIndex = index - 1;
                // Wraps around: with three files, the file before index 0 is index 2.
                if (targetIndex < 0)
                {
                    targetIndex = _midFiles.Count - 1;
                }
                ShowMidCpuLoading(_midFiles[targetIndex]);
            }
        }
        #endregion //ExecutePrevious

        #region ExecuteNext
        /// <summary>
        /// 呈現CPU Loading的後一個將作檔
        /// </summary>
        private void ExecuteNext()
        {
            if (_midFiles.Count <= 1)
                return;

            int index = _midFiles.IndexOf(_midFile);

            if (index != -1)
            {
                int targetIndex = index + 1;
                // Wraps around: the file after the last index is index 0.
                if (targetIndex >= _midFiles.Count)
                {
                    targetIndex = 0;
                }
                ShowMidCpuLoading(_midFiles[targetIndex]);
            }
        }
        #endregion //ExecuteNext

        #region ExecuteZoomInHorizontally

        private void ExecuteZoomInHorizontally()
        {
            // Zooms about the centre of the visible range. A start of 3840 with a span of 7680
            // gives a pivot of 7680.
            double visibleOffset = GetVisibleOffset();
            double privotValue = _hRulerStartValue + (visibleOffset / 2);
            HorizontalZoomInOut(privotValue, 1);
        }

        #endregion //ExecuteZoomInHorizontally

        #region ExecuteZoomOutHorizontally

        private void ExecuteZoomOutHorizontally()
        {
            // Zooms out about the same centre point.
            double visibleOffset = GetVisibleOffset();
            double privotValue = _hRulerStartValue + (visibleOffset / 2);
            HorizontalZoomInOut(privotValue, -1);
        }

        #endregion //ExecuteZoomOutHorizontally

        #region ExecuteZoomInVertically

        private void ExecuteZoomInVertically()
        {
            double visibleOffset = GetVerticalVisibleOffset();
            // The vertical pivot is the middle of the visible band, half a span below the top: top
            // 100 with span 100 gives 50.
            double privotValue = _vRulerStartValue - (visibleOffset / 2);
            VerticalZoomInOut(privotValue, 1);
        }

        #endregion //ExecuteZoomInVertically

        #region ExecuteZoomOutVertically

        private void ExecuteZoomOutVertically()
        {
            double visibleOffset = GetVerticalVisibleOffset();
            double privotValue = _vRulerStartValue - (visibleOffset / 2);
            VerticalZoomInOut(privotValue, -1);
        }

        #endregion //ExecuteZoomOutVertically

        #region ExecuteHRulerMbtScale

        private void ExecuteHRulerMbtScale()
        {
            // The setter redraws the ruler and panel in measure:beat:tick.
            HRulerScaleUnit = MidScaleUnit.MBT;
        }

        #endregion //ExecuteHRulerMbtScale

        #region ExecuteHRulerMsScale

        private void ExecuteHRulerMsScale()
        {
            HRulerScaleUnit = MidScaleUnit.Time;
        }

        #endregion //ExecuteHRulerMsScale

        #region ExecuteHRulerTickScale

        private void ExecuteHRulerTickScale()
        {
            HRulerScaleUnit = MidScaleUnit.Tick;
        }

        #endregion //ExecuteHRulerTickScale

        #region ExecuteHRulerLoaded

        /// <summary>
        /// Records the horizontal ruler's actual size once it is laid out. The bitmap keeps its old
        /// size until WavPanelResize rebuilds it.
        /// </summary>
        private void ExecuteHRulerLoaded(RoutedEventArgs e)
        {
            UserControl userControl = e.OriginalSource as UserControl;
            if (userControl == null)
                return;

            _hRulerSize = new Size(userControl.ActualWidth, userControl.ActualHeight);
        }
        #endregion //ExecuteHRulerLoaded

        #region ExecuteHRulerMouseWheel

        private void ExecuteHRulerMouseWheel(MouseWheelEventArgs e)
        {
            // A standard wheel notch is 120, so a delta of 240 zooms two levels. Smaller deltas
            // truncate to 0 and are ignored.
            int delta = e.Delta / 120;
            if (delta == 0)
            {
                return;
            }

            // The same enable flags as the zoom buttons apply here.
            if (delta > 0)
            {
                if (_zoomInHorizontallyIsEnabled == false)
                    return;
            }
            else
            {
                if (_zoomOutHorizontallyIsEnabled == false)
                    return;
            }

            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            System.Windows.Point currentPoint = e.GetPosition(userControl);
            // Zooms about the tick under the pointer, converted with the ruler's own margin.
            double currentTick = PosXToTick(currentPoint.X);
            HorizontalZoomInOut(currentTick, delta);

            // A hand cursor shows that the ruler can be dragged, which works only while zoomed.
            if (_hRulerRatio <= 1)
            {
                userControl.Cursor = System.Windows.Input.Cursors.Arrow;
            }
            else
            {
                userControl.Cursor = System.Windows.Input.Cursors.Hand;
            }
        }

        #endregion //ExecuteHRulerMouseWheel

        #region ExecuteHRulerMouseDown

        /// <summary>
        /// The tick grabbed at the press. ExecuteHRulerMouseMove keeps this tick under the pointer.
        /// </summary>
        private double _dragStartTicks = 0;
        private void ExecuteHRulerMouseDown(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;
            // Takes keyboard focus on any button press.
            userControl.Focus();

            if (e.ChangedButton == MouseButton.Left)
            {
                // Dragging only makes sense while zoomed in.
                if (_hRulerRatio <= 1)
                    return;

                System.Windows.Point currentPoint = e.GetPosition(userControl);
                double xPos = currentPoint.X;
                if (0 <= xPos && xPos <= _hRulerSize.Width)
                {
                    // The grabbed tick is clamped to 0 up to the smaller of two values: the ticks
                    // at the total time and the file's end tick.
                    long totalTicks = _midFile.MidiDataBase.CalculateTimeToTick(_midFile.MidiDataBase.TotalTime);
                    if (totalTicks > _midFile.MidiDataBase.EndTick)
                    {
                        totalTicks = _midFile.MidiDataBase.EndTick;
                    }

                    double tick = PosXToTick(xPos);
                    if (tick < 0)
                    {
                        tick = 0;
                    }
                    else if (tick > totalTicks)
                    {
                        tick = totalTicks;
                    }

                    _dragStartTicks = tick;
                    // Capturing the mouse keeps move and up events arriving while the pointer is
                    // outside the ruler.
                    userControl.CaptureMouse();
                }
            }
        }

        #endregion //ExecuteHRulerMouseDown

        #region ExecuteHRulerMouseMove

        /// <summary>
        /// Sets the cursor to match the zoom state and, while only the left button is held, pans
        /// the view.
        /// </summary>
        private void ExecuteHRulerMouseMove(MouseEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            if (_hRulerRatio <= 1)
            {
                if (userControl.Cursor != System.Windows.Input.Cursors.Arrow)
                {
                    userControl.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                return;
            }
            else
            {
                if (userControl.Cursor != System.Windows.Input.Cursors.Hand)
                {
                    userControl.Cursor = System.Windows.Input.Cursors.Hand;
                }
            }

            if (e.LeftButton == MouseButtonState.Pressed && e.MiddleButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
            {
                System.Windows.Point currentPoint = e.GetPosition(userControl);
                // With f the pointer's tick offset from the start and d the grabbed tick, the new
                // start is d - f. The tick under the pointer is then d again, so the content
                // follows the pointer.
                double deltaTick = PosXToTick(currentPoint.X) - _dragStartTicks;
                double startValue = _hRulerStartValue + -1 * deltaTick;
                // The start is clamped to 0..(maximum - visible span).
                if (startValue < 0)
                {
                    startValue = 0;
                }
                else
                {
                    double visibleOffset = GetVisibleOffset();
                    if (startValue > _hRulerMaximum - visibleOffset)
                    {
                        startValue = _hRulerMaximum - visibleOffset;
                    }
                }
                _hRulerStartValue = startValue;
                HScrollBarValue = startValue;

                // The ruler and panel are redrawn on every drag step.
                GenerateHRulerContent();
                GenerateWavPanelContent();
            }
        }

        #endregion //ExecuteHRulerMouseMove

        #region ExecuteHRulerMouseUp

        private void ExecuteHRulerMouseUp(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            // Ends any drag started by ExecuteHRulerMouseDown.
            if (userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
        }

        #endregion //ExecuteHRulerMouseUp

        #region ExecuteVRulerLoaded

        /// <summary>
        /// Records the vertical ruler's actual size. WavPanelResize later replaces its height.
        /// </summary>
        private void ExecuteVRulerLoaded(RoutedEventArgs e)
        {
            UserControl userControl = e.OriginalSource as UserControl;
            if (userControl == null)
                return;

            _vRulerSize = new Size(userControl.ActualWidth, userControl.ActualHeight);
        }

        #endregion //ExecuteVRulerLoaded

        #region ExecuteVRulerMouseWheel

        private void ExecuteVRulerMouseWheel(MouseWheelEventArgs e)
        {
            // Wheel deltas are handled as on the horizontal ruler: 120 per level, and smaller
            // deltas are ignored.
            int delta = e.Delta / 120;
            if (delta == 0)
            {
                return;
            }

            if (delta > 0)
            {
                if (_zoomInVerticallyIsEnabled == false)
                    return;
            }
            else
            {
                if (_zoomOutVerticallyIsEnabled == false)
                    return;
            }

            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            var currentPoint = e.GetPosition(userControl);
            // Zooms about the percentage under the pointer.
            double currentPostValue = PosYToPercentage(currentPoint.Y);
            VerticalZoomInOut(currentPostValue, delta);

            if (_vRulerRatio <= 1)
            {
                userControl.Cursor = System.Windows.Input.Cursors.Arrow;
            }
            else
            {
                userControl.Cursor = System.Windows.Input.Cursors.Hand;
            }

            // Any drag capture is released after a wheel zoom.
            if (userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
        }

        #endregion //ExecuteVRulerMouseWheel

        #region ExecuteVRulerMouseDown

        /// <summary>
        /// The percentage grabbed at the press, kept under the pointer while dragging.
        /// </summary>
        private double _dragStartPercentages = 0;
        private void ExecuteVRulerMouseDown(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;
            userControl.Focus();

            if (e.ChangedButton == MouseButton.Left)
            {
                // Vertical dragging needs a zoomed axis.
                if (_vRulerRatio <= 1)
                    return;

                System.Windows.Point currentPoint = e.GetPosition(userControl);
                double yPos = currentPoint.Y;
                if (0 <= yPos && yPos <= _vRulerSize.Height)
                {
                    // The grabbed value is clamped to 0..maximum.
                    double position = PosYToPercentage(yPos);
                    if (position < 0)
                    {
                        position = 0;
                    }
                    else if (position > _vRulerMaximum)
                    {
                        position = _vRulerMaximum;
                    }

                    _dragStartPercentages = position;
                    userControl.CaptureMouse();
                }
            }
        }

        #endregion //ExecuteVRulerMouseDown

        #region ExecuteVRulerMouseMove

        private void ExecuteVRulerMouseMove(MouseEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            if (_vRulerRatio <= 1)
            {
                if (userControl.Cursor != System.Windows.Input.Cursors.Arrow)
                {
                    userControl.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                return;
            }
            else
            {
                if (userControl.Cursor != System.Windows.Input.Cursors.Hand)
                {
                    userControl.Cursor = System.Windows.Input.Cursors.Hand;
                }
            }

            if (e.LeftButton == MouseButtonState.Pressed && e.MiddleButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
            {
                System.Windows.Point currentPoint = e.GetPosition(userControl);
                // Uses the same grab-and-keep rule as the horizontal drag, with percentages in
                // place of ticks, so the grabbed value stays under the pointer.
                double deltaYPercentages = PosYToPercentage(currentPoint.Y) - _dragStartPercentages;
                double startValue = _vRulerStartValue + -1 * deltaYPercentages;

                // The top stays at or below the maximum and the bottom at or above the minimum,
                // using the current ratio's visible span.
                if (startValue > _vRulerMaximum)
                {
                    startValue = _vRulerMaximum;
                }
                else
                {
                    double vRulerVisibleOffset = _vRulerSize.Height - _vRulerMargin.Top - _vRulerMargin.Bottom;
                    double visibleOffset = vRulerVisibleOffset / (_vRulerPixelPerScale * _vRulerRatio) * _vRulerValuePerScale;
                    if (startValue < _vRulerMinimum + visibleOffset)
                    {
                        startValue = _vRulerMinimum + visibleOffset;
                    }
                }
                _vRulerStartValue = startValue;
                // The scroll value mirrors the top as a distance from the maximum.
                VScrollBarValue = _vRulerMaximum - startValue;

                GenerateVRulerContent();
                GenerateWavPanelContent();
            }
        }

        #endregion //ExecuteVRulerMouseMove

        #region ExecuteVRulerMouseUp

        private void ExecuteVRulerMouseUp(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            if (userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
        }
        #endregion //ExecuteVRulerMouseUp

        #region WavPanelResize
        /// <summary>
        /// 調整空白區的內容與大小
        /// </summary>
        /// <param name="newWidth">新的寬度</param>
        /// <param name="newHeight">新的高度</param>
        private void WavPanelResize(double newWidth, double newHeight)
        {
            // Adopts a new panel size. It rebuilds all three bitmaps to match, repairs start
            // values that no longer fit the range, and redraws.
            bool hSizeChanged = false;
            bool vSizeChanged = false;

            if (newWidth != _wavPanelSize.Width)
            {
                hSizeChanged = true;
            }
            if (newHeight != _wavPanelSize.Height)
            {
                vSizeChanged = true;
            }

            // The horizontal ruler spans the panel plus the vertical-ruler and scroll-bar columns:
            // 556 + 36 + 18 = 610 with the defaults.
            _hRulerSize = new Size(newWidth + _vRulerSize.Width + _vScrollBarWidth, _hRulerSize.Height);
            _hRulerWriteableBitmap = new WriteableBitmap((int)_hRulerSize.Width, (int)_hRulerSize.Height, 96, 96,
                PixelFormats.Bgra32, null);

            // The vertical ruler spans the panel plus the horizontal scroll-bar row: 215 + 18 =
            // 233 with the defaults.
            _vRulerSize = new Size(_vRulerSize.Width, newHeight + _hScrollBarHeight);
            _vRulerWriteableBitmap = new WriteableBitmap((int)_vRulerSize.Width, (int)_vRulerSize.Height, 96, 96,
                PixelFormats.Bgra32, null);

            // New bitmaps replace the old ones. The Generate calls that follow raise the notices
            // that rebind the images.
            _wavPanelSize = new Size(newWidth, newHeight);
            _wavPanelWriteableBitmap = new WriteableBitmap((int)_wavPanelSize.Width, (int)_wavPanelSize.Height, 96, 96, PixelFormats.Bgra32, null);

            if (hSizeChanged)
            {
                double visibleOffset = GetVisibleOffset();
                // If the visible span now runs past the end, the start is pulled back. At ratio 1
                // the span is the whole range with the start at 0, so this branch is always taken
                // and the view is refitted below.
                if (_hRulerStartValue + visibleOffset >= _hRulerMaximum)
                {
                    _hScrollBarValue = _hRulerMaximum - visibleOffset;
                    _hScrollBarViewportSize = visibleOffset;
                    _hRulerStartValue = _hRulerMaximum - visibleOffset;
                    // A start pulled back to 0 or below means the whole range fits. Zoom resets to
                    // 1 and the tick scale is recomputed for the new width, in the same way as
                    // InitialCpuLoadingContent does it.
                    if (_hRulerStartValue <= 0)
                    {
                        _hScrollBarValue = 0;
                        _hScrollBarViewportSize = 0;
                        _hScrollBarMaximum = 0;
                        _hRulerStartValue = 0;
                        _hRulerRatio = 1;

                        int hrulerValuePerScaleTemp = (int)(_hRulerMaximum / 10);
                        _hRulerValuePerScale = Math.Pow(10, hrulerValuePerScaleTemp.ToString().Length - 1);
                        double realWidth = _wavPanelSize.Width - _wavPanelMargin.Left - _wavPanelMargin.Right;
                        _hRulerPixelPerScale = realWidth / _hRulerMaximum * _hRulerValuePerScale;
                    }
                }
                // The scroll-bar fields were written directly, so their notices are raised here.
                RaisePropertyChanged("HScrollBarValue");
                RaisePropertyChanged("HScrollBarViewportSize");
                RaisePropertyChanged("HScrollBarMaximum");

                GenerateHRulerContent();
            }

            if (vSizeChanged)
            {
                double visibleOffset = GetVerticalVisibleOffset();
                // The same repair vertically: if the bottom of the view falls to 0 or below, the
                // top is raised to the span. At ratio 1 the span equals the maximum, so the axis
                // is refitted for the new height.
                if (_vRulerStartValue - visibleOffset <= 0)
                {
                    _vRulerStartValue = visibleOffset;
                    _vScrollBarValue = _vRulerMaximum - _vRulerStartValue;
                    _vScrollBarViewportSize = visibleOffset;
                    if (_vRulerStartValue >= _vRulerMaximum)
                    {
                        _vScrollBarValue = 0;
                        _vScrollBarViewportSize = 0;
                        _vScrollBarMaximum = 0;
                        _vRulerRatio = 1;
                        _vRulerStartValue = _vRulerMaximum;

                        // The ruler's usable height is newHeight + 18 - 6 - 25 = newHeight - 13.
                        // With the default margins this equals the panel's newHeight - 6 - 7, so
                        // ruler marks and plot agree.
                        double vRealHeight = _vRulerSize.Height - _vRulerMargin.Top - _vRulerMargin.Bottom;

                        DrawScaleProperties scalePropertiesTemp = GetVerticalDecimalDrawScale(vRealHeight, 0, _vRulerMaximum, _timeBase);
                        _vRulerPixelPerScale = scalePropertiesTemp.IntervalLength;
                        _vRulerValuePerScale = scalePropertiesTemp.IntervalValue;
                    }
                }
                RaisePropertyChanged("VScrollBarValue");
                RaisePropertyChanged("VScrollBarViewportSize");
                RaisePropertyChanged("VScrollBarMaximum");

                GenerateVRulerContent();
            }

            // The panel is redrawn whether or not either dimension changed.
            GenerateWavPanelContent();
        }
        #endregion //WavPanelResize

        #region ExecuteWavPanelLoaded

        private void ExecuteWavPanelLoaded(RoutedEventArgs e)
        {
            UserControl userControl = e.OriginalSource as UserControl;
            if (userControl == null)
                return;

            // Treats the first layout like a resize, so the bitmaps and scales match the control's
            // actual size.
            WavPanelResize(userControl.ActualWidth, userControl.ActualHeight);
        }

        #endregion //ExecuteWavPanelLoaded

        #region ExecuteWavPanelSizeChanged

        private void ExecuteWavPanelSizeChanged(SizeChangedEventArgs e)
        {
            // Every size change goes through the same resize path as loading.
            WavPanelResize(e.NewSize.Width, e.NewSize.Height);
        }

        #endregion //ExecuteWavPanelSizeChanged

        #region ExecuteWavPanelMouseWheel

        private void ExecuteWavPanelMouseWheel(MouseWheelEventArgs e)
        {
            int delta = e.Delta / 120;
            if (delta == 0)
            {
                return;
            }

            if (delta > 0)
            {
                if (_zoomInHorizontallyIsEnabled == false)
                    return;
            }
            else
            {
                if (_zoomOutHorizontallyIsEnabled == false)
                    return;
            }

            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            System.Windows.Point currentPoint = e.GetPosition(userControl);
            // The wheel over the plot zooms horizontally about the tick under the pointer,
            // converted with the panel's own left margin.
            double currentTick = WavPanelPosXToTick(currentPoint.X);
            HorizontalZoomInOut(currentTick, delta);
        }

        #endregion //ExecuteWavPanelMouseWheel

        #region ExecuteWavPanelMouseDown

        private void ExecuteWavPanelMouseDown(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;
            // A press on the plot only takes focus.
            userControl.Focus();
        }

        #endregion //ExecuteWavPanelMouseDown

        #region ExecuteWavPanelMouseMove

        /// <summary>
        /// Milliseconds under the pointer at the last move inside the panel.
        /// </summary>
        private double _cursorLineOffset = 0;
        private void ExecuteWavPanelMouseMove(MouseEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null) return;

            System.Windows.Point currentPoint = e.GetPosition(userControl);

            bool isValidPoint = false;
            // Points inside the panel bitmap bounds get a readout; points outside clear both
            // overlays.
            if (0 <= currentPoint.Y && currentPoint.Y <= _wavPanelSize.Height &&
                0 <= currentPoint.X && currentPoint.X <= _wavPanelSize.Width)
            {
                isValidPoint = true;
            }

            if (isValidPoint)
            {
                // Tick under the pointer, rounded to a whole tick.
                double tickTemp = WavPanelPosXToTick(currentPoint.X);
                tickTemp = AlignToUnit(tickTemp, 1);
                // Requires a loaded _midFile, whose MIDI data converts the tick to milliseconds.
                double msTemp = _midFile.MidiDataBase.CalculateTickToTime((long)tickTemp);
                // Y is converted with the vertical ruler's top margin, which equals the panel's
                // margin of 6 by default.
                double percentageTemp = PosYToPercentage(currentPoint.Y);

                // A readout appears only when the file has CPU-loading curves.
                if (_midFile.CpuLoadings != null && _midFile.CpuLoadings.Count > 0)
                {
                    ShowCoordinate(currentPoint, tickTemp, percentageTemp);
                }

                _cursorLineOffset = msTemp;
            }
            else
            {
                _textBlocks.Clear();
                RaisePropertyChanged("WavPanelTextBlocks");

                _cursorLines.Clear();
                RaisePropertyChanged("WavPanelCursorLines");
            }
        }

        #endregion //ExecuteWavPanelMouseMove

        #region ExecuteWavPanelMouseUp

        private void ExecuteWavPanelMouseUp(MouseButtonEventArgs e)
        {
            // A right click with no menu items is marked handled, so the event goes no further.
            if (e.ChangedButton == MouseButton.Right)
            {
                if (_menuItems.Count <= 0)
                {
                    e.Handled = true;
                }
            }
        }

        #endregion //ExecuteWavPanelMouseUp

        #region ExecuteWavPanelMouseLeave

        private void ExecuteWavPanelMouseLeave(MouseEventArgs e)
        {
            // Leaving the plot removes the readout and the cursor line.
            _textBlocks.Clear();
            RaisePropertyChanged("WavPanelTextBlocks");

            _cursorLines.Clear();
            RaisePropertyChanged("WavPanelCursorLines");
        }

        #endregion //ExecuteWavPanelMouseLeave

        #region ExecuteHScrollBarSizeChanged

        /// <summary>
        /// No action is taken here; ruler and panel sizes follow WavPanelResize.
        /// </summary>
        private void ExecuteHScrollBarSizeChanged(SizeChangedEventArgs e)
        {

        }

        #endregion //ExecuteHScrollBarSizeChanged

        #region ExecuteHScrollBarScroll

        private void ExecuteHScrollBarScroll(ScrollEventArgs e)
        {
            // e.NewValue is taken as the new start tick and clamped to 0..(maximum - visible
            // span).
            double startValue = e.NewValue;
            double visibleOffset = GetVisibleOffset();

            if (startValue < 0)
            {
                startValue = 0;
            }
            else if (startValue > _hRulerMaximum - visibleOffset)
            {
                startValue = _hRulerMaximum - visibleOffset;
            }

            _hRulerStartValue = startValue;

            // The ruler is redrawn, the clamped value is written back to the bar, and then the
            // panel is redrawn.
            GenerateHRulerContent();

            HScrollBarValue = startValue;
            GenerateWavPanelContent();
        }

        #endregion //ExecuteHScrollBarScroll

        #region ExecuteVScrollBarSizeChanged

        /// <summary>
        /// No action is taken here; the vertical ruler height follows WavPanelResize.
        /// </summary>
        private void ExecuteVScrollBarSizeChanged(SizeChangedEventArgs e)
        {

        }

        #endregion //ExecuteVScrollBarSizeChanged

        #region ExecuteVScrollBarScroll

        private void ExecuteVScrollBarScroll(ScrollEventArgs e)
        {
            // The bar value counts down from the top and is clamped to 0..(maximum - visible
            // span).
            double startValue = e.NewValue;
            double visibleOffset = GetVerticalVisibleOffset();

            if (startValue < 0)
            {
                startValue = 0;
            }
            else if (startValue > _vRulerMaximum - visibleOffset)
            {
                startValue = _vRulerMaximum - visibleOffset;
            }

            // The bar value is turned back into a top value: maximum 100 with value 30 gives a top
            // of 70.
            _vRulerStartValue = _vRulerMaximum - startValue;

            GenerateVRulerContent();

            VScrollBarValue = startValue;
            GenerateWavPanelContent();
        }

        #endregion //ExecuteVScrollBarScroll

        #region Time Scale <=> Graph Location

        /// <summary>
        /// Panel X for a tick: the ruler X shifted from the ruler's left margin (42) to the panel's
        /// (6). With start 0, 1000 ticks per 35.35 px and ratio 1, tick 5000 gives 218.75 on the
        /// ruler and 182.75 on the panel.
        /// </summary>
        private double WavPanelTickToPosX(double ms)
        {
            return TickToPosX(ms) - _hRulerMargin.Left + _wavPanelMargin.Left;
        }

        /// <summary>
        /// Inverse of WavPanelTickToPosX. The result is not clamped.
        /// </summary>
        private double WavPanelPosXToTick(double posX)
        {
            return _hRulerStartValue + (posX - _wavPanelMargin.Left) / (_hRulerPixelPerScale * _hRulerRatio) * _hRulerValuePerScale;
        }

        /// <summary>
        /// Ruler X: the left margin plus the tick's distance from the start, measured in steps and
        /// multiplied by pixels per step at the current ratio.
        /// </summary>
        private double TickToPosX(double ms)
        {
            return _hRulerMargin.Left + (ms - _hRulerStartValue) / _hRulerValuePerScale * (_hRulerPixelPerScale * _hRulerRatio);
        }

        /// <summary>
        /// Inverse of TickToPosX. Results can fall outside the range, so callers clamp them.
        /// </summary>
        private double PosXToTick(double posX)
        {
            return _hRulerStartValue + (posX - _hRulerMargin.Left) / (_hRulerPixelPerScale * _hRulerRatio) * _hRulerValuePerScale;
        }

        /// <summary>
        /// Y grows downward as the percentage falls below the top value _vRulerStartValue.
        /// </summary>
        private double PercentageToPosY(double percentage)
        {
            return _vRulerMargin.Top + (_vRulerStartValue - percentage) / _vRulerValuePerScale * (_vRulerPixelPerScale * _vRulerRatio);
        }

        /// <summary>
        /// Inverse of PercentageToPosY.
        /// </summary>
        private double PosYToPercentage(double posY)
        {
            return _vRulerStartValue - (posY - _vRulerMargin.Top) / (_vRulerPixelPerScale * _vRulerRatio) * _vRulerValuePerScale;
        }

        #endregion //Time Scale <=> Graph Location

        #region GetVisibleOffset

        /// <summary>
        /// 取得可見區域的單位時間
        /// </summary>
        /// <returns></returns>
        private double GetVisibleOffset()
        {
            // Visible span in ticks. At ratio 1 it is the whole range; otherwise it is the usable
            // panel width converted to ticks, for example 543 / (35.35 x 2) x 1000 ≈ 7680 at ratio
            // 2. A ratio below 1 would give 0.
            double visibleOffset = 0;

            if (_hRulerRatio == 1)
            {
                visibleOffset = _hRulerMaximum - _hRulerMinimum;
            }
            else if (_hRulerRatio > 1)
            {
                visibleOffset = (_wavPanelSize.Width - _wavPanelMargin.Left - _wavPanelMargin.Right) / (_hRulerPixelPerScale * _hRulerRatio) * _hRulerValuePerScale;
            }

            return visibleOffset;
        }

        private double GetVerticalVisibleOffset()
        {
            // Visible span in percent, computed the same way from the panel's usable height: 202 /
            // (20.2 x 2) x 10 = 50 at ratio 2.
            double visibleOffset = 0;

            if (_vRulerRatio == 1)
            {
                visibleOffset = _vRulerMaximum - _vRulerMinimum;
            }
            else if (_vRulerRatio > 1)
            {
                visibleOffset = (_wavPanelSize.Height - _wavPanelMargin.Top - _wavPanelMargin.Bottom) / (_vRulerPixelPerScale * _vRulerRatio) * _vRulerValuePerScale;
            }

            return visibleOffset;
        }

        #endregion //GetVisibleOffset

        #region GetFormattedText

        private FormattedText GetFormattedText(string text)
        {
            // Builds WPF text in the current UI culture, left to right and black, using
            // _fontTypeface and _fontSize.
            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                _fontTypeface,
                _fontSize,
                System.Windows.Media.Brushes.Black
                );
            return formattedText;
        }

        #endregion //GetFormattedText

        #region AlignToUnit

        /// <summary>
        /// Rounds to the nearest multiple of unit, with exact halves going to the lower multiple
        /// for non-negative input. For example, 7.5 with unit 1 gives 7, 7.6 gives 8, and 1234.7
        /// with unit 10 gives 1230.
        /// </summary>
        public double AlignToUnit(double original, double unit)
        {
            double finalValue = 0;

            // Exact multiples are returned unchanged.
            if (original % unit == 0)
            {
                return original;
            }
            // The (int) casts truncate, so small and big bracket the value for non-negative input.
            double small = (int)(original / unit) * unit;
            double big = (int)(original / unit + 1) * unit;

            if (original - small <= big - original)
            {
                finalValue = small;
            }
            else
            {
                finalValue = big;
            }

            return finalValue;
        }

        #endregion //AlignToUnit

        #region GetHRulerStringSize

        /// <summary>
        /// Measures text in _font by wrapping the ruler's back buffer in a GDI+ Bitmap only to
        /// obtain a Graphics object; nothing is drawn into it.
        /// </summary>
        private SizeF GetHRulerStringSize(string text)
        {
            SizeF size = new SizeF();
            Bitmap backBitmap = new Bitmap(_hRulerWriteableBitmap.PixelWidth, _hRulerWriteableBitmap.PixelHeight, _hRulerWriteableBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, _hRulerWriteableBitmap.BackBuffer);
            using (Graphics g = Graphics.FromImage(backBitmap))
            {
                size = g.MeasureString(text, _font);
            }
            // Disposing the wrapper leaves the pixel buffer alone, because that buffer belongs to
            // the WriteableBitmap.
            backBitmap.Dispose();
            backBitmap = null;

            return size;
        }

        #endregion //GetHRulerStringSize

        #region GetDecimalDrawScale

        /// <summary>
        /// 取得尺規資訊
        /// </summary>
        /// <param name="width">寬度</param>
        /// <param name="startValue">起始值</param>
        /// <param name="visibleOffset">單位時間</param>
        /// <param name="timeBase">時基</param>
        /// <returns></returns>
        private DrawScaleProperties GetDecimalDrawScale(double width, double startValue, double visibleOffset, double timeBase)
        {
            // Picks the major step. Starting at timeBase, the step grows through 1, 2, 5, 10, 20,
            // 50, ... until one step spans more than 1.3 times the width of the widest label. With
            // width 543, range 15360 and a label 30 px wide, 1000 ticks give 35.35 px, which is
            // too small, and 2000 give 70.7 px, so the step is 2000 with two minor parts.
            int minorScaleCount = 0;

            double intervalValue = timeBase;
            // Pixels per step: the width divided by the visible range, times the step.
            double intervalLength = width / visibleOffset * intervalValue;

            // The label measured is the end of the range rounded to timeBase, taken as the widest
            // label.
            double timeTemp = startValue + visibleOffset;
            timeTemp = AlignToUnit(timeTemp, timeBase);

            // When timeBase has a decimal point but the rounded end does not, timeBase is added so
            // the measured text includes decimals.
            if ((timeBase.ToString().Contains(".") && !timeTemp.ToString().Contains(".")))
            {

                timeTemp = timeTemp + timeBase;
            }

            SizeF size = GetHRulerStringSize(timeTemp.ToString());

            // If the first step already clears the label, it is kept and the minor count stays 0.
            if (intervalLength <= size.Width * 1.3)
            {
                while (intervalLength <= size.Width * 1.3)
                {
                    // A step beginning with 2 is multiplied by 2.5 (2 to 5, 20 to 50); any other
                    // step is doubled (1 to 2, 5 to 10).
                    if (intervalValue.ToString().StartsWith("2"))
                    {
                        intervalValue = intervalValue / 2 * 5;
                    }
                    else
                    {
                        intervalValue = intervalValue * 2;
                    }
                    intervalLength = width / visibleOffset * intervalValue;

                    // Minor divisions follow the leading digit: 2 parts for 2..., 5 parts for
                    // 5..., 1 part for a step at or below _timeBase, and 2 parts otherwise. When
                    // the loop never ran the count stays 0, and the drawers then add no minor
                    // marks.
                    if (intervalValue.ToString().StartsWith("2"))
                    {
                        minorScaleCount = 2;
                    }
                    else if (intervalValue.ToString().StartsWith("5"))
                    {
                        minorScaleCount = 5;
                    }
                    else if (intervalValue <= _timeBase)
                    {
                        minorScaleCount = 1;
                    }
                    else
                    {
                        minorScaleCount = 2;
                    }
                }
            }

            return new DrawScaleProperties(intervalValue, intervalLength, minorScaleCount);
        }

        #endregion //GetDecimalDrawScale

        #region GetVerticalDecimalDrawScale

        /// <summary>
        /// 取得垂直尺規資訊
        /// </summary>
        /// <param name="width">寬度</param>
        /// <param name="startValue">起始值</param>
        /// <param name="visibleOffset">單位時間</param>
        /// <param name="timeBase">時基</param>
        /// <returns></returns>
        private DrawScaleProperties GetVerticalDecimalDrawScale(double width, double startValue, double visibleOffset, double timeBase)
        {
            // Same search as GetDecimalDrawScale, but the first argument is a height and a step
            // must exceed one label's height. Fitting 0..100 into 202 px with 15 px tall text,
            // steps 1, 2 and 5 give 2.02, 4.04 and 10.1 px, and 10 gives 20.2 px, so the step is
            // 10 with two minor parts.
            int minorScaleCount = 0;

            double intervalValue = timeBase;
            double intervalLength = width / visibleOffset * intervalValue;

            double timeTemp = startValue + visibleOffset;
            timeTemp = AlignToUnit(timeTemp, timeBase);

            if ((timeBase.ToString().Contains(".") && !timeTemp.ToString().Contains(".")))
            {

                timeTemp = timeTemp + timeBase;
            }

            SizeF size = GetHRulerStringSize(timeTemp.ToString());

            // The threshold is the measured text height, with no 1.3 factor, because labels stack
            // vertically.
            if (intervalLength <= size.Height)
            {
                while (intervalLength <= size.Height)
                {
                    if (intervalValue.ToString().StartsWith("2"))
                    {
                        intervalValue = intervalValue / 2 * 5;
                    }
                    else
                    {
                        intervalValue = intervalValue * 2;
                    }
                    intervalLength = width / visibleOffset * intervalValue;

                    if (intervalValue.ToString().StartsWith("2"))
                    {
                        minorScaleCount = 2;
                    }
                    else if (intervalValue.ToString().StartsWith("5"))
                    {
                        minorScaleCount = 5;
                    }
                    else if (intervalValue <= _timeBase)
                    {
                        minorScaleCount = 1;
                    }
                    else
                    {
                        minorScaleCount = 2;
                    }
                }
            }

            return new DrawScaleProperties(intervalValue, intervalLength, minorScaleCount);
        }

        #endregion //GetVerticalDecimalDrawScale

        #region InitializeMenuItems

        /// <summary>
        /// Rebuilds the context menu for shift range N and stores N. With N = 0 the menu is left
        /// empty, which disables the context menu.
        /// </summary>
        private void InitializeMenuItems(int pitchShift)
        {
            _pitchShift = pitchShift;
            _menuItems.Clear();

            if (pitchShift != 0)
            {
                MenuItem disableAllMenuItem = CreateDisableAllMenuItem();
                MenuItem enableAllMenuItem = CreateEnableAllMenuItem();
                _menuItems.Add(disableAllMenuItem);
                _menuItems.Add(enableAllMenuItem);

                int delta = -1 * pitchShift;
                for (int shiftSemitones = delta; shiftSemitones <= pitchShift; shiftSemitones++)
                {
                    MenuItem menuItem = CreatePitchShiftMenuItem(shiftSemitones);
                    _menuItems.Add(menuItem);
                }
            }

            if (_menuItems.Count > 0)
            {
                _enableContextMenu = true;
            }
            else
            {
                _enableContextMenu = false;
            }

            RaisePropertyChanged("CpuLoadingWavMenuItems");
            RaisePropertyChanged("EnableContextMenu");
        }

        #endregion //InitializeMenuItems

        #region InitializeCpuLoadingVisibleDic

        /// <summary>
        /// With enable true, every shift in -N..N is shown; with enable false, only the unshifted
        /// curve is shown.
        /// </summary>
        private void InitializeCpuLoadingVisibleDic(bool enable, int shiftSemitones)
        {
            _cpuLoadingVisibleDic.Clear();

            if (enable)
            {
                for (int i = -1 * shiftSemitones; i <= shiftSemitones; i++)
                {
                    _cpuLoadingVisibleDic.Add(i, true);
                }
                return;
            }

            _cpuLoadingVisibleDic.Add(0, true);
        }

        #endregion //InitializeCpuLoadingVisibleDic

        #region InitialCpuLoadingContent

        /// <summary>
        /// 初始化CPU Loading的尺規與捲軸內容
        /// </summary>
        /// <param name="midFile">待呈現CPU Loading的將作檔</param>
        private void InitialCpuLoadingContent(MidFile midFile)
        {
            // Fits both axes to a file with zoom reset: the horizontal range comes from the file
            // length and the vertical range from its highest node, and the peak for the current
            // selection is published. It does not draw; callers follow it with
            // GenerateMidCpuLoading.
            double realWidth = _wavPanelSize.Width - _wavPanelMargin.Left - _wavPanelMargin.Right;
            double realHeight = _wavPanelSize.Height - _wavPanelMargin.Top - _wavPanelMargin.Bottom;

            _hRulerRatio = 1.0;
            _hRulerStartValue = 0;

            if (midFile != null)
            {
                // Length in ticks is the smaller of the ticks at the total time and the file's end
                // tick.
                long totalTicks = midFile.MidiDataBase.CalculateTimeToTick(midFile.MidiDataBase.TotalTime);
                if (totalTicks > midFile.MidiDataBase.EndTick)
                {
                    totalTicks = midFile.MidiDataBase.EndTick;
                }

                int shiftSemitones = 0;
                // "±N" does not parse, and TryParse then yields 0, so in that case the unshifted
                // curve's last node is used.
                int.TryParse(_pitchShiftItem, out shiftSemitones);
                foreach (KeyValuePair<int, List<INode>> keyValuePair in midFile.CpuLoadings)
                {
                    if (keyValuePair.Key == shiftSemitones)
                    {
                        // If the selected curve's last node lies later than that length, the range
                        // is stretched to include it.
                        if (keyValuePair.Value.Count > 0)
                        {
                            INode lastNode = keyValuePair.Value[keyValuePair.Value.Count - 1];
                            if (lastNode.Abscissa > totalTicks)
                            {
                                totalTicks = (long)lastNode.Abscissa;
                            }
                        }
                        break;
                    }
                }

                _hRulerMaximum = totalTicks;

                // Same power-of-ten step as in RefreshCpuLoadingWavs: 9600 ticks gives a tenth of
                // 960 (3 digits), so 100 ticks per step.
                int hrulerValuePerScaleTemp = (int)(totalTicks / 10);
                _hRulerValuePerScale = Math.Pow(10, hrulerValuePerScaleTemp.ToString().Length - 1);
                _hRulerPixelPerScale = realWidth / totalTicks * _hRulerValuePerScale;
            }

            double maximumY = 0;
            double maximumTickX = 0;
            double shiftMaximumY = 0;
            double shiftMaximumTickX = 0;

            if (midFile != null && midFile.CpuLoadings != null)
            {
                // The vertical range covers every curve of the file, whatever the selection.
                foreach (KeyValuePair<int, List<INode>> keyValuePair in midFile.CpuLoadings)
                {
                    foreach (INode node in keyValuePair.Value)
                    {
                        if (node.Ordinate > maximumY)
                        {
                            maximumY = node.Ordinate;
                            maximumTickX = node.Abscissa;
                        }
                    }
                }

                bool isAllPitchShift = false;
                if (_pitchShiftItem.Contains("±"))
                {
                    isAllPitchShift = true;
                }

                // "±N" reuses the overall peak; a single shift scans only its own curve.
                if (isAllPitchShift)
                {
                    shiftMaximumY = maximumY;
                    shiftMaximumTickX = maximumTickX;
                }
                else
                {
                    int shiftSemitones = Convert.ToInt32(_pitchShiftItem);
                    foreach (KeyValuePair<int, List<INode>> keyValuePair in midFile.CpuLoadings)
                    {
                        if (keyValuePair.Key == shiftSemitones)
                        {
                            foreach (INode node in keyValuePair.Value)
                            {
                                if (node.Ordinate > shiftMaximumY)
                                {
                                    shiftMaximumY = node.Ordinate;
                                    shiftMaximumTickX = node.Abscissa;
                                }
                            }
                        }
                    }
                }

                // The published peak is truncated to two decimals, as in RefreshCpuLoadingWavs.
                CpuLoadingMaximum = (int)(shiftMaximumY * 100) / 100.0;

                MidiLocation location = midFile.MidiDataBase.TickToLocation((long)shiftMaximumTickX);
                CpuLoadingLocation = location.Measure + ":" + location.Beat + ":" + location.Tick;

                // The axis top is at least 100 and rounded up to a multiple of 10: 64 becomes 100
                // and 123.4 becomes 130.
                if (maximumY <= 100)
                {
                    maximumY = 100;
                }
                if (maximumY % 10 != 0)
                {
                    maximumY = ((int)(maximumY / 10) + 1) * 10;
                }
            }

            _vRulerMaximum = maximumY;
            _vRulerRatio = 1;
            _vRulerStartValue = maximumY;

            // Chooses the percent step from the usable height. This pixel scale then stays fixed
            // until the next refit.
            DrawScaleProperties scalePropertiesTemp = GetVerticalDecimalDrawScale(realHeight, 0, maximumY, _timeBase);
            _vRulerPixelPerScale = scalePropertiesTemp.IntervalLength;
            _vRulerValuePerScale = scalePropertiesTemp.IntervalValue;

            // Both scroll bars are collapsed because the fitted view shows everything.
            HScrollBarValue = 0;
            HScrollBarMaximum = 0;
            HScrollBarViewportSize = 0;

            VScrollBarValue = 0;
            VScrollBarMaximum = 0;
            VScrollBarViewportSize = 0;

            _textBlocks.Clear();
            RaisePropertyChanged("WavPanelTextBlocks");

            // At ratio 1 only zooming in is offered.
            _zoomInHorizontallyIsEnabled = true;
            _zoomOutHorizontallyIsEnabled = false;
            _zoomInVerticallyIsEnabled = true;
            _zoomOutVerticallyIsEnabled = false;
            RefreshZoomInOutStatus();
        }

        #endregion //InitialCpuLoadingContent

        #region GetChangeSignatureEvent

        /// <summary>
        /// Returns the beats per measure and ticks per beat in force at a tick. When no signature
        /// applies, it uses 4 beats of one quarter note.
        /// </summary>
        private ChangeSignatureEvent GetChangeSignatureEvent(long absoluteTime)
        {
            ChangeSignatureEvent result = new ChangeSignatureEvent
            {
                BeatPerMeasure = 4
            };

            if (_midFile != null && _midFile.MidiDataBase != null)
            {
                result.TickPerBeat = _midFile.MidiDataBase.DeltaTicksPerQuarterNote;

                // Signatures are searched from the last entry back; the first one whose Offset is
                // at or before the tick wins.
                for (int i = _midFile.MidiDataBase.TimeSignatures.Count - 1; i >= 0; i--)
                {
                    TimeSignature ts = _midFile.MidiDataBase.TimeSignatures[i];
                    if (absoluteTime >= ts.Offset)
                    {
                        result.BeatPerMeasure = ts.Numerator;
                        // The denominator is stored as a power-of-two exponent, as in MIDI. A 6/8
                        // signature is stored as 6 and 3, giving 2^3 = 8, so with 480 ticks per
                        // quarter note a beat is 480 x 4/8 = 240 ticks and a measure is 1440
                        // ticks.
                        int temp2 = (int)Math.Pow(2, ts.Denominator);
                        result.TickPerBeat = (int)(_midFile.MidiDataBase.DeltaTicksPerQuarterNote * (4.0 / temp2));
                        break;
                    }
                }
            }

            return result;
        }

        #endregion //GetChangeSignatureEvent

        #region CanDrawMinorScale

        /// <summary>
        /// Minor marks are allowed only when their spacing exceeds the label width plus 4 px.
        /// </summary>
        private bool CanDrawMinorScale(double stringSize, double scaleInterval)
        {
            bool result = false;

            if (scaleInterval > stringSize + 4)
                result = true;

            return result;
        }

        #endregion //CanDrawMinorScale

        #region DrawHRulerMbtScale

        /// <summary>
        /// Draws measure labels, with major marks at measure starts and minor marks at beats or at
        /// skipped measures. It walks measure by measure from the measure containing the start
        /// tick.
        /// </summary>
        private void DrawHRulerMbtScale(Graphics g)
        {
            // A 7-point font is used only for the unit caption.
            Font MBTFont = new Font("微軟正黑體", 7.0F);
            g.DrawString("(M:B:T)", MBTFont, System.Drawing.Brushes.Black, 1, 3);

            MidiLocation startLocation = _midFile.MidiDataBase.TickToLocation((long)_hRulerStartValue);
            int measureTemp = startLocation.Measure;

            ChangeSignatureEvent changeSignatureEvent = GetChangeSignatureEvent((long)_hRulerStartValue);
            // Backs up to the start of the measure. A start of 2500 at 480 ticks per beat, located
            // at beat 2 tick 100, gives 2500 - 100 - 480 = 1920.
            long tickTemp = (long)_hRulerStartValue - startLocation.Tick - (startLocation.Beat - 1) * changeSignatureEvent.TickPerBeat;

            double posX = TickToPosX(tickTemp);
            float offsetY = 6;
            float minorOffsetY = 3;
            // tickPerPixel is pixels per step times the ratio, divided by ticks per step: the
            // pixel length of one tick.
            double tickPerPixel = _hRulerPixelPerScale * _hRulerRatio / _hRulerValuePerScale;
            double visibleOffset = GetVisibleOffset();
            double visibleEnd = _hRulerStartValue + visibleOffset;
            MidiLocation visibleEndLocation = _midFile.MidiDataBase.TickToLocation((long)visibleEnd);
            int startMeasure = startLocation.Measure;
            // Labels are spaced over whole measures. The range runs to the measure after the
            // visible end, and GetDecimalDrawScale with timeBase 1 chooses how many measures (1,
            // 2, 5, 10, ...) one labelled step covers.
            int endMeasure = visibleEndLocation.Measure + 1;
            long endTick = MidiUtility.MbtToTick(_midFile.MidiDataBase, endMeasure, 1, 0);
            double visibleWidth = Math.Abs(TickToPosX(endTick) - _hRulerMargin.Left);
            DrawScaleProperties scaleProperties = GetDecimalDrawScale(visibleWidth, startMeasure, endMeasure - startMeasure, 1);

            // The loop ends once the walk passes the ruler's right edge.
            while (posX <= _hRulerSize.Width)
            {
                //繪製主要刻度
                if (_vRulerSize.Width <= posX && posX <= _hRulerSize.Width)
                {
                    // Major marks are skipped where the ruler lies over the vertical-ruler column.
                    g.DrawLine(System.Drawing.Pens.Black, (float)posX, (float)(_hRulerSize.Height - offsetY), (float)posX, (float)_hRulerSize.Height);
                }

                SizeF measureTextSize = g.MeasureString(measureTemp.ToString(), _font);
                float textPosX = (float)(posX - measureTextSize.Width / 2);
                bool canDrawMeasureText = false;
                // A label is drawn only if it starts no more than 2 px left of the vertical-ruler
                // column, ends right of the left margin, and fits before the right edge.
                if ((_vRulerSize.Width - 2) <= textPosX && textPosX <= _hRulerSize.Width &&
                    _hRulerMargin.Left <= textPosX + measureTextSize.Width && textPosX + measureTextSize.Width <= _hRulerSize.Width)
                {
                    canDrawMeasureText = true;
                }
                if (canDrawMeasureText)
                {
                    float textPosY = (float)(_hRulerSize.Height - offsetY - measureTextSize.Height);
                    g.DrawString(measureTemp.ToString(), _font, System.Drawing.Brushes.Black, textPosX, textPosY);
                }

                // The signature is read again at each labelled measure, so measure lengths follow
                // meter changes at those points.
                changeSignatureEvent = GetChangeSignatureEvent(tickTemp);

                //繪製次要刻度
                if (scaleProperties.IntervalValue > 1)
                {
                    // With steps of several measures, a minor mark goes at each skipped measure,
                    // but only if the gap clears the widest label.
                    SizeF mesureMinorTextSize = g.MeasureString((measureTemp + scaleProperties.IntervalValue - 1).ToString(), _font);
                    double minorScaleInterval = tickPerPixel * (changeSignatureEvent.BeatPerMeasure * changeSignatureEvent.TickPerBeat);

                    if (CanDrawMinorScale(mesureMinorTextSize.Width, minorScaleInterval))
                    {
                        for (int j = 1; j < scaleProperties.IntervalValue; j++)
                        {
                            double beatPosX = posX + minorScaleInterval * j;
                            g.DrawLine(System.Drawing.Pens.Black, (float)beatPosX, (float)(_hRulerSize.Height - minorOffsetY), (float)beatPosX, (float)_hRulerSize.Height);
                        }
                    }
                }
                else
                {
                    // With one measure per step, minor marks go at each beat inside the measure,
                    // between the vertical-ruler column and the right margin.
                    for (int j = 1; j < changeSignatureEvent.BeatPerMeasure; j++)
                    {
                        double beatPosX = posX + j * tickPerPixel * changeSignatureEvent.TickPerBeat;
                        if (beatPosX < _vRulerSize.Width)
                        {
                            continue;
                        }
                        if (beatPosX > _hRulerSize.Width - _hRulerMargin.Right)
                        {
                            break;
                        }
                        g.DrawLine(System.Drawing.Pens.Black, (float)beatPosX, (float)(_hRulerSize.Height - minorOffsetY), (float)beatPosX, (float)_hRulerSize.Height);
                    }
                }

                // Advances by the step's measure count using this measure's length; 4/4 at 480
                // ticks per beat is 1920 ticks per measure.
                posX = posX + tickPerPixel * (changeSignatureEvent.BeatPerMeasure * changeSignatureEvent.TickPerBeat) * scaleProperties.IntervalValue;
                tickTemp = tickTemp + changeSignatureEvent.BeatPerMeasure * changeSignatureEvent.TickPerBeat * (int)scaleProperties.IntervalValue;
                measureTemp = measureTemp + (int)scaleProperties.IntervalValue;
            }

            MidiLocation lastLocation = _midFile.MidiDataBase.TickToLocation((long)_hRulerMaximum);
            // At full view, an extra major mark shows the end of the range when it does not fall
            // on a labelled measure start.
            if (_hRulerRatio == 1 && (lastLocation.Beat != 1 || lastLocation.Tick != 0 || (lastLocation.Measure - startMeasure) % scaleProperties.IntervalValue != 0))
            {
                double lastPosX = TickToPosX(_hRulerMaximum);
                g.DrawLine(System.Drawing.Pens.Black, (float)lastPosX, (float)(_hRulerSize.Height - offsetY), (float)lastPosX, (float)_hRulerSize.Height);
            }
        }

        #endregion //DrawHRulerMbtScale

        #region DrawHRulerTickScale

        /// <summary>
        /// Draws tick labels at multiples of the step chosen by GetDecimalDrawScale.
        /// </summary>
        private void DrawHRulerTickScale(Graphics g)
        {
            g.DrawString("(ticks)", _font, System.Drawing.Brushes.Black, 0, 0);

            double valueTemp = 0;
            // A zoomed view starts at the last multiple of _hRulerValuePerScale at or before the
            // start tick: 3840 with 1000 gives 3000. That mark lies left of the plot and is
            // filtered out by the bounds checks.
            if (_hRulerRatio > 1)
            {
                valueTemp = (int)(_hRulerStartValue / _hRulerValuePerScale) * _hRulerValuePerScale;
            }

            double startValue = valueTemp;
            double posX = TickToPosX(startValue);

            double width = _hRulerSize.Width - _hRulerMargin.Left - _hRulerMargin.Right;
            double visibleOffset = GetVisibleOffset();
            // The step search uses the usable ruler width and the visible tick span.
            DrawScaleProperties scaleProperties = GetDecimalDrawScale(width, startValue, visibleOffset, _timeBase);

            float offsetY = 6;
            float minorOffsetY = 4;

            while (posX <= _hRulerSize.Width)
            {
                //繪製主要刻度
                if (_vRulerSize.Width <= posX && posX <= _hRulerSize.Width)
                {
                    g.DrawLine(System.Drawing.Pens.Black, (float)posX, (float)(_hRulerSize.Height - offsetY), (float)posX, (float)_hRulerSize.Height);
                }

                SizeF textSize = g.MeasureString(startValue.ToString(), _font);
                float textPosX = (float)(posX - textSize.Width / 2);
                bool canDrawMesureText = false;
                // A label is drawn only where it fits between the vertical-ruler column and the
                // right edge.
                if ((_vRulerSize.Width - 2) <= textPosX && textPosX <= _hRulerSize.Width &&
                    _hRulerMargin.Left <= textPosX + textSize.Width && textPosX + textSize.Width <= _hRulerSize.Width)
                {
                    canDrawMesureText = true;
                }
                if (canDrawMesureText)
                {
                    float textPosY = (float)(_hRulerSize.Height - offsetY - textSize.Height);
                    g.DrawString(startValue.ToString(), _font, System.Drawing.Brushes.Black, textPosX, textPosY);
                }

                //繪製次要刻度
                double minorInterval = scaleProperties.IntervalValue / scaleProperties.MinorScaleCount;
                // Minor marks split each step into MinorScaleCount parts at tick positions; a 2000
                // step with two parts marks the odd thousands.
                for (int i = 1; i < scaleProperties.MinorScaleCount; i++)
                {
                    double minorStartValue = startValue + i * minorInterval;
                    double minorPosX = TickToPosX(minorStartValue);
                    g.DrawLine(System.Drawing.Pens.Black, (float)minorPosX, (float)(_hRulerSize.Height - minorOffsetY), (float)minorPosX, (float)_hRulerSize.Height);
                }

                // Next label: a 2000 step from 3000 gives 3000, 5000, 7000 and so on.
                startValue = startValue + scaleProperties.IntervalValue;
                posX = TickToPosX(startValue);
            }

            // At full view, a final mark is drawn at the range end when that end is not a multiple
            // of _hRulerValuePerScale, such as 15360 with 1000.
            if (_hRulerRatio == 1 && _hRulerMaximum % _hRulerValuePerScale != 0)
            {
                double lastPosX = TickToPosX(_hRulerMaximum);
                g.DrawLine(System.Drawing.Pens.Black, (float)lastPosX, (float)(_hRulerSize.Height - offsetY), (float)lastPosX, (float)_hRulerSize.Height);
            }
        }

        #endregion //DrawHRulerTickScale

        #region DrawHRulerMsScale

        /// <summary>
        /// Draws millisecond labels. The first label's time comes from its tick, and after that
        /// labels advance by a fixed pixel length per step.
        /// </summary>
        private void DrawHRulerMsScale(Graphics g)
        {
            g.DrawString("(ms)", _font, System.Drawing.Brushes.Black, 0, 0);

            double valueTemp = 0;
            if (_hRulerRatio > 1)
            {
                valueTemp = (int)(_hRulerStartValue / _hRulerValuePerScale) * _hRulerValuePerScale;
            }

            // The first label's tick is converted to milliseconds and rounded to _timeBase.
            double startValue = _midFile.MidiDataBase.CalculateTickToTime((long)valueTemp);
            startValue = AlignToUnit(startValue, _timeBase);
            double posX = TickToPosX(valueTemp);

            double width = _hRulerSize.Width - _hRulerMargin.Left - _hRulerMargin.Right;
            double visibleOffset = GetVisibleOffset();
            // The visible span in milliseconds is the time of the first visibleOffset ticks of the
            // file.
            double visibleEnd = _midFile.MidiDataBase.CalculateTickToTime((long)visibleOffset);
            visibleEnd = AlignToUnit(visibleEnd, _timeBase);

            DrawScaleProperties scaleProperties = GetDecimalDrawScale(width, startValue, visibleEnd, _timeBase);

            // Steps of 10 ms or more snap the first label down to a multiple of the step: 1234 ms
            // with a 500 ms step gives 1000, positioned from its own tick.
            if (scaleProperties.IntervalValue >= 10 && startValue % 10 != 0)
            {
                startValue = (int)(startValue / scaleProperties.IntervalValue) * scaleProperties.IntervalValue;
                long tickTemp = _midFile.MidiDataBase.CalculateTimeToTick(startValue);
                posX = TickToPosX(tickTemp);
            }

            float offsetY = 6;
            float minorOffsetY = 4;

            while (posX <= _hRulerSize.Width)
            {
                //繪製主要刻度
                if (_vRulerSize.Width <= posX && posX <= _hRulerSize.Width)
                {
                    g.DrawLine(System.Drawing.Pens.Black, (float)posX, (float)(_hRulerSize.Height - offsetY), (float)posX, (float)_hRulerSize.Height);
                }

                SizeF textSize = g.MeasureString(startValue.ToString(), _font);
                float textPosX = (float)(posX - textSize.Width / 2);
                bool canDrawMesureText = false;
                if ((_vRulerSize.Width - 2) <= textPosX && textPosX <= _hRulerSize.Width &&
                    _hRulerMargin.Left <= textPosX + textSize.Width && textPosX + textSize.Width <= _hRulerSize.Width)
                {
                    canDrawMesureText = true;
                }
                if (canDrawMesureText)
                {
                    float textPosY = (float)(_hRulerSize.Height - offsetY - textSize.Height);
                    g.DrawString(startValue.ToString(), _font, System.Drawing.Brushes.Black, textPosX, textPosY);
                }

                //繪製次要刻度
                double minorInterval = scaleProperties.IntervalLength / scaleProperties.MinorScaleCount;
                // Minor marks split the step's pixel length evenly.
                for (int i = 1; i < scaleProperties.MinorScaleCount; i++)
                {
                    double minorPosX = posX + i * minorInterval;
                    g.DrawLine(System.Drawing.Pens.Black, (float)minorPosX, (float)(_hRulerSize.Height - minorOffsetY), (float)minorPosX, (float)_hRulerSize.Height);
                }

                startValue = startValue + scaleProperties.IntervalValue;
                // Labels are then spaced evenly by IntervalLength pixels, not converted back from
                // ticks.
                posX = posX + scaleProperties.IntervalLength;
            }

            if (_hRulerRatio == 1 && _hRulerMaximum % _hRulerValuePerScale != 0)
            {
                double lastPosX = TickToPosX(_hRulerMaximum);
                g.DrawLine(System.Drawing.Pens.Black, (float)lastPosX, (float)(_hRulerSize.Height - offsetY), (float)lastPosX, (float)_hRulerSize.Height);
            }
        }

        #endregion //DrawHRulerMsScale

        #region DrawHRulerScale
        /// <summary>
        /// 繪製水平尺規的刻度
        /// </summary>
        /// <param name="g">繪圖物件</param>
        private void DrawHRulerScale(Graphics g)
        {
            // Nothing is drawn until a file is loaded.
            if (_midFile == null)
                return;

            switch (_hRulerScaleUnit)
            {
                case MidScaleUnit.MBT:
                    DrawHRulerMbtScale(g);
                    break;
                case MidScaleUnit.Tick:
                    DrawHRulerTickScale(g);
                    break;
                case MidScaleUnit.Time:
                    DrawHRulerMsScale(g);
                    break;
            }
        }

        #endregion //DrawHRulerScale

        #region GenerateHRulerContent

        /// <summary>
        /// 產生水平尺規內容
        /// </summary>
        private void GenerateHRulerContent()
        {
            // Lock gives exclusive access to the back buffer while GDI+ draws into it.
            _hRulerWriteableBitmap.Lock();
            // This GDI+ Bitmap shares the back-buffer memory, so drawing through it writes the
            // WriteableBitmap's pixels directly.
            Bitmap backBitmap = new Bitmap(_hRulerWriteableBitmap.PixelWidth, _hRulerWriteableBitmap.PixelHeight, _hRulerWriteableBitmap.BackBufferStride, PixelFormat.Format32bppArgb, _hRulerWriteableBitmap.BackBuffer);

            using (Graphics g = Graphics.FromImage(backBitmap))
            {
                // Background and border are drawn first, then the scale on top.
                g.FillRectangle(System.Drawing.Brushes.LightGray, 0, 0, (float)_hRulerSize.Width, (float)_hRulerSize.Height);
                g.DrawRectangle(System.Drawing.Pens.Gray, 0, 0, (float)(_hRulerSize.Width - 1), (float)(_hRulerSize.Height - 1));

                DrawHRulerScale(g);
            }

            // Disposing the wrapper does not free the buffer, which the WriteableBitmap owns.
            backBitmap.Dispose();
            backBitmap = null;

            // The whole area is marked dirty before Unlock, so WPF copies the new pixels to the
            // displayed image.
            _hRulerWriteableBitmap.AddDirtyRect(new Int32Rect(0, 0, _hRulerWriteableBitmap.PixelWidth, _hRulerWriteableBitmap.PixelHeight));
            _hRulerWriteableBitmap.Unlock();

            // Notifies bindings that the image content changed, even though the instance is the
            // same.
            RaisePropertyChanged("HorizontalRulerWriteableBitmap");
        }

        #endregion //GenerateHRulerContent

        #region DrawVRulerScale

        /// <summary>
        /// 繪製垂直尺規的刻度
        /// </summary>
        /// <param name="g">繪圖物件</param>
        private void DrawVRulerScale(Graphics g)
        {
            // Nothing is drawn until a file is loaded.
            if (_midFile == null)
                return;

            // The "(%)" caption sits at the bottom left.
            SizeF sf = g.MeasureString("(%)", _font);
            g.DrawString("(%)", _font, System.Drawing.Brushes.Black, 8, (float)(_vRulerSize.Height - sf.Height));

            // The top label is the maximum at full view. Otherwise it is the next step multiple
            // above the top: a top of 73 with step 10 gives 80, which lies just above the plot.
            double valueTemp = _vRulerMaximum;
            if (_vRulerRatio > 1)
            {
                valueTemp = (int)(_vRulerStartValue / _vRulerValuePerScale) * _vRulerValuePerScale + _vRulerValuePerScale;
            }

            double vRealHeight = _vRulerSize.Height - _vRulerMargin.Top - _vRulerMargin.Bottom;
            // Visible span in percent, derived from the ruler's usable height.
            double visibleOffset = vRealHeight / (_vRulerPixelPerScale * _vRulerRatio) * _vRulerValuePerScale;

            // The label step comes from the visible span; positions still come from the fitted
            // pixel scale.
            DrawScaleProperties scaleProperties = GetVerticalDecimalDrawScale(vRealHeight, valueTemp, visibleOffset, _timeBase);

            double startValue = valueTemp;
            double posY = PercentageToPosY(valueTemp);

            float offsetX = 6;
            float minorOffsetX = offsetX + 2;

            // Walks downward until it passes the bottom margin.
            while (posY <= _vRulerSize.Height - _vRulerMargin.Bottom)
            {
                //繪製主要刻度
                if (0 <= posY && posY <= _vRulerSize.Height)
                {
                    g.DrawLine(System.Drawing.Pens.Black, (float)(_vRulerSize.Width - offsetX), (float)posY, (float)_vRulerSize.Width, (float)posY);
                }

                SizeF textSize = g.MeasureString(startValue.ToString(), _font);
                // Each label is centred vertically on its mark, nudged 1 px down, and kept only if
                // it starts no higher than y = -5.
                float textPosY = (float)(posY - textSize.Height / 2) + 1;
                bool canDrawMesureText = false;
                if (-5 <= textPosY && textPosY <= _vRulerSize.Height)
                {
                    canDrawMesureText = true;
                }
                if (canDrawMesureText)
                {
                    // Labels are right-aligned just left of the mark, with 2 px clearance.
                    float textPosX = (float)(_vRulerSize.Width - minorOffsetX - textSize.Width);
                    g.DrawString(startValue.ToString(), _font, System.Drawing.Brushes.Black, textPosX, textPosY);
                }

                // Labels run 100, 90, 80 and so on for a step of 10.
                startValue = startValue - scaleProperties.IntervalValue;
                posY = PercentageToPosY(startValue);
            }
        }

        #endregion //DrawVRulerScale

        #region GenerateVRulerContent

        /// <summary>
        /// 產生垂直尺規內容
        /// </summary>
        private void GenerateVRulerContent()
        {
            // Uses the same lock, wrap, draw, mark-dirty and unlock sequence as
            // GenerateHRulerContent.
            _vRulerWriteableBitmap.Lock();
            Bitmap backBitmap = new Bitmap(_vRulerWriteableBitmap.PixelWidth, _vRulerWriteableBitmap.PixelHeight, _vRulerWriteableBitmap.BackBufferStride, PixelFormat.Format32bppArgb, _vRulerWriteableBitmap.BackBuffer);

            using (Graphics g = Graphics.FromImage(backBitmap))
            {
                g.FillRectangle(System.Drawing.Brushes.LightGray, 0, 0, (float)_vRulerSize.Width, (float)_vRulerSize.Height);
                // Draws the left, right and bottom borders; the top edge is left open.
                g.DrawLine(System.Drawing.Pens.Gray, 0, 0, 0, (float)_vRulerSize.Height);
                g.DrawLine(System.Drawing.Pens.Gray, (float)(_vRulerSize.Width - 1), 0, (float)(_vRulerSize.Width - 1), (float)_vRulerSize.Height);
                g.DrawLine(System.Drawing.Pens.Gray, 0, (float)(_vRulerSize.Height - 1), (float)(_vRulerSize.Width - 1), (float)(_vRulerSize.Height - 1));

                DrawVRulerScale(g);
            }

            backBitmap.Dispose();
            backBitmap = null;

            _vRulerWriteableBitmap.AddDirtyRect(new Int32Rect(0, 0, _vRulerWriteableBitmap.PixelWidth, _vRulerWriteableBitmap.PixelHeight));
            _vRulerWriteableBitmap.Unlock();

            RaisePropertyChanged("VerticalRulerWriteableBitmap");
        }

        #endregion //GenerateVRulerContent

        #region GetWavPanelStringSize

        /// <summary>
        /// Measures text the same way as GetHRulerStringSize, using the panel's buffer.
        /// ShowCoordinate relies on this to keep the readout inside the panel.
        /// </summary>
        private SizeF GetWavPanelStringSize(string text)
        {
            SizeF size = new SizeF();
            Bitmap backBitmap = new Bitmap(_wavPanelWriteableBitmap.PixelWidth, _wavPanelWriteableBitmap.PixelHeight, _wavPanelWriteableBitmap.BackBufferStride, PixelFormat.Format32bppArgb, _wavPanelWriteableBitmap.BackBuffer);

            using (Graphics g = Graphics.FromImage(backBitmap))
            {
                size = g.MeasureString(text, _font);
            }

            backBitmap.Dispose();
            backBitmap = null;

            return size;
        }

        #endregion //GetWavPanelStringSize

        #region DrawHorizontalGridLine

        /// <summary>
        /// Draws horizontal grid lines at the vertical ruler's label values, plus the plot's bottom
        /// and left edges.
        /// </summary>
        private void DrawHorizontalGridLine(Graphics g)
        {
            if (_midFile == null) return;

            // The first value is chosen exactly as in DrawVRulerScale, so the lines match the
            // labels.
            double valueTemp = _vRulerMaximum;
            if (_vRulerRatio > 1)
            {
                valueTemp = (int)(_vRulerStartValue / _vRulerValuePerScale) * _vRulerValuePerScale + _vRulerValuePerScale;
            }

            double vRealHeight = _vRulerSize.Height - _vRulerMargin.Top - _vRulerMargin.Bottom;
            double visibleOffset = vRealHeight / (_vRulerPixelPerScale * _vRulerRatio) * _vRulerValuePerScale;

            DrawScaleProperties scaleProperties = GetVerticalDecimalDrawScale(vRealHeight, valueTemp, visibleOffset, _timeBase);

            double startValue = valueTemp;
            // Y is measured from the panel's top margin rather than the ruler's. Both margins are
            // 6 by default, so the lines meet the ruler marks.
            double posY = _wavPanelMargin.Top + (_vRulerStartValue - valueTemp) / _vRulerValuePerScale * (_vRulerPixelPerScale * _vRulerRatio);

            // Walks downward until it passes the vertical ruler's height.
            while (posY <= _vRulerSize.Height)
            {
                //繪製主要刻度
                if (0 <= posY && posY <= _vRulerSize.Height)
                {
                    g.DrawLine(System.Drawing.Pens.LightGray, (float)_wavPanelMargin.Left, (float)posY, (float)(_wavPanelSize.Width - _wavPanelMargin.Right), (float)posY);
                }

                startValue = startValue - scaleProperties.IntervalValue;
                posY = _wavPanelMargin.Top + (_vRulerStartValue - startValue) / _vRulerValuePerScale * (_vRulerPixelPerScale * _vRulerRatio);
            }

            // lastValue is the value of the last line drawn in the loop. Unless that value was 0,
            // a closing line is drawn at the plot bottom.
            double lastValue = startValue + scaleProperties.IntervalValue;
            if (lastValue != 0)
            {
                g.DrawLine(System.Drawing.Pens.LightGray, (float)_wavPanelMargin.Left, (float)(_wavPanelSize.Height - _wavPanelMargin.Bottom), (float)(_wavPanelSize.Width - _wavPanelMargin.Right), (float)(_wavPanelSize.Height - _wavPanelMargin.Bottom));
            }

            // Draws the left axis line of the plot.
            g.DrawLine(System.Drawing.Pens.LightGray, (float)_wavPanelMargin.Left, (float)_wavPanelMargin.Top, (float)_wavPanelMargin.Left, (float)(_wavPanelSize.Height - _wavPanelMargin.Bottom));
        }

        #endregion //DrawHorizontalGridLine

        #region DrawVerticalGridLine

        /// <summary>
        /// Draws vertical grid lines at the horizontal ruler's marks for the current unit, computed
        /// as in the ruler drawers but in panel coordinates.
        /// </summary>
        private void DrawVerticalGridLine(Graphics g)
        {
            if (_midFile == null) return;

            switch (_hRulerScaleUnit)
            {
                case MidScaleUnit.MBT:
                {
                    if (_midFile == null)
                        return;

                    MidiLocation startLocation = _midFile.MidiDataBase.TickToLocation((long)_hRulerStartValue);
                    int measureTemp = startLocation.Measure;

                    ChangeSignatureEvent changeSignatureEvent = GetChangeSignatureEvent((long)_hRulerStartValue);
                    long tickTemp = (long)_hRulerStartValue - startLocation.Tick - (startLocation.Beat - 1) * changeSignatureEvent.TickPerBeat;

                    // Panel X of the measure start, found as in DrawHRulerMbtScale.
                    double posX = WavPanelTickToPosX(tickTemp);
                    double tickPerPixel = _hRulerPixelPerScale * _hRulerRatio / _hRulerValuePerScale;
                    double visibleOffset = GetVisibleOffset();
                    double visibleEnd = _hRulerStartValue + visibleOffset;
                    MidiLocation visibleEndLocation = _midFile.MidiDataBase.TickToLocation((long)visibleEnd);
                    int startMeasure = startLocation.Measure;
                    int endMeasure = visibleEndLocation.Measure + 1;
                    long endTick = MidiUtility.MbtToTick(_midFile.MidiDataBase, endMeasure, 1, 0);
                    double visibleWidth = Math.Abs(TickToPosX(endTick) - _hRulerMargin.Left);
                    DrawScaleProperties scaleProperties = GetDecimalDrawScale(visibleWidth, startMeasure, endMeasure - startMeasure, 1);

                    while (posX <= _hRulerSize.Width)
                    {
                        //繪製主要刻度
                        if (0 <= posX && posX <= _hRulerSize.Width)
                        {
                            // Major lines span the plot between the top and bottom margins.
                            g.DrawLine(System.Drawing.Pens.LightGray, (float)posX, (float)_wavPanelMargin.Top, (float)posX, (float)(_wavPanelSize.Height - _wavPanelMargin.Bottom));
                        }

                        changeSignatureEvent = GetChangeSignatureEvent(tickTemp);

                        //繪製次要刻度
                        if (scaleProperties.IntervalValue > 1)
                        {
                            g.MeasureString((measureTemp + scaleProperties.IntervalValue - 1).ToString(), _font);
                            double minorScaleInterval = tickPerPixel * (changeSignatureEvent.BeatPerMeasure * changeSignatureEvent.TickPerBeat);

                            // Lines at skipped measures need at least 20 px of spacing.
                            if (minorScaleInterval >= 20)
                            {
                                for (int j = 1; j < scaleProperties.IntervalValue; j++)
                                {
                                    double beatPosX = posX + minorScaleInterval * j;
                                    g.DrawLine(System.Drawing.Pens.LightGray, (float)beatPosX, (float)_wavPanelMargin.Top, (float)beatPosX,
                                        (float)(_wavPanelSize.Height - _wavPanelMargin.Bottom));
                                }
                            }
                        }
                        else
                        {
                            // Beat lines are drawn within the plot's width.
                            for (int j = 1; j < changeSignatureEvent.BeatPerMeasure; j++)
                            {
                                double beatPosX = posX + j * tickPerPixel * changeSignatureEvent.TickPerBeat;
                                if (beatPosX < _wavPanelMargin.Left)
                                {
                                    continue;
                                }
                                if (beatPosX > _wavPanelSize.Width)
                                {
                                    break;
                                }
                                g.DrawLine(System.Drawing.Pens.LightGray, (float)beatPosX, (float)_wavPanelMargin.Top, (float)beatPosX,
                                    (float)(_wavPanelSize.Height - _wavPanelMargin.Bottom));
                            }
                        }

                        posX = posX + tickPerPixel * (changeSignatureEvent.BeatPerMeasure * changeSignatureEvent.TickPerBeat) * scaleProperties.IntervalValue;
                        tickTemp = tickTemp + changeSignatureEvent.BeatPerMeasure * changeSignatureEvent.TickPerBeat * (int)scaleProperties.IntervalValue;
                        measureTemp = measureTemp + (int)scaleProperties.IntervalValue;
                    }
                    // Once the walk has passed the plot's right edge, a closing line is drawn
                    // there.
                    if (posX > _wavPanelSize.Width - _wavPanelMargin.Right)
                    {
                        posX = _wavPanelSize.Width - _wavPanelMargin.Right;
                        g.DrawLine(System.Drawing.Pens.LightGray, (float)posX, (float)_wavPanelMargin.Top, (float)posX, (float)(_wavPanelSize.Height - _wavPanelMargin.Bottom));
                    }
                }
                    break;
                case MidScaleUnit.Tick:
                {
                    // Uses the same start and step as DrawHRulerTickScale; lines run the full
                    // height, and no minor lines are drawn.
                    double valueTemp = 0;
                    if (_hRulerRatio > 1)
                    {
                        valueTemp = (int)(_hRulerStartValue / _hRulerValuePerScale) * _hRulerValuePerScale;
                    }

                    double startValue = valueTemp;
                    double posX = WavPanelTickToPosX(startValue);

                    double width = _hRulerSize.Width - _hRulerMargin.Left - _hRulerMargin.Right;
                    double visibleOffset = GetVisibleOffset();
                    DrawScaleProperties scaleProperties = GetDecimalDrawScale(width, startValue, visibleOffset, _timeBase);

                    while (posX <= _hRulerSize.Width)
                    {
                        //繪製主要刻度
                        if (_wavPanelMargin.Left <= posX && posX <= _hRulerSize.Width)
                        {
                            g.DrawLine(System.Drawing.Pens.LightGray, (float)posX, 0, (float)posX, (float)_wavPanelSize.Height);
                        }

                        startValue = startValue + scaleProperties.IntervalValue;
                        posX = WavPanelTickToPosX(startValue);
                    }

                    if (_hRulerRatio == 1 && _hRulerMaximum % _hRulerValuePerScale != 0)
                    {
                        double lastPosX = WavPanelTickToPosX(_hRulerMaximum);
                        g.DrawLine(System.Drawing.Pens.LightGray, (float)lastPosX, 0, (float)lastPosX, (float)_wavPanelSize.Height);
                    }
                }
                    break;
                case MidScaleUnit.Time:
                {
                    // Uses the same start and step as DrawHRulerMsScale, with lines advanced by
                    // IntervalLength pixels.
                    double valueTemp = 0;
                    if (_hRulerRatio > 1)
                    {
                        valueTemp = (int)(_hRulerStartValue / _hRulerValuePerScale) * _hRulerValuePerScale;
                    }

                    double startValue = _midFile.MidiDataBase.CalculateTickToTime((long)valueTemp);
                    startValue = AlignToUnit(startValue, _timeBase);
                    double posX = WavPanelTickToPosX(valueTemp);

                    double width = _hRulerSize.Width - _hRulerMargin.Left - _hRulerMargin.Right;
                    double visibleOffset = GetVisibleOffset();
                    double visibleEnd = _midFile.MidiDataBase.CalculateTickToTime((long)visibleOffset);
                    visibleEnd = AlignToUnit(visibleEnd, _timeBase);

                    DrawScaleProperties scaleProperties = GetDecimalDrawScale(width, startValue, visibleEnd, _timeBase);

                    if (scaleProperties.IntervalValue >= 10 && startValue % 10 != 0)
                    {
                        startValue = (int)(startValue / scaleProperties.IntervalValue) * scaleProperties.IntervalValue;
                        long tickTemp = _midFile.MidiDataBase.CalculateTimeToTick(startValue);
                        posX = WavPanelTickToPosX(tickTemp);
                    }

                    while (posX <= _hRulerSize.Width)
                    {
                        //繪製主要刻度
                        if (0 <= posX && posX <= _hRulerSize.Width)
                        {
                            g.DrawLine(System.Drawing.Pens.LightGray, (float)posX, 0, (float)posX, (float)_wavPanelSize.Height);
                        }

                        startValue = startValue + scaleProperties.IntervalValue;
                        posX = posX + scaleProperties.IntervalLength;
                    }

                    if (_hRulerRatio == 1 && _hRulerMaximum % _hRulerValuePerScale != 0)
                    {
                        double lastPosX = WavPanelTickToPosX(_hRulerMaximum);
                        g.DrawLine(System.Drawing.Pens.LightGray, (float)lastPosX, 0, (float)lastPosX, (float)_wavPanelSize.Height);
                    }
                }
                    break;
            }
        }

        #endregion //DrawVerticalGridLine

        #region DrawScaleGridLines

        /// <summary>
        /// 繪製刻度對應的格線
        /// </summary>
        /// <param name="g">繪圖物件</param>
        private void DrawScaleGridLines(Graphics g)
        {
            // Horizontal lines come first, then vertical. Both are drawn before the curves, so the
            // curves lie on top.
            DrawHorizontalGridLine(g);

            DrawVerticalGridLine(g);
        }

        #endregion //DrawScaleGridLines

        #region GetDuplicatePoints

        /// <summary>
        /// Returns the points equal to point in both X and Y that sit directly before and after
        /// Index, in list order, excluding the point itself. For [(1,2),(1,2),(1,2),(3,4)] with
        /// Index 1 it returns the points at 0 and 2.
        /// </summary>
        private List<System.Drawing.PointF> GetDuplicatePoints(System.Drawing.PointF point, int Index, IList<System.Drawing.PointF> points)
        {
            List<System.Drawing.PointF> dpList = new List<System.Drawing.PointF>();
            // Scans backward until the first neighbour that differs; the result is reversed below
            // to restore list order.
            for (int i = Index - 1; i >= 0; i--)
            {
                if (points[i].X != point.X)
                {
                    break;
                }
                if (points[i].Y != point.Y)
                {
                    break;
                }
                dpList.Add(points[i]);
            }

            if (dpList.Count > 0)
            {
                dpList.Reverse();
            }

            // Then scans forward in the same way.
            for (int i = Index + 1; i < points.Count; i++)
            {
                if (points[i].X != point.X)
                {
                    break;
                }
                if (points[i].Y != point.Y)
                {
                    break;
                }
                dpList.Add(points[i]);
            }
            return dpList;
        }

        #endregion //GetDuplicatePoints

        #region OptimizePoints

        /// <summary>
        /// Thins a polyline in place. It drops repeated points, trims runs at either end that share
        /// one X, removes the middle point of vertical triples, and removes points lying on the
        /// line between their neighbours at whole-pixel precision.
        /// </summary>
        private void OptimizePoints(List<System.Drawing.PointF> points)
        {
            for (int i = 0; i < points.Count; i++)
            {
                // Repeats directly around i are removed, so each run keeps a single point.
                List<System.Drawing.PointF> dpList = GetDuplicatePoints(points[i], i, points);
                if (dpList.Count > 0)
                {
                    for (int j = dpList.Count - 1; j >= 0; j--)
                    {
                        points.Remove(dpList[j]);
                    }
                }
            }

            // Leading points that share X with the next point are dropped, and trailing points
            // that share X with the previous point likewise.
            if (points.Count >= 2)
            {
                while (points[0].X == points[1].X)
                {
                    points.RemoveAt(0);
                    if (points.Count < 2)
                    {
                        break;
                    }
                }

                while (points.Count >= 2 && points[points.Count - 1].X == points[points.Count - 2].X)
                {
                    points.RemoveAt(points.Count - 1);
                    if (points.Count < 2)
                    {
                        break;
                    }
                }
            }

            for (int i = 0; i < points.Count; i++)
            {
                if (i == 0 || i == points.Count - 1)
                {
                    if (i == 0)
                    {
                        if (i + 1 < points.Count)
                        {
                            // A first point followed by a point at X 0 is dropped.
                            if (points[i + 1].X == 0)
                            {
                                points.Remove(points[i]);
                                i = 0;
                            }
                        }
                    }
                }
                else
                {
                    // When prev and next share an X: if they are also at the same Y, both current
                    // and next are removed; otherwise only current is removed.
                    if (points[i - 1].X == points[i + 1].X)
                    {
                        if (points[i - 1].Y == points[i + 1].Y)
                        {
                            points.Remove(points[i + 1]);
                            points.Remove(points[i]);
                        }
                        else
                        {
                            points.Remove(points[i]);
                        }
                        // After a removal i is reset, so the loop's increment resumes scanning at
                        // index 1.
                        i = 0;
                    }
                    else
                    {
                        if (points[i].X != points[i - 1].X && points[i + 1].X != points[i].X)
                        {
                            System.Drawing.PointF previous = points[i - 1];
                            System.Drawing.PointF next = points[i + 1];
                            System.Drawing.PointF current = points[i];
                            // Linear interpolation at current X. With prev (10, 50), next (30, 70)
                            // and current (20, 60.4), the line gives 60 and (int)60.4 is 60, so
                            // current is removed as collinear.
                            double adjacentY = (int)(((next.Y - previous.Y) / (next.X - previous.X)) * (current.X - previous.X) + previous.Y);
                            double currentTemp = (int)points[i].Y;
                            if (adjacentY == currentTemp)
                            {
                                points.Remove(points[i]);
                                i = 0;
                            }
                        }
                    }
                }
            }
        }
        #endregion //OptimizePoints

        #region GetX

        /// <summary>
        /// X where the line through (x1, y1) and (x2, y2) reaches y; GetX(0, 0, 10, 100, 50) = 5.
        /// Callers pass points with y1 ≠ y2.
        /// </summary>
        private double GetX(double x1, double y1, double x2, double y2, double y)
        {
            return x1 + (y - y1) * (x2 - x1) / (y2 - y1);
        }

        #endregion //GetX

        #region GetY

        /// <summary>
        /// Y of that line at x; GetY(0, 0, 10, 100, 5) = 50.
        /// </summary>
        private double GetY(double x1, double y1, double x2, double y2, double x)
        {
            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }

        #endregion //GetY

        #region DrawCpuLoadingWav

        /// <summary>
        /// Draws one curve as a polyline. It keeps the nodes inside the visible ticks plus one
        /// neighbour on each side, maps them to panel pixels, thins them, replaces points above or
        /// below the panel with boundary crossings, and strokes the result in the given colour.
        /// </summary>
        private void DrawCpuLoadingWav(Graphics g, List<INode> nodes, System.Drawing.Color color)
        {
            // Null or empty curves draw nothing.
            if (nodes == null || nodes.Count <= 0)
                return;            

            List<System.Drawing.PointF> pointList = new List<System.Drawing.PointF>();

            double startX = 0;

            // At full view every node from the first one is used.
            if (_hRulerRatio > 1)
            {
                startX = _hRulerStartValue;
                double visibleOffset = GetVisibleOffset();
                if (visibleOffset % 1 != 0)
                {
                    visibleOffset = (int)visibleOffset + 1;
                }
                int visibleEnd = (int)(_hRulerStartValue + visibleOffset);
                _midFile.MidiDataBase.CalculateTickToTime(visibleEnd);
            }

            int startIndex = 0;
            int endIndex = nodes.Count - 1;

            //忽略小於_hRulerStartValue的Node
            for (int i = 0; i < nodes.Count; i++)
            {
                // Nodes are searched in list order for the first one at or past the start tick.
                // The node before it is kept so the line enters from the left edge; if no node
                // qualifies, index 0 is kept.
                if (nodes[i].Abscissa >= startX)
                {
                    startIndex = i;
                    if (startIndex - 1 >= 0)
                    {
                        startIndex = startIndex - 1;
                    }
                    break;
                }
            }

            if (_hRulerRatio > 1)
            {
                //忽略大於_wavPanelSize.Width的Node
                for (int i = nodes.Count - 1; i >= 0; i--)
                {
                    INode node = nodes[i];
                    // When zoomed, the line ends at the last node inside the panel width plus the
                    // node after it.
                    if (WavPanelTickToPosX(node.Abscissa) <= _wavPanelSize.Width)
                    {
                        endIndex = i;
                        if (endIndex + 1 < nodes.Count)
                        {
                            endIndex = endIndex + 1;
                        }
                        break;
                    }
                }
            }

            for (int i = startIndex; i <= endIndex; i++)
            {
                INode node = nodes[i];

                // Ticks and percentages become panel pixels, using the same conversions as the
                // rulers.
                double posX = WavPanelTickToPosX(node.Abscissa);
                double posY = PercentageToPosY(node.Ordinate);

                System.Drawing.PointF point = new System.Drawing.PointF((float)posX, (float)posY);
                pointList.Add(point);
            }

            // A single point cannot form a line.
            if (pointList.Count > 1)
            {
                OptimizePoints(pointList);

                List<System.Drawing.PointF> tempAddPointList = new List<System.Drawing.PointF>();
                for (int i = 0; i < pointList.Count; i++)
                {
                    System.Drawing.PointF point = pointList[i];

                    // Points above or below the panel are replaced by where their segments cross a
                    // boundary. The first and last points lack a neighbour on one side, so they
                    // are dropped when outside.
                    if (point.Y < 0 || point.Y > _wavPanelSize.Height)
                    {
                        if ((i - 1 >= 0) && (i + 1 < pointList.Count))
                        {
                            var prevPoint = pointList[i - 1];
                            var nextPoint = pointList[i + 1];
                            double tempX1 = -1;
                            double tempY2 = -1;

                            // Below the panel the crossing is taken at Y = height + 1; otherwise
                            // it stays at the initial Y = -1.
                            if (point.Y > _wavPanelSize.Height)
                            {
                                tempX1 = _wavPanelSize.Height + 1;
                                tempY2 = _wavPanelSize.Height + 1;
                            }

                            // Crossing on the incoming segment, skipped when that segment is
                            // horizontal.
                            if (prevPoint.Y != point.Y)
                            {
                                double tempX2 = GetX(prevPoint.X, prevPoint.Y, point.X, point.Y, tempX1);
                                System.Drawing.PointF tempPoint1 = new System.Drawing.PointF((float)tempX2, (float)tempX1);
                                tempAddPointList.Add(tempPoint1);
                            }

                            // Crossing on the outgoing segment, likewise skipped when horizontal.
                            if (point.Y != nextPoint.Y)
                            {
                                double tempY1 = GetX(point.X, point.Y, nextPoint.X, nextPoint.Y, tempY2);
                                System.Drawing.PointF tempPoint2 = new System.Drawing.PointF((float)tempY1, (float)tempY2);
                                tempAddPointList.Add(tempPoint2);
                            }
                        }
                    }
                    else
                    {
                        tempAddPointList.Add(point);
                    }
                }

                // DrawLines needs at least two points.
                if (tempAddPointList.Count >= 2)
                {
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(color))
                    {
                        g.DrawLines(pen, tempAddPointList.ToArray());
                    }
                }

                tempAddPointList.Clear();
                pointList.Clear();
            }
        }

        #endregion //DrawCpuLoadingWav

        #region DrawCpuLoadingWavs

        /// <summary>
        /// Draws every visible shifted curve first, then the unshifted curve last so it lies on
        /// top.
        /// </summary>
        private void DrawCpuLoadingWavs(Graphics g)
        {
            if (_midFile == null || _midFile.CpuLoadings == null)
                return;

            foreach (var keyValue in _midFile.CpuLoadings)
            {
                // Shift 0 is left out here and drawn after the loop.
                if (keyValue.Key == 0)
                    continue;

                if (_cpuLoadingVisibleDic.ContainsKey(keyValue.Key))
                {
                    if (_cpuLoadingVisibleDic[keyValue.Key])
                    {
                        // Any shift drawn here must have a colour entry (keys -12..12), because
                        // the indexer throws for missing keys.
                        var color = _cpuLoadingWavColorDic[keyValue.Key];
                        DrawCpuLoadingWav(g, keyValue.Value, color);
                    }
                }
            }

            // The unshifted curve is drawn only if it is both visible and present in the file.
            if (_cpuLoadingVisibleDic.ContainsKey(0) && _midFile.CpuLoadings.ContainsKey(0))
            {
                if (_cpuLoadingVisibleDic[0])
                {
                    var color = _cpuLoadingWavColorDic[0];
                    DrawCpuLoadingWav(g, _midFile.CpuLoadings[0], color);
                }
            }
        }

        #endregion //DrawCpuLoadingWavs

        #region GenerateWavPanelContent

        /// <summary>
        /// 產生空白區內容
        /// </summary>
        private void GenerateWavPanelContent()
        {
            // Uses the same lock, wrap, draw, mark-dirty and unlock sequence as the ruler bitmaps.
            _wavPanelWriteableBitmap.Lock();
            Bitmap backBitmap = new Bitmap(_wavPanelWriteableBitmap.PixelWidth, _wavPanelWriteableBitmap.PixelHeight, _wavPanelWriteableBitmap.BackBufferStride, PixelFormat.Format32bppArgb, _wavPanelWriteableBitmap.BackBuffer);

            using (Graphics g = Graphics.FromImage(backBitmap))
            {
                // White background with right and bottom borders, then the grid, then the curves.
                g.FillRectangle(System.Drawing.Brushes.White, 0, 0, (float)_wavPanelSize.Width, (float)_wavPanelSize.Height);
                g.DrawLine(System.Drawing.Pens.Gray, (float)(_wavPanelSize.Width - 1), 0, (float)(_wavPanelSize.Width - 1), (float)(_wavPanelSize.Height - 1));
                g.DrawLine(System.Drawing.Pens.Gray, 0, (float)(_wavPanelSize.Height - 1), (float)(_wavPanelSize.Width - 1), (float)(_wavPanelSize.Height - 1));

                DrawScaleGridLines(g);

                DrawCpuLoadingWavs(g);
            }

            backBitmap.Dispose();
            backBitmap = null;

            // Marks the whole area dirty before Unlock, so the new pixels reach the screen.
            _wavPanelWriteableBitmap.AddDirtyRect(new Int32Rect(0, 0, _wavPanelWriteableBitmap.PixelWidth, _wavPanelWriteableBitmap.PixelHeight));
            _wavPanelWriteableBitmap.Unlock();

            RaisePropertyChanged("WavPanelWriteableBitmap");
        }

        #endregion //GenerateWavPanelContent

        #region GenerateMidCpuLoading

        private void GenerateMidCpuLoading()
        {
            // Redraws both rulers and the panel, in that order; used after every refit and file
            // switch.
            GenerateHRulerContent();
            GenerateVRulerContent();
            GenerateWavPanelContent();
        }

        #endregion //GenerateMidCpuLoading
    }
}
