/*
 * Drives the instrument sound editor. When the data service reports a different selected patch, it
 * clears all state and binds either a sub-patch (head and tail children) or a single audio patch,
 * then builds one sample list for display. That list holds raw head samples, an envelope-shaped
 * tail, or a mixed head-and-tail wave from MidiUtils, and the zoom table, scrollbar, rulers,
 * waveform points and envelope points are all derived from its count, so WaveSampleData must be
 * rebuilt before any of them. Mouse commands add, drag and delete points in the tail model's live
 * envelope collection; each edit marks the project dirty and reruns EnvelopeDataChanged, which
 * recomputes samples and redraws. Shared state is the zoom index, the scroll value (pixels at the
 * current zoom) and the canvas size; pitch pickers keep base, minimum and maximum pitch consistent
 * with the patch, and export commands hand the patch to the data service.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Infomation;
using QMelody.Ui.Infomation.DialogInfo;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Model.Ruler;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;

namespace QMelody.Ui.ViewModel
{
    // 音色編輯器
    public class PatchEditorViewModel : ViewModelBase
    {
        #region Private Fields

        /// <summary>
        /// 音色編輯模式
        /// </summary>
        private PatchEditType _patchEditMode = PatchEditType.Envelope;

        /// <summary>
        /// 音色名稱
        /// </summary>
        private string _patchName;

        /// <summary>
        /// 音色
        /// </summary>
        private AbstractSynthesize _patch;

        /// <summary>
        /// 音色編輯器是否啟用
        /// </summary>
        private bool _isPatchEditEnable;
        
        /// <summary>
        /// 合併選項是否啟用
        /// </summary>
        private bool _isOptionEnable = true;

        /// <summary>
        /// 合成選項是否啟用
        /// </summary>
        private bool _isSynthesizeOptionEnable;

        /// <summary>
        /// 聲音資訊選項是否啟用
        /// </summary>
        private bool _isWaveInfoOptionEnable;

        /// <summary>
        /// 音色包絡選項是否啟用
        /// </summary>
        private bool _isEnvelopeOptionEnable;

        /// <summary>
        /// 音色模式是否啟用
        /// </summary>
        private bool _isEnvelopeModeEnable = true;

        /// <summary>
        /// 步驟局部音表
        /// </summary>
        private List<int> _stepList = new List<int>
        {
            256,512
        };

        /// <summary>
        /// 速度局部音表
        /// </summary>
        private List<int> _tempoList = new List<int>
        {
            60, 120, 240
        };

        /// <summary>
        /// 更新局部音表
        /// </summary>
        private List<int> _intervalList = new List<int>
        {
            8
        };

        /// <summary>
        /// 基礎音高表
        /// </summary>
        private List<Model.Instrument.PitchModel> _basePitchList;

        /// <summary>
        /// 最高音高表
        /// </summary>
        private List<Model.Instrument.PitchModel> _maxPitchList;

        /// <summary>
        /// 最低音高表
        /// </summary>
        private List<Model.Instrument.PitchModel> _minPitchList;

        /// <summary>
        /// 基礎音高
        /// </summary>
        private PitchModel _basePitch;

        /// <summary>
        /// 最高音高
        /// </summary>
        private PitchModel _maxPitch;

        /// <summary>
        /// 最低音高
        /// </summary>
        private PitchModel _minPitch;

        /// <summary>
        /// 取樣率
        /// </summary>
        private int? _sampleRate;

        /// <summary>
        /// 位元深度
        /// </summary>
        private int? _bitDepth;

        /// <summary>
        /// 模式
        /// </summary>
        private string _patchMode;

        /// <summary>
        /// 資料量
        /// </summary>
        private int? _romSize;

        /// <summary>
        /// 速度
        /// </summary>
        private int? _tempo;

        /// <summary>
        /// 步驟
        /// </summary>
        private int? _step;

        /// <summary>
        /// 更新
        /// </summary>
        private int? _interval;

        /// <summary>
        /// 抹除 AD 樞控元件
        /// <para>ADSR 顯示起始偏移點抹除</para>
        /// </summary>
        private double _adOpacityWidth;

        /// <summary>
        /// 正在改變的包絡圖形點
        /// </summary>
        private Shape _hitRectangle;

        /// <summary>
        /// 正在改變的包絡源点
        /// </summary>
        private Point? _moveTempPoint;

        /// <summary>
        /// 已经删除的包络源点
        /// </summary>
        private bool _isRemoveEnvelopePoint;

        /// <summary>
        /// 是否顯示聲音節點
        /// </summary>
        private bool _isDisplayWaveNode;

        /// <summary>
        /// 水平標尺模型
        /// </summary>
        private WaveHorizontalRulerModel _waveFormHorizontalRuler;

        /// <summary>
        /// 垂直標尺模型
        /// </summary>
        private WaveVerticalRulerModel _waveFormVerticalRuler;

        /// <summary>
        /// 音色編輯面板高度
        /// </summary>
        private double _patchEditCanvasHeight;

        /// <summary>
        /// 音色編輯面板寬度
        /// </summary>
        private double _patchEditCanvasWidth;
        
        /// <summary>
        /// 水平捲軸最小值
        /// </summary>
        private int _horizontalScrollMinimum;

        /// <summary>
        /// 水平捲軸最大值
        /// </summary>
        private int _horizontalScrollMaximum;

        /// <summary>
        /// 水平捲軸滾動條大小
        /// </summary>
        private int _horizontalScrollViewportSize;

        /// <summary>
        /// 水平捲軸當前的值
        /// </summary>
        private int _horizontalScrollValue;

        /// <summary>
        /// 水平捲軸小改變值
        /// <para>滑鼠行轉作用在水平捲軸，每次的捲動值</para>
        /// </summary>
        private int _horizontalScrollSmallChanged = 1;

        /// <summary>
        /// 水平捲軸大改變值
        /// <para>點擊水平捲軸空白區域，組件每次捲動的大小</para>
        /// </summary>
        private int _horizontalScrollLargeChange = 1;
        #endregion Private Fields

        #region Private Relay Commands

        /// <summary>
        /// 音色編輯面板大小改變命令
        /// </summary>
        private RelayCommand<SizeChangedEventArgs> _patchCanvasSizeChangedCommand;

        /// <summary>
        /// 放大編輯面板命令
        /// </summary>
        private RelayCommand _patchCanvasZoomInCommand;

        /// <summary>
        /// 縮小編輯面板命令
        /// </summary>
        private RelayCommand _patchCanvasZoomOutCommand;

        /// <summary>
        /// 水平捲動命令
        /// </summary>
        private RelayCommand<ScrollEventArgs> _horizontallyScrollCommand;

        /// <summary>
        /// 編輯面板滑鼠按下命令
        /// </summary>
        private RelayCommand<MouseButtonEventArgs> _patchCanvasPreviewMouseDownCommand;

        /// <summary>
        /// 編輯面板滑鼠移動命令
        /// </summary>
        private RelayCommand<MouseEventArgs> _patchCanvasPreviewMouseMoveCommand;

        /// <summary>
        /// 編輯面板滑鼠放開命令
        /// </summary>
        private RelayCommand<MouseButtonEventArgs> _patchCanvasPreviewMouseUpCommand;

        /// <summary>
        /// 編輯面板滑鼠滾輪命令
        /// </summary>
        private RelayCommand<MouseWheelEventArgs> _patchCanvasPreviewMouseWheelCommand;

        /// <summary>
        /// 重置音色的包絡
        /// </summary>
        private RelayCommand _resetEnvelopeCommand;

        /// <summary>
        /// 開啟節點列表
        /// </summary>
        private RelayCommand _nodeListCommand;

        /// <summary>
        /// 匯出包絡命令
        /// </summary>
        private RelayCommand _exportEnvelopeCommand;

        /// <summary>
        /// 匯出音訊命令
        /// </summary>
        private RelayCommand _exportAudioCommand;
        #endregion Private Relay Commands

        #region Private Properties
        
        /// <summary>
        /// 窗體式服務
        /// </summary>
        private DialogService DialogService { get; } = new DialogService();

        /// <summary>
        /// 輸出的聲音求樣點
        /// <para>用於在 Wav 類型的音色中確定播放位置</para>
        /// </summary>
        private List<short> WaveSampleData { get; set; }

        /// <summary>
        /// 包絡資料
        /// </summary>
        private List<Point> EnvelopeList { get; set; }

        /// <summary>
        /// 包絡來源集合
        /// </summary>
        private ObservableCollection<Point> EnvelopeSourceCollection { get; set; }

        /// <summary>
        /// 聲音 PCM 資料的取樣率
        /// </summary>
        private int? DrawSampleRate => SampleRate / 1000 * 1000;

        /// <summary>
        /// 音色編輯面板的大小
        /// </summary>
        private Size PatchEditCanvas { get; set; }
        #endregion Private Properties

        #region Public Properties

        /// <summary>
        /// UI 資料服務
        /// </summary>
        public UiDataService DataService { get; }

        /// <summary>
        /// 音色
        /// </summary>
        public AbstractSynthesize Patch
        {
            get => _patch;
            set
            {
                // Assigning the patch does not subscribe to its PropertyChanged; the
                // Initialization paths subscribe after assigning, and ClearData unsubscribes
                // before setting this back to null.
                _patch = value;
                RaisePropertyChanged("Patch");
            }
        }

        /// <summary>
        /// 音色編輯器是否啟用
        /// </summary>
        public bool IsPatchEditEnable
        {
            get => _isPatchEditEnable;
            set
            {
                _isPatchEditEnable = value;
                RaisePropertyChanged("IsPatchEditEnable");
            }
        }

        /// <summary>
        /// 音色編輯模式
        /// </summary>
        public PatchEditType PatchEditMode
        {
            get => _patchEditMode;
            set
            {
                // Stops a repeated assignment of the same mode from running UpdatePatchEditMode,
                // which rebuilds everything and resets zoom and scroll to zero.
                if (_patchEditMode == value)
                {
                    return;
                }

                _patchEditMode = value;
                // The rebuild runs before the notification, so anything reacting to PatchEditMode
                // already sees the new wave data, rulers and envelope drawing.
                UpdatePatchEditMode(_patchEditMode);
                RaisePropertyChanged("PatchEditMode");
            }
        }

        /// <summary>
        /// 音色模式是否啟用
        /// </summary>
        public bool IsEnvelopeModeEnable
        {
            get => _isEnvelopeModeEnable;
            set
            {
                _isEnvelopeModeEnable = value;
                RaisePropertyChanged("IsEnvelopeModeEnable");
            }
        }

        /// <summary>
        /// 音色名稱
        /// </summary>
        public string PatchName
        {
            get => _patchName;
            set
            {
                _patchName = value;
                RaisePropertyChanged("PatchName");
            }
        }
        
        /// <summary>
        /// 音色編輯面板高度
        /// </summary>
        public double PatchEditCanvasHeight
        {
            get => _patchEditCanvasHeight;
            set
            {
                _patchEditCanvasHeight = value;
                RaisePropertyChanged("PatchEditCanvasHeight");
            }
        }

        /// <summary>
        /// 音色編輯面板寬度
        /// </summary>
        public double PatchEditCanvasWidth
        {
            get => _patchEditCanvasWidth;
            set
            {
                _patchEditCanvasWidth = value;
                RaisePropertyChanged("PatchEditCanvasWidth");
            }
        }

        /// <summary>
        /// 縮放比例索引值
        /// </summary>
        public int ZoomRatioIndex
        {
            // Index into _zoomRatioTable; setting it only raises a notification, so callers must
            // also update scroll, rulers, waveform and envelope drawing.
            get => _zoomRatioIndex;
            set
            {
                _zoomRatioIndex = value;
                RaisePropertyChanged("ZoomRatioIndex");
            }
        }

        /// <summary>
        /// 縮放比例
        /// </summary>
        public List<double> ZoomRatioTable
        {
            get => _zoomRatioTable;
            set
            {
                _zoomRatioTable = value;
                RaisePropertyChanged("ZoomRatioTable");
            }
        }

        /// <summary>
        /// 繪製聲音波形的座標點集合
        /// </summary>
        public List<Point> WaveFormCollection
        {
            get => _waveDrawCollection;
            set
            {
                _waveDrawCollection = value;
                RaisePropertyChanged("WaveFormCollection");
            }
        }

        /// <summary>
        /// 是否顯示聲音節點
        /// </summary>
        public bool IsDisplayWaveNode
        {
            get => _isDisplayWaveNode;
            set
            {
                _isDisplayWaveNode = value;
                RaisePropertyChanged("IsDisplayWaveNode");
            }
        }

        /// <summary>
        /// 繪製包絡圖形的座標點集合
        /// </summary>
        public ObservableCollection<Point> EnvelopeDrawCollection
        {
            get => _envelopeDrawCollection;
            set
            {
                _envelopeDrawCollection = value;
                RaisePropertyChanged("EnvelopeDrawCollection");
            }
        }

        /// <summary>
        /// 包絡节点集合
        /// </summary>
        public ObservableCollection<EnvelopeNodeModel> EnvelopeNodeCollection
        {
            get => _envelopeNodeCollection;
            set
            {
                _envelopeNodeCollection = value;
                RaisePropertyChanged("EnvelopeNodeCollection");
            }
        }

        /// <summary>
        /// 水平標尺數據
        /// </summary>
        public WaveHorizontalRulerModel WaveHorizontalRulerData
        {
            get => _waveFormHorizontalRuler;
            set
            {
                _waveFormHorizontalRuler = value;
                RaisePropertyChanged("WaveHorizontalRulerData");
            }
        }

        /// <summary>
        /// 垂直標尺數據
        /// </summary>
        public WaveVerticalRulerModel WaveVerticalRulerData
        {
            get => _waveFormVerticalRuler;
            set
            {
                _waveFormVerticalRuler = value;
                RaisePropertyChanged("WaveVerticalRulerData");
            }
        }

        /// <summary>
        /// 水平捲軸最小值
        /// </summary>
        public int HorizontalScrollMinimum
        {
            get => _horizontalScrollMinimum;
            set
            {
                _horizontalScrollMinimum = value;
                RaisePropertyChanged("HorizontalScrollMinimum");
            }
        }

        /// <summary>
        /// 水平捲軸最大值
        /// </summary>
        public int HorizontalScrollMaximum
        {
            get => _horizontalScrollMaximum;
            set
            {
                _horizontalScrollMaximum = value;
                RaisePropertyChanged("HorizontalScrollMaximum");
            }
        }

        /// <summary>
        /// 水平捲軸滾動條大小
        /// </summary>
        public int HorizontalScrollViewportSize
        {
            get => _horizontalScrollViewportSize;
            set
            {
                _horizontalScrollViewportSize = value;
                RaisePropertyChanged("HorizontalScrollViewportSize");
            }
        }

        /// <summary>
        /// 水平捲軸當前的值
        /// </summary>
        public int HorizontalScrollValue
        {
            get => _horizontalScrollValue;
            set
            {
                _horizontalScrollValue = value;
                RaisePropertyChanged("HorizontalScrollValue");
            }
        }

        /// <summary>
        /// 水平捲軸小改變值
        /// <para>滑鼠行轉作用在水平捲軸，每次的捲動值</para>
        /// </summary>
        public int HorizontalScrollSmallChanged
        {
            get => _horizontalScrollSmallChanged;
            set
            {
                _horizontalScrollSmallChanged = value;
                RaisePropertyChanged("HorizontalScrollSmallChanged");
            }
        }

        /// <summary>
        /// 水平捲軸大改變值
        /// <para>點擊水平捲軸空白區域，組件每次捲動的大小</para>
        /// </summary>
        public int HorizontalScrollLargeChange
        {
            get => _horizontalScrollLargeChange;
            set
            {
                _horizontalScrollLargeChange = value;
                RaisePropertyChanged("HorizontalScrollLargeChange");
            }
        }

        /// <summary>
        /// 抹除 AD 樞控元件
        /// <para>ADSR 顯示起始偏移點抹除</para>
        /// </summary>
        public double AdOpacityWidth
        {
            get => _adOpacityWidth;
            set
            {
                _adOpacityWidth = value;
                RaisePropertyChanged("AdOpacityWidth");
            }
        }
        
        /// <summary>
        /// 選項是否可用
        /// </summary>
        public bool IsOptionEnable
        {
            get => _isOptionEnable;
            set
            {
                _isOptionEnable = value;
                RaisePropertyChanged("IsOptionEnable");
            }
        }

        /// <summary>
        /// 合成選項是否可用
        /// </summary>
        public bool IsSynthesizeOptionEnable
        {
            get => _isSynthesizeOptionEnable;
            set
            {
                _isSynthesizeOptionEnable = value;
                RaisePropertyChanged("IsSynthesizeOptionEnable");
            }
        }

        /// <summary>
        /// 聲音訊息是否可用
        /// </summary>
        public bool IsWaveInfoOptionEnable
        {
            get => _isWaveInfoOptionEnable;
            set
            {
                _isWaveInfoOptionEnable = value;
                RaisePropertyChanged("IsWaveInfoOptionEnable");
            }
        }

        /// <summary>
        /// 音色包絡選項是否可用
        /// </summary>
        public bool IsEnvelopeOptionEnable
        {
            get => _isEnvelopeOptionEnable;
            set
            {
                _isEnvelopeOptionEnable = value;
                RaisePropertyChanged("IsEnvelopeOptionEnable");
            }
        }

        /// <summary>
        /// 步驟局部音表
        /// </summary>
        public List<int> StepList
        {
            get => _stepList;
            set
            {
                _stepList = value;
                RaisePropertyChanged("StepList");
            }
        }

        /// <summary>
        /// 速度局部音表
        /// </summary>
        public List<int> TempoList
        {
            get => _tempoList;
            set
            {
                _tempoList = value;
                RaisePropertyChanged("TempoList");
            }
        }

        /// <summary>
        /// 更新局部音表
        /// </summary>
        public List<int> IntervalList
        {
            get => _intervalList;
            set
            {
                _intervalList = value;
                RaisePropertyChanged("IntervalList");
            }
        }

        /// <summary>
        /// 基礎音高表
        /// </summary>
        public List<Model.Instrument.PitchModel> BasePitchList
        {
            get => _basePitchList;
            set
            {
                _basePitchList = value;
                RaisePropertyChanged("BasePitchList");
            }
        }

        /// <summary>
        /// 最高音高表
        /// </summary>
        public List<Model.Instrument.PitchModel> MaxPitchList
        {
            get => _maxPitchList;
            set
            {
                _maxPitchList = value;
                RaisePropertyChanged("MaxPitchList");
            }
        }

        /// <summary>
        /// 最低音高表
        /// </summary>
        public List<Model.Instrument.PitchModel> MinPitchList
        {
            get => _minPitchList;
            set
            {
                _minPitchList = value;
                RaisePropertyChanged("MinPitchList");
            }
        }

        /// <summary>
        /// 基礎音高
        /// </summary>
        public PitchModel BasePitch
        {
            get => _basePitch;
            set
            {
                // The field only takes the new pitch when BasePitchValueChanged accepts it, but
                // the notification is raised either way, so a rejected pick makes bindings read
                // back the previous item.
                if (BasePitchValueChanged(_basePitch, value))
                {
                    _basePitch = value;
                }
                RaisePropertyChanged("BasePitch");
            }
        }

        /// <summary>
        /// 最高音高
        /// </summary>
        public PitchModel MaxPitch
        {
            get => _maxPitch;
            set
            {
                // Same pattern as BasePitch: MaxPitchValueChanged decides whether the field
                // changes, and the notification is always raised.
                if (MaxPitchValueChanged(_maxPitch, value))
                {
                    _maxPitch = value;
                }
                RaisePropertyChanged("MaxPitch");
            }
        }

        /// <summary>
        /// 最低音高
        /// </summary>
        public PitchModel MinPitch
        {
            get => _minPitch;
            set
            {
                // Same pattern as BasePitch: MinPitchValueChanged decides whether the field
                // changes, and the notification is always raised.
                if (MinPitchValueChanged(_minPitch, value))
                {
                    _minPitch = value;
                }
                RaisePropertyChanged("MinPitch");
            }
        }

        /// <summary>
        /// 取樣率
        /// </summary>
        public int? SampleRate
        {
            get => _sampleRate;
            set
            {
                _sampleRate = value;
                RaisePropertyChanged("SampleRate");
            }
        }

        /// <summary>
        /// 位元深度
        /// </summary>
        public int? BitDepth
        {
            get => _bitDepth;
            set
            {
                _bitDepth = value;
                RaisePropertyChanged("BitDepth");
            }
        }

        /// <summary>
        /// 模式
        /// </summary>
        public string PatchMode
        {
            get => _patchMode;
            set
            {
                _patchMode = value;
                RaisePropertyChanged("PatchMode");
            }
        }

        /// <summary>
        /// 資料量
        /// </summary>
        public int? RomSize
        {
            get => _romSize;
            set
            {
                _romSize = value;
                RaisePropertyChanged("RomSize");
            }
        }

        /// <summary>
        /// 速度
        /// </summary>
        public int? Tempo
        {
            get => _tempo;
            set
            {
                // TempoChanged must see the old value, so it runs before the field is overwritten;
                // it returns early when either value is null, as during loading or clearing.
                TempoChanged(_tempo, value);
                _tempo = value;
                RaisePropertyChanged("Tempo");
            }
        }

        /// <summary>
        /// 步驟
        /// </summary>
        public int? Step
        {
            get => _step;
            set
            {
                // StepChanged also receives the old value first; for sub-patches with a tail it
                // resamples the envelope to the new step and redraws everything.
                StepChanged(_step, value);
                _step = value;
                RaisePropertyChanged("Step");
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        public int? Interval
        {
            get => _interval;
            set
            {
                // Unlike Tempo and Step, a new interval has no side effect here; StepChanged reads
                // the interval from the tail model, not from this property.
                _interval = value;
                RaisePropertyChanged("Interval");
            }
        }
        #endregion Public Properties

        #region Public Commands 

        /// <summary>
        /// 放大編輯面板命令
        /// </summary>
        public ICommand PatchCanvasZoomInCommand => _patchCanvasZoomInCommand ??
            (_patchCanvasZoomInCommand = new RelayCommand(PatchCanvasZoomIn, CanPatchCanvasZoomIn));

        /// <summary>
        /// 縮小編輯面板命令
        /// </summary>
        public ICommand PatchCanvasZoomOutCommand => _patchCanvasZoomOutCommand ??
            (_patchCanvasZoomOutCommand = new RelayCommand(PatchCanvasZoomOut, CanPatchCanvasZoomOut));

        /// <summary>
        /// 音色編輯面板大小改變命令
        /// </summary>
        public ICommand PatchCanvasSizeChangedCommand => _patchCanvasSizeChangedCommand ??
            (_patchCanvasSizeChangedCommand = new RelayCommand<SizeChangedEventArgs>(PatchCanvasSizeChanged));

        /// <summary>
        /// 编辑面板滑鼠按下命令
        /// </summary>
        public ICommand PatchCanvasPreviewMouseDownCommand => _patchCanvasPreviewMouseDownCommand ??
            (_patchCanvasPreviewMouseDownCommand = new RelayCommand<MouseButtonEventArgs>(PatchCanvasPreviewMouseDown));

        /// <summary>
        /// 编辑面板滑鼠移动命令
        /// </summary>
        public ICommand PatchCanvasPreviewMouseMoveCommand => _patchCanvasPreviewMouseMoveCommand ??
            (_patchCanvasPreviewMouseMoveCommand = new RelayCommand<MouseEventArgs>(PatchCanvasPreviewMouseMove));

        /// <summary>
        /// 编辑面板滑鼠释放命令
        /// </summary>
        public ICommand PatchCanvasPreviewMouseUpCommand => _patchCanvasPreviewMouseUpCommand ??
            (_patchCanvasPreviewMouseUpCommand = new RelayCommand<MouseButtonEventArgs>(PatchCanvasPreviewMouseUp));

        /// <summary>
        /// 編輯面板滑鼠滾輪命令
        /// </summary>
        public ICommand PatchCanvasPreviewMouseWheelCommand => _patchCanvasPreviewMouseWheelCommand ??
            (_patchCanvasPreviewMouseWheelCommand = new RelayCommand<MouseWheelEventArgs>(PatchCanvasPreviewMouseWheel));

        /// <summary>
        /// 水平滚轴滚动执行命令
        /// </summary>
        public ICommand HorizontallyScrollCommand => _horizontallyScrollCommand ??
            (_horizontallyScrollCommand = new RelayCommand<ScrollEventArgs>(HorizontallyScrollChanged));

        /// <summary>
        /// 重置音色的包絡
        /// </summary>
        public ICommand ResetEnvelopeCommand => _resetEnvelopeCommand ??
            (_resetEnvelopeCommand = new RelayCommand(ResetEnvelopeMethod, CanResetEnvelope));

        /// <summary>
        /// 開啟節點列表
        /// </summary>
        public ICommand NodeListCommand => _nodeListCommand ??
            (_nodeListCommand = new RelayCommand(NodeListMethod, CanUseNodeList));

        /// <summary>
        /// 匯出包絡命令
        /// </summary>
        public ICommand ExportEnvelopeCommand => _exportEnvelopeCommand ??
            (_exportEnvelopeCommand = new RelayCommand(ExportEnvelopeMethod, CanExportEnvelope));

        /// <summary>
        /// 匯出音訊命令
        /// </summary>
        public ICommand ExportAudioCommand => _exportAudioCommand ??
            (_exportAudioCommand = new RelayCommand(ExportAudioMethod, CanExportAudio));
        #endregion Public Commands

        #region Constructor

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="dataService"></param>
        public PatchEditorViewModel(UiDataService dataService)
        {
            DataService = dataService;
            // Every patch-selection change from the data service reinitialises the editor unless
            // the same patch object is selected again.
            DataService.ChangedPatch += DataService_ChangedPatch;

            // Each list comes from its own GetBasePitchList call, so the three lists hold separate
            // PitchModel objects, and IsEnable flags set on the minimum list never change items in
            // the maximum list.
            BasePitchList = GetBasePitchList();
            MinPitchList = GetMinPitchList();
            MaxPitchList = GetMaxPitchList();
            // Starting with a null patch clears every option and leaves the editor disabled until
            // a patch is selected.
            Initialization(null);
        }

        #endregion Constructor

        #region Event Methods

        /// <summary>
        /// 音色選擇改變事件
        /// </summary>
        /// <param name="sender">消息發送者</param>
        /// <param name="patch">音色</param>
        private void DataService_ChangedPatch(object sender, IPatch patch)
        {
            var data = patch;
            // Reference comparison: reselecting the patch already being edited keeps the current
            // zoom, scroll and drawing instead of rebuilding.
            if (patch == Patch)
            {
                return;
            }
            Initialization(data);
        }

        /// <summary>
        /// 音色屬性改變事件
        /// </summary>
        /// <param name="sender">消息發送者</param>
        /// <param name="e">事件訊息</param>
        private void Patch_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only patch objects raise events that matter here; any other sender is ignored.
            if (!(sender is AbstractSynthesize patch))
            {
                return;
            }

            // For sub-patches only pitch changes are mirrored into the three pickers; other
            // property changes are left to the commands that made them.
            if (patch is SubPatchModel)
            {
                // 只處理音高相關的屬性
                if (e.PropertyName != "BasePitch" &&
                    e.PropertyName != "MinPitch" &&
                    e.PropertyName != "MaxPitch")
                {
                    return;
                }

                // 將音色數值與表格同步
                BasePitch = BasePitchList.Where((p) => p.Index == patch.BasePitch)?.FirstOrDefault();
                // Going through the property setters runs the ValueChanged checks; because the
                // patch already holds these indexes, BasePitchValueChanged accepts at once without
                // shifting the range again.
                MinPitch = MinPitchList.Where((p) => p.Index == patch.MinPitch)?.FirstOrDefault();
                MaxPitch = MaxPitchList.Where((p) => p.Index == patch.MaxPitch)?.FirstOrDefault();
                // Sub-patches stop here, so the envelope branch below only ever handles standalone
                // audio patches.
                return;
            }

            // For a standalone tail audio patch, replacing its EnvelopeCollection triggers the
            // full recompute of samples and envelope drawing.
            if (patch is AudioPatchModel && patch.Mode == SynthesizedMode.Tail)
            {
                // 只處理包絡相關的屬性
                if (e.PropertyName != "EnvelopeCollection")
                {
                    return;
                }
                EnvelopeDataChanged();
            }
        }

        /// <summary>
        /// 音色基礎音高值改變事件
        /// </summary>
        /// <param name="oldValue">舊值</param>
        /// <param name="newValue">新值</param>
        private bool BasePitchValueChanged(PitchModel oldValue, PitchModel newValue)
        {
            // A null on either side comes from clearing or first binding; it is accepted without
            // touching the patch so the field can be reset or set freely.
            if (oldValue == null || newValue == null)
            {
                return true;
            }

            // Same PitchModel object means no change; returning false keeps the field and skips
            // the range update.
            if (oldValue == newValue)
            {
                return false;
            }

            // 取出目前的音色
            var patch = Patch;

            // 與目標數值是否一致
            if (patch.BasePitch == newValue.Index)
            {
                // When the patch already holds the target index (for example, when syncing from
                // Patch_PropertyChanged), the pick is accepted without moving the minimum and
                // maximum.
                return true;
            }

            // 取出最高音高表與最低音高表數據
            var currtenMaxPitch = MaxPitch;
            var currtenMinPitch = MinPitch;
            var maxPitchList = MaxPitchList;
            var minPitchList = MinPitchList;

            // 計算新舊數值間的差值
            var pitchValue = oldValue.Index - newValue.Index;
            // The minimum and maximum move by the same amount as the base. Example: base 60 to 64
            // gives pitchValue -4, so a maximum of 84 becomes 88 and a minimum of 48 becomes 52.
            var maxValue = currtenMaxPitch.Index - pitchValue;
            var minValue = currtenMinPitch.Index - pitchValue;

            // 限制數值範圍
            maxValue = maxValue < 24 ? 24 : maxValue > 119 ? 119 : maxValue;
            // Both ends are clamped to the visible pitch range 24..119, so a large shift can
            // squeeze the range at one end instead of moving it whole.
            minValue = minValue < 24 ? 24 : minValue > 119 ? 119 : minValue;

            // 更新音色內最高音高與最低音高數值
            patch.BasePitch = newValue.Index;
            // The patch is updated before the pickers so that the maximum and minimum checks below
            // compare against the new values stored in the patch.
            patch.MinPitch = minValue;
            patch.MaxPitch = maxValue;

            // 更新最高音高表與最低音高表數據
            MaxPitch = maxPitchList.FirstOrDefault(p => p.Index == maxValue);
            // These assignments go through the MaxPitch and MinPitch setters, so each new end is
            // checked by MidiUtils and the IsEnable flags of both lists are refreshed.
            MinPitch = minPitchList.FirstOrDefault(p => p.Index == minValue);

            // 設定專案已經被修改
            DataService.ProjectDirty(this);

            return true;
        }

        /// <summary>
        /// 音色最小音高值改變事件
        /// </summary>
        /// <param name="oldValue">舊值</param>
        /// <param name="newValue">新值</param>
        private bool MinPitchValueChanged(PitchModel oldValue, PitchModel newValue)
        {
            // 表格值被清空時，忽略事件
            if (oldValue == null || newValue == null)
            {
                // Clearing the picker or binding it for the first time must always succeed, so
                // nulls are accepted with no validation.
                return true;
            }

            // 數值沒有改變事，忽略事件
            if (oldValue == newValue)
            {
                // The same object was picked again, so nothing is written and the field is left as
                // it is.
                return false;
            }

            // 檢查目標數據結構的完整性
            var patch = Patch;
            if (!(SampleRate is int sampleRate))
            {
                // The support check needs a sample rate; without one (nothing loaded) every new
                // minimum is rejected.
                return false;
            }
            var mode = patch.Mode;
            var basePitch = patch.BasePitch;
            var targetPitch = newValue.Index;

            // 檢查表格數值是否低於最高音高
            if (newValue.Index > patch.MaxPitch)
            {
                // A minimum above the patch's current maximum is refused, which keeps MinPitch <=
                // MaxPitch.
                return false;
            }

            // 檢查目標音高是否在支援範圍內
            if (!MidiUtils.IsSupportPitchRange(mode, sampleRate, basePitch, targetPitch))
            {
                // MidiUtils decides from mode, sample rate and base pitch whether the target pitch
                // can be played; unsupported pitches are refused.
                return false;
            }

            // 修改音色內數值
            if (patch.MinPitch != targetPitch)
            {
                // The patch is written only when its value differs.
                patch.MinPitch = targetPitch;
            }

            // 拷貝兩個音高表
            var minPitchList = MinPitchList.ToList();
            // ToList copies the lists but not the PitchModel objects, so setting IsEnable below
            // changes the same items the pickers display.
            var maxPitchList = MaxPitchList.ToList();

            // 依照目標音高更新音高表可用值
            foreach (var item in minPitchList)
            {
                // Hidden items, outside 24..119, are skipped and so stay disabled for good.
                if (item.IsVisibility)
                {
                    // A minimum candidate stays enabled only if it is not above the current
                    // maximum and MidiUtils supports it.
                    item.IsEnable = item.Index <= patch.MaxPitch &&
                        MidiUtils.IsSupportPitchRange(mode, sampleRate, basePitch, item.Index);
                }
            }

            // 依照目標音高更新音高對照表可用值
            foreach (var item in maxPitchList)
            {
                if (item.IsVisibility)
                {
                    // A maximum candidate stays enabled only if it is not below the current
                    // minimum and MidiUtils supports it.
                    item.IsEnable = item.Index >= patch.MinPitch &&
                        MidiUtils.IsSupportPitchRange(mode, sampleRate, basePitch, item.Index);
                }
            }

            // 設定專案已經被修改
            DataService.ProjectDirty(this);
            
            return true;
        }

        /// <summary>
        /// 音色最大音高值改變事件
        /// </summary>
        /// <param name="oldValue">舊值</param>
        /// <param name="newValue">新值</param>
        private bool MaxPitchValueChanged(PitchModel oldValue, PitchModel newValue)
        {
            // 表格值被清空時，忽略事件
            if (oldValue == null || newValue == null)
            {
                // Nulls from clearing or first binding are accepted without touching the patch.
                // There is no same-object check here, so picking the current item again reruns the
                // validation and flag refresh.
                return true;
            }

            // 檢查目標數據結構的完整性
            var patch = Patch;
            if (!(SampleRate is int sampleRate))
            {
                // Without a sample rate the support check cannot run, so the new maximum is
                // rejected.
                return false;
            }
            var mode = patch.Mode;
            var basePitch = patch.BasePitch;
            var targetPitch = newValue.Index;

            // 檢查表格數值是否高於最低音高
            if (newValue.Index < patch.MinPitch)
            {
                // A maximum below the patch's current minimum is refused, which keeps MinPitch <=
                // MaxPitch.
                return false;
            }

            // 檢查目標音高是否在支援範圍內
            if (!MidiUtils.IsSupportPitchRange(mode, sampleRate, basePitch, targetPitch))
            {
                // Pitches that MidiUtils reports as unsupported for this mode, rate and base are
                // refused.
                return false;
            }
            
            // 修改音色內數值
            if (patch.MaxPitch != targetPitch)
            {
                // The patch is written only when its value differs.
                patch.MaxPitch = targetPitch;
            }

            // 拷貝兩個音高表
            var minPitchList = MinPitchList.ToList();
            var maxPitchList = MaxPitchList.ToList();
            
            // 依照目標音高更新音高表可用值
            foreach (var item in minPitchList)
            {
                // Both lists get the same enable rules as in MinPitchValueChanged, now using the
                // new maximum; hidden items are never touched.
                if (item.IsVisibility)
                {
                    item.IsEnable = item.Index <= patch.MaxPitch &&
                        MidiUtils.IsSupportPitchRange(mode, sampleRate, basePitch, item.Index);
                }
            }

            // 依照目標音高更新音高對照表可用值
            foreach (var item in maxPitchList)
            {
                if (item.IsVisibility)
                {
                    item.IsEnable = item.Index >= patch.MinPitch &&
                        MidiUtils.IsSupportPitchRange(mode, sampleRate, basePitch, item.Index);
                }
            }
            
            // 設定專案已經被修改
            DataService.ProjectDirty(this);
            
            return true;
        }
        #endregion Event Methods

        #region Private Methods

        #region PatchEditCanvas Event

        /// <summary>
        /// 編輯面板滑鼠按下命令
        /// </summary>
        /// <param name="e">事件消息</param>
        private void PatchCanvasPreviewMouseDown(MouseButtonEventArgs e)
        {
            // 忽略雙按鍵按下的事件
            if(e.RightButton == MouseButtonState.Pressed &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                // Pressing both buttons together is ignored, so a drag cannot turn into a delete
                // or the reverse.
                return;
            }

            // 忽略波形編輯模式
            if (PatchEditMode == PatchEditType.None)
            {
                // PatchEditType.None is the only mode excluded here; in the other modes
                // AddNewEnvelopePoint and the delete path still check for an envelope.
                return;
            }

            // 左鍵按下
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Pressing on a node shape starts a drag. The shape and the source point of its
                // node are remembered because redraws replace the node models, and MouseMove finds
                // the node again by this point.
                if (e.OriginalSource is Shape hitShape)
                {
                    _hitRectangle = hitShape;
                    _moveTempPoint = (hitShape.DataContext as EnvelopeNodeModel)?.SourcePoint;
                    return;
                }

                // A left press on empty canvas adds a point at the cursor instead.
                AddNewEnvelopePoint(e);
                return;
            }

            // 右鍵按下
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // Deleting needs a node shape under the cursor; right presses elsewhere do
                // nothing.
                if (!(e.OriginalSource is Shape hitShape))
                {
                    return;
                }

                var sourceCollection = EnvelopeSourceCollection;
                if (sourceCollection == null)
                {
                    return;
                }

                var nodeModel = hitShape.DataContext as EnvelopeNodeModel;
                if (nodeModel == null)
                {
                    return;
                }

                // The loop removes from sourceCollection, so it iterates over a copy.
                var currentCollection = sourceCollection.ToList();
                var target = nodeModel.SourcePoint;
                var firstPoint = currentCollection.FirstOrDefault();
                // The first and last points cannot be deleted, so the envelope always keeps both
                // ends. FirstOrDefault and LastOrDefault give (0,0) for an empty collection.
                if (firstPoint.X == target.X && firstPoint.Y == target.Y)
                {
                    return;
                }

                var lastPoint = currentCollection.LastOrDefault();
                if (lastPoint.X == target.X && lastPoint.Y == target.Y)
                {
                    return;
                }

                // Points are matched by exact coordinates, and only the first match is removed.
                foreach (var item in currentCollection)
                {
                    if (item.X == target.X && item.Y == target.Y)
                    {
                        sourceCollection.Remove(item);
                        // Tells PatchCanvasPreviewMouseUp to mark the release handled.
                        _isRemoveEnvelopePoint = true;
                        // 設定專案被修改
                        DataService.ProjectDirty(this);
                        break;
                    }
                }
                // The delete path rebuilds samples and drawing, and like add and drag it marks the
                // project dirty when a point is removed.
                EnvelopeDataChanged();
            }
        }

        /// <summary>
        /// 編輯面板滑鼠移動命令
        /// </summary>
        /// <param name="e">事件訊息</param>
        private void PatchCanvasPreviewMouseMove(MouseEventArgs e)
        {
            // 忽略左鍵沒有按下時的事件
            if (e.LeftButton == MouseButtonState.Released)
            {
                // Moves only count while the left button is held down.
                return;
            }

            // 忽略波形編輯模式
            if (PatchEditMode == PatchEditType.None)
            {
                // No dragging in PatchEditType.None.
                return;
            }

            // 檢查上層元件
            if (_hitRectangle == null)
            {
                // A drag exists only after MouseDown stored a node shape.
                return;
            }

            // When the pointer is over a node shape, e.Source is not the Canvas, and the node is
            // taken from the stored shape. When the pointer has run ahead onto bare canvas, the
            // node is found by its remembered point.
            var canvas = e.Source as FrameworkElement;
            EnvelopeNodeModel hitNode = null;
            // 父級元件必須為畫布
            if (!(canvas is Canvas))
            {
                // 檢查影響元件
                var originalShape = e.OriginalSource as Shape;
                // Redrawing creates new node models and shapes. If the shape under the pointer has
                // a different node whose source point equals the remembered point, that shape
                // becomes the dragged one.
                if (_hitRectangle.DataContext != originalShape?.DataContext)
                {
                    var originalNode = originalShape?.DataContext as EnvelopeNodeModel;
                    if (originalNode == null)
                    {
                        return;
                    }
                    if (originalNode.SourcePoint.X == _moveTempPoint.Value.X &&
                        originalNode.SourcePoint.Y == _moveTempPoint.Value.Y)
                    {
                        _hitRectangle = originalShape;
                    }
                }

                // 更換父級元件
                canvas = UiHelpers.TryFindParent<Canvas>(canvas);
                // Positions are taken relative to the Canvas returned by UiHelpers.TryFindParent,
                // so both branches use the same coordinate space.
                hitNode = _hitRectangle?.DataContext as EnvelopeNodeModel;
            }
            else
            {
                // 查找樞控項
                foreach (var item in EnvelopeNodeCollection.ToList())
                {
                    // Finds the node by comparing with the remembered point, which is updated
                    // after every move.
                    if (item.SourcePoint.X == _moveTempPoint.Value.X &&
                        item.SourcePoint.Y == _moveTempPoint.Value.Y)
                    {
                        hitNode = item;
                        break;
                    }
                }
            }

            // 獲取目標座標
            var target = e.GetPosition(canvas);
            // The pointer position is read before this check, but nothing happens without a
            // matching node.
            if (hitNode == null)
            {
                return;
            }

            // 獲取包絡列表
            var collection = EnvelopeSourceCollection;
            if (collection == null)
            {
                return;
            }
            // Works on a copy so the index search is not affected by the replace below.
            var pointList = collection.ToList();

            // 查找節點索引位置
            int? index = null;
            // The index of the dragged point in the live collection decides whether it is an end
            // point.
            for(var i = 0; i < pointList.Count; i++)
            {
                var item = pointList[i];
                if (item.X == hitNode.SourcePoint.X &&
                    item.Y == hitNode.SourcePoint.Y)
                {
                    index = i;
                    break;
                }
            }
            if (index == null)
            {
                return;
            }

            // 換算影響元件座標至包絡座標
            var size = PatchEditCanvas;
            // X is converted once here; the end-point branch then replaces it with the node's own
            // X.
            var envX = CalculatorEnvPosX(target);
            Point? newValue = null;
            // End points keep their X so the envelope always starts and ends at the same
            // positions; only their level can change.
            if (index == 0 || index == pointList.Count - 1)
            {
                // 第一個或最後一個節點只能垂直移動
                envX = pointList[(int)index].X;

                if (double.IsNaN(envX) || double.IsInfinity(envX))
                {
                    return;
                }

                // The level comes from the pointer's Y alone. See CalculatorEnvPosY for the 0..255
                // mapping.
                var envY = CalculatorEnvPosY(target.Y, size);
                if (double.IsNaN(envY) || double.IsInfinity(envY))
                {
                    return;
                }
                newValue = new Point(envX, envY);
            }
            else
            {
                // 非第一個與最後一個節點可以做任意移動
                if (double.IsNaN(envX) || double.IsInfinity(envX))
                {
                    // NaN means the pointer is over the head part, or no envelope is loaded, so
                    // the move is dropped.
                    return;
                }

                // 檢查目標座標是否與現有節點位置重疊
                if (pointList.Any((p) => Math.Floor(p.X) == envX))
                {
                    // 目標座標與現有節點位置重疊
                    envX = hitNode.SourcePoint.X;
                }

                // 換算圖形退標至包絡座標
                var envY = CalculatorEnvPosY(target.Y, size);
                // When another point already sits at this floored X, the code above kept the
                // node's old X, so only the level follows the pointer.
                var current = new Point(envX, envY); // 換算後的座標值
                // The index is neither first nor last here, so both neighbours exist.
                var nextPoint = pointList[(int)index + 1]; // 目標點之後的座標
                var prevPoint = pointList[(int)index - 1]; // 目標點之前的座標

                // 設定調整基準最高點
                if (current.X >= nextPoint.X)
                {
                    // Keeps the point strictly between its neighbours so the X order holds.
                    // Example: neighbours at 10 and 20 and a pointer at 25 gives 19; a pointer at
                    // 5 gives 11.
                    current.X = nextPoint.X - 1;
                }

                // 設定調整基準最低點
                if (prevPoint.X >= current.X)
                {
                    current.X = prevPoint.X + 1;
                }

                // 解決編輯控制元件時，拖拉滑鼠，略過一個座標計算的問題
                if (current.X == hitNode.SourcePoint.X &&
                    current.Y == hitNode.SourcePoint.Y)
                {
                    // Skips the update when the clamped point equals the node's current point, so
                    // no needless rebuild runs.
                    return;
                }

                // 檢查換算後的數值是否有效
                if (double.IsNaN(envY) || double.IsInfinity(envY))
                {
                    // A NaN or infinite level (for example, a zero canvas height) cancels the
                    // move.
                    return;
                }
                newValue = new Point(current.X, current.Y);
            }

            // 修改現有節點
            collection.RemoveAt((int)index);
            // RemoveAt followed by Insert replaces the point in place. This collection is the tail
            // model's own EnvelopeCollection (see UpdatePatchEnvelopeData), so the patch data
            // changes directly.
            collection.Insert((int)index, (Point)newValue);

            // 設定專案被修改
            DataService.ProjectDirty(this);
            // After the rebuild the remembered point is set to the new value, so the next move
            // finds the node at its new position.
            EnvelopeDataChanged();

            // 設定暫存座標
            _moveTempPoint = newValue;
        }

        /// <summary>
        /// 編輯面板滑鼠放開命令
        /// </summary>
        /// <param name="e">事件訊息</param>
        private void PatchCanvasPreviewMouseUp(MouseButtonEventArgs e)
        {
            // 釋放掉上層元件
            if (_hitRectangle != null)
            {
                // Ends any drag; the next press has to pick a node again.
                _hitRectangle = null;
                _moveTempPoint = null;
            }

            // 刪除包絡點的事件需要截斷事件傳遞
            if (_isRemoveEnvelopePoint)
            {
                _isRemoveEnvelopePoint = false;
                // Marks the release of a right-button delete as handled so it goes no further.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 編輯面板滑鼠滾輪命令
        /// <para>縮放編輯面板</para>
        /// </summary>
        /// <param name="e">事件訊息</param>
        private void PatchCanvasPreviewMouseWheel(MouseWheelEventArgs e)
        {
            // 檢查元件能被確认
            if (!(e.Source is FrameworkElement element))
            {
                // The element name is needed below to decide whether to keep the pointer's sample
                // in place.
                return;
            }

            // 向前滾動
            if (e.Delta > 0)
            {
                // At the last zoom entry the wheel does nothing.
                if (!CanPatchCanvasZoomIn())
                {
                    return;
                }

                // 聲音編輯面板同步滾動
                if (element.Name == "WaveInfoCanvas")
                {
                    // Over the waveform canvas, the zoom keeps the sample under the pointer in
                    // place instead of the left edge.
                    var currentPoint = e.GetPosition(element);
                    var preZoomIn = _zoomRatioTable[_zoomRatioIndex];
                    var nextZoomIn = _zoomRatioTable[_zoomRatioIndex + 1];
                    var currentHorizontalScrollValue = _horizontalScrollValue;
                    // Example: zoom 1 to 2, scroll 100, pointer x 200. The target is 100+200-100 =
                    // 200, times 1 = 200; PatchCanvasZoomIn then multiplies by 2, giving 400.
                    // After that the pointer shows sample 400/2+200/2 = 300, the same as 100+200
                    // before. The field is written directly, so the notification comes later from
                    // UpdateHorizontalScroll.
                    _horizontalScrollValue = CalculatorScrollValueByZoomPosition(preZoomIn, nextZoomIn, currentPoint, currentHorizontalScrollValue);
                }
                PatchCanvasZoomIn();
                // The wheel bypasses the commands, so their CanExecute state must be refreshed;
                // both depend on ZoomRatioIndex.
                _patchCanvasZoomInCommand.RaiseCanExecuteChanged();
                _patchCanvasZoomOutCommand.RaiseCanExecuteChanged();
                return;
            }

            // 向後滾動
            if (e.Delta < 0)
            {
                // At index 0 the wheel cannot zoom out further.
                if (!CanPatchCanvasZoomOut())
                {
                    return;
                }

                // 縮小時，聲音編輯面板同步滾動
                if (element.Name == "WaveInfoCanvas")
                {
                    var currentPoint = e.GetPosition(element);
                    var preZoomOut = _zoomRatioTable[_zoomRatioIndex];
                    var nextZoomOut = _zoomRatioTable[_zoomRatioIndex - 1];
                    var currentHorizontalScrollValue = _horizontalScrollValue;
                    // Same anchoring as zooming in, using the next smaller ratio;
                    // PatchCanvasZoomOut then rescales by next/now.
                    _horizontalScrollValue = CalculatorScrollValueByZoomPosition(preZoomOut, nextZoomOut, currentPoint, currentHorizontalScrollValue);
                }
                PatchCanvasZoomOut();
                // Refreshes both buttons because each depends on the new index.
                _patchCanvasZoomInCommand.RaiseCanExecuteChanged();
                _patchCanvasZoomOutCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 計算目前取樣點的位置
        /// </summary>
        /// <param name="nowZoomRation">目前縮前比率值</param>
        /// <param name="nextZoomRation">目標縮放比率值</param>
        /// <param name="point">目前滑鼠座標</param>
        /// <param name="horizontalScrollValue">目前捲軸滾動條值</param>
        /// <returns></returns>
        private int CalculatorScrollValueByZoomPosition(double nowZoomRation, double nextZoomRation, Point point, double horizontalScrollValue)
        {
            // Turns the sample index back into a scroll value at the current zoom, because the
            // zoom method rescales it afterwards.
            int targetSample = (int)Math.Ceiling(CalculatorSampleIndexByZoomPosition(nowZoomRation, nextZoomRation, point, horizontalScrollValue) * nowZoomRation);
            // Negative results (pointer near the left edge at low scroll) are clamped to 0.
            if (targetSample >= 0)
            {
                return targetSample;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 計算目前取樣點的索引位置
        /// </summary>
        /// <param name="nowZoomRation">目前縮前比率值</param>
        /// <param name="nextZoomRation">目標縮放比率值</param>
        /// <param name="point">目前滑鼠座標</param>
        /// <param name="horizontalScrollValue">目前捲軸滾動條值</param>
        /// <returns></returns>
        private int CalculatorSampleIndexByZoomPosition(double nowZoomRation, double nextZoomRation, Point point, double horizontalScrollValue)
        {
            // The left-edge sample after zooming is the pointer's current sample minus the
            // pointer's distance counted in samples at the new zoom. Each term is rounded up
            // separately.
            double target = (int)Math.Ceiling(horizontalScrollValue / nowZoomRation) +
                    (int)Math.Ceiling(point.X / nowZoomRation) -
                    (int)Math.Ceiling(point.X / nextZoomRation);
            return (int)target;
        }

        /// <summary>
        /// 新增包絡點
        /// </summary>
        /// <param name="e">事件訊息</param>
        private void AddNewEnvelopePoint(MouseButtonEventArgs e)
        {
            // 忽略非畫布元件的事件
            if (!(e.Source is Canvas canvas))
            {
                // Only presses directly on the canvas add points; presses on nodes went to the
                // drag path in MouseDown.
                return;
            }

            // 忽略沒有包絡的音色
            var patch = Patch;
            // Head-only and None patches have no envelope to add to.
            if (patch.Mode == SynthesizedMode.Head ||
                patch.Mode == SynthesizedMode.None)
            {
                return;
            }

            //包絡點 滑鼠座標
            var target = e.GetPosition(canvas);

            // 編輯面板的大小
            var size = PatchEditCanvas;

            // 包絡列表
            var envelopeCollection = EnvelopeSourceCollection;
            if (envelopeCollection == null)
            {
                return;
            }

            // 換算包絡點的座標
            var envX = CalculatorEnvPosX(target);
            // NaN means the click was inside the head part or nothing is loaded.
            if (double.IsNaN(envX) || double.IsInfinity(envX))
            {
                return;
            }

            // 如果目標座標與目前任一座標重疊，忽略新增
            if (envelopeCollection.ToList().Any((p) => Math.Floor(p.X) == envX))
            {
                // X is compared with the floor of existing X values, so a new point never shares a
                // whole X position with an old one.
                return;
            }

            // 換算圖形退標至包絡座標
            var envY = CalculatorEnvPosY(target.Y, size);
            // 換算後的座標值
            var current = new Point(envX, envY);

            // 依照 X 座標插入新節點
            int? insertIndex = null;
            // Keeps the collection sorted by X by inserting before the first point at or after the
            // new X. Example: [0,10,20] and a new X of 15 gives index 2.
            for (int i = 0; i < envelopeCollection.Count; i++)
            {
                if (envelopeCollection[i].X >= current.X)
                {
                    insertIndex = i;
                    break;
                }
            }
            if (insertIndex == null)
            {
                // No point lies to the right, so the new point is appended and becomes the last
                // one.
                envelopeCollection.Add(current);
            }
            else
            {
                // Inserting into the live collection changes the patch's envelope directly.
                envelopeCollection.Insert((int)insertIndex, current);
            }

            // 設定專案被修改
            DataService.ProjectDirty(this);
            // Samples and drawing are rebuilt after the project is marked dirty.
            EnvelopeDataChanged();
        }

        /// <summary>
        /// 換算 X 座標至為包絡的座標
        /// <para>轉換期間會檢查邏輯錯誤與異常</para>
        /// </summary>
        /// <param name="point">滑鼠座標</param>
        /// <returns></returns>
        private double CalculatorEnvPosX(Point point)
        {
            // 檢查物件結構是否完整
            var patch = Patch;
            // Returns NaN instead of throwing so every caller can reject the position with one
            // check.
            if (patch.Mode == SynthesizedMode.Head ||
                patch.Mode == SynthesizedMode.None)
            {
                return double.NaN;
            }

            // 檢查包絡是否被載入
            var source = EnvelopeSourceCollection;
            // Without a loaded envelope there is no last X to scale by.
            if (source == null)
            {
                return double.NaN;
            }

            // 換算圖形水平座標至包絡座標
            var zoomRation = _zoomRatioTable[_zoomRatioIndex];
            // Pixel to sample: the left-edge sample plus the pointer offset, each floored.
            // Example: zoom 2, scroll 400, x 50 gives 200+25 = 225.
            var targetSample = (int)Math.Floor(HorizontalScrollValue / zoomRation) +
                    (int)Math.Floor(point.X / zoomRation);
            // Without a head child the head count is 0 and the whole wave counts as tail.
            var headSampleCount = GetAudioPatchModel(patch, SynthesizedMode.Head)?.SampleData.Count ?? 0;
            // Only the tail part of the displayed wave is covered by the envelope.
            var tailSampleCount = WaveSampleData.Count - headSampleCount;
            int targetWidth;
            if (patch.Mode == SynthesizedMode.HeadAndTail)
            {
                // In head-and-tail mode the envelope starts where the head ends, so clicks over
                // the head give NaN.
                if (targetSample < headSampleCount)
                {
                    return double.NaN;
                }
                targetWidth = targetSample - headSampleCount;
            }
            else
            {
                targetWidth = targetSample;
            }

            // 換算後的座標值
            var envWidth = tailSampleCount / source.Last().X;
            // The last point's X is the envelope length, so envWidth is samples per envelope unit.
            // Example: tail 4000 samples and last X 2000 give 2, so sample 225 becomes 112.
            return Math.Floor(targetWidth / envWidth);
        }

        /// <summary>
        /// 計算 Env Y 座標
        /// </summary>
        /// <param name="y">當前座標</param>
        /// <param name="panelSize">面板大小</param>
        /// <returns></returns>
        private double CalculatorEnvPosY(double y, Size panelSize)
        {
            double envY;
            // The top edge (y <= 1) gives the full level of 255.
            if (y <= 1)
            {
                envY = 255;
            }
            else if (y >= Math.Floor(panelSize.Height / 2))
            {
                // The envelope uses only the upper half of the canvas; at or below the centre line
                // the level is 0.
                envY = 0;
            }
            else
            {
                // Linear between top and centre. Example: height 400 and y 100 give ceil(510 ×
                // 100/400) = ceil(127.5) = 128.
                envY = Math.Ceiling(510 * ((panelSize.Height / 2 - y) / panelSize.Height));
            }
            return envY;
        }

        /// <summary>
        /// 更新包絡資料
        /// </summary>
        private void EnvelopeDataChanged()
        {
            // Order matters. Samples are recomputed from the edited envelope first; the waveform
            // is drawn from them; the display-space envelope is rebuilt from the new sample count;
            // and the envelope drawing needs both. Zoom table and scrollbar are not recomputed
            // here.
            UpdateWaveData();
            UpdateWaveForm();
            UpdatePatchEnvelopeData();
            UpdateEnvelopDraw();
        }
        #endregion PatchEditCanvas Event

        #region HorizontalScroll Event Methods

        /// <summary>
        /// 水平滾動改變事件
        /// </summary>
        /// <param name="e">事件訊息</param>
        private void HorizontallyScrollChanged(ScrollEventArgs e)
        {
            // EndScroll events are skipped; redrawing happens on the scroll events before it.
            if (e.ScrollEventType == ScrollEventType.EndScroll)
            {
                return;
            }
            // The scrollbar's own value changes position, so rulers, waveform, envelope and the
            // head mask are redrawn without touching the zoom.
            UpdateHorizontalRuler();
            UpdateWaveForm();
            UpdateEnvelopDraw();
            UpdateAdOpacityMask();
        }
        #endregion HorizontalScroll Event Methods

        #region ZoomIn and ZoomOut Event Methods

        /// <summary>
        /// 是否能縮小編輯面板
        /// </summary>
        /// <returns></returns>
        private bool CanPatchCanvasZoomOut()
        {
            // Index 0 holds the smallest ratio in the table.
            return ZoomRatioIndex > 0;
        }

        /// <summary>
        /// 縮小編輯面板
        /// </summary>
        private void PatchCanvasZoomOut()
        {
            // 紀錄前一次的比率值
            var preZoom = _zoomRatioTable[_zoomRatioIndex];

            // 索引值減少
            ZoomRatioIndex--;

            // 依兩個比率之比換算捲軸位置
            var zoomChanged = _zoomRatioTable[_zoomRatioIndex] / preZoom;
            // Scales the scroll so the same sample stays at the left edge. Example: scroll 400 at
            // zoom 2 going to zoom 1 gives 200, and 400/2 = 200/1 = sample 200.
            _horizontalScrollValue = (int)Math.Ceiling(HorizontalScrollValue * zoomChanged);

            // 更新相關座標
            UpdateHorizontalScroll();
            // UpdateHorizontalScroll runs first so the other updates read the clamped scroll
            // value.
            UpdateHorizontalRuler();
            UpdateWaveForm();
            UpdateEnvelopDraw();
            UpdateAdOpacityMask();
        }

        /// <summary>
        /// 是否能放大編輯面板
        /// </summary>
        /// <returns></returns>
        private bool CanPatchCanvasZoomIn()
        {
            // The last index holds the largest ratio.
            return ZoomRatioIndex < _zoomRatioTable.Count - 1;
        }

        /// <summary>
        /// 放大編輯面板
        /// </summary>
        private void PatchCanvasZoomIn()
        {
            // 紀錄前一次的比率值
            var preZoom = _zoomRatioTable[_zoomRatioIndex];

            // 索引值增加
            ZoomRatioIndex++;

            // 依兩個比率之比換算捲軸位置
            var zoomChanged = _zoomRatioTable[_zoomRatioIndex] / preZoom;
            // Same rescaling as zooming out. Example: scroll 200 at zoom 1 going to zoom 2 gives
            // 400, still sample 200.
            _horizontalScrollValue = (int)Math.Ceiling(HorizontalScrollValue * zoomChanged);

            // 更新相關座標
            UpdateHorizontalScroll();
            UpdateHorizontalRuler();
            UpdateWaveForm();
            UpdateEnvelopDraw();
            UpdateAdOpacityMask();
        }
        #endregion ZoomIn and ZoomOut Event Methods

        /// <summary>
        /// 音色編輯畫面大小改變命令
        /// <para>更新樣本、標尺與面板的座標值</para>
        /// </summary>
        /// <param name="e">事件訊息</param>
        private void PatchCanvasSizeChanged(SizeChangedEventArgs e)
        {
            // 忽略非指定元件的物件
            if (!(e.Source is Canvas))
            {
                // Only the edit canvas's own size changes are handled.
                return;
            }

            // 記錄編輯面板的大小
            PatchEditCanvas = e.NewSize;

            // 更新樣本資料
            // 更新標尺
            UpdateZoomRatioTable();

            // 更新編輯面板
            UpdateHorizontalScroll();
            // The zoom table was rebuilt first because its smallest ratios depend on the canvas
            // width; the updates below then read the possibly changed index and the new size.
            UpdateHorizontalRuler();
            UpdateVerticalRuler();
            UpdateWaveForm();
            UpdateEnvelopDraw();
            UpdateAdOpacityMask();
        }

        /// <summary>
        /// 初始化 UI 窗體
        /// </summary>
        /// <param name="patch">音色</param>
        private void Initialization(IPatch patch)
        {
            // ClearData runs first so the previous patch is unsubscribed and zoom, scroll and data
            // are reset before new data is bound.
            ClearData();
            // Sub-patches and audio patches bind differently; any other value, including null,
            // leaves the editor disabled.
            if (patch is SubPatchModel subPatchModel)
            {
                // 將表格數據與音色綁定
                InitializationSubPatch(subPatchModel);
                return;
            }

            if (patch is AudioPatchModel audioPatchModel)
            {
                // 將表格數據與音色綁定
                InitializationAudiPatch(audioPatchModel);
                return;
            }

            // 沒有音色被選擇時，禁用編輯相關功能
            IsPatchEditEnable = false;
        }

        /// <summary>
        /// 清空所有資料
        /// </summary>
        private void ClearData()
        {
            HorizontalScrollValue = 0;
            ZoomRatioIndex = 0;
            if (Patch != null)
            {
                // Unsubscribing before dropping the reference stops the old patch from triggering
                // redraws of the new one.
                Patch.PropertyChanged -= Patch_PropertyChanged;
                Patch = null;
            }
            PatchName = string.Empty;
            // Patch is already null here; the pitch setters return early on null, and Tempo and
            // Step skip their handlers, so clearing never writes into any patch.
            ClearOptionData();
            ClearWaveFormData();
            ClearEnvelopeData();
            // Forces a full garbage collection on each patch switch, after the sample and point
            // lists have been dropped.
            GC.Collect();
        }

        /// <summary>
        /// 清空所有聲音相關的數據
        /// </summary>
        private void ClearWaveFormData()
        {
            WaveSampleData = null;
            // Bound waveform points are set to null, so nothing is drawn until the next rebuild.
            WaveFormCollection = null;
        }

        /// <summary>
        /// 清空所有包絡數據
        /// </summary>
        private void ClearEnvelopeData()
        {
            EnvelopeList = null;
            EnvelopeSourceCollection = null;
            EnvelopeDrawCollection = null;
            EnvelopeNodeCollection = null;
            // Drag state is dropped too, so a drag cannot continue on another patch's envelope.
            _hitRectangle = null;
            _moveTempPoint = null;
        }

        /// <summary>
        /// 清空選項數據
        /// </summary>
        private void ClearOptionData()
        {
            // With Patch already cleared, each pitch setter takes the null path of its
            // ValueChanged method.
            BasePitch = null;
            MaxPitch = null;
            MinPitch = null;
            SampleRate = null;
            BitDepth = null;
            PatchMode = null;
            RomSize = null;
            // Tempo and Step handlers need both old and new values, so setting null does nothing
            // beyond clearing the field.
            Tempo = null;
            Step = null;
            Interval = null;
        }

        /// <summary>
        /// 初始化動態合成音色
        /// </summary>
        /// <param name="subPatchModel">動態合成音色</param>
        private void InitializationSubPatch(SubPatchModel subPatchModel)
        {
            // 忽略沒有聲音檔的音色
            if (subPatchModel.Children.Count <= 0)
            {
                // Without children there is nothing to show; Patch stays null and the cleared
                // state remains.
                return;
            }

            // 將該圖層的動態合成音色與選項內容綁定
            var subPatch = subPatchModel;
            Patch = subPatch;
            // From now on, pitch changes made to the sub-patch elsewhere update the pickers (see
            // Patch_PropertyChanged).
            subPatch.PropertyChanged += Patch_PropertyChanged;

            // 取出音色名稱
            PatchName = subPatch.DisplayName;

            // 將音色數值與表格綁定
            // 最高均與基礎音高數值
            BasePitch = BasePitchList.Where((p) => p.Index == subPatch.BasePitch)?.FirstOrDefault();
            // The picker fields were just cleared, so each setter accepts its value without
            // validating it or writing to the patch.
            MinPitch = MinPitchList.Where((p) => p.Index == subPatch.MinPitch)?.FirstOrDefault();
            MaxPitch = MaxPitchList.Where((p) => p.Index == subPatch.MaxPitch)?.FirstOrDefault();

            // 讀取選項資料
            var mode = subPatch.Mode;
            var headModel = GetAudioPatchModel(subPatch, SynthesizedMode.Head);
            var tailModel = GetAudioPatchModel(subPatch, SynthesizedMode.Tail);
            // Either child may be missing; the option switch reads only the child that its mode
            // needs.
            SetSubPathOption(mode, headModel, tailModel);

            // 更新聲音求樣資料
            if (!UpdateWaveData())
            {
                // If no samples can be built, the editor is cleared again and disabled, so the
                // later updates never run without data.
                ClearData();
                IsPatchEditEnable = false;
                return;
            }

            // 更新縮放比例值與波型圖
            UpdateZoomRatioTable();
            // The zoom table depends on the sample count and canvas width, and the waveform
            // depends on the zoom, so the order is samples, then zoom table, then waveform.
            UpdateWaveForm();

            // 更新包絡相關
            UpdatePatchEnvelopeData();
            // The envelope needs the finished sample list and waveform points for its positions.
            UpdateEnvelopDraw();

            // 調整編輯面板狀態
            UpdateHorizontalScroll();
            // Scroll is clamped before the rulers read it.
            UpdateHorizontalRuler();
            UpdateVerticalRuler();

            // 調整 IA 區域
            UpdateAdOpacityMask();

            // 編輯面板啟用
            IsPatchEditEnable = true;

            // 音色合成參數可用
            IsSynthesizeOptionEnable = true;
            // Envelope editing needs a tail; head-only sub-patches can only be viewed as a wave.
            IsEnvelopeModeEnable = mode == SynthesizedMode.HeadAndTail || mode == SynthesizedMode.Tail;
            if (!IsEnvelopeModeEnable && PatchEditMode == PatchEditType.Envelope)
            {
                // Switching mode goes through the PatchEditMode setter, which rebuilds everything
                // again and resets zoom and scroll.
                PatchEditMode = PatchEditType.Wave;
            }
            // Envelope options are shown only in envelope mode for sub-patches that have a tail.
            IsEnvelopeOptionEnable = (PatchEditMode == PatchEditType.Envelope &&
                (mode == SynthesizedMode.HeadAndTail || mode == SynthesizedMode.Tail));
        }

        /// <summary>
        /// 初始化 Wav 音色
        /// </summary>
        /// <param name="audioPatchModel">Wav 音色</param>
        private void InitializationAudiPatch(AudioPatchModel audioPatchModel)
        {
            // 將 Wav 音色與選項內容綁定
            var audioPatch = audioPatchModel;
            Patch = audioPatch;
            // Audio patches report envelope replacement through this subscription; see
            // Patch_PropertyChanged.
            audioPatch.PropertyChanged += Patch_PropertyChanged;

            // 將音色數值與表格綁定
            BasePitch = BasePitchList.Where((p) => p.Index == audioPatch.BasePitch)?.FirstOrDefault();
            MinPitch = MinPitchList.Where((p) => p.Index == audioPatch.MinPitch)?.FirstOrDefault();
            MaxPitch = MaxPitchList.Where((p) => p.Index == audioPatch.MaxPitch)?.FirstOrDefault();

            // 讀取選項資料
            SampleRate = audioPatch.SampleRate;
            // Audio patches supply rate, bit depth, mode and size directly, with no child lookup.
            BitDepth = audioPatch.BitsPerSample;
            PatchMode = EnumHelp.GetString(audioPatch.Mode);
            RomSize = audioPatch.RomSize;
            // Only tail audio patches carry tempo, step and interval; for others these stay null
            // from ClearOptionData.
            if (audioPatch.Mode == SynthesizedMode.Tail)
            {
                // 設定音色包絡資訊
                Tempo = audioPatch.Tempo;
                Step = audioPatch.Step;
                Interval = audioPatch.Interval;
            }

            // 更新聲音、包絡與編輯面板
            UpdateWaveData();
            // UpdateWaveData's result is not checked here. For audio modes other than Head and
            // Tail no samples are built, and each later update returns on the null sample list.
            UpdateZoomRatioTable();
            UpdateWaveForm();
            UpdatePatchEnvelopeData();
            UpdateEnvelopDraw();
            UpdateHorizontalScroll();
            UpdateHorizontalRuler();
            UpdateVerticalRuler();
            UpdateAdOpacityMask();

            // 取出音色名稱
            PatchName = audioPatch.DisplayName;

            // 編輯面板啟用，合成參數不可用
            IsPatchEditEnable = true;
            // Synthesis and envelope options stay off for audio patches, even those with a tail.
            IsSynthesizeOptionEnable = false;
            IsEnvelopeOptionEnable = false;
            // Envelope mode is still allowed for audio tails, so their envelopes can be viewed and
            // edited on the canvas.
            IsEnvelopeModeEnable = audioPatch.Mode == SynthesizedMode.HeadAndTail || audioPatch.Mode == SynthesizedMode.Tail;
            if (!IsEnvelopeModeEnable && PatchEditMode == PatchEditType.Envelope)
            {
                PatchEditMode = PatchEditType.Wave;
            }
        }

        /// <summary>
        /// 獲取聲波模型
        /// </summary>
        /// <param name="patchModel">聲音模型</param>
        /// <param name="mode">音色模式</param>
        /// <returns></returns>
        private AudioPatchModel GetAudioPatchModel(AbstractSynthesize patchModel, SynthesizedMode mode)
        {
            // Returns null when no model matches the mode; any exception during the lookup also
            // gives null.
            try
            {
                AudioPatchModel audioModel = null;
                // A standalone audio patch matches only when its own mode equals the requested
                // one.
                if (patchModel is AudioPatchModel)
                {
                    if (patchModel.Mode == mode)
                    {
                        audioModel = (AudioPatchModel)patchModel;
                    }
                }
                else if (patchModel is SubPatchModel subPatch)
                {
                    // For sub-patches the first child with the requested mode is returned; a copy
                    // of Children is iterated.
                    foreach (var child in subPatch.Children.Cast<AudioPatchModel>().ToList())
                    {
                        if (child.Mode == mode)
                        {
                            audioModel = child;
                            break;
                        }
                    }
                }
                return audioModel;
            }
            catch (Exception ex)
            {
                // The message is only read into a local; the caller just sees null.
                var message = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 設定選項區
        /// </summary>
        /// <param name="mode">模式</param>
        /// <param name="headModel">音色頭</param>
        /// <param name="tailModel">音色尾</param>
        private void SetSubPathOption(SynthesizedMode mode, AudioPatchModel headModel, AudioPatchModel tailModel)
        {
            // Fills the read-only option fields from whichever child the mode uses.
            switch (mode)
            {
                // Head-only sounds have no envelope settings, so tempo, step and interval are
                // cleared.
                case SynthesizedMode.Head:
                    // 音色最佳取樣率
                    SampleRate = headModel.SampleRate;

                    // 音色最佳位元深度
                    BitDepth = headModel.BitsPerSample;

                    // 音色合成模式
                    PatchMode = EnumHelp.GetString(headModel.Mode);

                    // 音色所使用的 Rom 量
                    RomSize = headModel.RomSize;

                    // 所有局部音表為 Null
                    Tempo = null;
                    Step = null;
                    Interval = null;
                    break;
                // Tail-only sounds take everything, including the envelope settings, from the tail
                // child.
                case SynthesizedMode.Tail:
                    // 音色最佳取樣率
                    SampleRate = tailModel.SampleRate;

                    // 音色最佳位元深度
                    BitDepth = tailModel.BitsPerSample;

                    // 音色合成模式
                    PatchMode = EnumHelp.GetString(tailModel.Mode);

                    // 音色所使用的 Rom 量
                    RomSize = tailModel.RomSize;

                    // 設定音色包絡資訊
                    Tempo = tailModel.Tempo;
                    Step = tailModel.Step;
                    Interval = tailModel.Interval;
                    break;
                // Rate, bit depth and envelope settings come from the tail child, and ROM size is
                // the sum of both children.
                case SynthesizedMode.HeadAndTail:
                    // 音色最佳取樣率
                    SampleRate = tailModel.SampleRate;

                    // 音色最佳位元深度
                    BitDepth = tailModel.BitsPerSample;

                    // 音色合成模式
                    PatchMode = EnumHelp.GetString(SynthesizedMode.HeadAndTail);

                    // 音色所使用的 Rom 量
                    RomSize = headModel.RomSize + tailModel.RomSize;

                    // 設定音色包絡資訊
                    Tempo = tailModel.Tempo;
                    Step = tailModel.Step;
                    Interval = tailModel.Interval;
                    break;
                // Other modes leave the values that ClearOptionData set to null.
                default:
                    break;
            }
        }

        /// <summary>
        /// 更新音色編輯模式
        /// </summary>
        /// <param name="type">編輯模式</param>
        private void UpdatePatchEditMode(PatchEditType type)
        {
            // 更新垂直標尺
            UpdateVerticalRuler();

            // 更新取樣資料與包絡資料
            UpdateWaveData();
            // Samples are rebuilt first because SetTailWaveData depends on the edit mode, and the
            // zoom table depends on the sample count.
            UpdateZoomRatioTable();

            // 捲軸歸零
            ZoomRatioIndex = 0;
            // Changing mode always returns to zoom index 0 and the left edge.
            HorizontalScrollValue = 0;

            // 更新水平標尺
            // 更新聲音資訊面板
            // 更新圖形包絡
            UpdateHorizontalRuler();
            UpdateWaveForm();
            UpdatePatchEnvelopeData();
            UpdateEnvelopDraw();

            // 更新水平卷軸
            // 更新音色編輯面板
            UpdateHorizontalScroll();

            // 更新 AD 遮罩
            UpdateAdOpacityMask();

            // Audio patches never show envelope options, in any mode.
            if (Patch is AudioPatchModel)
            {
                IsEnvelopeOptionEnable = false;
                return;
            }

            // Sub-patches show envelope options only in envelope mode.
            IsEnvelopeOptionEnable = type == PatchEditType.Envelope;
        }

        /// <summary>
        /// 更新水平滾動條
        /// </summary>
        private void UpdateHorizontalScroll()
        {
            // 獲取當前比率數值
            var zoomRation = _zoomRatioTable[_zoomRatioIndex];

            // 獲取取樣資料與編輯面板大小
            var sampleData = WaveSampleData;
            // Nothing to scroll before samples are loaded.
            if (sampleData == null)
            {
                return;
            }
            var size = PatchEditCanvas;

            // 計算目前編輯面板內的像素數量
            var sampleCount = (int)Math.Ceiling(sampleData.Count * zoomRation);

            // 計算水平捲軸數值定義
            var minimum = 0;
            // 大於頁面寬度時算出水平最大座標值
            var maximum = sampleCount > size.Width ? (size.Width > 0 ? sampleCount - (sampleCount % (int)Math.Abs(size.Width)) : sampleCount) : 0;
            // Example for maximum: 10000 samples at zoom 1 and width 800 give sampleCount 10000
            // and maximum 10000 - 10000 % 800 = 9600. When the samples take no more pixels than
            // the width, maximum is 0.
            var proportion = size.Width / sampleCount;
            // A WPF ScrollBar sizes its thumb as viewport/(range+viewport), so solving for thumb =
            // width/sampleCount gives this. Example: 9600 × 0.08 / 0.92 gives 834. With maximum 0
            // the viewport is 0 and the value is forced to 0.
            var viewport = (int)Math.Floor((maximum - minimum) * proportion / (1 - proportion));
            // 計算的捲軸滾動條數值結果不在捲軸滾動範圍怎使用預設數值
            var value = HorizontalScrollValue < 0 ?
                0 : viewport <= 0 ?
                0 : HorizontalScrollValue > maximum ? maximum : HorizontalScrollValue;

            // 更新捲軸
            HorizontalScrollMaximum = maximum;
            HorizontalScrollMinimum = minimum;
            // Writing through the property raises the notification that also publishes any
            // _horizontalScrollValue set directly by zoom code.
            HorizontalScrollValue = value;
            HorizontalScrollViewportSize = viewport;
            // One small step moves one sample when zoomed in (zoom 4 gives 4 px) and one pixel
            // when zoomed out; a large step is ten small steps.
            HorizontalScrollSmallChanged = zoomRation <= 1 ? 1 : (int)zoomRation;
            HorizontalScrollLargeChange = HorizontalScrollSmallChanged * 10;
        }

        /// <summary>
        /// 更新 ADSR OpacityMask
        /// </summary>
        private void UpdateAdOpacityMask()
        {
            // 預設寬度0
            double width = 0;
            // The finally block writes AdOpacityWidth on every exit, so each early return clears
            // the mask to 0.
            try
            {
                var zoomRation = _zoomRatioTable[_zoomRatioIndex];
                var sampleData = WaveSampleData;
                // The sample index at the left edge of the view.
                var scrollPosition = (int)Math.Floor(HorizontalScrollValue / zoomRation);

                var patchModel = Patch;
                if (patchModel == null)
                {
                    return;
                }

                // Only head-and-tail sub-patches have a head region to mask.
                if (!(patchModel is SubPatchModel))
                {
                    return;
                }

                if (sampleData == null)
                {
                    return;
                }

                if (patchModel.Mode != SynthesizedMode.HeadAndTail)
                {
                    return;
                }

                var headModel = GetAudioPatchModel(patchModel, SynthesizedMode.Head);
                if (headModel == null)
                {
                    return;
                }

                // Index of the last head sample, where the mask ends.
                var samplePoint = headModel.SampleData.Count - 1;
                // Once the head has scrolled out of view, the mask width stays 0.
                if (scrollPosition > samplePoint)
                {
                    return;
                }

                // Pixels from the left edge to the end of the head. Example: 1000 head samples,
                // zoom 0.5 and scroll 100 give position 200 and width (999-200) × 0.5 = 399.5.
                width = samplePoint * zoomRation - scrollPosition * zoomRation;
            }
            finally
            {
                AdOpacityWidth = width;
            }
        }
        #endregion Private Methods

        #region Waveform Data Calculator

        /// <summary>
        /// 更新聲音樣本資料
        /// </summary>
        /// <returns></returns>
        private bool UpdateWaveData()
        {
            // 目前編輯的音色
            var patchModel = Patch;
            // Returns false without changing WaveSampleData, so the previous samples (or null)
            // stay.
            if (patchModel == null)
            {
                return false;
            }

            // Sub-patches are checked first; the audio branch handles standalone patches.
            if (patchModel is SubPatchModel)
            {
                return UpdateSubPatchWaveData(patchModel);
            }

            if (patchModel is AudioPatchModel)
            {
                return UpdateAudioPatchWaveData(patchModel);
            }
            // Any other patch type has no wave data.
            return false;
        }

        /// <summary>
        /// 更新 Wav 音色聲音資料
        /// </summary>
        /// <param name="patchModel">Wav 音色</param>
        private bool UpdateAudioPatchWaveData(AbstractSynthesize patchModel)
        {
            if (patchModel == null)
            {
                return false;
            }

            // Standalone audio patches are either a plain head or a tail with its own envelope.
            var audioModel = patchModel as AudioPatchModel;
            switch (patchModel.Mode)
            {
                case SynthesizedMode.Head:
                    // 複製音色為聲音取樣資料
                    return SetHeadWaveData(audioModel);
                case SynthesizedMode.Tail:
                    // 依包絡計算聲音取樣資料
                    return SetTailWaveData(audioModel);
                // Audio patches in other modes build no samples.
                default:
                    return false;
            }
        }

        /// <summary>
        /// 更新動態合成音色聲音資料
        /// </summary>
        /// <param name="patchModel">動態合成音色</param>
        private bool UpdateSubPatchWaveData(AbstractSynthesize patchModel)
        {
            if (patchModel == null)
            {
                return false;
            }

            var mode = patchModel.Mode;
            var headModel = GetAudioPatchModel(patchModel, SynthesizedMode.Head);
            // Either child may be null; the SetXxxWaveData method for the mode returns false in
            // that case.
            var tailModel = GetAudioPatchModel(patchModel, SynthesizedMode.Tail);
            switch (mode)
            {
                case SynthesizedMode.Head:
                    return SetHeadWaveData(headModel);
                case SynthesizedMode.Tail:
                    return SetTailWaveData(tailModel);
                case SynthesizedMode.HeadAndTail:
                    return SetHeadAndTailWaveData(headModel, tailModel);
                default:
                    return false;
            }
        }

        /// <summary>
        /// 設定音色頭聲音數據
        /// </summary>
        /// <param name="model">音色模型</param>
        private bool SetHeadWaveData(AudioPatchModel model)
        {
            if (model == null)
            {
                // A missing head child means no samples.
                return false;
            }

            //快速複製容器
            var samples = model.SampleData.ToList();

            //聲音文件 屬性
            WaveSampleData = samples;
            // WaveSampleData is a separate copy made by ToList, so it never shares the patch's own
            // list.
            return true;
        }

        /// <summary>
        /// 設定音色尾聲音數據
        /// </summary>
        /// <param name="model">音色模型</param>
        private bool SetTailWaveData(AudioPatchModel model)
        {
            if (model == null)
            {
                // A missing tail child means no samples.
                return false;
            }

            var samples = new List<short>();

            //是否時聲音模式
            if (PatchEditMode == PatchEditType.None)
            {
                //快速複製容器
                samples = model.SampleData.ToList();
            }
            else
            {
                // 依包絡計算音色尾波形
                var sampleRate = model.SampleRate;
                // Outside PatchEditType.None the tail is shaped by its envelope through MidiUtils,
                // so envelope edits show in the waveform.
                var sampleData = model.SampleData;
                // A snapshot of the envelope is passed, not the live collection.
                var envelopeCollection = model.EnvelopeCollection.ToList();
                samples = MidiUtils.CalculatorTailWave(sampleData, envelopeCollection, sampleRate);
            }

            //聲音文件 屬性
            WaveSampleData = samples;
            // In None mode the raw tail samples are copied instead.
            return true;
        }

        /// <summary>
        /// 設定音色頭與音色尾聲音數據
        /// </summary>
        /// <param name="headModel">音色頭模型</param>
        /// <param name="tailModel">音色尾模型</param>
        private bool SetHeadAndTailWaveData(AudioPatchModel headModel, AudioPatchModel tailModel)
        {
            // 檢查物件結構的完整性
            if (headModel == null || tailModel == null)
            {
                return false;
            }

            // 讀取目標數據
            var sampleRate = headModel.SampleRate;
            // The head's sample rate is the one passed to the mixing step.
            var headWaveData = headModel.SampleData;
            var tailWaveData = tailModel.SampleData;
            // A snapshot of the tail envelope is passed to the mixer.
            var tailEnvelope = tailModel.EnvelopeCollection.ToList();

            // 計算混和後的 ADSR 波型
            var adsrWave = MidiUtils.CalculatorAdSrWave(sampleRate, headWaveData, tailWaveData, tailEnvelope);

            // 更新聲音文件
            WaveSampleData = adsrWave;
            // The mixed wave holds head samples followed by tail samples; later code takes the
            // tail count as the total minus the head count.
            return true;
        }

        /// <summary>
        /// 步驟變更時的事件
        /// </summary>
        /// <param name="oldValue">舊值</param>
        /// <param name="newValue">新值</param>
        private void StepChanged(int? oldValue, int? newValue)
        {
            if (!(oldValue is int old) || !(newValue is int current))
            {
                // Loading and clearing assign from or to null, and these are ignored, so only a
                // real user change resamples the envelope.
                return;
            }

            // 獲取目前編輯的音色
            var patchModel = Patch;
            if (!(patchModel is SubPatchModel))
            {
                // Only sub-patches are resampled here; audio patches keep their own step.
                return;
            }

            // 忽略 Wav 音色
            if (patchModel.Mode != SynthesizedMode.Tail &&
                patchModel.Mode != SynthesizedMode.HeadAndTail)
            {
                // Only modes with a tail have an envelope to resample.
                return;
            }
            var model = GetAudioPatchModel(patchModel, SynthesizedMode.Tail);

            // 忽略數值不變
            if (model.Step == current)
            {
                // Nothing to do when the tail already uses this step.
                return;
            }

            // The new step is written first so MidiUtils.CalculatorEnvelopeList receives it
            // together with the tail's interval.
            model.Step = current;
            var step = model.Step;
            var intervalCount = model.Interval;

            var currentList = model.EnvelopeCollection.ToList();
            // The current points are resampled to fit the new step.
            var calculatorList = MidiUtils.CalculatorEnvelopeList(currentList, step, intervalCount);

            var collection = new ObservableCollection<Point>();
            foreach (var item in calculatorList)
            {
                collection.Add(item);
            }
            // The tail now holds a new collection object, so EnvelopeSourceCollection must be
            // refreshed (UpdatePatchEnvelopeData below) or edits would go to the old one.
            model.EnvelopeCollection = collection;
            DataService.ProjectDirty(this);

            // 更新 ADSR 資料
            UpdateWaveData();
            // The sample count may change with the new envelope, so the zoom table is rebuilt
            // before scroll and drawing.
            UpdateZoomRatioTable();
            UpdatePatchEnvelopeData();

            // 更新編輯面版
            UpdateHorizontalScroll();
            // Scroll is clamped first, then rulers, waveform, envelope and mask are redrawn from
            // it.
            UpdateHorizontalRuler();
            UpdateWaveForm();
            UpdateEnvelopDraw();
            UpdateAdOpacityMask();
        }

        /// <summary>
        /// 速度改變時的事件
        /// </summary>
        /// <param name="oldValue">舊值</param>
        /// <param name="newValue">新值</param>
        private void TempoChanged(int? oldValue, int? newValue)
        {
            if (!(oldValue is int old) || !(newValue is int current))
            {
                // Null on either side (loading, clearing) is ignored.
                return;
            }

            // 獲取目前編輯的音色
            var patchModel = Patch;
            if (!(patchModel is SubPatchModel))
            {
                // Only sub-patches with a tail store tempo through this path.
                return;
            }

            // 忽略 Wav 音色
            if (patchModel.Mode != SynthesizedMode.Tail &&
                patchModel.Mode != SynthesizedMode.HeadAndTail)
            {
                return;
            }
            var model = GetAudioPatchModel(patchModel, SynthesizedMode.Tail);

            // 忽略數值不變
            if (model.Tempo == current)
            {
                // Nothing to do when the tail already has this tempo.
                return;
            }

            model.Tempo = current;
            // Nothing is redrawn; none of the drawing code here reads the tempo.
            DataService.ProjectDirty(this);
        }

        /// <summary>
        /// 更新音色編輯面板中的包絡數據
        /// </summary>
        private void UpdatePatchEnvelopeData()
        {
            // 檢有包絡圖形的必這條件
            // 目前選擇的音色是動態音色
            // 已經載入音色取製品
            // 編輯模式是音色模式
            // 檢查能否讀取有效的數據
            // 無法讀取時清空包絡數據
            var patchModel = Patch;
            if (patchModel == null)
            {
                // Without a patch, the envelope state is left unchanged.
                return;
            }

            var sampleData = WaveSampleData;
            if (sampleData == null)
            {
                // Head-and-tail positions need the mixed sample count, so nothing happens until
                // samples exist.
                return;
            }

            var mode = patchModel.Mode;
            if (mode != SynthesizedMode.Tail &&
                mode != SynthesizedMode.HeadAndTail)
            {
                // Modes without a tail clear all envelope state, including the drawn points and
                // node models.
                ClearEnvelopeData();
                return;
            }

            List<Point> envelopeList = null;
            ObservableCollection<Point> collection = null;
            switch (mode)
            {
                case SynthesizedMode.Tail:
                    // 更新音色尾的包絡訊息
                    {
                        // Tail only: the display list is a copy of the tail's points, already in
                        // tail-sample space.
                        var tailModel = GetAudioPatchModel(patchModel, SynthesizedMode.Tail);
                        envelopeList = tailModel.EnvelopeCollection.ToList();
                        // The live collection is kept for editing.
                        collection = tailModel.EnvelopeCollection;
                    }
                    break;
                case SynthesizedMode.HeadAndTail:
                    // 更新音色頭與音色尾的包絡訊息
                    {
                        var headModel = GetAudioPatchModel(patchModel, SynthesizedMode.Head);
                        var tailModel = GetAudioPatchModel(patchModel, SynthesizedMode.Tail);
                        var headPointCount = headModel.SampleData.Count;
                        // The mixed wave is head samples followed by tail samples, so the tail
                        // count is the total minus the head count.
                        var tailPointCount = sampleData.Count - headPointCount;
                        var tailEnvelopePoint = tailModel.EnvelopeCollection.ToList();

                        // X values are mapped to span the whole mixed wave; see
                        // CalculatorHeadAndTailEnvelopePoint.
                        envelopeList = CalculatorHeadAndTailEnvelopePoint(tailEnvelopePoint, headPointCount, tailPointCount);
                        // Edits still go to the tail's own collection, in tail units.
                        collection = tailModel.EnvelopeCollection;
                    }
                    break;
                default:
                    // Not reached, because of the mode check above.
                    envelopeList = new List<Point>();
                    break;
            }

            // The live collection and the display list come from the same points in the same
            // order, so index i in one matches index i in the other; UpdateEnvelopDraw relies on
            // this to pair each drawn node with its source point.
            EnvelopeSourceCollection = collection;
            EnvelopeList = envelopeList;
        }

        /// <summary>
        /// 更新 ZoomRatioTable
        /// </summary>
        private void UpdateZoomRatioTable()
        {
            // 忽略編輯面板沒有脈衝數據的事件
            if (Patch == null)
            {
                // The zoom table is built only once a patch, samples and a positive canvas width
                // all exist.
                return;
            }
            var sampleData = WaveSampleData;
            if (sampleData == null)
            {
                return;
            }
            var size = PatchEditCanvas;
            if (size.Width <= 0)
            {
                // Without a width the ratio of samples to pixels cannot be computed.
                return;
            }

            // 目前的比率值
            var currentZoom = ZoomRatioTable[ZoomRatioIndex];

            // 基本的放大縮放值
            var originalZoomList = new List<double> { 1, 2, 4, 6, 8, 12, 16, 24 };

            // Ratios below 1 are added first so the list stays sorted in increasing order.
            var zoomList = new List<double>();

            // 取樣數量大於編輯面版的寬度時，加入縮小比率
            if (sampleData.Count > size.Width)
            {
                //計算取樣現存與畫布寬度的倍率 比值
                double zoomRation = (sampleData.Count / size.Width);

                // Adds halving steps until the whole wave fits. Example: 10000 samples on 800 px
                // is a ratio of 12.5; the loop stops at count 4 since 16 >= 12.5, adding 1/16,
                // 1/8, 1/4 and 1/2, and at 1/16 the wave takes 625 px.
                if (zoomRation > 1)
                {
                    int count = 1;
                    while (Math.Pow(2.0, count) < zoomRation) count++;

                    // Counts down so the smallest ratio comes first.
                    for (int i = count; i > 0; i--)
                    {
                        var value = (double)(1 / Math.Pow(2.0, i));

                        zoomList.Add(value);
                    }
                }
            }
            // The fixed magnification steps from 1 to 24 always follow.
            zoomList.AddRange(originalZoomList);

            // DrawSampleRate rounds the sample rate down to whole thousands, for example 22050 to
            // 22000.
            var sampleRate = DrawSampleRate;
            // The wave's length in seconds picks one ruler interval for every zoom level.
            var timeCount = ((double)sampleData.Count / (double)sampleRate);
            var max = GetRuleMajorInterval(timeCount);
            var table = new Dictionary<double, double>();

            foreach (var zoom in zoomList)
            {
                // Every zoom ratio gets the same major interval, because it depends only on total
                // length.
                table.Add(zoom, max);
            }
            // The ruler table is replaced together with the zoom table, so UpdateHorizontalRuler
            // finds every current ratio as a key.
            _horizontalRulerTable = table;
            ZoomRatioTable = zoomList;
            // Keeps the same ratio after a rebuild when it still exists and the index is not 0;
            // index 0 stays at the smallest entry.
            if (ZoomRatioTable.Contains(currentZoom) && ZoomRatioIndex != 0)
            {
                ZoomRatioIndex = ZoomRatioTable.IndexOf(currentZoom);
                return;
            }
            // Otherwise the index is clamped into the new table.
            ZoomRatioIndex = ZoomRatioIndex >= ZoomRatioTable.Count ? ZoomRatioTable.Count - 1 : ZoomRatioIndex;
        }

        /// <summary>
        /// 獲取特定時間的標尺間格時間
        /// </summary>
        /// <param name="time">目標時間</param>
        /// <returns></returns>
        private double GetRuleMajorInterval(double time)
        {
            // The time is in seconds. Example: 3 s gives 0.5, 30 s gives 5, 0.3 s gives 0.1, and
            // exactly 1 s falls to the lower branch and gives 0.2.
            if (time > 1)
            {
                if (time > 1 && time < 5)
                {
                    return 0.5;
                }
                if (time >= 5 && time <= 10)
                {
                    return 1;
                }
                if (time > 10 && time <= 25)
                {
                    return 1;
                }
                if (time > 25 && time <= 50)
                {
                    return 5;
                }
                if (time > 50 && time <= 100)
                {
                    return 10;
                }
                if (time > 100 && time <= 500)
                {
                    return 50;
                }
                if (time > 500 && time <= 1000)
                {
                    return 100;
                }
                if (time > 1000 && time <= 5000)
                {
                    return 500;
                }
                // Anything over 5000 s uses 1000.
                return 1000;
            }
            else
            {
                if (time >= 0.6)
                {
                    return 0.2;
                }
                if (time > 0.1 && time <= 0.6)
                {
                    return 0.1;
                }
                if (time > 0.06 && time <= 0.1)
                {
                    return 0.02;
                }
                if (time > 0.01 && time <= 0.06)
                {
                    return 0.01;
                }
                if (time > 0.006 && time <= 0.01)
                {
                    return 0.002;
                }
                if (time > 0.001 && time <= 0.006)
                {
                    return 0.001;
                }
                if (time > 0.0006 && time <= 0.001)
                {
                    return 0.0002;
                }
            }
            // Very short sounds, at or below 0.0006 s, use the finest interval.
            return 0.0001;
        }

        /// <summary>
        /// Default zoom ratios, in increasing order, used until UpdateZoomRatioTable builds a table
        /// fitted to the loaded wave; a ratio is pixels per sample.
        /// </summary>
        private List<double> _zoomRatioTable = new List<double>
        {
            1.0/128, 1.0/64, 1.0/32, 1.0/16,
            1.0/8, 1.0/4,1.0/2, 1,
            2, 4, 6, 8, 12, 16, 24
        };
        /// <summary>
        /// Starts at index 2 of the default table, 1/32; ClearData resets it to 0.
        /// </summary>
        private int _zoomRatioIndex = 2;
        /// <summary>
        /// Ruler major interval per zoom ratio in the default table; UpdateZoomRatioTable replaces
        /// it so its keys always match the current zoom list.
        /// </summary>
        private Dictionary<double, double> _horizontalRulerTable = new Dictionary<double, double>
        {
            {1.0/16384, 0.5}, {1.0/8192, 0.5}, {1.0/4096, 0.5}, {1.0/2048, 0.5}, {1.0/1024, 0.5}, {1.0/512, 0.5}, {1.0/256, 0.5}, {1.0/128, 0.5}, {1.0/64, 0.5}, {1.0/32, 0.5}, {1.0/16, 0.5}, {1.0/8, 0.1}, {1.0/4, 0.1}, {1.0/2, 0.05}, {1, 0.01}, {2, 0.01}, {4, 0.01},{6,0.01}, {8, 0.01}, {12, 0.01}, {16, 0.01}, {24, 0.01}
        };
        #endregion

        #region Public Methods

        /// <summary>
        /// 檢查是否能匯出音訊類音色
        /// </summary>
        /// <returns></returns>
        private bool CanExportAudio()
        {
            // Audio export applies only to standalone audio patches, in any mode.
            return Patch is AudioPatchModel;
        }

        /// <summary>
        /// 匯出音訊類音色數據
        /// </summary>
        private void ExportAudioMethod()
        {
            // 檢查目標類型
            if (!(Patch is AudioPatchModel patch))
            {
                // Guards against the command being run without an audio patch.
                return;
            }

            // 建立音訊量來源
            var dataService = DataService;
            // The dialog service is a private instance owned by this view model.
            var dialogService = DialogService;

            // 顯示儲存檔案視窗
            var saveFileInfo = new SaveFileInfo
            {
                FileName = patch.FileName,
                RestoreDirectory = true,
                Title = "Save NYW File",
                Filter = "NYW File (*.nyw)|*.nyw"
            }; // 顯示視窗

            // 確認已經選中儲存的路徑
            if (!dialogService.SaveFileDialog(this, saveFileInfo, out var targetList))
            {
                // Cancelling the dialog writes nothing.
                return;
            }
            // Only the first chosen path is used.
            var targetFile = targetList[0];

            // 寫入音訊檔
            var isFine = false;
            var errorMessage = string.Empty;
            // Success and error text come from the callback's arguments and are checked right
            // after the call.
            dataService.ExportNywFile((i, m) =>
            {
                isFine = i;
                errorMessage = m;
            }, this, patch, targetFile);

            // On success nothing more is shown.
            if (isFine)
            {
                // 寫入完成
                return;
            }

            // 取出訊息標題
            var title = ResourceHelp.GetResourceValue<string>(
                        EnumHelp.GetString(UiResourceType.Title));

            // 寫入錯誤時顯示錯誤提示窗
            dialogService.ShowMessageBox(this, errorMessage, title,
                        MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// 檢查是否能匯出包絡類音色
        /// </summary>
        /// <returns></returns>
        private bool CanExportEnvelope()
        {
            // A non-audio patch gives null here, and the null-conditional comparison then yields
            // false.
            var patchModel = Patch as AudioPatchModel;
            // Only tail audio patches have an envelope file to export.
            return patchModel?.Mode == SynthesizedMode.Tail;
        }

        /// <summary>
        /// 匯出包絡類音色數據
        /// </summary>
        private void ExportEnvelopeMethod()
        {
            // 檢查目標類型
            if (!(Patch is AudioPatchModel patch))
            {
                // Same checks as CanExportEnvelope, repeated here in case the command runs without
                // them.
                return;
            }

            // 檢查是否能夠存取音色
            if (patch.Mode != SynthesizedMode.Tail)
            {
                // Only tail audio patches can be exported as an envelope.
                return;
            }

            // 建立音訊量來源
            var dataService = DataService;
            var dialogService = DialogService;

            // 顯示儲存檔案視窗
            var saveFileInfo = new SaveFileInfo
            {
                FileName = patch.FileName,
                RestoreDirectory = true,
                Title = "Save ENV File",
                Filter = "ENV File (*.env)|*.env"
            }; // 顯示視窗

            // 確認已經選中儲存的路徑
            if (!dialogService.SaveFileDialog(this, saveFileInfo, out var targetList))
            {
                // Cancelling the dialog writes nothing.
                return;
            }
            // Only the first chosen path is used.
            var targetFile = targetList[0];

            // 寫入表格檔
            var isFine = false;
            var errorMessage = string.Empty;
            // The result is read from the callback's arguments, and an error message box follows
            // on failure.
            dataService.ExportEnvelopeFile((i, m) =>
            {
                isFine = i;
                errorMessage = m;
            }, this, patch, targetFile);

            if (isFine)
            {
                // 寫入完成
                return;
            }

            // 取出訊息標題
            var title = ResourceHelp.GetResourceValue<string>(
                        EnumHelp.GetString(UiResourceType.Title));

            // 寫入錯誤時顯示錯誤提示窗
            dialogService.ShowMessageBox(this, errorMessage, title,
                        MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// 檢查是否能開啟節點列表
        /// </summary>
        /// <returns></returns>
        private bool CanUseNodeList()
        {
            // Same condition as CanResetEnvelope: a patch with a tail, edited in envelope mode.
            return (Patch != null && PatchEditMode == PatchEditType.Envelope &&
                (Patch.Mode == SynthesizedMode.HeadAndTail || Patch.Mode == SynthesizedMode.Tail));
        }
        /// <summary>
        /// 開啟節點列表
        /// </summary>
        private void NodeListMethod()
        {
            // 獲取來源
            var dialogService = DialogService;
            // The live collection receives the dialog's result.
            var sourceCollection = EnvelopeSourceCollection;
            // The dialog gets a copy, so cancelling or closing leaves the envelope unchanged.
            var viewModel = new EnvelopeListDialogViewModel(sourceCollection.ToList());

            // 顯示節點列表
            if (dialogService.ShowDialog<View.EnvelopeListDialog>(this, viewModel) == true)
            {
                // 檢查數據是否有被修改
                if (!viewModel.IsDirty)
                {
                    // An unchanged list causes no rewrite and no dirty mark.
                    return;
                }

                // 將修改同步會包絡
                var convertResult = viewModel.NodeCollection.ToList();
                // An empty result is ignored, so the envelope is never left with no points.
                if (convertResult.Count <= 0)
                {
                    return;
                }

                // 移除所有原始數據
                sourceCollection.Clear();

                // 從新加入修改後的新數據
                foreach (var item in convertResult)
                {
                    // The whole collection is replaced with the dialog's points in the dialog's
                    // order.
                    sourceCollection.Add(new Point(item.XTime, item.YValue));
                }

                // 設定專案被修改
                DataService.ProjectDirty(this);
                // Samples and drawing are rebuilt from the new points.
                EnvelopeDataChanged();
            }
        }

        /// <summary>
        /// 檢查是否能重置包絡
        /// </summary>
        /// <returns></returns>
        private bool CanResetEnvelope()
        {
            // Reset needs a patch with a tail, edited in envelope mode.
            return (Patch != null && PatchEditMode == PatchEditType.Envelope && 
                (Patch.Mode == SynthesizedMode.HeadAndTail || Patch.Mode == SynthesizedMode.Tail));
        }
        
        /// <summary>
        /// 重置包絡
        /// </summary>
        private void ResetEnvelopeMethod()
        {
            if (Patch == null)
            {
                // Does nothing without a patch.
                return;
            }

            var sourceCollection = EnvelopeSourceCollection;
            if (sourceCollection == null)
            {
                // Does nothing when no envelope is loaded.
                return;
            }

            // 取得當前步驟數值
            if (!(Step is int step))
            {
                // The resampling needs the current step; without one nothing is reset.
                return;
            }

            // 預設的包絡
            var defineList = new List<System.Drawing.PointF>
            {
                new System.Drawing.PointF(0, 255),
                new System.Drawing.PointF(2000, 0)
            };

            // 依目前步驟計算包絡座標
            var calculatorList = MidiUtils.CalculatorEnvelopeList(defineList, step, 8);
            // The two-point ramp from 255 at 0 down to 0 at 2000 is resampled by MidiUtils with
            // the current step and interval 8 (the only entry in IntervalList), then replaces the
            // live points.
            sourceCollection.Clear();
            foreach (var point in calculatorList)
            {
                // PointF values are converted to WPF Points for the collection.
                sourceCollection.Add(new Point(point.X, point.Y));
            }

            // 設定專案已經修改
            DataService.ProjectDirty(this);

            // 更新包絡訊息
            EnvelopeDataChanged();
        }
        #endregion Public Methods

        #region Envelope

        /// <summary>
        /// Draw positions of the envelope line in canvas pixels, rebuilt by UpdateEnvelopDraw.
        /// </summary>
        private ObservableCollection<Point> _envelopeDrawCollection = new ObservableCollection<Point>();

        /// <summary>
        /// One node per envelope point in view. Each node holds its live source point, which mouse
        /// handling matches against, and its canvas position.
        /// </summary>
        private ObservableCollection<EnvelopeNodeModel> _envelopeNodeCollection = new ObservableCollection<EnvelopeNodeModel>();

        /// <summary>
        /// 更新包絡圖形
        /// </summary>
        private void UpdateEnvelopDraw()
        {
            // 檢查目前音色是否有包絡
            var patchModel = Patch;
            // Does nothing without a patch.
            if (patchModel == null)
            {
                return;
            }

            var sampleData = WaveSampleData;
            // Envelope positions are scaled by the sample count, so samples must exist.
            if (sampleData == null)
            {
                return;
            }

            var mode = patchModel.Mode;
            // Only modes with a tail have an envelope to draw.
            if (mode != SynthesizedMode.Tail &&
                mode != SynthesizedMode.HeadAndTail)
            {
                return;
            }

            // 計算目前顯示的取樣範圍
            var waveDrawData = WaveFormCollection;
            var zoomRation = _zoomRatioTable[_zoomRatioIndex];
            var size = PatchEditCanvas;
            var scrollValue = HorizontalScrollValue;
            // Visible sample range at the current zoom. The end uses Floor here while
            // UpdateWaveForm uses Ceiling; ConvertEnvelopeDrawPoint allows for the one-sample
            // difference.
            var start = (int)Math.Floor(scrollValue / zoomRation);
            var end = (int)Math.Floor((scrollValue + size.Width) / zoomRation);
            // Clamped to the sample list so the conversions below stay in range.
            start = start < 0 ? 0 : start > sampleData.Count ? sampleData.Count : start;
            end = end > sampleData.Count ? sampleData.Count : end;

            // 獲取包絡資料
            var sourceCollection = EnvelopeSourceCollection;
            // Nodes need the live points to pair with drawn positions.
            if (sourceCollection == null)
            {
                return;
            }

            var envelopeList = EnvelopeList;
            // An empty display list leaves the previous drawing in place.
            if (envelopeList == null || envelopeList.Count <= 0)
            {
                return;
            }

            // 計算顯示範圍內的包絡點
            var envelopePoints = envelopeList.ToList();
            var displayPoints = new List<Point>();
            var headWaveCount = 0;
            switch (mode)
            {
                case SynthesizedMode.Tail:
                    {
                        // Tail only: clip the envelope to the visible range.
                        var tailPoints = GetDisplayTailOnlyEnvelopePoint(start, end, sampleData, envelopePoints);
                        displayPoints.AddRange(tailPoints);
                    }
                    break;
                case SynthesizedMode.HeadAndTail:
                    {
                        // The head length decides where the tail envelope begins in the mixed
                        // wave.
                        headWaveCount = GetAudioPatchModel(patchModel, SynthesizedMode.Head).SampleData.Count;
                        var firstPoint = envelopePoints.FirstOrDefault();
                        envelopePoints.Insert(0, new Point(firstPoint.X - 0.1, 255));
                        // Two points at full level, at 0 and just before the first tail point,
                        // keep the drawn line at 255 across the head. The second insert at 0 puts
                        // (0,255) first.
                        envelopePoints.Insert(0, new Point(0, 255));
                        var adsrPoints = GetDisplayHeadAndTailEnvelopePoint(start, end, sampleData, headWaveCount, envelopePoints);
                        displayPoints.AddRange(adsrPoints);
                    }
                    break;
            }

            // 對應包絡點與顯示點的索引
            var indexTable = new Dictionary<int, int>();
            // Maps each envelope point index to its position in the display list by exact X
            // equality; interpolated start and end points match only if they land exactly on a
            // point.
            foreach (var displayPoint in displayPoints)
            {
                foreach (var envelopePoint in envelopeList)
                {
                    if (displayPoint.X == envelopePoint.X)
                    {
                        var envelopeIndex = envelopeList.IndexOf(envelopePoint);
                        var displayIndex = displayPoints.IndexOf(displayPoint);
                        // Each envelope index is paired once, with the first display point at that
                        // X.
                        if (!indexTable.ContainsKey(envelopeIndex))
                        {
                            indexTable.Add(envelopeIndex, displayIndex);
                            break;
                        }
                    }
                }
            }

            // 換算包絡顯示座標
            var drawInfo = new EnvelopeDrawInfo
            {
                Start = start,
                End = end,
                EnvelopePointData = envelopeList,
                EnvelopeDisplayPointData = displayPoints,
                WaveDrawDataList = waveDrawData,
                WaveSampleData = sampleData,
                HeadWaveCount = headWaveCount,
                PanelSize = size,
                Mode = mode
            };
            // Positions are converted against the waveform points so envelope nodes line up with
            // the drawn wave.
            var drawCollection = ConvertEnvelopeDrawPoint(drawInfo);

            // 建立包絡節點
            var nodeCollection = new ObservableCollection<EnvelopeNodeModel>();
            foreach (var item in indexTable)
            {
                var envelopeIndex = item.Key;
                var displayIndex = item.Value;
                // Each node pairs the live source point (matched by MouseDown and MouseMove) with
                // its drawn position.
                var node = new EnvelopeNodeModel
                {
                    SourcePoint = sourceCollection[envelopeIndex],
                    SamplePoint = envelopeList[envelopeIndex],
                    Left = drawCollection[displayIndex].X,
                    Top = drawCollection[displayIndex].Y
                };
                nodeCollection.Add(node);
            }

            // Both collections are replaced as a whole, so the nodes and shapes from the previous
            // drawing are discarded.
            EnvelopeDrawCollection = drawCollection;
            EnvelopeNodeCollection = nodeCollection;
        }

        /// <summary>
        /// 獲取音色尾模式下顯示範圍內的包絡點
        /// </summary>
        /// <param name="start">開始取樣點</param>
        /// <param name="end">結束取樣點</param>
        /// <param name="waveSampleData">聲音取樣資料</param>
        /// <param name="envelopePoint">包絡點</param>
        /// <returns></returns>
        private List<Point> GetDisplayTailOnlyEnvelopePoint(int start, int end, List<short> waveSampleData, List<Point> envelopePoint)
        {
            var startPoint = new Point();
            var endPoint = new Point();
            var lastPoint = envelopePoint.Last();
            // Sample index to envelope units. Example: start 1000 of 4000 samples with last X 2000
            // gives 500.
            startPoint.X = start * lastPoint.X / waveSampleData.Count;
            endPoint.X = end * lastPoint.X / waveSampleData.Count;

            // 計算起始點
            var startIndex = 0;
            var result = new List<Point>();
            // Finds the first segment ending at or after the start and interpolates its level.
            // Example: segment (400,200)-(600,100) and start 500 give 150.
            for (var i = 0; i < envelopePoint.Count - 1; i++)
            {
                var current = envelopePoint[i];
                var next = envelopePoint[i + 1];
                if (next.X >= startPoint.X)
                {
                    startPoint.Y = (next.Y - current.Y) * (startPoint.X - current.X) / (next.X - current.X) + current.Y;
                    startIndex = i;
                    result.Add(startPoint);
                    break;
                }
            }

            // 加入中間點與結束點
            for (var i = startIndex; i < envelopePoint.Count - 1; i++)
            {
                var current = envelopePoint[i];
                var next = envelopePoint[i + 1];
                if (next.X >= endPoint.X)
                {
                    endPoint.Y = (next.Y - current.Y) * (endPoint.X - current.X) / (next.X - current.X) + current.Y;
                    result.Add(endPoint);
                    break;
                }
                // Points between start and end are passed through unchanged.
                result.Add(next);
            }
            return result;
        }

        /// <summary>
        /// 獲取音色頭與音色尾模式下顯示範圍內的包絡點
        /// </summary>
        /// <param name="start">開始取樣點</param>
        /// <param name="end">結束取樣點</param>
        /// <param name="waveSampleData">聲音取樣資料</param>
        /// <param name="headCount">音色頭點數</param>
        /// <param name="envelopePoint">包絡點</param>
        /// <returns></returns>
        private List<Point> GetDisplayHeadAndTailEnvelopePoint(int start, int end, List<short> waveSampleData, int headCount, List<Point> envelopePoint)
        {
            var startPoint = new Point();
            var endPoint = new Point();
            var waveCount = waveSampleData.Count;
            var lastPoint = envelopePoint.Last();
            // Head-and-tail ranges are shifted by one sample before scaling to envelope units.
            var startX = (start + 1) * lastPoint.X / waveCount;
            var endX = (end + 1) * lastPoint.X / waveCount;
            startPoint.X = startX;
            endPoint.X = endX;

            // 計算起始點
            var startIndex = 0;
            var result = new List<Point>();
            for (var i = 0; i < envelopePoint.Count - 1; i++)
            {
                var current = envelopePoint[i];
                var next = envelopePoint[i + 1];
                // Segment ends are compared after mapping through GetAdSrEnvelope, so X is
                // compared in the same mixed-wave space as the start.
                var nextX = GetAdSrEnvelope((float)next.X, waveCount, headCount, envelopePoint);
                if (nextX >= startPoint.X)
                {
                    var currentX = GetAdSrEnvelope((float)current.X, waveCount, headCount, envelopePoint);
                    // Linear interpolation of the level at the start, using the mapped segment
                    // ends.
                    startPoint.Y = (float)((next.Y - current.Y) * (startPoint.X - currentX) / (nextX - currentX)) + current.Y;
                    startIndex = i;
                    result.Add(startPoint);
                    break;
                }
            }

            // 加入中間點與結束點
            for (var i = startIndex; i < envelopePoint.Count - 1; i++)
            {
                var current = envelopePoint[i];
                var next = envelopePoint[i + 1];
                var nextX = GetAdSrEnvelope((float)next.X, waveCount, headCount, envelopePoint);
                if (nextX >= endPoint.X)
                {
                    var currentX = GetAdSrEnvelope((float)current.X, waveCount, headCount, envelopePoint);
                    // Same interpolation for the end point.
                    endPoint.Y = (next.Y - current.Y) * (endPoint.X - currentX) / (nextX - currentX) + current.Y;
                    result.Add(endPoint);
                    break;
                }
                result.Add(next);
            }
            return result;
        }

        /// <summary>
        /// 換算包絡 X 座標至 ADSR 包絡座標
        /// </summary>
        /// <param name="envX">包絡 X 座標</param>
        /// <param name="waveCount">聲音取樣點數</param>
        /// <param name="headCount">音色頭點數</param>
        /// <param name="envelopePoint">包絡點</param>
        /// <returns></returns>
        private float GetAdSrEnvelope(float envX, int waveCount, int headCount, List<Point> envelopePoint)
        {
            try
            {
                var lastPoint = envelopePoint.Last();
                // The mixed-wave position is turned into a tail sample index by scaling and
                // removing the head.
                float sampleIndex = (int)(envX * waveCount / (float)lastPoint.X) - headCount;
                // Integer division: samples per envelope unit in the tail. A tail shorter than the
                // envelope length gives 0, the division below throws, and the catch returns 0.
                var pointWidth = (waveCount - headCount) / (int)lastPoint.X;
                var pointIndex = (int)sampleIndex / pointWidth;
                // This reduces to pointIndex, so the envelope X is snapped to whole tail units.
                // Example: 5000 samples, head 1000, last X 2000 and envX 1000 give tail index
                // 1500, width 2, unit 750, mapped back to 1000.
                var envelopeX = (float)(headCount + pointWidth * pointIndex - headCount) / pointWidth;
                return GetEnvelopeForADSR((float)lastPoint.X, waveCount, headCount, envelopeX);
            }
            catch (Exception ex)
            {
                // Any failure gives 0, which puts the point at the far left.
                var message = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// 換算音色尾包絡座標至 ADSR 包絡座標
        /// </summary>
        /// <param name="envWidth">包絡寬度</param>
        /// <param name="waveCount">聲音取樣點數</param>
        /// <param name="headCount">音色頭點數</param>
        /// <param name="envPointX">包絡 X 座標</param>
        /// <returns></returns>
        private float GetEnvelopeForADSR(float envWidth, int waveCount, int headCount, float envPointX)
        {
            // The head's share of the envelope width is in proportion to its share of the samples;
            // the denominator is just waveCount.
            var headWidth = headCount * envWidth / (headCount + (waveCount - headCount));
            var tailWidth = envWidth - headWidth;
            // Tail units are scaled into the remaining width after the head. Example: width 2000,
            // head 400, tail 1600 and unit 750 give 750 × 1600/2000 + 400 = 1000.
            return envPointX * tailWidth / envWidth + headWidth;
        }

        /// <summary>
        /// 換算包絡點至編輯面板的顯示座標
        /// </summary>
        /// <param name="info">包絡繪製訊息</param>
        /// <returns></returns>
        private ObservableCollection<Point> ConvertEnvelopeDrawPoint(EnvelopeDrawInfo info)
        {
            var displayPoints = info.EnvelopeDisplayPointData;
            var panelSize = info.PanelSize;
            var waveDrawData = info.WaveDrawDataList;
            var envWidth = (float)info.EnvelopePointData.Last().X;
            var waveCount = info.WaveSampleData.Count;
            var headCount = info.HeadWaveCount;
            var start = info.Start;
            var end = info.End;
            var mode = info.Mode;

            // 以第一個顯示點為起點換算相對座標
            var relativePoints = new List<Point>();
            for (var i = 0; i < displayPoints.Count; i++)
            {
                var x = i == 0 ? 0f : (float)displayPoints[i].X - (float)displayPoints[0].X;
                relativePoints.Add(new Point(x, displayPoints[i].Y));
            }

            // 計算顯示範圍與波形繪製點數的比率
            float ratio = 0;
            // When zoomed in, the waveform has one point per sample; Floor and Ceiling ends can
            // differ by one, so a one-point surplus is treated as equal.
            var displayCount = end - start;
            if (waveDrawData.Count - displayCount == 1)
            {
                displayCount++;
            }
            // When counts differ, ratio converts a sample offset into a waveform point index.
            if (displayCount != waveDrawData.Count)
            {
                if (displayCount > waveDrawData.Count)
                {
                    // Zoomed out far enough, several samples share a point: ratio is samples per
                    // point.
                    ratio = (float)displayCount / waveDrawData.Count;
                }
                else
                {
                    // Otherwise the zoomed-out waveform holds two points (max and min) per column,
                    // so the index is doubled.
                    ratio = 2f;
                }
            }

            var result = new ObservableCollection<Point>();
            for (var i = 0; i < relativePoints.Count; i++)
            {
                // 換算包絡點的取樣位置
                float sampleX;
                // Tail-only points and the two clipped ends map linearly from envelope units to
                // samples.
                if (mode == SynthesizedMode.Tail || i == 0 || i == relativePoints.Count - 1)
                {
                    sampleX = (float)(displayPoints[i].X * waveCount / envWidth);
                }
                else
                {
                    // Inner head-and-tail points are taken back to tail units, snapped to whole
                    // units of pointWidth samples, then offset past the head by headCount - 1.
                    var tailX = ((float)(int)((float)(displayPoints[i].X * waveCount) / envWidth + 0.5) - headCount) * envWidth / ((float)waveCount - headCount);
                    var pointWidth = (waveCount - headCount) / (int)envWidth;
                    sampleX = (int)tailX * pointWidth;
                    sampleX = sampleX + headCount - 1;
                }

                // 換算波形繪製點的索引
                var offset = (int)sampleX - start;
                int drawIndex;
                if (displayCount != waveDrawData.Count)
                {
                    if (displayCount > waveDrawData.Count)
                    {
                        // Example: 1000 visible samples drawn as 500 points give ratio 2, so
                        // offset 100 maps to index 49.
                        drawIndex = (int)(offset / ratio - 1f);
                    }
                    else
                    {
                        drawIndex = (int)(offset * ratio - 1f);
                    }
                }
                else
                {
                    drawIndex = offset;
                }

                // Clamped so every envelope point takes an existing waveform point's X.
                if (drawIndex < 0)
                {
                    drawIndex = 0;
                }
                else if (drawIndex >= waveDrawData.Count)
                {
                    drawIndex = waveDrawData.Count - 1;
                }

                // 取得顯示座標
                var drawX = -1;
                // With no waveform points the X stays -1.
                if (waveDrawData.Count != 0)
                {
                    drawX = (int)waveDrawData[drawIndex].X;
                }
                // The clipped start point is pinned to the left edge whenever it is not at sample
                // 0.
                if (i == 0 && sampleX != 0 && drawX != -1)
                {
                    drawX = 0;
                }
                // Inverse of CalculatorEnvPosY: level 255 is at the top and 0 is at the centre.
                // Example: height 400 and level 128 give 127 × 400/510, about 99.6.
                var drawY = (255f - (float)relativePoints[i].Y) * (float)panelSize.Height / 510f;
                result.Add(new Point(drawX, drawY));
            }
            return result;
        }

        /// <summary>
        /// 換算音色尾包絡點至音色頭與音色尾的包絡座標
        /// </summary>
        /// <param name="tailEnvelopeList">音色尾包絡點</param>
        /// <param name="headCount">音色頭點數</param>
        /// <param name="tailCount">音色尾點數</param>
        /// <returns></returns>
        private List<Point> CalculatorHeadAndTailEnvelopePoint(List<Point> tailEnvelopeList, int headCount, int tailCount)
        {
            // The product below reduces to X × tailWidth/envWidth + headWidth, so X 0 lands at the
            // end of the head and the last X stays unchanged.
            var totalCount = headCount + tailCount;
            var envWidth = tailEnvelopeList.Last().X;
            var headWidth = headCount * envWidth / totalCount;
            var tailWidth = envWidth - headWidth;
            var pointWidth = tailCount / envWidth;

            var result = new List<Point>();
            foreach (var point in tailEnvelopeList)
            {
                // Example: head 1000, tail 4000 and envelope width 2000 give headWidth 400 and
                // tailWidth 1600, so X 1000 becomes 1200 and X 2000 stays 2000.
                var x = pointWidth * point.X * envWidth / tailCount * tailWidth / envWidth + headWidth;
                result.Add(new Point(x, point.Y));
            }
            return result;
        }
        #endregion Envelope

        #region Waveform

        /// <summary>
        /// Waveform points in canvas pixels for the visible range only; zoomed out there are two
        /// per column, zoomed in one per sample.
        /// </summary>
        private List<Point> _waveDrawCollection = new List<Point>();

        /// <summary>
        /// 更新聲音波形
        /// </summary>
        private void UpdateWaveForm()
        {
            // The vertical scale needs the bit depth; without it nothing is drawn.
            if (!(BitDepth is int bitDepth))
            {
                return;
            }

            // Does nothing before samples are loaded.
            if (WaveSampleData == null)
            {
                return;
            }

            // 計算目前顯示的取樣範圍
            var size = PatchEditCanvas;
            var zoomRation = _zoomRatioTable[_zoomRatioIndex];
            var scrollValue = HorizontalScrollValue;
            // Floor at the start and Ceiling at the end, so a sample partly in view is still
            // drawn.
            var start = (int)Math.Floor(scrollValue / zoomRation);
            var end = (int)Math.Ceiling((scrollValue + size.Width) / zoomRation);
            var sampleData = WaveSampleData;
            // Draws the visible range. Afterwards, sample nodes are shown only above zoom 16,
            // which in the built tables means only at 24.
            UpdateWaveForm(start, end, sampleData, bitDepth, zoomRation, size);

            // 放大倍率大於 16 時顯示聲音節點
            IsDisplayWaveNode = zoomRation > 16;
        }

        /// <summary>
        /// 更新特定範圍的聲音波形
        /// </summary>
        /// <param name="start">開始取樣點</param>
        /// <param name="end">結束取樣點</param>
        /// <param name="sampleData">聲音取樣資料</param>
        /// <param name="bitPerSample">位元深度</param>
        /// <param name="scale">比率值</param>
        /// <param name="panelSize">編輯區面板大小</param>
        private void UpdateWaveForm(int start, int end, List<short> sampleData, int bitPerSample, double scale, Size panelSize)
        {
            // The range is clamped to the sample list before GetRange.
            var startIndex = start < 0 ? 0 : start > sampleData.Count ? sampleData.Count : start;
            var endIndex = end > sampleData.Count ? sampleData.Count : end;
            var samples = sampleData.GetRange(startIndex, endIndex - startIndex);
            // Ratios up to 1 use the column min/max path; larger ratios plot every sample.
            var points = GetWaveFormPointList(samples, bitPerSample, panelSize, scale);
            WaveFormCollection = points;
        }
        #endregion Waveform

        #region Private Methods

        /// <summary>
        /// 更新水平標尺
        /// </summary>
        private void UpdateHorizontalRuler()
        {
            //求平行線的距離  找出垂直線正確的位置
            var sampleRate = DrawSampleRate;
            // Without a sample rate no time scale exists.
            if (sampleRate == null)
            {
                return;
            }
            var currentZoomIndex = ZoomRatioIndex;
            var zoomRation = _zoomRatioTable[currentZoomIndex];
            // The current ratio must be a key in _horizontalRulerTable; the two are rebuilt
            // together in UpdateZoomRatioTable.
            var interVal = _horizontalRulerTable[zoomRation];
            // Pixels per second. Example: 22000 Hz at zoom 0.5 gives 11000.
            var pps = sampleRate.Value * zoomRation;
            // Time at the left edge. Example: scroll 400 at zoom 2 is sample 200, or about 0.0091
            // s at 22000 Hz.
            var start = (HorizontalScrollValue / zoomRation) / sampleRate.Value;

            // 更新水平標尺模型
            var rulerModel = new WaveHorizontalRulerModel
            {
                MajorInterval = interVal,
                PixelPerSecond = pps,
                StartNumber = start,
                StartPosition = 1
            };
            WaveHorizontalRulerData = rulerModel;
        }

        /// <summary>
        /// 更新垂直標尺
        /// </summary>
        private void UpdateVerticalRuler()
        {
            // Without a patch the ruler is left unchanged.
            if (Patch == null)
            {
                return;
            }

            // Percent scale for waves, 0..255 scale for envelopes; PatchEditType.None keeps the
            // last ruler.
            switch (PatchEditMode)
            {
                case PatchEditType.Wave:
                    UpdateWaveModeVerticalRuler();
                    break;
                case PatchEditType.Envelope:
                    UpdateEnvelopeModeVerticalRuler();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 更新聲音模式垂直標尺
        /// </summary>
        private void UpdateWaveModeVerticalRuler()
        {
            var size = PatchEditCanvas;
            var height = size.Height;
            const double defaultPeak = 12;
            const int maxNumber = 100;

            // 核查文字間是否重疊
            var textHeight = (100 * height) / 543;
            double peak = defaultPeak;
            double majorInterval = 10;
            var index = 0;
            // Only heights whose label spacing exceeds the 12 px font change the interval from 10.
            if (peak < textHeight)
            {
                //校正顯示的文字大小
                while (peak * index < textHeight)
                {
                    index++;
                }

                // Example: height 543 gives index 9, since 12 × 9 >= 100; 9/2 is 4 in integers, so
                // 100/2^3 = 12.5, which becomes 10. Height 300 gives index 5 and 100/2 = 50, which
                // becomes 25.
                majorInterval = maxNumber / Math.Pow(2.0, (index / 2) - 1);

                if (0 <= majorInterval && majorInterval < 20)
                {
                    majorInterval = 10;
                }
                else if (20 <= majorInterval && majorInterval < 28)
                {
                    majorInterval = 20;
                }
                else if (28 <= majorInterval && majorInterval < 51)
                {
                    majorInterval = 25;
                }
                else
                {
                    majorInterval = 50;
                }
            }
            // The interval never exceeds the full scale.
            if (majorInterval >= maxNumber)
            {
                majorInterval = maxNumber;
            }

            // 計算每個刻度的像素與中心位置
            var pixelsPerScale = (double)((height - 2d) / ((maxNumber / majorInterval) * 2));
            // Example: height 543 and interval 10 give 541/20 = 27.05 px per tick, covering ±100
            // around the centre.
            var centerPostion = height / 2;

            // 更新垂直標尺模型
            var rulerModel = new WaveVerticalRulerModel
            {
                UnitType = RulerUnitType.Percentage,
                PixelsPerScale = pixelsPerScale,
                MajorInterval = majorInterval,
                CenterPosition = centerPostion,
                MaxNumber = maxNumber,
                FontSize = defaultPeak
            };
            WaveVerticalRulerData = rulerModel;
        }

        /// <summary>
        /// 更新波封模式垂直標尺
        /// </summary>
        private void UpdateEnvelopeModeVerticalRuler()
        {
            var size = PatchEditCanvas;
            var height = size.Height;
            const double defaultPeak = 12;
            const int maxNumber = 255;

            // 核查文字間是否重疊
            var textHeight = ((100 * height) / 543);
            double peak = defaultPeak;
            double majorInterval = 10;
            var index = 0;
            if (peak < textHeight)
            {
                // Same label-spacing search as the wave ruler, now against a 255 scale.
                while (peak * index < textHeight)
                {
                    index++;
                }

                // Example: height 543 gives index 9 and 255/8 = 31.875, which becomes 25.
                majorInterval = maxNumber / Math.Pow(2.0, (index / 2) - 1);

                if (0 <= majorInterval && majorInterval < 25)
                {
                    majorInterval = 25;
                }
                else if (25 <= majorInterval && majorInterval < 50)
                {
                    majorInterval = 25;
                }
                else if (50 <= majorInterval && majorInterval < 70)
                {
                    majorInterval = 50;
                }
                else if (70 <= majorInterval && majorInterval < 126)
                {
                    majorInterval = 60;
                }
                else
                {
                    majorInterval = 128;
                }
            }
            if (majorInterval >= maxNumber)
            {
                majorInterval = maxNumber;
            }
            // Example: height 543 and interval 25 give 541/20.4, about 26.5 px per tick, covering
            // ±255 around the centre.
            var pixelsPerScale = (double)((height - 2d) / ((maxNumber / majorInterval) * 2));
            var centerPostion = height / 2;

            // 更新垂直標尺模型
            var rulerModel = new WaveVerticalRulerModel
            {
                UnitType = RulerUnitType.Percentage,
                PixelsPerScale = pixelsPerScale,
                MajorInterval = majorInterval,
                CenterPosition = centerPostion,
                MaxNumber = maxNumber,
                FontSize = 9
            };
            WaveVerticalRulerData = rulerModel;
        }
        #endregion

        #region Pitch Data Source

        private List<PitchModel> GetBasePitchList()
        {
            // Starts from all 132 pitch indexes and hides the ones that cannot be chosen.
            var result = GetAllPitchList();

            // 音色基礎音高有效值為 A2~OA7
            foreach (var item in result)
            {
                var index = item.Index;
                // Indexes outside 24..119 are hidden and disabled, and the pitch-change methods
                // never re-enable hidden items.
                if (index < 24 || index > 119)
                {
                    item.IsEnable = false;
                    item.IsVisibility = false;
                }
            }

            return result;
        }

        private List<PitchModel> GetMaxPitchList()
        {
            // Each call builds new PitchModel objects, so this list never shares items with the
            // base or minimum lists.
            return GetBasePitchList();
        }

        private List<PitchModel> GetMinPitchList()
        {
            // A separate copy as well, so enable flags stay independent per picker.
            return GetBasePitchList();
        }

        private List<PitchModel> GetAllPitchList()
        {
            var result = new List<PitchModel>();

            int startSequenceIndex = 0;
            // Indexes run from 0 to 131, since the start offset is 0.
            for (var index = 0; index < 132; index++)
            {
                var pitch=
                new PitchModel
                {
                    Index = startSequenceIndex + index
                };
                result.Add(pitch);
            }

            return result;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// 獲取聲音波形座標點列表
        /// </summary>
        /// <param name="samples">取樣點</param>
        /// <param name="bitPerSample">位元深度</param>
        /// <param name="areaSize">編輯區面板大小</param>
        /// <param name="scaleValue">比率值</param>
        /// <returns></returns>
        private List<Point> GetWaveFormPointList(List<short> samples, int bitPerSample, Size areaSize, double scaleValue)
        {
            // 1/128, 1/64, 1/32, 1/16, 1/8, 1/4, 1/2, 1, 2, 4, 6, 8, 12, 16, 24
            return scaleValue <= 1 ?
                GetWaveFormPointZoomOut(samples, bitPerSample, areaSize, scaleValue) :
                GetWaveFormPointZoomIn(samples, bitPerSample, areaSize, scaleValue);
        }

        /// <summary>
        /// 以放大模式獲犍波形座標點
        /// </summary>
        /// <param name="samples">取樣點</param>
        /// <param name="bitPerSample">位元深度</param>
        /// <param name="areaSize">編輯區面板大小</param>
        /// <param name="scaleValue">比率值</param>
        /// <returns></returns>
        private List<Point> GetWaveFormPointZoomIn(List<short> samples, int bitPerSample, Size areaSize, double scaleValue)
        {
            var result = new List<Point>();
            // Half the sample range, for example 32768 for 16-bit, maps to half the canvas height.
            var bitPow = (int)Math.Pow(2, bitPerSample - 1);
            for (var index = 0; index < samples.Count; index++)
            {
                var value = samples[index];
                var half = (double)areaSize.Height / 2;
                // Distance from the centre line in pixels. Example: height 400, 16-bit and value
                // 16384 give 100.
                var pixel = ((Math.Abs(value) * half) / bitPow);
                // Positive samples go above the centre, zero and negative below; both axes are
                // shifted by 1 px, and X advances by the zoom ratio per sample.
                var point = value > 0 ?
                    new Point(index * scaleValue + 1, (int)(half - pixel) + 1) :
                    new Point(index * scaleValue + 1, (int)(half + pixel) + 1);
                // Large values are clamped to the canvas height.
                if (point.Y > areaSize.Height)
                {
                    point.Y = areaSize.Height;
                }
                // Points at the bottom are lifted 2 px.
                if (point.Y >= areaSize.Height - 2)
                {
                    point.Y -= 2;
                }
                result.Add(point);
            }
            return result;
        }

        /// <summary>
        /// 以缩小模式获犍波形坐标点
        /// </summary>
        /// <param name="samples">取樣點</param>
        /// <param name="bitPerSample">位元深度</param>
        /// <param name="areaSize">編輯區面板大小</param>
        /// <param name="scaleValue">比率值</param>
        /// <returns></returns>
        private List<Point> GetWaveFormPointZoomOut(List<short> samples, int bitPerSample, Size areaSize, double scaleValue)
        {
            // Samples per pixel column, for example 8 at ratio 1/8.
            var intScaleValue = (int)(1 / scaleValue);
            var currentX = 0; //当前坐标Ｘ值 编辑区面板关联
            var currentY = 0; //当前取样点索引
            var result = new List<Point>();
            var halfMaxvalue = (int)Math.Pow(2, bitPerSample - 1);

            // One column per pixel across the whole width; columns past the data add no points.
            while (currentX < areaSize.Width)
            {
                // Starting values are the opposite extremes, so the first sample replaces both.
                int max = -halfMaxvalue;
                int min = halfMaxvalue;
                for (int i = 0; i < intScaleValue; i++)
                {
                    if (i + currentY >= samples.Count)
                    {
                        break;
                    }
                    max = Math.Max(max, samples[i + currentY]);
                    min = Math.Min(min, samples[i + currentY]);
                }

                // Empty columns past the end of the data are skipped.
                if (currentY < samples.Count)
                {
                    // Sample levels become heights from the bottom. Example: 16-bit at height 400
                    // gives max 16384 a height of 300, so the top point is at y 100; min -16384
                    // gives 100, so the bottom point is at y 300.
                    int underHight = (int)(((max + halfMaxvalue) * (areaSize.Height - 0) / (halfMaxvalue * 2)));
                    int onHight = (int)(((min + halfMaxvalue) * (areaSize.Height - 0) / (halfMaxvalue * 2)));
                    Point pt = new Point(currentX + 1, areaSize.Height - underHight - 0);
                    Point pb = new Point(currentX + 1, areaSize.Height - onHight - 0);
                    // Only the bottom point is lifted off the lower edge.
                    if (pb.Y >= areaSize.Height - 2)
                    {
                        pb.Y -= 2;
                    }
                    // Two points per column, top then bottom; ConvertEnvelopeDrawPoint's ratio
                    // depends on this layout.
                    result.Add(pt);
                    result.Add(pb);
                }

                currentX++;
                // The sample cursor advances by one column's worth of samples.
                currentY = currentY + intScaleValue;
            }
            return result;
        }
        #endregion
    }
}
