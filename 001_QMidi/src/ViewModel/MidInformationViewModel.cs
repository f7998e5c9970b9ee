/*
 * Drives a panel that lists the instrument patches of the MIDI file on display and plots that
 * file's CPU-load curves, one per semitone pitch shift, under a horizontal time ruler and a
 * vertical percentage ruler. Project and communication service events pick or drop the displayed
 * file by comparing its FilePath, OpenMidFile fills the patch table, and InitialCpuLoadingContent
 * resets zoom, scales and the shift menu before GenerateMidCpuLoading repaints. The rulers and the
 * curve panel are WriteableBitmaps drawn through System.Drawing straight into their locked back
 * buffers. Every conversion between pixels and values reads the same start-value, pixel-per-scale,
 * value-per-scale and zoom-ratio fields. Zoom and drag handlers therefore update those fields
 * first, then redraw the affected ruler and the panel together so marks, grid and curves stay
 * aligned.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Nyquest.Audio.Midi;
using Nyquest.Tools;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;


namespace Q_Midi.ViewModel
{
    public class MidInformationViewModel
        : ViewModelBase
    {
        #region Declares

        /// <summary>
        /// Source of the project, MIDI-file and pack-file events handled below, and of the current
        /// demo setting, which decides the chip series and the pitch-shift options.
        /// </summary>
        private QMidiProjectService _projectService;
        private CommunicatingService _communicatingService;

        /// <summary>
        /// The file being shown, or null when nothing is shown. Every Draw routine returns early or
        /// paints only background and frame when it is null. Handlers compare its FilePath with
        /// event payloads to decide whether an event concerns it.
        /// </summary>
        private MidFile _midFile;

        //  m_dCursorLineOffset : 以mill second為單位
        private double _cursorLineOffset;
        /// <summary>
        /// Largest semitone shift in either direction. It is set by InitializeMenuItems and read by
        /// InitialCpuLoadingVisibleDic, which builds one entry per shift from minus to plus this
        /// value.
        /// </summary>
        private int _pitchShift;


        /// <summary>
        /// Tick that was under the pointer when a horizontal drag began. ExecuteHRulerMouseMove
        /// moves the view so this tick stays under the pointer.
        /// </summary>
        private double _dragStartTicks;

        /// <summary>
        /// Chip series exposed to the view. It is reread from the project's demo setting whenever a
        /// project loads or the series changes.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;
        private ObservableCollection<PatchInfoItem> _patchInfoItems =
            new ObservableCollection<PatchInfoItem>();

        /// <summary>
        /// Unit of the horizontal ruler labels and of the vertical grid lines. Only labelling
        /// depends on it: the start value, range and conversions are always in ticks, and the ms
        /// scale converts from ticks when drawing.
        /// </summary>
        private MidScaleUnit _hRulerScaleUnit;
        /// <summary>
        /// GDI+ font used to draw text onto the bitmaps. The WPF typeface and size below are used
        /// only to measure label text, when spacing ruler marks and when placing the coordinate
        /// label.
        /// </summary>
        private System.Drawing.Font _font = new System.Drawing.Font("微軟正黑體", 9);
        private double _fontSize = 9;
        private Typeface _fontTypeface = new Typeface("微軟正黑體");

        /// <summary>
        /// Visibility of each CPU-load curve, keyed by semitone shift. A curve is drawn only when
        /// its key is present and true, so an empty dictionary hides every curve, including the
        /// unshifted one.
        /// </summary>
        private Dictionary<int, bool> _cpuLoadingVisibleDic =
            new Dictionary<int, bool>();
        /// <summary>
        /// Pen color for each semitone shift. InitialCpuLoadingWavColors fills keys -12 through 12,
        /// and every visible curve key must have an entry here.
        /// </summary>
        private Dictionary<int, System.Drawing.Color> _cpuLoadingWavColorDic =
            new Dictionary<int, System.Drawing.Color>();

        /// <summary>
        /// Smallest step used when choosing label spacing and when rounding ms values. At 1 the
        /// spacing search runs 1, 2, 5, 10, 20, 50 and so on.
        /// </summary>
        private double _timeBase = 1;

        //  水平單位尺
        private Size _hRulerSize = new Size(546, 24);
        /// <summary>
        /// Left inset before the first tick on the ruler. With the initial sizes, 40 is the
        /// vertical ruler width 36 plus the panel's own left inset 4, so a ruler x and a panel x
        /// differ only by exchanging these two insets.
        /// </summary>
        private Thickness _hRulerMargin = new Thickness(40, 0, 5, 0);
        /// <summary>
        /// Tick at the left edge of the drawable ruler area. It is 0 whenever the zoom ratio is 1,
        /// and zoom and drag keep it between 0 and _hRulerMaximum minus the visible span.
        /// </summary>
        private double _hRulerStartValue;
            
        //  startValue表示開始繪線的位置

        private double _hRulerPixelPerScale = 1;
        /// <summary>
        /// At zoom ratio 1, _hRulerPixelPerScale pixels stand for _hRulerValuePerScale ticks.
        /// InitialCpuLoadingContent sets both so that the whole file fills the panel width.
        /// </summary>
        private double _hRulerValuePerScale = 1;

        /// <summary>
        /// Horizontal range in ticks. The maximum becomes the file's EndTick and bounds zooming,
        /// dragging and the closing ruler mark.
        /// </summary>
        private double _hRulerMinimum;
        private double _hRulerMaximum = 1000;
        //  scale V.S. tick
        private double _hRulerZoomRatio = 2;
        /// <summary>
        /// Current horizontal magnification. The zoom code keeps it at 1 or above, and each wheel
        /// notch multiplies or divides it by _hRulerZoomRatio.
        /// </summary>
        private double _hRulerRatio = 1;

        /// <summary>
        /// Image bound to the horizontal ruler. A panel resize replaces it with a new object, so
        /// the view must follow HorizontalRulerWriteableBitmap rather than keep the first instance.
        /// </summary>
        private WriteableBitmap _hRulerWriteableBitmap;

        /// <summary>
        /// Command fields are filled lazily by the matching properties in the Commands region.
        /// </summary>
        private RelayCommand _hRulerMbtScale;
        private RelayCommand _hRulerMsScale;
        private RelayCommand _hRulerTickScale;
        private RelayCommand<MouseWheelEventArgs> _hRulerMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _hRulerMouseDown;
        private RelayCommand<MouseEventArgs> _hRulerMouseMove;
        private RelayCommand<MouseButtonEventArgs> _hRulerMouseUp;


        //  垂直單位尺
        private Size _vRulerSize = new Size(36, 115);
        private Thickness _vRulerMargin = new Thickness(0, 4, 0, 5);
        /// <summary>
        /// Percentage at the top edge of the plot. The vertical axis points downward, so values
        /// shrink as y grows and this is the largest visible value.
        /// </summary>
        private double _vRulerStartValue = 100;

        /// <summary>
        /// At ratio 1, 53 pixels per 50 percent makes 100 percent span 106 pixels, which is the
        /// 115-pixel ruler height less its 4 and 5 pixel insets. InitialCpuLoadingContent later
        /// replaces both values with the label interval from GetVerticalDecimalDrawScale.
        /// </summary>
        private double _vRulerPixelPerScale = 53;
        private double _vRulerValuePerScale = 50;

        /// <summary>
        /// Vertical range in percent. The maximum stays 100 unless a curve node exceeds it, in
        /// which case it grows to the next multiple of 10.
        /// </summary>
        private double _vRulerMinimum = 0;
        private double _vRulerMaximum = 100;
        //  scale V.S. percentage
        private double _vRulerZoomRatio = 2;
        /// <summary>
        /// Vertical magnification, 1 when the whole range fits. Each wheel notch multiplies or
        /// divides it by _vRulerZoomRatio.
        /// </summary>
        private double _vRulerRatio = 1;

        /// <summary>
        /// Percentage that was under the pointer when a vertical drag began.
        /// </summary>
        private double _dragStartPercentages;

        private WriteableBitmap _vRulerWriteableBitmap;

        private RelayCommand<MouseWheelEventArgs> _vRulerMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _vRulerMouseDown;
        private RelayCommand<MouseEventArgs> _vRulerMouseMove;
        private RelayCommand<MouseButtonEventArgs> _vRulerMouseUp;



        //  Cpu Loading 畫面
        private Size _wavPanelSize = new Size(510, 115);
        /// <summary>
        /// Panel inset. Its top and bottom match the vertical ruler's 4 and 5 pixels, so one y
        /// position maps to the same percentage on both.
        /// </summary>
        private Thickness _wavPanelMargin = new Thickness(4, 4, 5, 5);

        /// <summary>
        /// Overlay elements bound to the view. They are cleared and refilled on pointer moves, not
        /// replaced, so the bound collections stay the same objects.
        /// </summary>
        private ObservableCollection<System.Windows.Shapes.Line> _cursorLines =
            new ObservableCollection<System.Windows.Shapes.Line>();
        private ObservableCollection<TextBlock> _textBlocks =
            new ObservableCollection<TextBlock>();

        private WriteableBitmap _wavPanelWriteableBitmap;


        private RelayCommand<SizeChangedEventArgs> _wavPanelSizeChanged;
        private RelayCommand<MouseWheelEventArgs> _wavPanelMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _wavPanelMouseDown;
        private RelayCommand<MouseEventArgs> _wavPanelMouseMove;
        private RelayCommand<MouseButtonEventArgs> _wavPanelMouseUp;
        private RelayCommand<MouseEventArgs> _wavPanelMouseLeave;

        /// <summary>
        /// Context menu for the shift toggles. The first two items apply to all curves and the rest
        /// toggle one semitone each. The menu is disabled whenever the list is empty.
        /// </summary>
        private bool _enableContextMenu = true;
        private ObservableCollection<MenuItem> _menuItems =
            new ObservableCollection<MenuItem>();

        #endregion


        #region Constructors

        /// <summary>
        /// Subscribes to project and communication events, builds the default visibility map and
        /// menu, creates the three images at their design sizes and paints them once. With no file
        /// loaded, that first paint yields only backgrounds and frames.
        /// </summary>
        public MidInformationViewModel(QMidiProjectService projectService,
            CommunicatingService communicatingService)
        {
            this._projectService = projectService;
            //  IcSeriesChanged, ProjectLoaded, ProjectBuilded, ProjectClosed,
            //  MidiFileChanged, MidiFileRemoved, MidiFileReplaced 
            //  是對應目前正在顯示中的midi檔案，
            //  其他格路徑的midi檔一律略過
            this._projectService.IcSeriesChanged +=
                new EventHandler<ProjectEventArgs>(ProjectService_IcSeriesChanged);
            this._projectService.ProjectLoaded +=
                new EventHandler<ProjectEventArgs>(ProjectService_ProjectLoaded);
            this._projectService.ProjectBuilded +=
                new EventHandler<ProjectEventArgs>(ProjectService_ProjectBuilded);
            this._projectService.ProjectClosed +=
                new EventHandler<ProjectEventArgs>(ProjectService_ProjectClosed);
            this._projectService.MidiFileChanged +=
                new EventHandler<MidiFileEventArgs>(ProjectService_MidiFileChanged);
            this._projectService.MidiFileRemoved +=
                new EventHandler<MidiFileEventArgs>(ProjectService_MidiFileRemoved);
            this._projectService.MidiFileReplaced +=
                new EventHandler<MidiFileEventArgs>(ProjectService_MidiFileReplaced);
            this._projectService.MidFileTrackPatchChanged +=
                new EventHandler<MidFileTrackPatchChangeEventArgs>(
                    ProjectService_MidFileTrackPatchChanged);
            this._projectService.MidPackFileRemoved +=
                new EventHandler<MidPackFileEventArgs>(ProjectService_MidPackFileRemoved);
            this._projectService.MidPackFileChanged +=
                new EventHandler<MidPackFileEventArgs>(ProjectService_MidPackFileChanged);

            this._communicatingService = communicatingService;
            //  當左邊的SoundToneList被選取後，
            //  會發出通訊訊號至此
            this._communicatingService.OpenMidFile +=
                new EventHandler<MidiFileEventArgs>(CommunicatingService_OpenMidFile);

            // _pitchShift is still 0 here, so the map holds only key 0. The menu holds the two
            // apply-to-all items plus a single item for 0.
            InitialCpuLoadingVisibleDic();
            InitialCpuLoadingWavColors();

            // Bgra32 has the same byte layout as GDI+ Format32bppArgb, which the Generate methods
            // rely on when they wrap these back buffers in System.Drawing bitmaps.
            this._hRulerWriteableBitmap =
                new WriteableBitmap(
                    (int)this._hRulerSize.Width, (int)this._hRulerSize.Height,
                    96, 96, PixelFormats.Bgra32, null);
            this._vRulerWriteableBitmap =
                new WriteableBitmap(
                    (int)this._vRulerSize.Width, (int)this._vRulerSize.Height,
                    96, 96, PixelFormats.Bgra32, null);
            this._wavPanelWriteableBitmap =
                new WriteableBitmap(
                    (int)this._wavPanelSize.Width, (int)this._wavPanelSize.Height,
                    96, 96, PixelFormats.Bgra32, null);
            // This must come after the bitmaps exist, because each Generate method locks its
            // bitmap and draws into it.
            GenerateMidCpuLoading();
        }

        #endregion


        #region Properties

        /// <summary>
        /// Title text: the file name without its directory, or the literal MIDI when nothing is
        /// shown. There is no backing field, so OpenMidFile and Clear raise its change notice by
        /// hand.
        /// </summary>
        public string MidFileName
        {
            get
            {
                if (this._midFile != null)
                {
                    string result =
                        System.IO.Path.GetFileName(this._midFile.FilePath);
                    return result;
                }
                else
                {
                    return "MIDI";
                }
            }
        }

        /// <summary>
        /// OpenMidFile edits this collection in place through Clear and Add. The setter only
        /// matters when the whole collection is swapped for another.
        /// </summary>
        public ObservableCollection<PatchInfoItem> PatchInfoItems
        {
            get
            {
                return _patchInfoItems;
            }
            set
            {
                if (_patchInfoItems == value)
                {
                    return;
                }
                _patchInfoItems = value;
                RaisePropertyChanged("PatchInfoItems");
            }
        }

        public IcSeries IcSeries
        {
            get
            {
                return this._icSeries;
            }
            set
            {
                if (this._icSeries == value)
                {
                    return;
                }
                this._icSeries = value;
                RaisePropertyChanged("IcSeries");
            }
        }

        public MidScaleUnit HRulerScaleUnit
        {
            get
            {
                return this._hRulerScaleUnit;
            }
            //  由外面的ComboBox決定其值，選哪個就是哪個值
            //  該Combobox的ItemSource屬性為MidScaleUnit  enum
            //  該Combobox的SelectedValue屬性值為此HRulerScaleUnit
            set
            {
                // The equality check skips both the notice and the costly redraw when the same
                // unit is picked again.
                if (this._hRulerScaleUnit == value)
                {
                    return;
                }
                // The field is stored before redrawing because both Generate calls read it to
                // choose MBT, tick or ms drawing. The vertical ruler does not depend on the unit
                // and is not redrawn.
                this._hRulerScaleUnit = value;
                RaisePropertyChanged("HRulerScaleUnit");

                //  繪圖刻度目前的值域與單位已改變，重繪HorizontalRuler
                GenerateHRulerContent();
                GenerateWavPanelContent();
            }
        }

        //  Hrulers:
        //  scale="MIDI tick", 
        //  scale="For musicians", (bars, beats, 1-beat divisions 
        //    of a particular note value), 
        //  scale="Real-time (with tempo changes)"
        public WriteableBitmap HorizontalRulerWriteableBitmap
        {
            get
            {
                return this._hRulerWriteableBitmap;
            }
            set
            {
                if (this._hRulerWriteableBitmap == value)
                {
                    return;
                }
                this._hRulerWriteableBitmap = value;
                RaisePropertyChanged("HorizontalRulerWriteableBitmap");
            }
        }

        //  Vrulers:
        //  Percentage
        public WriteableBitmap VerticalRulerWriteableBitmap
        {
            get
            {
                return this._vRulerWriteableBitmap;
            }
            set
            {
                if (this._vRulerWriteableBitmap == value)
                {
                    return;
                }
                this._vRulerWriteableBitmap = value;
                RaisePropertyChanged("VerticalRulerWriteableBitmap");
            }
        }


        public WriteableBitmap WavPanelWriteableBitmap
        {
            get
            {
                return this._wavPanelWriteableBitmap;
            }
            set
            {
                if (this._wavPanelWriteableBitmap == value)
                {
                    return;
                }
                this._wavPanelWriteableBitmap = value;
                RaisePropertyChanged("WavPanelWriteableBitmap");
            }
        }

        /// <summary>
        /// Cursor line overlay. ShowCursorLine fills it with one red line.
        /// </summary>
        public ObservableCollection<Line> WavPanelCursorLines
        {
            get
            {
                return _cursorLines;
            }
            set
            {
                if (this._cursorLines == value)
                {
                    return;
                }
                this._cursorLines = value;
                RaisePropertyChanged("WavPanelCursorLines");
            }
        }

        /// <summary>
        /// Holds at most one coordinate label at a time, since ShowCoordinate clears the collection
        /// before adding.
        /// </summary>
        public ObservableCollection<TextBlock> WavPanelTextBlocks
        {
            get
            {
                return this._textBlocks;
            }
            set
            {
                if (this._textBlocks == value)
                {
                    return;
                }
                this._textBlocks = value;
                RaisePropertyChanged("WavPanelTextBlocks");
            }
        }


        public bool EnableContextMenu
        {
            get
            {
                return this._enableContextMenu;
            }
            set
            {
                if (this._enableContextMenu == value)
                {
                    return;
                }
                this._enableContextMenu = value;
                RaisePropertyChanged("EnableContextMenu");
            }
        }

        public ObservableCollection<MenuItem> CpuLoadingWavMenuItems
        {
            get
            {
                return this._menuItems;
            }
            set
            {
                if (this._menuItems == value)
                {
                    return;
                }
                this._menuItems = value;
                RaisePropertyChanged("CpuLoadingWavMenuItems");
            }
        }

        #endregion


        #region Commands

        /// <summary>
        /// The false argument is MVVM Light's keepTargetAlive flag, so each command reaches its
        /// handler through a weak reference to this view model. The same pattern is used for every
        /// command below.
        /// </summary>
        public RelayCommand HRulerMbtScaleCommand
        {
            get
            {
                return this._hRulerMbtScale
    ?? (this._hRulerMbtScale = new RelayCommand(
    ExecuteHRulerMbtScale,
    false));
            }
        }

        public RelayCommand HRulerMsScaleCommand
        {
            get
            {
                return this._hRulerMsScale
                    ?? (this._hRulerMsScale = new RelayCommand(
                    ExecuteHRulerMsScale,
                    false));
            }
        }

        public RelayCommand HRulerTickScaleCommand
        {
            get
            {
                return this._hRulerTickScale
                    ?? (this._hRulerTickScale = new RelayCommand(
                    ExecuteHRulerTickScale,
                    false));
            }
        }

        /// <summary>
        /// The wheel, down, move and up commands together give horizontal zoom and drag. Mouse down
        /// captures the mouse so moves and the release still arrive when the pointer leaves the
        /// ruler.
        /// </summary>
        public RelayCommand<MouseWheelEventArgs> HRulerMouseWheelCommand
        {
            get
            {
                return this._hRulerMouseWheel
                    ?? (this._hRulerMouseWheel = new RelayCommand<MouseWheelEventArgs>(
                    ExecuteHRulerMouseWheel,
                    false));
            }
        }

        public RelayCommand<MouseButtonEventArgs> HRulerMouseDownCommand
        {
            get
            {
                return this._hRulerMouseDown
                    ?? (this._hRulerMouseDown = new RelayCommand<MouseButtonEventArgs>(
                    ExecuteHRulerMouseDown,
                    false));
            }
        }

        public RelayCommand<MouseEventArgs> HRulerMouseMoveCommand
        {
            get
            {
                return this._hRulerMouseMove
                    ?? (this._hRulerMouseMove = new RelayCommand<MouseEventArgs>(
                    ExecuteHRulerMouseMove,
                    false));
            }
        }

        public RelayCommand<MouseButtonEventArgs> HRulerMouseUpCommand
        {
            get
            {
                return this._hRulerMouseUp
                    ?? (this._hRulerMouseUp = new RelayCommand<MouseButtonEventArgs>(
                    ExecuteHRulerMouseUp,
                    false));
            }
        }


        /// <summary>
        /// Vertical ruler counterparts of the horizontal commands; they act on the percentage axis.
        /// </summary>
        public RelayCommand<MouseWheelEventArgs> VRulerMouseWheelCommand
        {
            get
            {
                return this._vRulerMouseWheel
                    ?? (this._vRulerMouseWheel = new RelayCommand<MouseWheelEventArgs>(
                    ExecuteVRulerMouseWheel,
                    false));
            }
        }

        public RelayCommand<MouseButtonEventArgs> VRulerMouseDownCommand
        {
            get
            {
                return this._vRulerMouseDown
                    ?? (this._vRulerMouseDown = new RelayCommand<MouseButtonEventArgs>(
                    ExecuteVRulerMouseDown,
                    false));
            }
        }

        public RelayCommand<MouseEventArgs> VRulerMouseMoveCommand
        {
            get
            {
                return this._vRulerMouseMove
                    ?? (this._vRulerMouseMove = new RelayCommand<MouseEventArgs>(
                    ExecuteVRulerMouseMove,
                    false));
            }
        }

        public RelayCommand<MouseButtonEventArgs> VRulerMouseUpCommand
        {
            get
            {
                return this._vRulerMouseUp
                    ?? (this._vRulerMouseUp = new RelayCommand<MouseButtonEventArgs>(
                    ExecuteVRulerMouseUp,
                    false));
            }
        }

        /// <summary>
        /// A resize rebuilds all three images and resets the view to ratio 1.
        /// </summary>
        public RelayCommand<SizeChangedEventArgs> WavPanelSizeChangedCommand
        {
            get
            {
                return this._wavPanelSizeChanged
                    ?? (this._wavPanelSizeChanged = new RelayCommand<SizeChangedEventArgs>(
                    ExecuteWavPanelSizeChanged,
                    false));
            }
        }

        public RelayCommand<MouseWheelEventArgs> WavPanelMouseWheelCommand
        {
            get
            {
                return this._wavPanelMouseWheel
                    ?? (this._wavPanelMouseWheel = new RelayCommand<MouseWheelEventArgs>(
                    ExecuteWavPanelMouseWheel,
                    false));
            }
        }

        public RelayCommand<MouseButtonEventArgs> WavPanelMouseDownCommand
        {
            get
            {
                return this._wavPanelMouseDown
                    ?? (this._wavPanelMouseDown = new RelayCommand<MouseButtonEventArgs>(
                    ExecuteWavPanelMouseDown,
                    false));
            }
        }

        public RelayCommand<MouseEventArgs> WavPanelMouseMoveCommand
        {
            get
            {
                return this._wavPanelMouseMove
                    ?? (this._wavPanelMouseMove = new RelayCommand<MouseEventArgs>(
                    ExecuteWavPanelMouseMove,
                    false));
            }
        }

        public RelayCommand<MouseButtonEventArgs> WavPanelMouseUpCommand
        {
            get
            {
                return this._wavPanelMouseUp
                    ?? (this._wavPanelMouseUp = new RelayCommand<MouseButtonEventArgs>(
                    ExecuteWavPanelMouseUp,
                    false));
            }
        }

        public RelayCommand<MouseEventArgs> WavPanelMouseLeaveCommand
        {
            get
            {
                return this._wavPanelMouseLeave
                    ?? (this._wavPanelMouseLeave = new RelayCommand<MouseEventArgs>(
                    ExecuteWavPanelMouseLeave,
                    false));
            }
        }

        #endregion


        #region Handling MessengerInstance message actions

        private void MidFileAction(NotificationMessageAction<string> notificationMessageAction)
        {
            string path = string.Empty;
            string notification = notificationMessageAction.Notification;
            if (path != string.Empty)
            {
                notificationMessageAction.Execute(path);
            }
        }

        #endregion


        #region Methods

        #region Public methods

        //  使"MidInformationViewModel"依傳來的MidFile物件讀取Midi檔
        private void OpenMidFile(MidFile midFile)
        {
            // Parses the file the first time it is shown and stores the result on the MidFile, so
            // later events reuse it. Only the patch table and the title are refreshed here; ruler
            // scales and curves are rebuilt by the callers.
            if (midFile.MidiDataBase == null)
            {
                midFile.MidiDataBase =
                    new NormalMidiFile(midFile.FilePath);
            }

            this._patchInfoItems.Clear();

            //  在Instrument Information右方，補上min.與max.兩欄資訊。
            foreach (InstrumentInformation instrumentInformation in midFile.InstrumentInformations)
            {
                // Zero-padded to three digits, so patch 5 becomes 005 and then GM005 or Perc005,
                // depending on whether the instrument has a pitch range.
                string patchText = string.Format("{0:000}", instrumentInformation.Number);
                string minPitch = string.Empty;
                string maxPitch = string.Empty;
                // Without a pitch range the text columns show dashes and the raw columns stay
                // empty.
                string minPitchText = "-";
                string maxPitchText = "-";

                if (instrumentInformation.PitchRange != null)
                {
                    patchText = "GM" + patchText;
                    minPitch = instrumentInformation.PitchRange.Start.ToString();
                    maxPitch = instrumentInformation.PitchRange.End.ToString();

                    // Range ends become note names through Converters.PitchTable. The raw numbers
                    // are kept alongside for the min. and max. columns.
                    minPitchText = Converters.PitchTable.GetPitchStringByIntFromExtendPitchTable((int)instrumentInformation.PitchRange.Start);
                    maxPitchText = Converters.PitchTable.GetPitchStringByIntFromExtendPitchTable((int)instrumentInformation.PitchRange.End);
                }
                else
                {
                    patchText = "Perc" + patchText;
                }
                PatchInfoItem patchInfoItem = new PatchInfoItem()
                {
                    PatchText = patchText,
                    MinPitch = minPitch,
                    MaxPitch = maxPitch,
                    MinPitchText = minPitchText,
                    MaxPitchText = maxPitchText
                };
                this._patchInfoItems.Add(patchInfoItem);
            }
            // The collection's own change notices already updated bound lists item by item; this
            // notice covers views bound to the property itself.
            RaisePropertyChanged("PatchInfoItems");

            RaisePropertyChanged("MidFileName");
        }

        //  清除顯示資訊
        private void Clear()
        {
            // Drops the displayed file, resets scales and the shift menu, then repaints. With a
            // null file, InitialCpuLoadingContent keeps _hRulerMaximum and the horizontal scale
            // but resets the vertical range to 0 to 100. The repaint then draws only backgrounds
            // and frames, because every Draw routine returns when _midFile is null.
            this._midFile = null;
            this._patchInfoItems.Clear();
            RaisePropertyChanged("MidFileName");

            //  CPU Loading serial board版用的
            InitialCpuLoadingContent(null);
            GenerateMidCpuLoading();
        }

        /// <summary>
        /// 建立MenuItem: Apply for All Disable
        /// </summary>
        private MenuItem CreateDisableAllMenuItem()
        {
            // The header is fixed display text. Item_Click tells the two apply-to-all items apart
            // by Name, not by Header.
            MenuItem menuItem = new MenuItem();
            menuItem.Header = "Disable All";
            menuItem.Name = "disableAllMenuItem";
            menuItem.Click += Item_Click;
            return menuItem;
        }

        /// <summary>
        /// 建立MenuItem: Apply for All Enable
        /// </summary>
        private MenuItem CreateEnableAllMenuItem()
        {
            MenuItem menuItem = new MenuItem();
            menuItem.Header = "Enable All";
            menuItem.Name = "enableAllMenuItem";
            menuItem.Click += Item_Click;
            return menuItem;
        }



        private MenuItem CreatePitchShiftMenuItem(int shiftSemitones)
        {
            // The header holds the semitone number, and Item_Click parses it back to find the
            // dictionary key, so it must stay a plain integer. Items start checked, matching the
            // true values in the visibility map.
            MenuItem menuItem = new MenuItem();
            menuItem.Header = shiftSemitones.ToString();
            menuItem.IsCheckable = true;
            menuItem.IsChecked = true;
            menuItem.Click += Item_Click;
            return menuItem;
        }

        //  由於pitch shift的值最大值為12，因此指撥字典
        //  中最多會有25個項目(0為不對任何音高作shift)
        //  -12 -11 .. -2 -1 0 1 2 .. 11 12
        private void InitialCpuLoadingVisibleDic()
        {
            // Replaces both the map and the menu collection with new objects.
            // CpuLoadingWavMenuItems is raised below so the view picks up the new collection.
            // Example: _pitchShift 3 gives keys -3 to 3 and 2 + 7 = 9 menu items.
            this._cpuLoadingVisibleDic = new Dictionary<int, bool>();
            this._menuItems = new ObservableCollection<MenuItem>();
            MenuItem disableAllMenuItem = CreateDisableAllMenuItem();
            MenuItem enableAllMenuItem = CreateEnableAllMenuItem();
            this._menuItems.Add(disableAllMenuItem);
            this._menuItems.Add(enableAllMenuItem);
            int startSemitone = -1 * _pitchShift;
            int endSemitone = _pitchShift;

            for (int Semitone = startSemitone; Semitone <= endSemitone; Semitone++)
            {
                this._cpuLoadingVisibleDic.Add(Semitone, true);
                MenuItem item = CreatePitchShiftMenuItem(Semitone);
                this._menuItems.Add(item);
            }

            // The count is at least 2 here because of the apply-to-all items, so this path always
            // leaves the menu enabled.
            if (this._menuItems.Count <= 0)
            {
                this._enableContextMenu = false;
            }
            else
            {
                this._enableContextMenu = true;
            }

            RaisePropertyChanged("CpuLoadingWavMenuItems");
            RaisePropertyChanged("EnableContextMenu");

        }

        /// <remarks>
        /// Visibility的選項寫在MenuItem的IsCheckable和IsChecked屬性中
        /// </remarks>
        private void Item_Click(object sender, RoutedEventArgs e)
        {
            //  取得事件發生Control(MenuItem)
            //  因為Menu Items為MenuItem的子項目，
            //  因此必須循MenuItem的ContextMenu屬性往上找
            MenuItem control = e.Source as MenuItem;
            // Clicks from anything that is not a MenuItem are ignored and cause no repaint.
            if (control != null)
            {
                // Numeric headers are per-semitone toggles: the item's new IsChecked state is
                // copied into the map, and a number with no key is ignored. Non-numeric headers
                // are the two apply-to-all items.
                int pitch = 0;
                //  Parse得到的數字若位於設定的最大與最小值之間，
                //  表示為CPU Loading pitch的數值
                if (Int32.TryParse(control.Header.ToString(), out pitch))
                {
                    //  指撥字典內含此pitch值的項目
                    if (this._cpuLoadingVisibleDic.ContainsKey(pitch))
                    {
                        // A checkable MenuItem flips IsChecked before Click is raised, so this
                        // stores the state the user just chose.
                        this._cpuLoadingVisibleDic[pitch] = control.IsChecked;
                    }

                }
                //  為MenuItem Header為"Enable All"
                //  或"Disable All"的Items
                else
                {
                    //  Apply to All，一併更新ContextMenu內所有pitch項目的勾選狀態
                    ContextMenu conMenu = UiUtility.TryFindParent<ContextMenu>(control);

                    // Enable All and Disable All set every key the same way. They also copy the
                    // state onto the check marks of every other item in the same ContextMenu.
                    if (control.Name == "enableAllMenuItem")
                    {
                        // Keys are copied out first because assigning through the indexer while
                        // enumerating Keys changes the dictionary, and the enumerator would throw
                        // InvalidOperationException.
                        List<int> pitchs = new List<int>();
                        foreach (int key in this._cpuLoadingVisibleDic.Keys)
                        {
                            pitchs.Add(key);
                        }
                        foreach (int key in pitchs)
                        {
                            this._cpuLoadingVisibleDic[key] = true;
                        }

                        pitchs.Clear();
                        pitchs = null;

                        // Check marks are synced through the ContextMenu returned by
                        // UiUtility.TryFindParent. When none is found, the map still changes but
                        // the marks stay as they were.
                        if (conMenu != null)
                        {
                            foreach (MenuItem item in conMenu.Items)
                            {
                                if (item.Name != "enableAllMenuItem"
                                    && item.Name != "disableAllMenuItem")
                                {
                                    item.IsChecked = true;
                                }
                            }
                        }
                    }
                    else if (control.Name == "disableAllMenuItem")
                    {
                        // Same copy-then-assign sequence as Enable All, setting every key to
                        // false.
                        List<int> pitchs = new List<int>();
                        foreach (int key in this._cpuLoadingVisibleDic.Keys)
                        {
                            pitchs.Add(key);
                        }
                        foreach (int key in pitchs)
                        {
                            this._cpuLoadingVisibleDic[key] = false;
                        }

                        pitchs.Clear();
                        pitchs = null;

                        if (conMenu != null)
                        {
                            foreach (MenuItem item in conMenu.Items)
                            {
                                if (item.Name != "enableAllMenuItem"
                                    && item.Name != "disableAllMenuItem")
                                {
                                    item.IsChecked = false;
                                }
                            }
                        }
                    }

                }

                // Repaints the panel after every click on a menu item, including numbers that have
                // no key.
                GenerateWavPanelContent();
            }
        }

        /// <summary>
        /// Gives each shift from -12 to 12 its own fixed pen color: 0 is blue, +1 green and -1 red.
        /// Each key is added once on a fresh dictionary, and adding an existing key again would
        /// throw ArgumentException.
        /// </summary>
        private void InitialCpuLoadingWavColors()
        {
            this._cpuLoadingWavColorDic = new Dictionary<int, System.Drawing.Color>();
            this._cpuLoadingWavColorDic.Add(0, System.Drawing.Color.Blue);
            this._cpuLoadingWavColorDic.Add(12, System.Drawing.Color.Aqua);
            this._cpuLoadingWavColorDic.Add(11, System.Drawing.Color.Aquamarine);
            this._cpuLoadingWavColorDic.Add(10, System.Drawing.Color.Brown);
            this._cpuLoadingWavColorDic.Add(9, System.Drawing.Color.Cyan);

            this._cpuLoadingWavColorDic.Add(8, System.Drawing.Color.ForestGreen);
            this._cpuLoadingWavColorDic.Add(7, System.Drawing.Color.Fuchsia);
            this._cpuLoadingWavColorDic.Add(6, System.Drawing.Color.LightGreen);
            this._cpuLoadingWavColorDic.Add(5, System.Drawing.Color.Indigo);
            this._cpuLoadingWavColorDic.Add(4, System.Drawing.Color.Khaki);

            this._cpuLoadingWavColorDic.Add(3, System.Drawing.Color.LightBlue);
            this._cpuLoadingWavColorDic.Add(2, System.Drawing.Color.LightPink);
            this._cpuLoadingWavColorDic.Add(1, System.Drawing.Color.Green);
            this._cpuLoadingWavColorDic.Add(-12, System.Drawing.Color.Lime);
            this._cpuLoadingWavColorDic.Add(-11, System.Drawing.Color.Maroon);

            this._cpuLoadingWavColorDic.Add(-10, System.Drawing.Color.MidnightBlue);
            this._cpuLoadingWavColorDic.Add(-9, System.Drawing.Color.MistyRose);
            this._cpuLoadingWavColorDic.Add(-8, System.Drawing.Color.Navy);
            this._cpuLoadingWavColorDic.Add(-7, System.Drawing.Color.Orange);
            this._cpuLoadingWavColorDic.Add(-6, System.Drawing.Color.Purple);

            this._cpuLoadingWavColorDic.Add(-5, System.Drawing.Color.RoyalBlue);
            this._cpuLoadingWavColorDic.Add(-4, System.Drawing.Color.SeaGreen);
            this._cpuLoadingWavColorDic.Add(-3, System.Drawing.Color.SkyBlue);
            this._cpuLoadingWavColorDic.Add(-2, System.Drawing.Color.SpringGreen);
            this._cpuLoadingWavColorDic.Add(-1, System.Drawing.Color.Red);
        }

        #endregion


        #region Private methos

        /// <param name="privot">縮放的基準位置(tick)</param>
        /// <param name="zoomLevel">
        /// zoomLevel &gt; 0，放大 , 
        /// zoomLevel &lt; 0，縮小
        /// </param>
        private void HorizontalZoomInOut(double privot, int zoomLevel)
        {
            // Returns without changing anything for level 0, for a zoom-in that would make a
            // single tick wider than the drawable ruler length, and for a zoom-out already at
            // ratio 1.
            if (zoomLevel == 0)
            {
                return;
            }
            // This is 501 pixels with the initial 546-pixel ruler and its 40 and 5 pixel insets.
            double hRulerActualLength = _hRulerSize.Width
                - _hRulerMargin.Left - _hRulerMargin.Right;
            double ratio = 1;
            if (zoomLevel > 0)
            {
                // Each notch multiplies the ratio by 2, so ratio 1 with zoomLevel 2 becomes 4. The
                // check refuses ratios at which pixels per tick, (pixelPerScale * ratio) /
                // valuePerScale, exceed the drawable length. With 13.05 pixels per 100 ticks and
                // 501 pixels, ratio 2048 passes but 4096 is refused.
                ratio = this._hRulerRatio * Math.Pow(_hRulerZoomRatio, (double)zoomLevel);
                if ((this._hRulerPixelPerScale * ratio) / this._hRulerValuePerScale
                    > hRulerActualLength / 1)
                {
                    return;
                }
            }
            else
            {
                if (this._hRulerRatio <= 1)
                {
                    return;
                }
                // Zoom-out divides the ratio by 2 per notch and never lets it go below 1.
                ratio = this._hRulerRatio * Math.Pow(_hRulerZoomRatio, (double)zoomLevel);
                if (ratio < 1)
                {
                    ratio = 1;
                }
            }

            // posX is the pivot's x under the old ratio. Solving TickToPosX for the start at the
            // new ratio keeps the pivot at that x. Example: start 0, ratio 1, pivot 1000 and 13.05
            // pixels per 100 ticks give posX 170.5. At ratio 2 the start becomes 1000 - 130.5 /
            // 26.1 * 100 = 500, and tick 1000 still lands at 170.5.
            double posX = TickToPosX(privot);
            double startValue = privot
                - ((posX - _hRulerMargin.Left)
                / (_hRulerPixelPerScale * ratio)
                * _hRulerValuePerScale);

            // At ratio 1 the whole file is visible, so the start snaps back to 0 whatever the
            // pivot was.
            if (ratio <= 1)
            {
                ratio = 1;
                startValue = 0;
            }
            else
            {
                if (startValue < 0)
                {
                    startValue = 0;
                }
                // The clamp keeps the right edge at or before _hRulerMaximum. In the example the
                // visible span is 501 / 26.1 * 100 ≈ 1919.5 ticks, so with EndTick 3840 the start
                // may not exceed 1920.5.
                double visibleOffset = hRulerActualLength
                            / (this._hRulerPixelPerScale * ratio)
                            * this._hRulerValuePerScale;
                if (startValue > _hRulerMaximum - visibleOffset)
                {
                    startValue = _hRulerMaximum - visibleOffset;
                }
            }



            // Ratio and start are stored together before redrawing, because the ruler, the grid
            // and the curves all read both.
            this._hRulerRatio = ratio;
            this._hRulerStartValue = startValue;
            GenerateHRulerContent();
            GenerateWavPanelContent();
        }

        /// <param name="privot">百分比,以最大刻度的百分比大小表示值域</param>
        /// <param name="zoomLevel">
        /// zoomLevel &gt; 0，放大 , 
        /// zoomLevel &lt; 0，縮小
        /// </param>
        private void VerticalZoomInOut(double privot, int zoomLevel)
        {
            if (zoomLevel == 0)
            {
                return;
            }
            // There is nothing to zoom out from at ratio 1.
            if (zoomLevel < 0 && this._vRulerRatio == 1)
            {
                return;
            }
            double cpuLoadingWavActualHeight = _vRulerSize.Height
                - _vRulerMargin.Top - _vRulerMargin.Bottom;
            // Unlike the horizontal zoom, the floor at 1 is applied before the limit check. The
            // limit caps pixels per percent at a third of the ruler height. With 21.2 pixels per
            // 20 percent and height 115, ratio 32 gives 33.9 pixels per percent and passes, while
            // ratio 64 gives 67.8 and is refused.
            double ratio = this._vRulerRatio * Math.Pow(_vRulerZoomRatio, (double)zoomLevel);
            if (ratio < 1)
            {
                ratio = 1;
            }
            if (zoomLevel > 0 && (this._vRulerPixelPerScale * ratio)
                / this._vRulerValuePerScale > this._vRulerSize.Height / 3.0)
            {
                return;
            }

            // The top value is solved so the pivot percentage keeps its y. Because the axis points
            // down, the offset is added to the pivot rather than subtracted, and the result is
            // rounded to a whole percent.
            double posY = PercentageToPosY(privot);
            double startValue = privot
                + ((posY - _vRulerMargin.Top)
                / (this._vRulerPixelPerScale * ratio)
                * this._vRulerValuePerScale);
            startValue = AlignToUnit(startValue, 1);

            // Percent span that fits in the drawable height. The top may not exceed the maximum,
            // and may not fall below the minimum plus this span, so the bottom edge stays at or
            // above the minimum.
            double visibleOffset = cpuLoadingWavActualHeight
                         / (this._vRulerPixelPerScale * ratio)
                         * this._vRulerValuePerScale;

            if (startValue > this._vRulerMaximum)
            {
                startValue = this._vRulerMaximum;
            }
            else if (startValue <= this._vRulerMinimum + visibleOffset)
            {
                startValue = this._vRulerMinimum + visibleOffset;
            }

            this._vRulerRatio = ratio;
            this._vRulerStartValue = startValue;
            GenerateVRulerContent();
            GenerateWavPanelContent();
        }


        /// <summary>
        /// 顯示坐標位置
        /// </summary>
        private void ShowCoordinate(System.Windows.Point pt, double tick, double percentage)
        {
            // Clamps tick and percentage into the ruler ranges, so a pointer over the insets still
            // reports a position inside the file.
            if (tick < this._hRulerMinimum)
            {
                tick = this._hRulerMinimum;
            }
            else if (tick > this._hRulerMaximum)
            {
                tick = this._hRulerMaximum;
            }

            if (percentage < this._vRulerMinimum)
            {
                percentage = this._vRulerMinimum;
            }
            else if (percentage > this._vRulerMaximum)
            {
                percentage = this._vRulerMaximum;
            }

            // Only one label exists at a time, and it is rebuilt on every call.
            this._textBlocks.Clear();

            TextBlock textBlock = null;
            double unit = 1;
            // The percentage is shown rounded to a whole number.
            double alignedPercentage = AlignToUnit(percentage, unit);
            if (alignedPercentage > this._vRulerMaximum)
            {
                alignedPercentage = this._vRulerMaximum;
            }
            else if (alignedPercentage < this._vRulerMinimum)
            {
                alignedPercentage = this._vRulerMinimum;
            }

            switch (this._hRulerScaleUnit)
            {
                // MBT and ms labels need the parsed file. Without it no label is made and the
                // overlay is left empty.
                case MidScaleUnit.MBT:
                    if (this._midFile != null && this._midFile.MidiDataBase != null)
                    {
                        MidiLocation l =
                            this._midFile.MidiDataBase.TickToLocation((long)tick);
                        // Formatted as M, measure, colon, B, beat, colon, T, tick, from the
                        // database's TickToLocation.
                        string mbtText = "M" + l.Measure.ToString()
                            + ":B" + l.Beat.ToString()
                            + ":T" + l.Tick.ToString();
                        textBlock = new TextBlock()
                        {
                            Text = mbtText + ", " + alignedPercentage.ToString() + "%"
                        };
                    }
                    break;
                case MidScaleUnit.Tick:
                    // Shows the tick exactly as passed; ExecuteWavPanelMouseMove has already
                    // rounded it to a whole tick.
                    textBlock = new TextBlock()
                    { Text = tick.ToString() + "ticks, " + alignedPercentage.ToString() + "%" };
                    break;
                case MidScaleUnit.Time:
                    if (this._midFile != null && this._midFile.MidiDataBase != null)
                    {
                        // Milliseconds come from the file's tick-to-time conversion and are
                        // rounded to a whole unit before display.
                        double ms =
                            this._midFile.MidiDataBase.CalculateTickToTime((long)tick);
                        ms = AlignToUnit(ms, unit);
                        string msText = ms.ToString();
                        textBlock = new TextBlock()
                        { Text = msText + "ms, " + alignedPercentage.ToString() + "%" };
                    }
                    break;
            }
            if (textBlock != null)
            {
                this._textBlocks.Add(textBlock);
                // The label sits 10 pixels right of and 16 below the pointer. If it would cross
                // the panel's right or bottom edge, it moves to 20 pixels left of or 2 above the
                // pointer instead. Example: pointer x 480, text 60 wide, panel 510 wide: 490 + 60
                // > 510, so x becomes 480 - 20 - 60 = 400.
                double x = pt.X + 10;
                double y = pt.Y + 16;
                FormattedText formattedText
                    = GetFormattedText(textBlock.Text.ToString());
                if (x + formattedText.Width > this._wavPanelSize.Width)
                {
                    x = pt.X - 20 - formattedText.Width;
                }
                if (y + formattedText.Height > this._wavPanelSize.Height)
                {
                    y = pt.Y - 2 - formattedText.Height;
                }
                Canvas.SetLeft(textBlock, x);
                Canvas.SetTop(textBlock, y);
            }
            // Raised even when no label was made, so the view also shows the cleared overlay.
            RaisePropertyChanged("WavPanelTextBlocks");
        }


        private void ShowCursorLine(double ms)
        {
            this._cursorLines.Clear();
            double x = WavPanelTickToPosX(ms);
            System.Windows.Shapes.Line l = new System.Windows.Shapes.Line()
            {
                Stroke = System.Windows.Media.Brushes.Red,
                StrokeThickness = 1,
                X1 = x,
                X2 = x,
                Y2 = this._wavPanelSize.Height
            };
            this._cursorLines.Add(l);
            RaisePropertyChanged("WavPanelCursorLines");
        }
        #endregion


        #region Event handling methods

        //  當外部檔案系統顯示MIDI檔被移除時，
        //  做相對應的動作
        private void ProjectService_MidPackFileRemoved(object sender,
            MidPackFileEventArgs e)
        {
            // Clears the view when the removed pack contains the displayed file, matching by exact
            // FilePath string.
            if (this._midFile == null || e.MidPackFile == null)
            {
                return;
            }

            foreach (MidFile midFile in e.MidPackFile.MidFiles)
            {
                if (this._midFile.FilePath == midFile.FilePath)
                {
                    Clear();
                    break;
                }
            }
        }

        private void ProjectService_MidPackFileChanged(object sender,
            MidPackFileEventArgs e)
        {
            if (this._midFile == null)
            {
                return;
            }

            //  同項目MPF檔有改變
            if (e.RemoveMidPackFile != null)
            {
                // A removed pack takes precedence: when RemoveMidPackFile is set, MidPackFile is
                // not consulted, and a path match clears the view.
                foreach (MidFile midFile in e.RemoveMidPackFile.MidFiles)
                {
                    if (midFile.FilePath == this._midFile.FilePath)
                    {
                        Clear();
                        break;
                    }
                }
            }
            else if (e.MidPackFile != null)
            {
                // Otherwise a matching file in the changed pack is shown again through
                // OpenMidFile, using the pack's MidFile object.
                foreach (MidFile midFile in e.MidPackFile.MidFiles)
                {
                    if (midFile.FilePath == this._midFile.FilePath)
                    {
                        OpenMidFile(midFile);
                        break;  //  只有一個MIDI檔路徑，出來就行
                    }
                }
            }
        }

        //  TrackPatch已改變
        private void ProjectService_MidFileTrackPatchChanged(
            object sender, MidFileTrackPatchChangeEventArgs e)
        {
            // Only the displayed file matters here. The event's MidFile replaces _midFile before
            // the patch table is rebuilt, so later drawing uses the updated object.
            if (this._midFile != null &&
                this._midFile.FilePath == e.MidFile.FilePath)
            {
                this._midFile = e.MidFile;
                OpenMidFile(e.MidFile);
            }
        }


        private void ProjectService_MidiFileReplaced(object sender,
            MidiFileEventArgs e)
        {
            if (this._midFile == null)
            {
                return;
            }

            // Swaps in the new MidFile object for the same path, so later drawing and events use
            // it.
            foreach (MidFile midFile in e.MidiFiles)
            {
                if (this._midFile.FilePath == midFile.FilePath)
                {
                    this._midFile = midFile;
                    OpenMidFile(midFile);
                    break;  //  只有一個MIDI檔路徑，出來就行
                }
            }
        }

        private void ProjectService_MidiFileRemoved(object sender,
            MidiFileEventArgs e)
        {
            if (this._midFile == null)
            {
                return;
            }
            // Removal of the displayed file clears the view; other files in the list are ignored.
            foreach (MidFile midFile in e.MidiFiles)
            {
                if (this._midFile.FilePath == midFile.FilePath)
                {
                    Clear();
                    break;
                }
            }
        }

        private void ProjectService_MidiFileChanged(object sender, MidiFileEventArgs e)
        {
            if (this._midFile == null)
            {
                return;
            }
            // A change to the displayed file swaps in the new object and refreshes the patch
            // table.
            foreach (MidFile midFile in e.MidiFiles)
            {
                if (this._midFile.FilePath == midFile.FilePath)
                {
                    this._midFile = midFile;
                    OpenMidFile(midFile);
                    break;  //  只有一個MIDI檔路徑，出來就行
                }
            }
        }


        private void ProjectService_IcSeriesChanged(object sender, ProjectEventArgs e)
        {
            // Series change and project load both reread the series from the current demo setting
            // and then clear the view. A file is shown again only when
            // CommunicatingService_OpenMidFile delivers one.
            IDemoSetting demoSetting = this._projectService.GetCurrentDemoSetting();
            this.IcSeries = this._projectService.GetIcSeries(demoSetting);
            Clear();
        }

        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            IDemoSetting demoSetting = this._projectService.GetCurrentDemoSetting();
            this.IcSeries = this._projectService.GetIcSeries(demoSetting);
            Clear();
        }

        private void ProjectService_ProjectBuilded(object sender, ProjectEventArgs e)
        {
            // Builds are ignored when nothing is displayed or the event carries no project.
            // Otherwise the displayed file is reread from the built project's list, matching by
            // path.
            if (this._midFile == null)
            {
                return;
            }

            if (e.Project == null)
            {
                return;
            }

            foreach (MidFile midFile in e.Project.MidFiles)
            {
                if (this._midFile.FilePath == midFile.FilePath)
                {
                    this._midFile = midFile;
                    OpenMidFile(midFile);
                    InitialCpuLoadingContent(this._midFile);
                    GenerateMidCpuLoading();
                    break;
                }
            }
        }

        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            // Closing the project always clears, whatever file was shown.
            Clear();
        }


        private void CommunicatingService_OpenMidFile(object sender, MidiFileEventArgs e)
        {
            // Entry point for showing a file chosen elsewhere. A null MidFile is ignored and keeps
            // the current display.
            if (e.MidFile == null)
            {
                return;
            }
            this._midFile = e.MidFile;
            OpenMidFile(e.MidFile);
            InitialCpuLoadingContent(this._midFile);
            GenerateMidCpuLoading();
        }

        #endregion


        #region Handling Mouse Events

        #region Handling HRuler Mouse Events
        /// <summary>
        /// 顯示刻度單位為MBT
        /// </summary>
        private void ExecuteHRulerMbtScale()
        {
            // Goes through the property so the setter's redraw runs; assigning the field would
            // leave the ruler showing the old unit.
            this.HRulerScaleUnit = MidScaleUnit.MBT;
        }


        /// <summary>
        /// 顯示刻度單位為時間ms
        /// </summary>
        private void ExecuteHRulerMsScale()
        {
            this.HRulerScaleUnit = MidScaleUnit.Time;
        }


        /// <summary>
        /// 顯示刻度單位為MIDI tick
        /// </summary>
        private void ExecuteHRulerTickScale()
        {
            this.HRulerScaleUnit = MidScaleUnit.Tick;
        }


        //  沿著畫面上面的橫尺，滑鼠滾輪往前，放到小於或等於此tick位置，
        //  並將此tick位於畫面中心位置
        private void ExecuteHRulerMouseWheel(MouseWheelEventArgs e)
        {
            // A standard wheel notch reports 120, so each notch is one zoom level. Integer
            // division turns partial deltas under 120 into 0, and those are ignored.
            int zoomLevel = e.Delta / 120;  //  向前為正值, 反之為負值
            if (zoomLevel == 0)
            {
                return;
            }
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }

            // The position is taken relative to the source control and converted with the ruler's
            // insets through PosXToTick.
            System.Windows.Point pt = e.GetPosition(userControl);
            double tick = PosXToTick(pt.X);

            HorizontalZoomInOut(tick, zoomLevel);

            // The hand cursor shows that the zoomed view can be dragged; the arrow shows the whole
            // file is visible.
            if (this._hRulerRatio <= 1)
            {
                userControl.Cursor = Cursors.Arrow;
            }
            else
            {
                userControl.Cursor = Cursors.Hand;
            }
        }


        private void ExecuteHRulerMouseDown(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }

            // Only a left press on a zoomed ruler starts a drag; at ratio 1 the whole file is
            // already visible.
            if (e.ChangedButton == MouseButton.Left)
            {
                if (this._hRulerRatio <= 1)
                {
                    return;
                }
                System.Windows.Point pt = e.GetPosition(userControl);
                double posX = pt.X;
                // Presses outside the ruler's width neither set a start tick nor capture the
                // mouse.
                if (0 <= posX && posX <= this._hRulerSize.Width)
                {
                    // The start tick is clamped to 0 and the file's EndTick. The EndTick check
                    // reads MidiDataBase whenever a file is displayed.
                    double tick = PosXToTick(posX);
                    if (tick < 0)
                    {
                        tick = 0;
                    }
                    else if (this._midFile != null
                        && tick > this._midFile.MidiDataBase.EndTick)
                    {
                        tick = this._midFile.MidiDataBase.EndTick;
                    }

                    this._dragStartTicks = tick;
                    // Capture keeps move and up events coming when the pointer leaves the ruler
                    // during a drag.
                    userControl.CaptureMouse();
                }
            }
        }

        private void ExecuteHRulerMouseMove(MouseEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }

            // The cursor is corrected on every move, so it matches the ratio even after a zoom
            // from the panel's wheel, which does not set the cursor.
            if (this._hRulerRatio <= 1)
            {
                if (userControl.Cursor != Cursors.Arrow)
                {
                    userControl.Cursor = Cursors.Arrow;
                }
                return;
            }
            else
            {
                if (userControl.Cursor != Cursors.Hand)
                {
                    userControl.Cursor = Cursors.Hand;
                }
            }


            // Drags only while the left button alone is held.
            if (e.LeftButton == MouseButtonState.Pressed
                    && e.MiddleButton != MouseButtonState.Pressed
                    && e.RightButton != MouseButtonState.Pressed)
            {
                System.Windows.Point pt = e.GetPosition(userControl);
                double posX = pt.X;
                // PosXToTick uses the start value as already moved, so shifting the start by minus
                // this offset puts _dragStartTicks back under the pointer. Example: the drag
                // started at tick 1000; if the pointer now maps to 1100, the start drops by 100
                // and the pointer maps to 1000 again.
                double tickOffset = PosXToTick(posX) - this._dragStartTicks;

                double startValue = this._hRulerStartValue + ((-1) * tickOffset);
                if (startValue < 0)
                {
                    startValue = 0;
                }
                else
                {
                    // The right-hand clamp uses the visible span from GetVisibleOffset, which is
                    // measured across the panel width.
                    double visibleOffset = GetVisibleOffset();
                    if (startValue > _hRulerMaximum - visibleOffset)
                    {
                        startValue = _hRulerMaximum - visibleOffset;
                    }
                }

                this._hRulerStartValue = startValue;
                GenerateHRulerContent();
                GenerateWavPanelContent();
            }
        }

        private void ExecuteHRulerMouseUp(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }

            // Releases the capture taken on mouse down; a release without capture changes nothing.
            if (userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
        }

        #endregion


        #region Handling VRuler Mouse Events
        //  可沿著畫面左方的垂直單位尺，縮放Y坐標軸的刻度
        private void ExecuteVRulerMouseWheel(MouseWheelEventArgs e)
        {
            // Same notch rule as the horizontal wheel. Here y is converted with the vertical
            // ruler's insets into the pivot percentage.
            int zoomLevel = e.Delta / 120;  //  向前為正值, 反之為負值
            if (zoomLevel == 0)
            {
                return;
            }
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }
            System.Windows.Point pt = e.GetPosition(userControl);
            double percentage = PosYToPercentage(pt.Y);

            VerticalZoomInOut(percentage, zoomLevel);

            // The cursor shows whether the vertical view is zoomed and so can be dragged.
            if (this._vRulerRatio <= 1)
            {
                userControl.Cursor = Cursors.Arrow;
            }
            else
            {
                userControl.Cursor = Cursors.Hand;
            }
            // Any capture left from a drag is released after zooming.
            if (userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
        }


        private void ExecuteVRulerMouseDown(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }
            if (e.ChangedButton == MouseButton.Left)
            {
                // A left press starts a vertical drag only when zoomed.
                if (this._vRulerRatio <= 1)
                {
                    return;
                }
                System.Windows.Point pt = e.GetPosition(userControl);
                double posY = pt.Y;
                if (0 <= posY && posY <= this._vRulerSize.Height)
                {
                    // The start percentage is clamped to 0 and the vertical maximum before being
                    // stored.
                    double percentage = PosYToPercentage(posY);
                    if (percentage < 0)
                    {
                        percentage = 0;
                    }
                    else if (percentage > _vRulerMaximum)
                    {
                        percentage = _vRulerMaximum;
                    }

                    this._dragStartPercentages = percentage;
                    userControl.CaptureMouse();
                }
            }
        }


        private void ExecuteVRulerMouseMove(MouseEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }

            if (this._vRulerRatio <= 1)
            {
                if (userControl.Cursor != Cursors.Arrow)
                {
                    userControl.Cursor = Cursors.Arrow;
                }
                return;
            }
            else
            {
                if (userControl.Cursor != Cursors.Hand)
                {
                    userControl.Cursor = Cursors.Hand;
                }
            }

            if (e.LeftButton == MouseButtonState.Pressed
                    && e.MiddleButton != MouseButtonState.Pressed
                    && e.RightButton != MouseButtonState.Pressed)
            {
                System.Windows.Point pt = e.GetPosition(userControl);
                double posY = pt.Y;
                // Same anchoring as the horizontal drag. The sign flip of the downward axis lives
                // inside PosYToPercentage, so moving the top by minus the offset keeps the
                // starting percentage under the pointer.
                double percentageOffset = PosYToPercentage(posY) - this._dragStartPercentages;

                double startValue = this._vRulerStartValue + ((-1) * percentageOffset);
                // The top stays at or below the maximum and at or above the minimum plus the
                // visible span, so the view never runs past either end of the range.
                if (startValue > _vRulerMaximum)
                {
                    startValue = _vRulerMaximum;
                }
                else
                {
                    double visibleOffset
                        = (this._vRulerSize.Height - this._vRulerMargin.Top - this._vRulerMargin.Bottom)
                        / (this._vRulerPixelPerScale * this._vRulerRatio)
                        * this._vRulerValuePerScale;
                    if (startValue < _vRulerMinimum + visibleOffset)
                    {
                        startValue = _vRulerMinimum + visibleOffset;
                    }
                }

                this._vRulerStartValue = startValue;
                GenerateVRulerContent();
                GenerateWavPanelContent();
            }
        }

        private void ExecuteVRulerMouseUp(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }

            if (userControl.IsMouseCaptured)
            {
                userControl.ReleaseMouseCapture();
            }
        }


        #endregion


        #region Handling WavPanel Mouse Events

        private void ExecuteWavPanelSizeChanged(SizeChangedEventArgs e)
        {
            // The horizontal ruler spans the vertical ruler plus the panel, and the vertical ruler
            // matches the panel's height, so all three sizes change together. Example: a 600 by
            // 200 panel gives a 636 by 24 horizontal ruler and a 36 by 200 vertical ruler.
            this._hRulerSize = new Size(e.NewSize.Width + this._vRulerSize.Width,
                this._hRulerSize.Height);
            this._vRulerSize = new Size(this._vRulerSize.Width,
                e.NewSize.Height);
            this._wavPanelSize = e.NewSize;

            // New images replace the old ones. Their change notices come from the Generate calls
            // below, which raise the bitmap properties after drawing.
            this._hRulerWriteableBitmap =
                new WriteableBitmap(
                    (int)this._hRulerSize.Width, (int)this._hRulerSize.Height,
                    96, 96, PixelFormats.Bgra32, null);
            this._vRulerWriteableBitmap =
                new WriteableBitmap(
                    (int)this._vRulerSize.Width, (int)this._vRulerSize.Height,
                    96, 96, PixelFormats.Bgra32, null);
            this._wavPanelWriteableBitmap =
                new WriteableBitmap(
                    (int)this._wavPanelSize.Width, (int)this._wavPanelSize.Height,
                    96, 96, PixelFormats.Bgra32, null);

            // Resizing resets zoom to ratio 1 and recomputes scales for the new size, so any zoom
            // level or drag position is lost.
            InitialCpuLoadingContent(this._midFile);
            GenerateMidCpuLoading();
        }

        private void ExecuteWavPanelMouseWheel(MouseWheelEventArgs e)
        {
            int zoomLevel = e.Delta / 120;  //  向前為正值, 反之為負值
            if (zoomLevel == 0)
            {
                return;
            }
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }
            System.Windows.Point pt = e.GetPosition(userControl);
            // The panel wheel zooms only the horizontal axis. It converts x with the panel's inset
            // rather than the ruler's, and it does not change the cursor.
            double tick = WavPanelPosXToTick(pt.X);
            HorizontalZoomInOut(tick, zoomLevel);
        }

        private void ExecuteWavPanelMouseDown(MouseButtonEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }
            // Any button press on the panel gives it keyboard focus.
            userControl.Focus();
        }

        private void ExecuteWavPanelMouseMove(MouseEventArgs e)
        {
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }
            System.Windows.Point pt = e.GetPosition(userControl);

            bool InRange = false;
            // Inclusive bounds on the panel size. Outside them both overlays are cleared.
            if (0 <= pt.Y && pt.Y <= this._wavPanelSize.Height
                && 0 <= pt.X && pt.X <= this._wavPanelSize.Width)
            {
                InRange = true;
            }
            if (InRange && this._midFile != null)
            {
                // Rounded to a whole tick, then converted to milliseconds with the file's
                // tick-to-time conversion. That value is kept in _cursorLineOffset.
                double tick = WavPanelPosXToTick(pt.X);
                double unit = 1;
                tick = AlignToUnit(tick, unit);
                double ms = this._midFile.MidiDataBase.CalculateTickToTime((long)tick);

                // y is read with the vertical ruler's formula, which fits because the panel and
                // the ruler share the 4-pixel top inset.
                double percentage =
                    PosYToPercentage(pt.Y);

                // The coordinate label appears only when the file has computed CPU loadings.
                if (this._midFile.CpuLoadings != null && this._midFile.CpuLoadings.Count > 0)
                {
                    ShowCoordinate(pt, tick, percentage);
                }

                this._cursorLineOffset = ms;
            }
            else
            {
                this._textBlocks.Clear();
                RaisePropertyChanged("WavPanelTextBlocks");
                this._cursorLines.Clear();
                RaisePropertyChanged("WavPanelCursorLines");
            }
        }

        private void ExecuteWavPanelMouseUp(MouseButtonEventArgs e)
        {
            // With no menu items, a right-button release is marked handled so it goes no further.
            if (e.ChangedButton == MouseButton.Right && this._menuItems.Count <= 0)
            {
                e.Handled = true;
            }
        }

        private void ExecuteWavPanelMouseLeave(MouseEventArgs e)
        {
            // Leaving the panel removes both overlays.
            this._textBlocks.Clear();
            RaisePropertyChanged("WavPanelTextBlocks");
            this._cursorLines.Clear();
            RaisePropertyChanged("WavPanelCursorLines");
        }
        #endregion

        #region Transforms position <=> time/ms
        /// <summary>
        /// Panel x differs from ruler x only by the left insets: ruler x minus 40 plus 4 with the
        /// initial values. So tick 250, at ruler x 290, lands at panel x 254. The argument is
        /// treated as a tick.
        /// </summary>
        private double WavPanelTickToPosX(double ms)
        {
            return TickToPosX(ms) - _hRulerMargin.Left + _wavPanelMargin.Left;
        }

        /// <summary>
        /// Inverse of WavPanelTickToPosX: panel x 254 returns tick 250 in that example.
        /// </summary>
        private double WavPanelPosXToTick(double posX)
        {
            return _hRulerStartValue
                + ((posX - _wavPanelMargin.Left)
                / (_hRulerPixelPerScale * _hRulerRatio)
                * _hRulerValuePerScale);
        }

        /// <summary>
        /// x = left inset + (tick - start) / valuePerScale * pixelPerScale * ratio. Example: inset
        /// 40, start 0, 100 ticks per 50 pixels, ratio 2: tick 250 gives 40 + 2.5 * 100 = 290.
        /// </summary>
        private double TickToPosX(double ms)
        {
            return _hRulerMargin.Left
                + ((ms - _hRulerStartValue)
                / _hRulerValuePerScale
                * (_hRulerPixelPerScale * _hRulerRatio));
        }

        /// <summary>
        /// Inverse of TickToPosX, so x 290 returns tick 250 in that example. An x outside the
        /// drawable area yields ticks below the start or past the visible end, which callers clamp
        /// as needed.
        /// </summary>
        private double PosXToTick(double posX)
        {
            return _hRulerStartValue
                + ((posX - _hRulerMargin.Left)
                / (_hRulerPixelPerScale * _hRulerRatio)
                * _hRulerValuePerScale);
        }
        #endregion

        #region Transforms position <=> percentage
        /// <summary>
        /// The axis points down from the top value: y = top inset + (start - percentage) /
        /// valuePerScale * pixelPerScale * ratio. Example: start 100, 20 percent per 21.2 pixels,
        /// ratio 1, inset 4: 100 percent gives y 4 and 0 percent gives 4 + 5 * 21.2 = 110.
        /// </summary>
        private double PercentageToPosY(double percentage)
        {
            return _vRulerMargin.Top
                + ((_vRulerStartValue - percentage)
                / _vRulerValuePerScale
                * (_vRulerPixelPerScale * _vRulerRatio));
        }

        /// <summary>
        /// Inverse of PercentageToPosY, so y 110 returns 0 percent in that example.
        /// </summary>
        private double PosYToPercentage(double posY)
        {
            return _vRulerStartValue
                - ((posY - _vRulerMargin.Top)
                / (_vRulerPixelPerScale * _vRulerRatio)
                * _vRulerValuePerScale);
        }
        #endregion

        #region Offset visible part of cpu-loading-wav
        /// <summary>
        /// Ticks visible across the panel. At ratio 1 this is the full range; when zoomed it is the
        /// panel's drawable width divided by pixels per tick. Any other ratio returns 0.
        /// </summary>
        private double GetVisibleOffset()
        {
            double visibleOffset = 0;
            if (_hRulerRatio == 1)
            {
                visibleOffset = _hRulerMaximum - _hRulerMinimum;
            }
            else if (_hRulerRatio > 1)
            {
                double wavPanelActualLength = _wavPanelSize.Width
                            - _wavPanelMargin.Left - _wavPanelMargin.Right;
                visibleOffset = wavPanelActualLength
                    / (_hRulerPixelPerScale * _hRulerRatio)
                    * _hRulerValuePerScale;
            }
            return visibleOffset;
        }
        #endregion

        #endregion

        #region Utilizing

        private FormattedText GetFormattedText(string text)
        {
            // Measures text with the WPF typeface and size. Only Width and Height are read by
            // callers; the brush does not affect measuring.
            return new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    this._fontTypeface,
                    this._fontSize,
                    System.Windows.Media.Brushes.Black);
        }

        private DrawScaleProperties
            GetDecimalDrawScale(double Width, double startValue,
            double pixelPerScale, double valuePerScale, double ratio, double timeBase)
        {
            if (timeBase % 1 != 0 && timeBase.ToString().Contains("."))
            {
                int index = timeBase.ToString().IndexOf(".");
                string decimalStr = timeBase.ToString();
                decimalStr = decimalStr.Substring(index + 1, decimalStr.Length - index - 1);
                for (int i = 0; i < decimalStr.Length; i++)
                {
                    if (decimalStr[i] != '0')
                    {
                        timeBase = (int)(timeBase * Math.Pow(10, i + 2)) / (double)Math.Pow(10, i + 2);
                        break;
                    }
                }
            }
            double visibleOffset = Width
                / (pixelPerScale * ratio) * valuePerScale;
            int exponent = 0;
            if (visibleOffset >= 1)
            {
                exponent = ((int)visibleOffset).ToString().Length - 1;
            }
            else if (visibleOffset > 0)
            {
                string intExponentTestStr = ((int)visibleOffset).ToString();
                int indexOfPoint0 = intExponentTestStr.IndexOf(".");
                if (indexOfPoint0 != -1)
                {
                    intExponentTestStr = intExponentTestStr.Remove(0, indexOfPoint0 + 1);
                    for (int j = 0; j < intExponentTestStr.Length; j++)
                    {
                        if (intExponentTestStr[j] != '0')
                        {
                            exponent = -1 * j;
                            break;
                        }
                    }
                }
            }
            else if (visibleOffset < 0 && visibleOffset > -1)
            {
                string intExponentTestStr = ((int)visibleOffset).ToString();
                int indexOfPoint0 = intExponentTestStr.IndexOf(".");
                if (indexOfPoint0 != -1)
                {
                    intExponentTestStr = intExponentTestStr.Remove(0, indexOfPoint0 + 1);
                    for (int j = 0; j < intExponentTestStr.Length; j++)
                    {
                        if (intExponentTestStr[j] != '0')
                        {
                            exponent = -1 * j;
                            break;
                        }
                    }
                }
            }
            else if (visibleOffset <= -1)
            {
                exponent = ((int)visibleOffset).ToString().Length - 1;
            }
            bool spread = false;
            int timeMethedIndex = 0;  //  0 * 5., 0 * 2., 1 * 0.1.
            double actualVisibleOffset = 0;
            double value = (int)(startValue / timeBase) * timeBase;
            if (value == 0)
            {
                value += timeBase;
            }
            FormattedText text0 = GetFormattedText(value.ToString());
            FormattedText text1 = null;
            int alignIntervalValue = 2;
            while (!spread)
            {
                if (timeMethedIndex == 0)
                {
                    actualVisibleOffset = Math.Pow(10, exponent) / 2;
                    timeMethedIndex++;
                }
                else if (timeMethedIndex == 1)
                {
                    actualVisibleOffset = Math.Pow(10, exponent) / 5;
                    timeMethedIndex++;
                }
                else if (timeMethedIndex == 2)
                {
                    actualVisibleOffset = Math.Pow(10, exponent) / 10;
                    timeMethedIndex = 0;
                    exponent--;
                }
                text1 = GetFormattedText((value + actualVisibleOffset).ToString());
                double intervalLength = actualVisibleOffset / valuePerScale
                    * (pixelPerScale * ratio);
                double averageIntervalLength
                    = (text0.Width + text1.Width) / 2 * 7;
                //  * 7表示為了分開兩個跨度刻度
                if (intervalLength <= averageIntervalLength)
                {
                    if (timeMethedIndex == 0)
                    {
                        exponent++;
                        actualVisibleOffset = Math.Pow(10, exponent) / 10;
                        alignIntervalValue = 1;
                    }
                    else if (timeMethedIndex == 1)
                    {
                        actualVisibleOffset = Math.Pow(10, exponent) / 2;
                        alignIntervalValue = 5;
                    }
                    else if (timeMethedIndex == 2)
                    {
                        actualVisibleOffset = Math.Pow(10, exponent) / 5;
                        alignIntervalValue = 2;
                    }
                    spread = true;
                }
            }
            if (actualVisibleOffset < timeBase)
            {
                actualVisibleOffset = timeBase;
                alignIntervalValue = 1;
            }
            double intervalLength0 = actualVisibleOffset / valuePerScale * (pixelPerScale * ratio);

            if (intervalLength0 / alignIntervalValue <= 30)
            {
                if (actualVisibleOffset % alignIntervalValue == 0)
                {
                    if (alignIntervalValue == 5)
                    {
                        alignIntervalValue = 2;
                    }
                    else
                    {
                        alignIntervalValue = 1;
                    }
                }
                else
                {
                    alignIntervalValue = 1;
                }
            }


            DrawScaleProperties result
                    = new DrawScaleProperties(actualVisibleOffset,
                    intervalLength0, alignIntervalValue);

            text0 = null;
            text1 = null;
            return result;
        }

        /// <summary>
        /// Rounds to the nearest multiple of unit, with ties going down: with unit 1, 7.5 gives 7
        /// and 7.6 gives 8. Exact multiples return unchanged. The int casts truncate toward zero,
        /// so for a negative input both candidates lie at or above it: -2.7 gives down -2 and up
        /// -1, and returns -2.
        /// </summary>
        public double AlignToUnit(double original, double unit)
        {
            double result = 0;
            if (original % unit == 0)
            {
                return original;
            }

            double down = (int)(original / unit) * unit;
            double up = (int)(original / unit + 1) * unit;
            if (original - down <= up - original)
            {
                result = down;
            }
            else
            {
                result = up;
            }
            return result;
        }

        private DrawScaleProperties
            GetDecimalDrawScale(double width, double startValue,
            double visibleOffset, double timeBase)
        {
            int alignIntervalValue = 0;
            double actualVisibleOffset = timeBase;
            // Pixels per interval: width / visibleOffset pixels per unit, times the interval.
            double length = width / visibleOffset * actualVisibleOffset;

            // The label measured is the value at the right end of the view, which is normally the
            // longest number drawn.
            double value = startValue + visibleOffset;
            value = AlignToUnit(value, timeBase);
            // When timeBase is fractional and the aligned value came out whole, one more step is
            // added so the measured text includes decimals.
            if (timeBase.ToString().Contains(".")
                && !(value.ToString().Contains(".")))
            {
                value += timeBase;
            }

            FormattedText formattedText = GetFormattedText(value.ToString());

            // Picks the horizontal label spacing: starting at timeBase, the interval steps through
            // 1-2-5 multiples until one interval is wider than 1.3 times the measured label. It
            // returns the interval, its pixel length and alignIntervalValue.
            if (length <= formattedText.Width * 1.3)
            {
                while (length <= formattedText.Width * 1.3)
                {
                    // A leading 2 goes to 5 (2 to 5, 20 to 50) and any other leading digit doubles
                    // (1 to 2, 5 to 10), which yields the 1-2-5 sequence. If the first interval
                    // already fits, the loop never runs and alignIntervalValue stays 0.
                    if (actualVisibleOffset.ToString().StartsWith("2"))
                    {
                        actualVisibleOffset = actualVisibleOffset / 2 * 5;
                    }
                    else
                    {
                        actualVisibleOffset *= 2;
                    }
                    // Example: width 501, visibleOffset 3840 ticks and a 24-pixel label, so the
                    // threshold is 31.2. Intervals 2 to 200 give 0.26 to 26.1 pixels, and 500
                    // gives 65.2, so the result is 500 ticks every 65.2 pixels with
                    // alignIntervalValue 5.
                    length = width / visibleOffset * actualVisibleOffset;
                    // alignIntervalValue follows the new leading digit: 2 for a 2, 5 for a 5, and
                    // for a leading 1 it is 1 at or below _timeBase, otherwise 2.
                    if (actualVisibleOffset.ToString().StartsWith("2"))
                    {
                        alignIntervalValue = 2;
                    }
                    else if (actualVisibleOffset.ToString().StartsWith("5"))
                    {
                        alignIntervalValue = 5;
                    }
                    else
                    {
                        if (actualVisibleOffset <= this._timeBase)
                        {
                            alignIntervalValue = 1;
                        }
                        else
                        {
                            alignIntervalValue = 2;
                        }
                    }
                }
            }

            return new DrawScaleProperties(actualVisibleOffset, length, alignIntervalValue);
        }

        private DrawScaleProperties
            GetVerticalDecimalDrawScale(double width, double startValue,
            double visibleOffset, double timeBase)
        {
            // Vertical counterpart: the same 1-2-5 search, but an interval only has to be taller
            // than one label line, with no 1.3 factor.
            int alignIntervalValue = 0;
            double actualVisibleOffset = timeBase;
            double length = width / visibleOffset * actualVisibleOffset;

            double value = startValue + visibleOffset;
            value = AlignToUnit(value, timeBase);
            if (timeBase.ToString().Contains(".")
                && !(value.ToString().Contains(".")))
            {
                value += timeBase;
            }

            FormattedText formattedText = GetFormattedText(value.ToString());

            // Example: height 106, span 100 percent, 12-pixel line height: intervals 1, 2, 5 and
            // 10 give 1.06 to 10.6 pixels, and 20 gives 21.2. The result is a label every 20
            // percent, 21.2 pixels apart, with alignIntervalValue 2.
            if (length <= formattedText.Height)
            {
                while (length <= formattedText.Height)
                {
                    if (actualVisibleOffset.ToString().StartsWith("2"))
                    {
                        actualVisibleOffset = actualVisibleOffset / 2 * 5;
                    }
                    else
                    {
                        actualVisibleOffset *= 2;
                    }
                    length = width / visibleOffset * actualVisibleOffset;
                    if (actualVisibleOffset.ToString().StartsWith("2"))
                    {
                        alignIntervalValue = 2;
                    }
                    else if (actualVisibleOffset.ToString().StartsWith("5"))
                    {
                        alignIntervalValue = 5;
                    }
                    else
                    {
                        if (actualVisibleOffset <= this._timeBase)
                        {
                            alignIntervalValue = 1;
                        }
                        else
                        {
                            alignIntervalValue = 2;
                        }
                    }
                }
            }

            return new DrawScaleProperties(actualVisibleOffset, length, alignIntervalValue);
        }

        /// <summary>
        /// 當全部指令的音高有被Shift，才需要去建立CPU Wav的相關項目，
        /// 若沒有Shift，只會顯示音高0的CPU Loading，且其他項目皆不需顯示。
        /// </summary>
        private void InitializeMenuItems(int pitchShift)
        {
            // Stores the shift range and rebuilds the menu in place, then enables the menu only
            // when it has items.
            this._pitchShift = pitchShift;
            this._menuItems.Clear();
            // A nonzero shift gives the two apply-to-all items plus one per semitone, so shift 3
            // gives 9 items. Shift 0 leaves the menu empty and disabled.
            if (pitchShift != 0)
            {
                MenuItem disableAllMenuItem = CreateDisableAllMenuItem();
                MenuItem enableAllMenuItem = CreateEnableAllMenuItem();

                this._menuItems.Add(disableAllMenuItem);
                this._menuItems.Add(enableAllMenuItem);

                int startSemitone = -1 * pitchShift;
                int endSemitone = pitchShift;
                for (int Semitone = startSemitone; Semitone <= endSemitone; Semitone++)
                {
                    MenuItem item = CreatePitchShiftMenuItem(Semitone);
                    this._menuItems.Add(item);
                }
            }

            if (this._menuItems.Count > 0)
            {
                this._enableContextMenu = true;
            }
            else
            {
                this._enableContextMenu = false;
            }
            RaisePropertyChanged("CpuLoadingWavMenuItems");
            RaisePropertyChanged("EnableContextMenu");
        }

        private void InitializeCpuLoadingVisibleDic(bool enable, int shiftSemitones)
        {
            // Rebuilds the visibility map to match the menu. An enabled shift gives keys from
            // minus to plus the shift, all true; a disabled shift gives only key 0, so only the
            // unshifted curve can be drawn.
            this._cpuLoadingVisibleDic.Clear();
            if (enable)
            {
                for (int Semitone = -1 * shiftSemitones; Semitone <= shiftSemitones; Semitone++)
                {
                    this._cpuLoadingVisibleDic.Add(Semitone, true);
                }
            }
            else
            {
                this._cpuLoadingVisibleDic.Add(0, true);
            }
        }


        private void InitialCpuLoadingContent(MidFile midFile)
        {
            // Resets both rulers to show the whole file at ratio 1 and rebuilds the shift map and
            // menu from the current demo setting; the callers repaint afterwards. The drawable
            // area is 501 by 106 pixels at the initial 510 by 115 size with insets of 4 and 5.
            double wavPanelWidth = _wavPanelSize.Width
                        - _wavPanelMargin.Left - _wavPanelMargin.Right;
            double wavPanelHeight = _wavPanelSize.Height
                - _wavPanelMargin.Top - _wavPanelMargin.Bottom;


            //  水平單位尺
            this._hRulerRatio = 1;
            this._hRulerStartValue = 0;
            // With a null file the horizontal maximum and scale keep their previous values; only
            // ratio and start are reset.
            if (midFile != null)
            {
                this._hRulerMaximum = midFile.MidiDataBase.EndTick;
                // Ticks per scale is the power of ten one digit shorter than EndTick / 10. EndTick
                // 3840 gives 384, three digits, so 100; an EndTick under 10 gives 1.
                int exponent = (int)(midFile.MidiDataBase.EndTick / 10);
                this._hRulerValuePerScale = Math.Pow(10, exponent.ToString().Length - 1);
                // Pixels per scale spread EndTick over the panel width: 501 / 3840 * 100 ≈ 13.05.
                this._hRulerPixelPerScale
                    = wavPanelWidth / midFile.MidiDataBase.EndTick * _hRulerValuePerScale;
            }



            //  垂直單位尺
            double vRulerEndValue = 100;
            // The vertical maximum is at least 100 and grows to the largest node ordinate over all
            // curves, rounded up to a multiple of 10, so a peak of 137 gives 140.
            if (midFile != null && midFile.CpuLoadings != null)
            {
                foreach (KeyValuePair<int, List<INode>> pair in midFile.CpuLoadings)
                {
                    foreach (INode node in pair.Value)
                    {
                        if (node.Ordinate > vRulerEndValue)
                        {
                            vRulerEndValue = node.Ordinate;
                        }
                    }
                }
                if (vRulerEndValue % 10 != 0)
                {
                    vRulerEndValue = ((int)(vRulerEndValue / 10) + 1) * 10;
                }
            }
            this._vRulerMaximum = vRulerEndValue;
            this._vRulerRatio = 1;
            // The top value starts at the maximum, so the full range is visible.
            this._vRulerStartValue = vRulerEndValue;

            //  此指針指向刻度與值域
            DrawScaleProperties p = GetVerticalDecimalDrawScale(
                wavPanelHeight,
                0,
                vRulerEndValue,
                this._timeBase);
            // The chosen label interval becomes the unit of the vertical mapping: value per scale
            // is the interval in percent and pixel per scale its pixel length, so PercentageToPosY
            // puts one label per scale.
            this._vRulerPixelPerScale = p.IntervalLength;
            this._vRulerValuePerScale = p.IntervalValue;


            //  ContextMenu
            this._cpuLoadingVisibleDic.Clear();
            this._menuItems.Clear();
            this._enableContextMenu = false;
            // Shift options come only from an Nx1DemoSetting. For any other setting the map stays
            // empty and the menu disabled, so DrawCpuLoadingWavs draws no curve at all, not even
            // key 0.
            Nx1DemoSetting demoSetting =
                this._projectService.GetCurrentDemoSetting() as Nx1DemoSetting;
            if (demoSetting != null)
            {
                // Both branches build the map from EnableShiftPitch the same way; the menu gets
                // the shift range only when shifting is enabled.
                if (demoSetting.EnableShiftPitch)
                {
                    InitializeCpuLoadingVisibleDic(demoSetting.EnableShiftPitch,
                        demoSetting.ShiftSemitone);
                    InitializeMenuItems(demoSetting.ShiftSemitone);
                }
                else
                {
                    InitializeCpuLoadingVisibleDic(demoSetting.EnableShiftPitch,
                        demoSetting.ShiftSemitone);
                    InitializeMenuItems(0);
                }

            }

            // Raised here as well because the path without an Nx1DemoSetting never reaches
            // InitializeMenuItems.
            RaisePropertyChanged("CpuLoadingWavMenuItems");
            RaisePropertyChanged("EnableContextMenu");
        }

        #endregion


        #region Draw Time signatures

        private ChangeSignatureEvent GetChangeSignatureEvent(long absoluteTime)
        {
            // Finds the time signature in force at a tick. It scans TimeSignatures from the last
            // entry back and takes the first whose Offset is at or before the tick, which assumes
            // entries in ascending Offset order.
            ChangeSignatureEvent ce = new ChangeSignatureEvent();
            // With no file, or no matching entry, the result is 4 beats per bar.
            ce.BeatPerMeasure = 4;  //  default is 4.
            if (this._midFile != null && this._midFile.MidiDataBase != null)
            {
                // Until a signature matches, a beat is one quarter note.
                ce.TickPerBeat = this._midFile.MidiDataBase.DeltaTicksPerQuarterNote;
                for (int j = this._midFile.MidiDataBase.TimeSignatures.Count - 1; j >= 0; j--)
                {
                    TimeSignature timeSignature
                        = this._midFile.MidiDataBase.TimeSignatures[j];
                    if (absoluteTime >= timeSignature.Offset)
                    {
                        ce.BeatPerMeasure = timeSignature.Numerator;
                        // Denominator is a power-of-two exponent: 3 means eighth notes, so
                        // TickPerBeat = ticks per quarter * 4 / 8. Example: 480 ticks per quarter
                        // in 6/8 gives 240 ticks per beat and 1440 per bar.
                        int denominator = (int)Math.Pow(2, timeSignature.Denominator);
                        ce.TickPerBeat = (int)(this._midFile.MidiDataBase.DeltaTicksPerQuarterNote
                            * (4.0 / denominator));
                        break;
                    }
                }
            }
            return ce;
        }

        #endregion


        #region Method about Horizontal Ruler

        //  在WavRange正上方的Ruler中央，畫上刻度(Mbt)
        private void DrawHRulerMbtScale(System.Drawing.Graphics g)
        {
            // Walks bars from the one holding the start tick. Each labelled bar gets a long mark
            // and its measure number, and beats or skipped bars get short marks. It relies on
            // _midFile and its database, which DrawHRulerScale checks for the file only.
            g.DrawString("(MBT)", this._font, System.Drawing.Brushes.Black, -1, 1);

            //  目前IDemoSetting中WavRange的欄位的起始值
            MidiLocation midiLocation =
                this._midFile.MidiDataBase.TickToLocation((long)this._hRulerStartValue);  //  M:B:T
            int m1 = midiLocation.Measure;
            ChangeSignatureEvent fcse =
                GetChangeSignatureEvent((long)this._hRulerStartValue);
            // Tick where the current bar begins. Example: location beat 3, tick 100, with 480
            // ticks per beat gives start - 100 - 960.
            long absoute =
                (long)this._hRulerStartValue
                - midiLocation.Tick - (midiLocation.Beat - 1) * fcse.TickPerBeat;
            double posX = TickToPosX(absoute);

            //  由以下值判斷要Skip多少小節再畫刻度線或小節號碼
            double minimumDxBetweenNumbers = 6;
            double minimumDxBetweenLines = 3;
            // Pixels per tick at the current zoom.
            double pps =
                (this._hRulerPixelPerScale * this._hRulerRatio) / this._hRulerValuePerScale;
            double visibleOffset = GetVisibleOffset();
            double endValue = _hRulerStartValue + visibleOffset;
            MidiLocation endMidiLocation = this._midFile.MidiDataBase.TickToLocation((long)endValue);
            int startMeasure = midiLocation.Measure;
            int endMeasure = endMidiLocation.Measure;
            // dn is the pixel distance from the left inset to the start of the last visible bar,
            // and the bar count is the value span. GetDecimalDrawScale with timeBase 1 then
            // chooses how many bars lie between numbers.
            long end = Q_Midi.Utility.MidiUtility.MbtToTick(this._midFile.MidiDataBase,
                endMeasure, 1, 0);
            double dn = Math.Abs(TickToPosX(end) - _hRulerMargin.Left);
            DrawScaleProperties d
                = GetDecimalDrawScale(dn, startMeasure, endMeasure - startMeasure, 1);

            while (posX <= this._hRulerSize.Width)
            {
                // Marks are drawn only from the vertical ruler's width rightward, where the panel
                // lies under the ruler.
                if (this._vRulerSize.Width <= posX
                        && posX <= this._hRulerSize.Width)
                {
                    g.DrawLine(System.Drawing.Pens.Black,
                                (float)posX, (float)(this._hRulerSize.Height - minimumDxBetweenNumbers),
                                (float)posX, (float)this._hRulerSize.Height);
                }

                System.Drawing.SizeF numberSize
                    = g.MeasureString(m1.ToString(), _font);
                float numberX = (float)(posX - numberSize.Width / 2);
                bool numInBound = false;
                // A number is drawn only when it lies wholly between the vertical ruler's edge,
                // less 2 pixels, and the ruler's right end, and its right edge reaches the left
                // inset.
                if (this._vRulerSize.Width - 2 <= numberX
                    && numberX <= this._hRulerSize.Width
                    && this._hRulerMargin.Left <= (numberX + numberSize.Width)
                    && (numberX + numberSize.Width) <= this._hRulerSize.Width)
                {
                    numInBound = true;
                }
                if (numInBound)
                {
                    float numberY = (float)(this._hRulerSize.Height - minimumDxBetweenNumbers - numberSize.Height);
                    g.DrawString(m1.ToString(), _font, System.Drawing.Brushes.Black, numberX, numberY);
                }

                // The signature is read at the bar's own tick, so bar length follows meter changes
                // along the way.
                ChangeSignatureEvent cse = GetChangeSignatureEvent(absoute);
                // When several bars share one number, each skipped bar gets a short mark. With one
                // bar per number, each beat after the first gets a short mark instead.
                if (d.IntervalValue > 1)
                {
                    for (int j = 1; j < d.IntervalValue; j++)
                    {
                        //  畫刻度線
                        double x = posX + (pps * (cse.BeatPerMeasure * cse.TickPerBeat)) * j;
                        //  Tick or Number
                        g.DrawLine(System.Drawing.Pens.Black,
                                    (float)x, (float)(this._hRulerSize.Height - minimumDxBetweenLines),
                                    (float)x, (float)this._hRulerSize.Height);
                    }
                }
                else
                {
                    for (int j = 1; j < cse.BeatPerMeasure; j++)
                    {
                        double x = posX + j * pps * cse.TickPerBeat;
                        //  Tick or Number
                        if (x >= this._vRulerSize.Width)
                        {
                            if (x > this._hRulerSize.Width)
                            {
                                break;
                            }
                            g.DrawLine(System.Drawing.Pens.Black,
                                        (float)x, (float)(this._hRulerSize.Height - minimumDxBetweenLines),
                                        (float)x, (float)this._hRulerSize.Height);
                        }
                    }
                }

                // Position, bar tick and measure number all advance by the same number of bars,
                // each step using the current bar's length.
                posX += pps * (cse.BeatPerMeasure * cse.TickPerBeat) * d.IntervalValue;
                absoute += (cse.BeatPerMeasure * cse.TickPerBeat) * (int)d.IntervalValue;
                m1 += (int)d.IntervalValue;
            }

            //  最後一條刻度線
            MidiLocation lastLocation =
                this._midFile.MidiDataBase.TickToLocation((long)this._hRulerMaximum);
            if (this._hRulerRatio == 1
                && (lastLocation.Beat != 1 || lastLocation.Tick != 0
                    || ((lastLocation.Measure - startMeasure) % d.IntervalValue) != 0))
            {
                // At ratio 1 a closing mark is drawn at the file end when it does not fall on a
                // labelled bar.
                double lastPosX = TickToPosX(this._hRulerMaximum);
                g.DrawLine(System.Drawing.Pens.Black,
                            (float)lastPosX, (float)(this._hRulerSize.Height - minimumDxBetweenNumbers),
                            (float)lastPosX, (float)this._hRulerSize.Height);
            }
        }

        //  在WavRange正上方的Ruler中央，畫上刻度(ticks)
        private void DrawHRulerTickScale(System.Drawing.Graphics g)
        {
            // Labels ticks every d.IntervalValue from a start snapped down to a multiple of
            // _hRulerValuePerScale, or 0 at ratio 1. Each interval is split into d.MinorScaleCount
            // parts with shorter marks.
            g.DrawString("(ticks)", this._font, System.Drawing.Brushes.Black, 0, 3);
            double startValue = 0;
            if (this._hRulerRatio > 1)
            {
                //  指針指向的尺目前的刻度單位為50, 100, 200.,
                //  依值屈域變動而增減或加倍
                startValue = (int)(this._hRulerStartValue / this._hRulerValuePerScale)
                    * this._hRulerValuePerScale;
            }
            // Example: start 1234 with 100 ticks per scale snaps to 1200, so the first label may
            // lie left of the inset and be dropped by the bounds test.
            double realStartValue = startValue;
            double posX = TickToPosX(realStartValue);


            //  依目前HRuler的寬度與起始值得local值及區域倍率(windowSize)
            //  找出相對的實際寬度(visibleOffset)

            double hRulerActualLength = _hRulerSize.Width
                - _hRulerMargin.Left
                - _hRulerMargin.Right;
            double visibleOffset = GetVisibleOffset();

            //  作文字對齊且得知出現第一個數字時的scalePerInterval
            DrawScaleProperties d
                = GetDecimalDrawScale(hRulerActualLength, realStartValue, visibleOffset, this._timeBase);

            //  由以下值判斷要Skip多少Tick再畫刻度線或Tick數字
            double minimumDxBetweenNumbers = 6;
            double minimumDxBetweenLines = 4;
            // Each step recomputes x from the tick value, so rounding does not pile up across the
            // ruler.
            while (posX <= this._hRulerSize.Width)
            {
                if (this._vRulerSize.Width <= posX
                        && posX <= this._hRulerSize.Width)
                {
                    g.DrawLine(System.Drawing.Pens.Black,
                                (float)posX, (float)(this._hRulerSize.Height - minimumDxBetweenNumbers),
                                (float)posX, (float)this._hRulerSize.Height);
                }

                System.Drawing.SizeF numberSize
                    = g.MeasureString(realStartValue.ToString(), _font);
                float numberX = (float)(posX - numberSize.Width / 2);
                bool numInBound = false;
                // Same bounds rule as the MBT numbers: the whole label must fit between the
                // vertical ruler's edge and the ruler's right end.
                if (this._vRulerSize.Width - 2 <= numberX
                    && numberX <= this._hRulerSize.Width
                    && this._hRulerMargin.Left <= (numberX + numberSize.Width)
                    && (numberX + numberSize.Width) <= this._hRulerSize.Width)
                {
                    numInBound = true;
                }
                if (numInBound)
                {
                    float numberY = (float)(this._hRulerSize.Height - minimumDxBetweenNumbers - numberSize.Height);
                    g.DrawString(realStartValue.ToString(), _font, System.Drawing.Brushes.Black, numberX, numberY);
                }

                // Minor marks are placed by tick value and converted with TickToPosX, so they stay
                // aligned with the major marks.
                double singleLength = d.IntervalValue / d.MinorScaleCount;
                for (int j = 1; j < d.MinorScaleCount; j++)
                {
                    double tick = realStartValue + j * singleLength;
                    double x = TickToPosX(tick);
                    g.DrawLine(System.Drawing.Pens.Black,
                                    (float)x, (float)(this._hRulerSize.Height - minimumDxBetweenLines),
                                    (float)x, (float)this._hRulerSize.Height);
                }


                realStartValue += d.IntervalValue;
                posX = TickToPosX(realStartValue);
            }

            //  最後一條刻度線
            if (this._hRulerRatio == 1 && (this._hRulerMaximum % this._hRulerValuePerScale) != 0)
            {
                // At ratio 1 a closing mark is drawn at the file end when EndTick is not a
                // multiple of _hRulerValuePerScale.
                double lastPosX = TickToPosX(this._hRulerMaximum);
                g.DrawLine(System.Drawing.Pens.Black,
                            (float)lastPosX, (float)(this._hRulerSize.Height - minimumDxBetweenNumbers),
                            (float)lastPosX, (float)this._hRulerSize.Height);
            }
        }

        //  在WavRange正上方的Ruler中央，畫上刻度(ms)
        private void DrawHRulerMsScale(System.Drawing.Graphics g)
        {
            // Labels milliseconds. The snapped start tick is converted to ms and rounded to whole
            // units, and the visible tick span is converted the same way to choose the interval.
            g.DrawString("(ms)",
                this._font, System.Drawing.Brushes.Black, 0, 3);

            double startValue = 0;
            if (this._hRulerRatio > 1)
            {
                //  指針指向的尺目前的刻度單位為50, 100, 200.,
                //  依值屈域變動而增減或加倍
                startValue = (int)(this._hRulerStartValue /
                    this._hRulerValuePerScale) * this._hRulerValuePerScale;
            }
            double realStartValue = this._midFile.MidiDataBase.CalculateTickToTime((long)startValue);
            //  對齊true單位1
            realStartValue = AlignToUnit(realStartValue, this._timeBase);
            // x stays at the snapped start tick, while the label starts at that tick's ms value.
            double posX = TickToPosX(startValue);

            double hRulerActualLength = _hRulerSize.Width
                - _hRulerMargin.Left
                - _hRulerMargin.Right;
            double visibleOffset = GetVisibleOffset();
            double realVisibleOffset = this._midFile.MidiDataBase.CalculateTickToTime((long)visibleOffset);
            realVisibleOffset = AlignToUnit(realVisibleOffset, this._timeBase);

            //  作文字對齊且得知出現第一個數字時的scalePerInterval
            DrawScaleProperties d
                = GetDecimalDrawScale(hRulerActualLength, realStartValue, realVisibleOffset, this._timeBase);

            // For intervals of 10 ms or more, a start that is not a multiple of 10 is snapped down
            // to a multiple of the interval and mapped back to a tick, so labels fall on round
            // numbers. Example: 1234 ms with interval 200 becomes 1200 ms.
            if (d.IntervalValue >= 10)
            {
                if (realStartValue % 10 != 0)
                {
                    realStartValue = (int)(realStartValue / d.IntervalValue) * d.IntervalValue;
                    long newStartValue = this._midFile.MidiDataBase.CalculateTimeToTick(realStartValue);
                    posX = TickToPosX(newStartValue);
                }
            }

            //  由以下值判斷要Skip多少Tick再畫刻度線或Tick數字
            double minimumDxBetweenNumbers = 6;
            double minimumDxBetweenLines = 4;
            while (posX <= this._hRulerSize.Width)
            {
                if (this._vRulerSize.Width <= posX
                        && posX <= this._hRulerSize.Width)
                {
                    //  大刻度
                    g.DrawLine(System.Drawing.Pens.Black,
                                (float)posX, (float)(this._hRulerSize.Height - minimumDxBetweenNumbers),
                                (float)posX, (float)this._hRulerSize.Height);
                }

                System.Drawing.SizeF numberSize
                    = g.MeasureString(realStartValue.ToString(), _font);
                float numberX = (float)(posX - numberSize.Width / 2);
                bool numInBound = false;
                if (this._vRulerSize.Width - 2 <= numberX
                    && numberX <= this._hRulerSize.Width
                    && this._hRulerMargin.Left <= (numberX + numberSize.Width)
                    && (numberX + numberSize.Width) <= this._hRulerSize.Width)
                {
                    numInBound = true;
                }
                if (numInBound)
                {
                    float numberY = (float)(this._hRulerSize.Height - minimumDxBetweenNumbers - numberSize.Height);
                    g.DrawString(realStartValue.ToString(), _font, System.Drawing.Brushes.Black, numberX, numberY);
                }

                //  小刻度線
                double singleLength = d.IntervalLength / d.MinorScaleCount;
                for (int j = 1; j < d.MinorScaleCount; j++)
                {
                    double x = posX + j * singleLength;
                    g.DrawLine(System.Drawing.Pens.Black,
                                    (float)x, (float)(this._hRulerSize.Height - minimumDxBetweenLines),
                                    (float)x, (float)this._hRulerSize.Height);
                }


                realStartValue += d.IntervalValue;
                posX += d.IntervalLength;
            }

            //  最後一條刻度線
            if (this._hRulerRatio == 1 && (this._hRulerMaximum % this._hRulerValuePerScale) != 0)
            {
                double lastPosX = TickToPosX(this._hRulerMaximum);
                g.DrawLine(System.Drawing.Pens.Black,
                            (float)lastPosX, (float)(this._hRulerSize.Height - minimumDxBetweenNumbers),
                            (float)lastPosX, (float)this._hRulerSize.Height);
            }
        }

        private void DrawHRulerScale(System.Drawing.Graphics g)
        {
            // Nothing is drawn without a file; otherwise the drawing routine matching the selected
            // unit runs.
            if (this._midFile == null)
            {
                return;
            }
            switch (this._hRulerScaleUnit)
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
                default:
                    break;
            }

        }

        private void GenerateHRulerContent()
        {
            // Locks the back buffer and wraps it in a GDI+ Bitmap that shares its memory, so
            // drawing lands directly in the WPF image. The dirty rectangle is then added while
            // still locked, which WPF needs to show the new pixels, and only then is the bitmap
            // unlocked.
            this._hRulerWriteableBitmap.Lock();
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(
                this._hRulerWriteableBitmap.PixelWidth,
                this._hRulerWriteableBitmap.PixelHeight,
                this._hRulerWriteableBitmap.BackBufferStride,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                this._hRulerWriteableBitmap.BackBuffer);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                // Background and frame are painted even without a file.
                g.FillRectangle(System.Drawing.Brushes.LightGray,
                    0, 0, (float)this._hRulerSize.Width, (float)this._hRulerSize.Height);

                g.DrawRectangle(System.Drawing.Pens.Gray,
                    0, 0, (float)(this._hRulerSize.Width - 1), (float)(this._hRulerSize.Height - 1));

                DrawHRulerScale(g);
            }
            // The wrapping Bitmap is disposed before unlocking, so nothing draws into the buffer
            // after the lock is released.
            bmp.Dispose();
            bmp = null;
            this._hRulerWriteableBitmap.AddDirtyRect(
                new System.Windows.Int32Rect(0, 0,
                this._hRulerWriteableBitmap.PixelWidth,
                this._hRulerWriteableBitmap.PixelHeight));
            this._hRulerWriteableBitmap.Unlock();
            // Notifies the view, which also covers a bitmap object replaced by a resize.
            RaisePropertyChanged("HorizontalRulerWriteableBitmap");
        }
        #endregion

        #region Method about Vertical Ruler
        private void DrawVRulerScale(System.Drawing.Graphics g)
        {
            if (this._midFile == null)
            {
                return;
            }
            g.DrawString("(%)",
                this._font, System.Drawing.Brushes.Black, 8, -2);

            // At ratio 1 labels start at the maximum. When zoomed they start at the multiple of
            // value per scale just above the top value, which may sit above the plot. Example: top
            // 73 with 20 per scale gives 60 + 20 = 80.
            double startValue = this._vRulerMaximum;
            if (this._vRulerRatio > 1)
            {
                startValue = (int)(this._vRulerStartValue / this._vRulerValuePerScale) * this._vRulerValuePerScale
                    + this._vRulerValuePerScale;
            }

            double cpuLoadingWavActualHeight
                = _vRulerSize.Height
                    - this._vRulerMargin.Top - this._vRulerMargin.Bottom;
            // Visible percent span, which GetVerticalDecimalDrawScale uses to pick the label step.
            double visibleOffset
                = cpuLoadingWavActualHeight / (this._vRulerPixelPerScale * this._vRulerRatio)
                    * this._vRulerValuePerScale;
            DrawScaleProperties d = GetVerticalDecimalDrawScale(
                cpuLoadingWavActualHeight, startValue, visibleOffset, this._timeBase);

            double value = startValue;
            double posY = this.PercentageToPosY(startValue);
            //  刻度與Vertical Ruer左邊的距離
            double minimumDxBetweenNumbers = 6;
            // Numbers sit 2 pixels further left than the marks.
            double minimumDxBetweenLines = minimumDxBetweenNumbers + 2;

            // Walks down the axis one label step at a time until y passes the ruler's bottom.
            while (posY <= _vRulerSize.Height)
            {
                if (0 <= posY
                        && posY <= _vRulerSize.Height)
                {
                    g.DrawLine(System.Drawing.Pens.Black,
                                (float)(this._vRulerSize.Width - minimumDxBetweenNumbers), (float)posY,
                                (float)this._vRulerSize.Width, (float)posY);
                }

                System.Drawing.SizeF numberSize
                    = g.MeasureString(value.ToString(), _font);
                float numberY = (float)(posY - numberSize.Height / 2);
                // Numbers whose top would lie above y 10 are skipped, keeping the caption area at
                // the top clear.
                if (10 <= numberY && numberY <= _vRulerSize.Height)
                {
                    float numberX = (float)(this._vRulerSize.Width
                        - minimumDxBetweenLines - numberSize.Width);
                    g.DrawString(value.ToString(), _font, System.Drawing.Brushes.Black, numberX, numberY);
                }

                value -= d.IntervalValue;
                posY = this.PercentageToPosY(value);
            }
        }

        private void GenerateVRulerContent()
        {
            // Same lock, wrap, draw, dirty-rectangle and unlock sequence as GenerateHRulerContent.
            // The frame has left, right and bottom edges but no top line.
            this._vRulerWriteableBitmap.Lock();
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(
                this._vRulerWriteableBitmap.PixelWidth,
                this._vRulerWriteableBitmap.PixelHeight,
                this._vRulerWriteableBitmap.BackBufferStride,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                this._vRulerWriteableBitmap.BackBuffer);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.FillRectangle(System.Drawing.Brushes.LightGray,
                    0, 0, (float)this._vRulerSize.Width, (float)this._vRulerSize.Height);

                g.DrawLine(System.Drawing.Pens.Gray,
                    0, 0, 0, (float)(this._vRulerSize.Height));

                g.DrawLine(System.Drawing.Pens.Gray,
                    (float)(this._vRulerSize.Width - 1), 0,
                    (float)(this._vRulerSize.Width - 1), (float)(this._vRulerSize.Height));

                g.DrawLine(System.Drawing.Pens.Gray,
                    0, (float)(this._vRulerSize.Height - 1),
                    (float)(this._vRulerSize.Width - 1), (float)(this._vRulerSize.Height - 1));

                DrawVRulerScale(g);
            }
            bmp.Dispose();
            bmp = null;
            this._vRulerWriteableBitmap.AddDirtyRect(
                new System.Windows.Int32Rect(0, 0,
                this._vRulerWriteableBitmap.PixelWidth,
                this._vRulerWriteableBitmap.PixelHeight));
            this._vRulerWriteableBitmap.Unlock();
            RaisePropertyChanged("VerticalRulerWriteableBitmap");
        }

        #endregion

        #region Draw Scale Lines on WavRange

        //  水平分割線
        private void DrawHorizontalGridLine(System.Drawing.Graphics g)
        {
            // Draws a light horizontal line at every vertical label value. It uses the same start
            // and step as DrawVRulerScale so grid and labels line up, and each line spans the full
            // panel width.
            if (this._midFile == null)
            {
                return;
            }
            double startValue = this._vRulerMaximum;
            if (this._vRulerRatio > 1)
            {
                startValue = (int)(this._vRulerStartValue / this._vRulerValuePerScale) * this._vRulerValuePerScale
                    + this._vRulerValuePerScale;
            }

            double cpuLoadingWavActualHeight
                = _vRulerSize.Height
                    - this._vRulerMargin.Top - this._vRulerMargin.Bottom;
            double visibleOffset
                = cpuLoadingWavActualHeight / (this._vRulerPixelPerScale * this._vRulerRatio)
                    * this._vRulerValuePerScale;
            DrawScaleProperties d = GetVerticalDecimalDrawScale(
                cpuLoadingWavActualHeight, startValue, visibleOffset, this._timeBase);

            double value = startValue;
            double posY = this.PercentageToPosY(startValue);

            while (posY <= _vRulerSize.Height)
            {
                if (0 <= posY && posY <= _vRulerSize.Height)
                {
                    g.DrawLine(System.Drawing.Pens.LightGray,
                                0, (float)posY,
                                (float)this._wavPanelSize.Width, (float)posY);
                }

                value -= d.IntervalValue;
                posY = this.PercentageToPosY(value);
            }

        }

        //  垂直分割線
        private void DrawVerticalGridLine(System.Drawing.Graphics g)
        {
            // Draws vertical grid lines for the current horizontal unit. Positions go through
            // WavPanelTickToPosX with the panel's inset, so they sit under the ruler marks.
            if (this._midFile == null)
            {
                return;
            }

            switch (this._hRulerScaleUnit)
            {
                case MidScaleUnit.MBT:
                    if (this._midFile == null)
                    {
                        return;
                    }

                    //  目前IDemoSetting中WavRange的欄位的起始值
                    MidiLocation midiLocation =
                        this._midFile.MidiDataBase.TickToLocation((long)this._hRulerStartValue);  //  M:B:T
                    int m1 = midiLocation.Measure;
                    ChangeSignatureEvent fcse =
                        GetChangeSignatureEvent((long)this._hRulerStartValue);
                    long absoute =
                        (long)this._hRulerStartValue
                        - midiLocation.Tick - (midiLocation.Beat - 1) * fcse.TickPerBeat;
                    // Bar starts are computed as in DrawHRulerMbtScale and converted to panel x.
                    // Skipped bars and beats also get full-height lines.
                    double posX = WavPanelTickToPosX(absoute);

                    double pps =
                        (this._hRulerPixelPerScale * this._hRulerRatio) / this._hRulerValuePerScale;
                    double visibleOffset = GetVisibleOffset();
                    double endValue = _hRulerStartValue + visibleOffset;
                    MidiLocation endMidiLocation = this._midFile.MidiDataBase.TickToLocation((long)endValue);
                    int startMeasure = midiLocation.Measure;
                    int endMeasure = endMidiLocation.Measure;
                    long end = Q_Midi.Utility.MidiUtility.MbtToTick(this._midFile.MidiDataBase,
                        endMeasure, 1, 0);
                    double dn = Math.Abs(TickToPosX(end) - _hRulerMargin.Left);
                    DrawScaleProperties d
                        = GetDecimalDrawScale(dn, startMeasure, endMeasure - startMeasure, 1);

                    while (posX <= this._hRulerSize.Width)
                    {
                        while (posX <= this._hRulerSize.Width)
                        {
                            if (0 <= posX && posX <= this._hRulerSize.Width)
                            {
                                g.DrawLine(System.Drawing.Pens.LightGray,
                                            (float)posX, 0,
                                            (float)posX, (float)this._wavPanelSize.Height);
                            }

                            ChangeSignatureEvent cse = GetChangeSignatureEvent(absoute);
                            if (d.IntervalValue > 1)
                            {
                                for (int j = 1; j < d.IntervalValue; j++)
                                {
                                    //  畫刻度線
                                    double x = posX + (pps * (cse.BeatPerMeasure * cse.TickPerBeat)) * j;
                                    //  Tick or Number
                                    g.DrawLine(System.Drawing.Pens.LightGray,
                                                (float)x, 0,
                                                (float)x, (float)this._wavPanelSize.Height);
                                }
                            }
                            else
                            {
                                for (int j = 1; j < cse.BeatPerMeasure; j++)
                                {
                                    double x = posX + j * pps * cse.TickPerBeat;
                                    //  Tick or Number
                                    if (x >= this._wavPanelMargin.Left)
                                    {
                                        if (x > this._wavPanelSize.Width)
                                        {
                                            break;
                                        }
                                        g.DrawLine(System.Drawing.Pens.LightGray,
                                                    (float)x, 0,
                                                    (float)x, (float)this._wavPanelSize.Height);
                                    }
                                }
                            }

                            posX += pps * (cse.BeatPerMeasure * cse.TickPerBeat) * d.IntervalValue;
                            absoute += (cse.BeatPerMeasure * cse.TickPerBeat) * (int)d.IntervalValue;
                            m1 += (int)d.IntervalValue;
                        }
                    }
                    break;
                case MidScaleUnit.Tick:
                    double startValue = 0;
                    if (this._hRulerRatio > 1)
                    {
                        //  指針指向的尺目前的刻度單位為50, 100, 200.,
                        //  依值屈域變動而增減或加倍
                        startValue = (int)(this._hRulerStartValue / this._hRulerValuePerScale)
                            * this._hRulerValuePerScale;
                    }
                    double realStartValue = startValue;
                    // In tick units only the major intervals get lines; minor divisions are left
                    // out.
                    posX = WavPanelTickToPosX(realStartValue);


                    //  依目前HRuler的寬度與起始值得local值及區域倍率(windowSize)
                    //  找出相對的實際寬度(visibleOffset)
                    double hRulerActualLength = _hRulerSize.Width
                        - _hRulerMargin.Left
                        - _hRulerMargin.Right;
                    visibleOffset = GetVisibleOffset();

                    //  作文字對齊且得知出現第一個數字時的scalePerInterval
                    d = GetDecimalDrawScale(hRulerActualLength, realStartValue, visibleOffset, this._timeBase);

                    while (posX <= this._hRulerSize.Width)
                    {
                        if (this._wavPanelMargin.Left <= posX
                                && posX <= this._hRulerSize.Width)
                        {
                            g.DrawLine(System.Drawing.Pens.LightGray,
                                        (float)posX, 0,
                                        (float)posX, (float)this._wavPanelSize.Height);
                        }

                        realStartValue += d.IntervalValue;
                        posX = WavPanelTickToPosX(realStartValue);
                    }

                    if (this._hRulerRatio == 1 && (this._hRulerMaximum % this._hRulerValuePerScale) != 0)
                    {
                        double lastPosX = WavPanelTickToPosX(this._hRulerMaximum);
                        g.DrawLine(System.Drawing.Pens.LightGray,
                            (float)lastPosX, 0,
                            (float)lastPosX, (float)this._wavPanelSize.Height);
                    }
                    break;
                case MidScaleUnit.Time:
                    double startValue0 = 0;
                    if (this._hRulerRatio > 1)
                    {
                        //  指針指向的尺目前的刻度單位為50, 100, 200.,
                        //  依值屈域變動而增減或加倍
                        startValue0 = (int)(this._hRulerStartValue /
                            this._hRulerValuePerScale) * this._hRulerValuePerScale;
                    }
                    // The time case mirrors DrawHRulerMsScale, stepping in pixels by
                    // d0.IntervalLength.
                    double realStartValue0 = this._midFile.MidiDataBase.CalculateTickToTime((long)startValue0);
                    //  對齊true單位1
                    realStartValue0 = AlignToUnit(realStartValue0, this._timeBase);
                    double posX0 = WavPanelTickToPosX(startValue0);

                    double hRulerActualLength0 = _hRulerSize.Width
                        - _hRulerMargin.Left
                        - _hRulerMargin.Right;
                    double visibleOffset0 = GetVisibleOffset();
                    double realVisibleOffset =
                        this._midFile.MidiDataBase.CalculateTickToTime((long)visibleOffset0);
                    realVisibleOffset = AlignToUnit(realVisibleOffset, this._timeBase);

                    //  作文字對齊且得知出現第一個數字時的scalePerInterval
                    DrawScaleProperties d0
                        = GetDecimalDrawScale(hRulerActualLength0, realStartValue0, realVisibleOffset, this._timeBase);

                    if (d0.IntervalValue >= 10)
                    {
                        if (realStartValue0 % 10 != 0)
                        {
                            realStartValue0 = (int)(realStartValue0 / d0.IntervalValue) * d0.IntervalValue;
                            long newStartValue0 = this._midFile.MidiDataBase.CalculateTimeToTick(realStartValue0);
                            posX0 = WavPanelTickToPosX(newStartValue0);
                        }
                    }

                    while (posX0 <= this._hRulerSize.Width)
                    {
                        if (0 <= posX0
                                && posX0 <= this._hRulerSize.Width)
                        {
                            g.DrawLine(System.Drawing.Pens.LightGray,
                                        (float)posX0, 0,
                                        (float)posX0, (float)this._wavPanelSize.Height);
                        }

                        realStartValue0 += d0.IntervalValue;
                        posX0 += d0.IntervalLength;
                    }

                    //  最後一條刻度線
                    if (this._hRulerRatio == 1 && (this._hRulerMaximum % this._hRulerValuePerScale) != 0)
                    {
                        double lastPosX = WavPanelTickToPosX(this._hRulerMaximum);
                        g.DrawLine(System.Drawing.Pens.LightGray,
                                    (float)lastPosX, 0,
                                    (float)lastPosX, (float)this._wavPanelSize.Height);

                    }
                    break;
                default:
                    break;
            }

        }

        private void DrawScaleGridLines(System.Drawing.Graphics g)
        {
            // The grid is drawn before the curves in GenerateWavPanelContent, so curves lie on top
            // of it.
            DrawHorizontalGridLine(g);
            DrawVerticalGridLine(g);
        }


        #endregion

        #region Optimizing node of CpuLoading wave to draw
        /// <summary>
        /// 取得與g_node重覆且其他坐標值相同的node,
        /// 最後回傳包括傳入node的list
        /// </summary>
        private List<System.Drawing.PointF> GetDuplicateNodes(
                System.Drawing.PointF node, int Index,
            IList<System.Drawing.PointF> nodes)
        {
            // Collects the points equal to nodes[Index] in both X and Y that sit next to it in an
            // unbroken run, earlier ones first, leaving out the point itself. Example: for (5,10),
            // (5,10), (5,10), (6,12) and Index 1, the result holds the points at indexes 0 and 2.
            List<System.Drawing.PointF> result = new List<System.Drawing.PointF>();
            for (int i = Index - 1; i >= 0; i--)
            {
                if (nodes[i].X != node.X)
                {
                    break;
                }
                else
                {
                    if (nodes[i].Y != node.Y)
                    {
                        break;
                    }
                    else
                    {
                        result.Add(nodes[i]);
                    }
                }
            }
            if (result.Count > 0)
            {
                // Reversed so the earlier neighbours come out in list order.
                result.Reverse();
            }
            for (int i = Index + 1; i < nodes.Count; i++)
            {
                if (nodes[i].X != node.X)
                {
                    break;
                }
                else
                {
                    if (nodes[i].Y != node.Y)
                    {
                        break;
                    }
                    else
                    {
                        result.Add(nodes[i]);
                    }
                }
            }
            return result;
        }

        private void OptimizeNodes(List<System.Drawing.PointF> nodes)
        {
            //  除去重覆
            for (int i = 0; i < nodes.Count; i++)
            {
                // Thins the polyline in place in three passes: repeated points, vertical runs at
                // both ends, then interior points that add nothing. List.Remove deletes by value,
                // so removing as many copies as GetDuplicateNodes found leaves one point of the
                // run.
                List<System.Drawing.PointF> duplicateNodes = GetDuplicateNodes(nodes[i], i, nodes);
                if (duplicateNodes.Count > 0)
                {
                    for (int j = duplicateNodes.Count - 1; j >= 0; j--)
                    {
                        nodes.Remove(duplicateNodes[j]);
                    }
                }
            }

            //  handle the head and tail of the list
            if (nodes.Count >= 2)
            {
                // Leading points that share X with the next are removed, so the curve starts at
                // the last point of its first column. The tail loop below keeps the first point of
                // the last column.
                while (nodes[0].X == nodes[1].X)
                {
                    nodes.RemoveAt(0);
                    if (nodes.Count < 2)
                    {
                        break;
                    }
                }

                if (nodes.Count >= 2)
                {
                    while (nodes[nodes.Count - 1].X == nodes[nodes.Count - 2].X)
                    {
                        nodes.RemoveAt(nodes.Count - 1);
                        if (nodes.Count < 2)
                        {
                            break;
                        }
                    }
                }
            }

            //  移除不位於top或bottom,且與相鄰的點成水平線的點，替換成兩端點的
            for (int i = 0; i < nodes.Count; i++)
            {
                // The first branch handles interior points only; index 0 is handled separately
                // below.
                if (i != 0 && i != nodes.Count - 1)
                {
                    // When both neighbours share one X, the middle point lies within a vertical
                    // segment. If the neighbours also share Y, both the middle and the next point
                    // are removed; otherwise just the middle one. Scanning then restarts, and
                    // because the loop increments afterwards it resumes at index 1.
                    if (nodes[i - 1].X == nodes[i + 1].X)
                    {
                        if (nodes[i - 1].Y == nodes[i + 1].Y)
                        {
                            nodes.Remove(nodes[i + 1]);
                            nodes.Remove(nodes[i]);
                        }
                        else
                        {
                            nodes.Remove(nodes[i]);
                        }
                        i = 0;
                    }
                    else
                    {
                        if (nodes[i].X != nodes[i - 1].X)
                        {
                            if (nodes[i + 1].X != nodes[i].X)
                            {
                                System.Drawing.PointF left = nodes[i - 1];
                                System.Drawing.PointF right = nodes[i + 1];
                                System.Drawing.PointF middle = nodes[i];
                                // Collinear test: y is interpolated on the line from left to right
                                // at the middle's X and truncated, and the middle point is dropped
                                // when its own truncated Y matches. Example: (0,10), (5,15),
                                // (10,20) has slope 1 and gives y 15, so (5,15) is removed.
                                double y = (int)(((right.Y - left.Y) / (right.X - left.X))
                                    * (middle.X - left.X) + left.Y);
                                if (y == (int)nodes[i].Y)
                                {
                                    nodes.Remove(nodes[i]);
                                    i = 0;
                                }
                            }
                        }
                    }
                }
                else if (i == 0)
                {
                    if (i + 1 < nodes.Count)
                    {
                        // A first point followed by a point at x 0 is dropped.
                        if (nodes[i + 1].X == 0)
                        {
                            nodes.Remove(nodes[i]);
                            i = 0;
                        }
                    }
                }
            }

        }
        #endregion


        #region Draw Cpu Loading wav

        private void DrawCpuLoadingWav(System.Drawing.Graphics g,
            List<INode> nodes, System.Drawing.Color color)
        {
            // Draws one curve. Each node's ms abscissa maps to a tick and then a panel x, its
            // percentage to a y, and points outside the view are pulled to just beyond it. The
            // list is then thinned and drawn as a polyline. At least one node is required, since
            // the last node's abscissa is read first.
            List<System.Drawing.PointF> points = new List<System.Drawing.PointF>();

            //  依目前時間尺的起始時間(value)決定是否裁剪掉前段CPU Loading
            double start = 0;
            // At ratio 1 the span runs from 0 to the last node's time, so every node is used.
            double end = nodes[nodes.Count - 1].Abscissa;

            //  此版未開放捲軸
            if (this._hRulerRatio > 1)
            {
                start = this._midFile.MidiDataBase.CalculateTickToTime((long)this._hRulerStartValue);
                double visibleOffset = GetVisibleOffset();
                // The visible span is rounded up to a whole tick before its ms value is added to
                // the start.
                if (visibleOffset % 1 != 0)
                {
                    visibleOffset = (int)visibleOffset + 1;
                }
                double visibleOffsetInMs = this._midFile.MidiDataBase.CalculateTickToTime((long)visibleOffset);
                end = start + visibleOffsetInMs;
            }

            int startPosition = 0;
            int endPosition = nodes.Count - 1;
            // The range widens by one node on each side of the visible window, so the polyline
            // runs into the panel from off-screen. Example: abscissas 0, 100, 200, 300 with window
            // 150 to 250 give nodes 1 through 3.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Abscissa >= start)
                {
                    startPosition = i;
                    if (startPosition - 1 < 0)
                    {
                        break;
                    }
                    else
                    {
                        startPosition = startPosition - 1;
                        break;
                    }
                }
            }
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                if (nodes[i].Abscissa <= end)
                {
                    endPosition = i;
                    if (endPosition + 1 >= nodes.Count)
                    {
                        break;
                    }
                    else
                    {
                        endPosition = endPosition + 1;
                        break;
                    }
                }
            }

            for (int i = startPosition; i <= endPosition; i++)
            {
                INode node = nodes[i];
                // The abscissa is in ms, so it is converted back to a tick before mapping to x.
                long tick = this._midFile.MidiDataBase.CalculateTimeToTick(node.Abscissa);
                double x = WavPanelTickToPosX(tick);
                double y = this.PercentageToPosY(node.Ordinate);
                // Points outside the panel vertically move one label step beyond the edge they
                // crossed. Above the top they move to top plus one step; below the bottom, to top
                // minus visible span minus one step. Both are clamped to the range limits.
                if (y < 0 || y > this._wavPanelSize.Height)
                {
                    double yPercentage = this._vRulerStartValue + this._vRulerValuePerScale;
                    if (y > this._wavPanelSize.Height)
                    {
                        double visibleOffset = this._vRulerMaximum - this._vRulerMinimum;
                        if (this._vRulerRatio > 1)
                        {
                            visibleOffset
                                = (this._vRulerSize.Height - this._vRulerMargin.Top - this._vRulerMargin.Bottom)
                                    / (this._vRulerPixelPerScale * this._vRulerRatio)
                                    * this._vRulerValuePerScale;
                        }
                        yPercentage = this._vRulerStartValue - visibleOffset
                            - this._vRulerValuePerScale;
                    }

                    if (yPercentage < this._vRulerMinimum)
                    {
                        yPercentage = this._vRulerMinimum;
                    }
                    else if (yPercentage > this._vRulerMaximum)
                    {
                        yPercentage = this._vRulerMaximum;
                    }
                    y = this.PercentageToPosY(yPercentage);
                }
                System.Drawing.PointF point = new System.Drawing.PointF((float)x, (float)y);
                points.Add(point);
            }

            // A single point draws nothing. After thinning, at least two must remain for
            // DrawLines.
            if (points.Count > 1)
            {
                //  以OptimizeNodes精簡要繪製的點
                OptimizeNodes(points);
                if (points.Count >= 2)
                {
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(color))
                    {
                        g.DrawLines(pen, points.ToArray());
                    }
                }
            }
        }

        private void DrawCpuLoadingWavs(System.Drawing.Graphics g)
        {
            // Draws every visible shifted curve first and the unshifted curve, key 0, last so it
            // lies on top of the others.
            if (this._midFile == null
                || this._midFile.CpuLoadings == null)
            {
                return;
            }
            foreach (KeyValuePair<int, List<INode>> pair in this._midFile.CpuLoadings)
            {
                if (pair.Key != 0
                    && this._cpuLoadingVisibleDic.ContainsKey(pair.Key)
                    && this._cpuLoadingVisibleDic[pair.Key])
                {
                    // The color lookup expects an entry for every visible key, and entries exist
                    // for -12 through 12.
                    System.Drawing.Color color = this._cpuLoadingWavColorDic[pair.Key];
                    DrawCpuLoadingWav(g, pair.Value, color);
                }
            }
            if (this._cpuLoadingVisibleDic.ContainsKey(0)
                && this._midFile.CpuLoadings.ContainsKey(0)
                    && this._cpuLoadingVisibleDic[0])
            {
                System.Drawing.Color color = this._cpuLoadingWavColorDic[0];
                DrawCpuLoadingWav(g, this._midFile.CpuLoadings[0], color);
            }
        }

        #endregion


        private void GenerateWavPanelContent()
        {
            // Same buffer sequence as the ruler methods. White background, frame, grid lines and
            // curves are drawn in that order, each layer over the one before.
            this._wavPanelWriteableBitmap.Lock();
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(
                this._wavPanelWriteableBitmap.PixelWidth,
                this._wavPanelWriteableBitmap.PixelHeight,
                this._wavPanelWriteableBitmap.BackBufferStride,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                this._wavPanelWriteableBitmap.BackBuffer);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.FillRectangle(System.Drawing.Brushes.White,
                    0, 0, (float)this._wavPanelSize.Width, (float)this._wavPanelSize.Height);

                g.DrawRectangle(System.Drawing.Pens.LightGray,
                    0, 0, (float)(this._wavPanelSize.Width - 1), (float)(this._wavPanelSize.Height - 1));

                DrawScaleGridLines(g);

                DrawCpuLoadingWavs(g);
            }
            bmp.Dispose();
            bmp = null;
            this._wavPanelWriteableBitmap.AddDirtyRect(
                new System.Windows.Int32Rect(0, 0,
                this._wavPanelWriteableBitmap.PixelWidth,
                this._wavPanelWriteableBitmap.PixelHeight));
            this._wavPanelWriteableBitmap.Unlock();
            RaisePropertyChanged("WavPanelWriteableBitmap");
        }

        private void GenerateMidCpuLoading()
        {
            // Repaints both rulers and the panel. It follows anything that resets scales:
            // construction, Clear and resize.
            GenerateHRulerContent();
            GenerateVRulerContent();
            GenerateWavPanelContent();
        }

        #endregion
    }
}
