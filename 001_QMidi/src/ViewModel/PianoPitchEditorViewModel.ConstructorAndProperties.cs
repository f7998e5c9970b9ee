/*
 * Backs the piano pitch editor screen. It holds the sizes, brushes and WPF shape collections that
 * the view binds to for keys, pitch-section marks and pitch-range bars, and it exposes mouse, size
 * and scroll commands bound to Execute handlers. The constructor subscribes to the project and
 * communication service events so that model changes reach the drawing, builds the key
 * collections, and prepares a WaveOut device for previews. Previews run through AdsrWaveProvider,
 * which shapes looped source samples with an envelope read by linear interpolation and can be cut
 * short into its release phase. When the key player finishes, its played file is deleted along
 * with its folder.
 */
namespace Q_Midi.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Messaging;
    using NAudio.Wave;
    using Q_Midi.Model;
    using Q_Midi.Service;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public partial class PianoPitchEditorViewModel : ViewModelBase
    {
        private IcSeries _icSeries = IcSeries.NY7;
        /// <summary>
        /// Starting layout sizes: 1056 + 66 = 1122 wide and 12 * 7 * 1 = 84 high for the keys; the
        /// bound properties return these until a setter changes them.
        /// </summary>
        private double _pianoWidth = 1056 + 66;
        private double _pianoHeight = (12 * 7 * 1);
        /// <summary>
        /// Key fills by state (pressed, released white, released black, disabled, overlapping),
        /// plus one border brush shared by all keys.
        /// </summary>
        private Brush _pressedPianoKeyBrush = Brushes.Aquamarine;
        private Brush _releasedWhitePianoKeyBrush = Brushes.White;
        private Brush _releaseBlackPianoKeyBrush = Brushes.Black;
        private Brush _disablePianoKeyBrush = Brushes.Gray;
        private Brush _overlapPianoBrush = Brushes.Red;
        private Brush _pianoKeyBorderBrush = Brushes.Black;
        private double _pitchInfoAreaHeight = 12.0 * 2.0 + 2.0;
        /// <summary>
        /// The shape collections are created with their fields so the view can bind to them before
        /// anything is drawn; replacing one through its property raises a change notification,
        /// while adding to it relies on the collection's own notifications.
        /// </summary>
        private ObservableCollection<Polygon> _pitchInfoPolygons = new ObservableCollection<Polygon>();
        private ObservableCollection<TextBlock> _pitchInfoTextBlocks = new ObservableCollection<TextBlock>();
        private double _totalHeight = 12 * 7 * 1 + 52;
        private double _totalWidth = 1140;
        private ObservableCollection<Line> _pitchRangeBackgroundLines = new ObservableCollection<Line>();
        private ObservableCollection<Polygon> _pitchRangePolygons2 = new ObservableCollection<Polygon>();
        private ObservableCollection<Line> _pitchRangeIndexLines = new ObservableCollection<Line>();
        private ObservableCollection<Ellipse> _pitchRangeIndexEllipses = new ObservableCollection<Ellipse>();
        private Typeface fontTypeface = new Typeface("微軟正黑體");
        private string _pitchSectionName = string.Empty;
        private double _pitchRangeAreaVisibleHeight = 80;
        private int _tartgetPitch = -1;

        public PianoPitchEditorViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            // Subscriptions are never removed here, so the service holds a reference to this view
            // model for as long as the service lives.
            _projectService = projectService;
            _projectService.IcSeriesChanged += ProjectService_IcSeriesChanged;
            _projectService.ProjectLoaded += ProjectService_ProjectLoaded;
            _projectService.ProjectClosed += ProjectService_ProjectClosed;
            _projectService.CurrentIdbChanged += ProjectService_CurrentIdbChanged;
            _projectService.InstrumentChanged += ProjectService_InstrumentChanged;
            _projectService.PercussionChanged += ProjectService_PercussionChanged;
            _projectService.PercussionReplaced += ProjectService_PercussionReplaced;
            _projectService.PitchSectionAdded += ProjectService_PitchSectionAdded;
            _projectService.PitchSectionRemoved += ProjectService_PitchSectionRemoved;
            _projectService.PitchSectionIndexChanged += ProjectService_PitchSectionIndexChanged;
            _projectService.PitchSectionMoved += ProjectService_PitchSectionMoved;
            _projectService.TimbreAdded += ProjectService_TimbreAdded;
            _projectService.TimbreRemoved += ProjectService_TimbreRemoved;
            _projectService.WavFileAdded += ProjectService_WavFileAdded;
            _projectService.WavFileRemoved += ProjectService_WavFileRemoved;
            _projectService.WavChanged += ProjectService_WavChanged;
            _dialogService = dialogService;
            _communicatingService = communicatingService;
            _communicatingService.ClearAll += CommunicatingService_ClearAll;
            _communicatingService.EditPercusstions += CommunicatingService_EditPercusstions;
            _communicatingService.EditInstrument += CommunicatingService_EditInstrument;
            _communicatingService.EditPercussion += CommunicatingService_EditPercussion;
            _communicatingService.EditPitchSection += CommunicatingService_EditPitchSection;
            _communicatingService.EditTimbre += CommunicatingService_EditTimbre;
            _communicatingService.IdbFileMerged += CommunicatingService_IdbFileMerged;
            _communicatingService.SelectPitchSectionByInstrumentPreview += CommunicatingService_SelectPitchSectionByInstrumentPreview;

            // Both key collections must exist before GeneratePianoKey runs; calling it any earlier
            // would find them still null.
            _pianoKeyRectangles = new ObservableCollection<Rectangle>();
            _pianoKeyPitchTexts = new ObservableCollection<TextBlock>();
            GeneratePianoKey();
            _pitchMarkCanvas = new Canvas();
            _pitchRangeLines = new ObservableCollection<Line>();
            _pitchRangePolygons = new ObservableCollection<Polygon>();

            // Captures the context of the constructing thread, normally the UI thread; it is null
            // when the view model is built on a thread that has none.
            _synchronizationContext = SynchronizationContext.Current;
            _voiceOutputDevice = new WaveOut();
            // Playback stops both when Stop is called and when the provider's Read returns 0, so
            // every stop, including the end of a forced release, goes through StopPlaySound.
            _voiceOutputDevice.PlaybackStopped += (o, e) =>
            {
                StopPlaySound();
            };
        }

        /// <summary>
        /// Generates a preview as 16-bit samples. Each output position _countIndex is tested
        /// against the Attack, Decay, Sustain and Release ranges, and the sample read from Samples
        /// at _currIndex is scaled by the envelope level at that position divided by 32767. Source
        /// playback and envelope time advance together but wrap differently: Samples loops from
        /// Loop.Start, while the envelope either repeats its sustain span or runs to Release.End.
        /// </summary>
        public class AdsrWaveProvider : WaveProvider16
        {
            /// <summary>
            /// Read position in Samples; it wraps to Loop.Start after the last sample.
            /// </summary>
            private int _currIndex = 0;
            /// <summary>
            /// Count of output positions written so far; this is the envelope abscissa used by
            /// every range check and GetOridinate lookup.
            /// </summary>
            private int _countIndex = 0;
            private int _lastSmpVal = 0;
            /// <summary>
            /// Stays 0 until a forced release is first handled, so it also marks whether that setup
            /// has run; 50 ms at a SampleRate of 1000 gives 50.
            /// </summary>
            private int _releaseSmpCount = 0;

            /// <summary>
            /// Returns the envelope level at an abscissa by linear interpolation between EnvNodes,
            /// which must be sorted by ascending Abscissa. The first node at or past the abscissa
            /// decides: an exact match returns its Ordinate; otherwise the line from the previous
            /// node is used, rounded by adding 0.5 and clamped to 0..32767. Example: nodes (100,
            /// 32767) and (200, 0) give 16384 at 150. An abscissa past every node returns 0.
            /// </summary>
            private int GetOridinate(int abscissa)
            {
                var returnValue = 0;
                // Only nodes up to the first one at or past the abscissa are examined; every
                // branch ends the loop there.
                foreach (var node in EnvNodes)
                {
                    if (node.Abscissa < abscissa)
                    {
                        continue;
                    }
                    if (node.Abscissa > abscissa)
                    {
                        // IndexOf gives this node's position so that its predecessor can be read;
                        // the first node must not lie after the requested abscissa, because it has
                        // no predecessor.
                        var nodeIndex = EnvNodes.IndexOf(node);
                        var pervNode = EnvNodes[nodeIndex - 1];
                        returnValue = (int)(((pervNode.Ordinate) + (((abscissa - pervNode.Abscissa) * (node.Ordinate - pervNode.Ordinate)) / (node.Abscissa - pervNode.Abscissa))) + 0.5);
                    }
                    else
                    {
                        returnValue = (int)node.Ordinate;
                    }
                    // Levels above 32767 or below 0, which interpolation between out-of-range node
                    // values can produce, are pinned to the nearest limit.
                    if (returnValue > 32767)
                    {
                        returnValue = 32767;
                        break;
                    }
                    else if (returnValue < 0)
                    {
                        returnValue = 0;
                        break;
                    }
                    break;
                }
                return returnValue;
            }

            /// <summary>
            /// Source samples; each value is cast to short when written, so it has to fit the
            /// 16-bit range.
            /// </summary>
            public List<int> Samples { get; set; } = new List<int>();

            /// <summary>
            /// Within this class it is used only to turn ForceReleaseDuration into a sample count;
            /// it does not set the wave format.
            /// </summary>
            public int SampleRate { get; set; } = 1000;

            public double TimbeBase { get; set; } = 4.0;

            /// <summary>
            /// Envelope nodes with levels on a 0..32767 scale, where 32767 leaves a sample
            /// unchanged; a forced release shifts nodes in this list and inserts one.
            /// </summary>
            public List<INode> EnvNodes { get; set; } = new List<INode>();

            public SynthesizeMode Mode { get; set; } = SynthesizeMode.HeadAndTail;

            /// <summary>
            /// Milliseconds: at a SampleRate of 1000, the default 50 becomes a 50-sample span.
            /// </summary>
            public double ForceReleaseDuration { get; set; } = 50;

            /// <summary>
            /// Leaves the wave format at the WaveProvider16 default.
            /// </summary>
            public AdsrWaveProvider()
            {
            }

            ~AdsrWaveProvider()
            {
                Samples = null;
                EnvNodes = null;
                Loop = null;
                Attack = null;
                Decay = null;
                Sustain = null;
                Release = null;
            }

            /// <summary>
            /// Fills sampleCount 16-bit values starting at offset and returns how many were
            /// produced; a return of 0 ends playback. A pending ForceRelease is applied once before
            /// filling, and then each position picks its envelope phase.
            /// </summary>
            public override int Read(short[] buffer, int offset, int sampleCount)
            {
                int i;
                // First read after ForceRelease is set: size the ramp, then move the envelope
                // straight to its release phase.
                if (ForceRelease && _releaseSmpCount == 0)
                {
                    _releaseSmpCount = (int)((ForceReleaseDuration / 1000D) * this.SampleRate);
                    if (Sustain == null)
                    {
                        // With no sustain span and before the release starts, the envelope is cut
                        // at its current level and jumped to Release.Start.
                        if (Release != null && _countIndex < Release.Start)
                        {
                            var smpVal = GetOridinate(_countIndex);
                            // The counter jumps forward, skipping whatever part of the attack or
                            // decay had not yet played.
                            _countIndex = (int)Release.Start;
                            var releaseIndex = -1;
                            // Finds the last node that sits exactly at Release.Start.
                            for (var i2 = EnvNodes.Count - 1; i2 >= 0; i2--)
                            {
                                if (EnvNodes[i2].Abscissa == Release.Start)
                                {
                                    releaseIndex = i2;
                                    break;
                                }
                            }
                            if (EnvNodes[releaseIndex].Ordinate != smpVal)
                            {
                                // The ramp keeps the slope of a full-scale fall over
                                // _releaseSmpCount samples, and its length is the level gap
                                // divided by that step. Example: release node at 16384, current
                                // level 32767, 50 samples: the step is 16383 / 50 = 327.66 and the
                                // length is 16383 / 327.66 = 50.
                                var smpSpan = (double)(Math.Abs(32767 - EnvNodes[releaseIndex].Ordinate) / _releaseSmpCount);
                                if (smpSpan == 0)
                                {
                                    // A full-scale release node leaves no gap, so the step of a
                                    // full-scale fall over _releaseSmpCount samples is used.
                                    smpSpan = 32767D / _releaseSmpCount;
                                }
                                var addNum = (double)(Math.Abs(EnvNodes[releaseIndex].Ordinate - smpVal) / smpSpan);
                                // Rounds a fractional length to the nearest whole sample.
                                if (addNum % 1 != 0)
                                {
                                    addNum = (int)(addNum + 0.5);
                                }
                                // Shifts the release node and every node after it later by the
                                // ramp length, and Release.End with them, then inserts a node at
                                // Release.Start holding the current level so that GetOridinate
                                // interpolates the ramp.
                                for (var nodesindex = releaseIndex; nodesindex < EnvNodes.Count; nodesindex++)
                                {
                                    EnvNodes[nodesindex].Abscissa += (int)addNum;
                                }
                                Release.End += (int)addNum;
                                EnvNodes.Insert(releaseIndex, new LineNode((double)Release.Start, smpVal));
                            }
                        }
                    }
                    else
                    {
                        // With a sustain span present, dropping Sustain makes the loop below take
                        // the no-sustain branches from Release.Start on.
                        Sustain = null;
                        if (Release != null)
                        {
                            // The counter jumps to the release start, skipping any remaining
                            // sustain time.
                            _countIndex = (int)Release.Start;
                        }
                    }
                }
                else if (ForceRelease && (Release == null || _countIndex >= Release.End))
                {
                    // Once the forced release has reached its end, reads return 0, which ends
                    // the stream.
                    return 0;
                }
                i = 0;
                for (i = 0; i < sampleCount; i++)
                {
                    // Inside the attack span the envelope is not applied, so samples pass through
                    // at full level.
                    if (Attack != null && _countIndex <= Attack.End)
                    {
                        buffer[i + offset] = (short)Samples[_currIndex];
                    }
                    else
                    {
                        var smpVal = Samples[_currIndex];
                        // Decay positions are scaled by the envelope level at the same position; a
                        // level of 16384, for example, roughly halves the sample.
                        if (Decay != null && Decay.Start <= _countIndex && _countIndex <= Decay.End)
                        {
                            var ratio = (double)GetOridinate(_countIndex) / 32767.0D;
                            smpVal = (int)(smpVal * ratio);
                        }
                        else if (Sustain == null)
                        {
                            // With no sustain span, only positions inside Release are scaled;
                            // positions outside both Decay and Release pass through unchanged.
                            if (Release != null && Release.Start <= _countIndex && _countIndex <= Release.End)
                            {
                                var ratio = (double)GetOridinate(_countIndex) / 32767.0D;
                                smpVal = (int)(smpVal * ratio);
                            }
                        }
                        else
                        {
                            // While sustaining, the envelope position loops over a window the size
                            // of the Sustain span that starts at Decay.End. Example: Decay.End
                            // 1000, Sustain 1000..1199 (200 positions), _countIndex 1450: 450 %
                            // 200 = 50, so the level is read at 1050. This reads Decay.End, so a
                            // Sustain range needs a Decay range alongside it.
                            var repeatIndex = (_countIndex - (int)Decay.End) % (int)(Sustain.End - Sustain.Start + 1);
                            repeatIndex += (int)Decay.End;
                            var ratio = (double)GetOridinate(repeatIndex) / 32767.0D;
                            smpVal = (int)(smpVal * ratio);
                        }
                        buffer[i + offset] = (short)smpVal;
                    }
                    // Reaching Release.End ends the buffer early and returns i, the count of
                    // positions before this one.
                    if (Sustain == null && Release != null && _countIndex == Release.End)
                    {
                        sampleCount = i;
                        break;
                    }
                    _currIndex += 1;
                    // The source wraps independently of the envelope. For example, with 5000
                    // samples and Loop.Start at 3000, index 4999 is followed by 3000, so Loop must
                    // be set whenever playback outlasts Samples.
                    if (_currIndex >= Samples.Count)
                    {
                        _currIndex = (int)Loop.Start;
                    }
                    // Advances once per written sample, so envelope time equals the number of
                    // samples produced since the start.
                    _countIndex += 1;
                }
                _lastSmpVal = buffer[i + offset];
                return sampleCount;
            }

            /// <summary>
            /// Loop indexes Samples, while Attack, Decay, Sustain and Release are measured in
            /// output positions (_countIndex).
            /// </summary>
            public Range Loop { get; set; }

            public Range Attack { get; set; }

            public Range Decay { get; set; }

            public Range Sustain { get; set; }

            public Range Release { get; set; }

            /// <summary>
            /// Checked at the start of each Read, so it takes effect at the next buffer rather than
            /// partway through one.
            /// </summary>
            public bool ForceRelease { get; set; }
        }
        /// <summary>
        /// Runs when the key player finishes: deletes the played file, then its folder, and drops
        /// the player reference in every case. Directory.Delete without recursion removes only an
        /// empty folder and throws otherwise; the exception is caught and the player is still
        /// cleared.
        /// </summary>
        private void PianoKeyPlayer_MediaEnded(object sender, EventArgs e)
        {
            var sourcePath = _pianoKeyPlayer.Source.LocalPath;
            var dir = System.IO.Path.GetDirectoryName(sourcePath);
            try
            {
                if (File.Exists(sourcePath))
                {
                    File.Delete(sourcePath);
                }
                // Checked separately from the file, so the folder is still removed when the file
                // was already gone.
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir);
                }
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
                _pianoKeyPlayer = null;
            }
            _pianoKeyPlayer = null;
        }

        /// <summary>
        /// Passes every argument through unchanged to PlayAdsr2.
        /// </summary>
        private void PlayAdsr(List<int> srcSmps, Range loopRange, Range sustainRange, Range releaseRange, List<INode> synEnvNodes, int sampleRate, int newSampleRate, SynthesizeMode mode)
        {
            PlayAdsr2(srcSmps, loopRange, sustainRange, releaseRange, synEnvNodes, sampleRate, newSampleRate, mode);
        }

        #region 事件處理

        private void IdbFileAction(NotificationMessageAction<string> notificationMessageAction)
        {
            var result = string.Empty;
            var resultFileName = notificationMessageAction.Notification;
            if (result != string.Empty)
            {
                notificationMessageAction.Execute(result);
            }
        }

        #region 鋼琴按鍵
        /// <summary>
        /// Like every command property here, the command is built on first read and cached in its
        /// field, so all bindings share one instance.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MouseDownCommand
        {
            get
            {
                return _mouseDown ?? (_mouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMouseDown));
            }
        }
        public RelayCommand<MouseEventArgs> MouseMoveCommand
        {
            get
            {
                return _mouseMove ?? (_mouseMove = new RelayCommand<MouseEventArgs>(ExecuteMouseMove));
            }
        }
        public RelayCommand<MouseButtonEventArgs> MouseUpCommand
        {
            get
            {
                return _mouseUp ?? (_mouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteMouseUp));
            }
        }
        #endregion

        #region 音高範圍設定
        public RelayCommand<MouseButtonEventArgs> PitchRangeMouseDownCommand
        {
            get
            {
                return _pitchRangeMouseDown ?? (_pitchRangeMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecutePitchRangeMouseDown));
            }
        }
        public RelayCommand<MouseEventArgs> PitchRangeMouseMoveCommand
        {
            get
            {
                return _pitchRangeMouseMove ?? (_pitchRangeMouseMove = new RelayCommand<MouseEventArgs>(ExecutePitchRangeMouseMove));
            }
        }
        public RelayCommand<MouseButtonEventArgs> PitchRangeMouseUpCommand
        {
            get
            {
                return _pitchRangeMouseUp ?? (_pitchRangeMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecutePitchRangeMouseUp));
            }
        }

        #endregion

        #region 音高資訊設定
        public RelayCommand<MouseButtonEventArgs> PitchInfoMouseDownCommand
        {
            get
            {
                return _pitchInfoMouseDown ?? (_pitchInfoMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecutePitchInfoMouseDown));
            }
        }
        public RelayCommand<MouseEventArgs> PitchInfoMouseMoveCommand
        {
            get
            {
                return _pitchInfoMouseMove ?? (_pitchInfoMouseMove = new RelayCommand<MouseEventArgs>(ExecutePitchInfoMouseMove));
            }
        }
        public RelayCommand<MouseButtonEventArgs> PitchInfoMouseUpCommand
        {
            get
            {
                return _pitchInfoMouseUp ?? (_pitchInfoMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecutePitchInfoMouseUp));
            }
        }
        #endregion

        #region 音高區段管理
        /// <summary>
        /// 音高區段管理新增
        /// </summary>
        public RelayCommand AddSubpatchCommand
        {
            get
            {
                return _addSubpatch ?? (_addSubpatch = new RelayCommand(ExecuteAddSubpatch));
            }
        }
        /// <summary>
        /// 音高區段管理刪除
        /// </summary>
        public RelayCommand RemoveSubpatchCommand
        {
            get
            {
                return _removeSubpatch ?? (_removeSubpatch = new RelayCommand(ExecuteRemoveSubpatch));
            }
        }
        /// <summary>
        /// 自動音高範圍
        /// </summary>
        public RelayCommand AutoPitchRangeCommand
        {
            get
            {
                return _autoPitchRange ?? (_autoPitchRange = new RelayCommand(ExecuteAutoPitchRange));
            }
        }
        /// <summary>
        /// 音高範圍區塊大小變更
        /// </summary>
        public RelayCommand<SizeChangedEventArgs> PatchRangeAreaSizeChangedCommand
        {
            get
            {
                return _patchRangeAreaSizeChanged ?? (_patchRangeAreaSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecutePatchRangeAreaSizeChanged));
            }
        }
        /// <summary>
        /// 音高範圍滑動更新
        /// </summary>
        public RelayCommand<ScrollChangedEventArgs> PatchRangeAreaScrollChangedCommand
        {
            get
            {
                return _patchRangeAreaScrollChanged ?? (_patchRangeAreaScrollChanged = new RelayCommand<ScrollChangedEventArgs>(ExecutePatchRangeAreaScrollChanged));
            }
        }
        /// <summary>
        /// 鋼琴滑動更新
        /// </summary>
        public RelayCommand<ScrollChangedEventArgs> PianoTabPageScrollChangedCommand
        {
            get
            {
                return _pianoTabPageScrollChanged ?? (_pianoTabPageScrollChanged = new RelayCommand<ScrollChangedEventArgs>(ExecutePianoTabPageScrollChanged));
            }
        }
        /// <summary>
        /// Request bring iInto view
        /// </summary>
        public RelayCommand<RequestBringIntoViewEventArgs> RequestBringIntoViewCommand
        {
            get
            {
                return _requestBringIntoView ?? (_requestBringIntoView = new RelayCommand<RequestBringIntoViewEventArgs>(ExecuteRequestBringIntoView));
            }
        }
        #endregion
        #endregion

        #region 鋼琴區塊資訊
        /// <summary>
        /// 鋼琴寬
        /// </summary>
        public double PianoWidth
        {
            get
            {
                return _pianoWidth;
            }
            set
            {
                // Assigning the same value returns early, so bindings are notified only of real
                // changes; the other guarded properties follow this pattern.
                if (_pianoWidth == value)
                {
                    return;
                }
                _pianoWidth = value;
                RaisePropertyChanged(nameof(PianoWidth));
            }
        }
        /// <summary>
        /// 鋼琴按鍵集合
        /// </summary>
        public ObservableCollection<Rectangle> PianoKeyRectangles
        {
            get
            {
                return _pianoKeyRectangles;
            }
            set
            {
                if (_pianoKeyRectangles == value)
                {
                    return;
                }
                _pianoKeyRectangles = value;
                RaisePropertyChanged(nameof(PianoKeyRectangles));
            }
        }
        /// <summary>
        /// 鋼琴按鍵標題集合
        /// </summary>
        public ObservableCollection<TextBlock> PianoKeyPitchTexts
        {
            get
            {
                return _pianoKeyPitchTexts;
            }
            set
            {
                if (_pianoKeyPitchTexts == value)
                {
                    return;
                }
                _pianoKeyPitchTexts = value;
                RaisePropertyChanged(nameof(PianoKeyPitchTexts));
            }
        }
        /// <summary>
        /// 音高標題畫布
        /// </summary>
        public Canvas PitchMarkContent
        {
            get
            {
                return _pitchMarkCanvas;
            }
            set
            {
                if (_pitchMarkCanvas == value)
                {
                    return;
                }
                _pitchMarkCanvas = value;
                RaisePropertyChanged(nameof(PitchMarkContent));
            }
        }
        /// <summary>
        /// 音高標題三角形集合
        /// </summary>
        public ObservableCollection<Polygon> PitchInfoPolygons
        {
            get
            {
                return _pitchInfoPolygons;
            }
            set
            {
                if (_pitchInfoPolygons == value)
                {
                    return;
                }
                _pitchInfoPolygons = value;
                RaisePropertyChanged(nameof(PitchInfoPolygons));
            }
        }
        /// <summary>
        /// 音高標題文字集合
        /// </summary>
        public ObservableCollection<TextBlock> PitchInfoTextBlocks
        {
            get
            {
                return _pitchInfoTextBlocks;
            }
            set
            {
                if (_pitchInfoTextBlocks == value)
                {
                    return;
                }
                _pitchInfoTextBlocks = value;
                RaisePropertyChanged(nameof(PitchInfoTextBlocks));
            }
        }
        /// <summary>
        /// 音高範圍線條集合
        /// </summary>
        public ObservableCollection<Line> PitchRangeLines
        {
            get
            {
                return _pitchRangeLines;
            }
            set
            {
                if (_pitchRangeLines == value)
                {
                    return;
                }
                _pitchRangeLines = value;
                RaisePropertyChanged(nameof(PitchRangeLines));
            }
        }
        /// <summary>
        /// 音高範圍三角形集合
        /// </summary>
        public ObservableCollection<Polygon> PitchRangePolygons
        {
            get
            {
                return _pitchRangePolygons;
            }
            set
            {
                if (_pitchRangePolygons == value)
                {
                    return;
                }
                _pitchRangePolygons = value;
                RaisePropertyChanged(nameof(PitchRangePolygons));
            }
        }
        /// <summary>
        /// 音高範圍三角形集合
        /// </summary>
        public ObservableCollection<Polygon> PitchRangePolygons2
        {
            get
            {
                return _pitchRangePolygons2;
            }
            set
            {
                if (_pitchRangePolygons2 == value)
                {
                    return;
                }
                _pitchRangePolygons2 = value;
                RaisePropertyChanged(nameof(PitchRangePolygons2));
            }
        }
        /// <summary>
        /// 音高範圍背景線條集合
        /// </summary>
        public ObservableCollection<Line> PitchRangeBackgroundLines
        {
            get
            {
                return _pitchRangeBackgroundLines;
            }
            set
            {
                if (_pitchRangeBackgroundLines == value)
                {
                    return;
                }
                _pitchRangeBackgroundLines = value;
                RaisePropertyChanged(nameof(PitchRangeBackgroundLines));
            }
        }

        public ObservableCollection<Line> PitchRangeIndexLines
        {
            get
            {
                return _pitchRangeIndexLines;
            }
            set
            {
                if (_pitchRangeIndexLines == value)
                {
                    return;
                }
                _pitchRangeIndexLines = value;
                RaisePropertyChanged(nameof(PitchRangeIndexLines));
            }
        }

        public ObservableCollection<Ellipse> PitchRangeIndexEllipses
        {
            get
            {
                return _pitchRangeIndexEllipses;
            }
            set
            {
                if (_pitchRangeIndexEllipses == value)
                {
                    return;
                }
                _pitchRangeIndexEllipses = value;
                RaisePropertyChanged(nameof(PitchRangeIndexEllipses));
            }
        }
        /// <summary>
        /// 控件總體高度。
        /// </summary>
        public double TotalHeight
        {
            get
            {
                return _totalHeight;
            }
            set
            {
                if (_totalHeight == value)
                {
                    return;
                }
                _totalHeight = value;
                RaisePropertyChanged(nameof(TotalHeight));
                // PitchRangeAreaHeight has no setter, so this notification is what refreshes its
                // bindings whenever the total height changes.
                RaisePropertyChanged(nameof(PitchRangeAreaHeight));
            }
        }
        /// <summary>
        /// 控件總體寬度。
        /// </summary>
        public double TotalWidth
        {
            get
            {
                return _totalWidth;
            }
            set
            {
                if (_totalWidth == value)
                {
                    return;
                }
                _totalWidth = value;
                RaisePropertyChanged(nameof(TotalWidth));
                RaisePropertyChanged(nameof(PitchRangeAreaHeight));
            }
        }
        /// <summary>
        /// 音高範圍區塊高度
        /// </summary>
        public double PitchRangeAreaHeight
        {
            get
            {
                // 20 per pitch section (6 sections give 120, for example), and 0 when there is no
                // instrument.
                if (_instrument != null)
                {
                    // 子因子數量 * 區塊高度
                    return _instrument.PitchSections.Count * 20;
                }
                return 0;
            }
        }
        public double PitchRangeAreaVisibleHeight
        {
            get
            {
                return _pitchRangeAreaVisibleHeight;
            }
            set
            {
                if (_pitchRangeAreaVisibleHeight == value)
                {
                    return;
                }
                _pitchRangeAreaVisibleHeight = value;
                RaisePropertyChanged(nameof(PitchRangeAreaVisibleHeight));
            }
        }
        /// <summary>
        /// 显示音高范围
        /// </summary>
        public bool ShowPitchRange
        {
            get
            {
                return _showPitchRange;
            }
            set
            {
                if (_showPitchRange == value)
                {
                    return;
                }
                _showPitchRange = value;
                RaisePropertyChanged(nameof(ShowPitchRange));
            }
        }
        /// <summary>
        /// 目標音高子音
        /// </summary>
        public object SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // There is no equality check, so assigning the same item still raises a change
                // notification.
                _selectedItem = value;
                RaisePropertyChanged(nameof(SelectedItem));
            }
        }
        /// <summary>
        /// 呈現的音高併區段名稱
        /// </summary>
        public string PitchSectionName
        {
            get
            {
                return _pitchSectionName;
            }
            set
            {
                if (_pitchSectionName == value)
                {
                    return;
                }
                _pitchSectionName = value;
                RaisePropertyChanged(nameof(PitchSectionName));
            }
        }
        /// <summary>
        /// 顯示音高區段名稱
        /// </summary>
        public bool DisplayPitchSectionName
        {
            get
            {
                return _displayPitchSectionName;
            }
            set
            {
                if (_displayPitchSectionName == value)
                {
                    return;
                }
                _displayPitchSectionName = value;
                RaisePropertyChanged(nameof(DisplayPitchSectionName));
            }
        }
        /// <summary>
        /// 音高區段名稱的水平座標
        /// </summary>
        public double PitchSectionNameCoordinateLeft
        {
            get
            {
                return _pitchSectionNameCoordinateLeft;
            }
            set
            {
                if (_pitchSectionNameCoordinateLeft == value)
                {
                    return;
                }
                _pitchSectionNameCoordinateLeft = value;
                RaisePropertyChanged(nameof(PitchSectionNameCoordinateLeft));
            }
        }
        /// <summary>
        /// 音高區段名稱的垂直座標
        /// </summary>
        public double PitchSectionNameCoordinateTop
        {
            get
            {
                return _pitchSectionNameCoordinateTop;
            }
            set
            {
                if (_pitchSectionNameCoordinateTop == value)
                {
                    return;
                }
                _pitchSectionNameCoordinateTop = value;
                RaisePropertyChanged(nameof(PitchSectionNameCoordinateTop));
            }
        }
        /// <summary>
        /// IC 系列。
        /// </summary>
        public IcSeries IcSeries
        {
            get
            {
                return _icSeries;
            }
            set
            {
                if (_icSeries == value)
                {
                    return;
                }
                _icSeries = value;
                RaisePropertyChanged(nameof(IcSeries));
            }
        }
        #endregion

        private enum PianoKeyPosition
        {
            Left,
            Center,
            Right
        }

        private enum DragPitchRange
        {
            None,
            Min,
            Max,
            Full
        }

        private enum DragPitchInfo
        {
            None,
            BasePitch,
            MinPitch,
            MaxPitch,
            Full
        }
    }
}
