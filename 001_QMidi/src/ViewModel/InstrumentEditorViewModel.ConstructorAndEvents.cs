/*
 * Connects the instrument editor view model to the project and communicating services and reacts
 * to their events. The constructor subscribes the handlers, initializes the tail and synthesize
 * editors, and captures the current synchronization context. Choosing a timbre or a pitch section
 * loads its source wav from disk when needed. It then copies the loop, attack/decay, sustain and
 * release ranges and the amplitude nodes into the editor fields, resets the rulers and scrollbars,
 * clamps the selection and rebuilds both editors. Other handlers commit mouse drags left open,
 * follow envelope and wav file changes, and reset state on series, project or IDB changes.
 */
#region Using Directives

using Nyquest.Audio;
using Nyquest.Tools;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

#endregion // Using Directives
namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Fields
        private double _fontSize = 12;
        private Typeface _fontTypeface = new Typeface("微軟正黑體");

        private double minimumSampleInterval = 10;
        private double maximumSampleInterval = 60;


        /// <summary>
        /// The StopPlay handler sets this false right before ExecuteSynchroize when it commits a
        /// tail editor pencil drag.
        /// </summary>
        private bool _isSync = true;
        private string _instrumentName = "Instrument";

        /// <summary>
        /// Handlers refresh this from the current demo setting. Together with a Lite project type,
        /// NY5Plus decides whether editing is blocked and whether the release path comes from an
        /// env file.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;

        // tail editor
        // -----------


        // brush
        SolidColorBrush selectedRangeBrush = new SolidColorBrush(Colors.Beige);
        SolidColorBrush amplitudeLineBrush = new SolidColorBrush(Color.FromArgb(255, 241, 73, 36));
        SolidColorBrush amplitudeEllipseBrush = new SolidColorBrush(Color.FromArgb(255, 253, 220, 162));


        /// <summary>
        /// Handlers reset this to true on every timbre, pitch section, project, series or clear
        /// event. Only a timbre under an NY5Plus Lite demo setting turns it false.
        /// </summary>
        private bool _canEdit = true;

        // display area
        private Size _tailEditorHRulerSize = new Size(850, 20);
        private Size _tailEditorVRulerSize = new Size(38, 126);
        private ObservableCollection<Line> _tailEditorVRulerScaleLines = new ObservableCollection<Line>();
        private ObservableCollection<TextBlock> _tailEditorVRulerScaleTextBlocks = new ObservableCollection<TextBlock>();
        private Size _editTailAreaSize = new Size(811, 108);
        private string _editTailAreaCoordinate = string.Empty;


        // tail synthesize sample
        private List<int> _tailEditorSynthesizeSamples = new List<int>();
        private string _tailPlayerTmpFile = string.Empty;
        private Point _editTailAreaPrevMsLeftBtnDownPt = new Point(0, 0);


        // repeat
        double _tailEditorRepeatBase = 1.2;

        // scrollbar
        private double _tailEditorHScrollbarMaximum = 100;
        /// <summary>
        /// The timbre and pitch section handlers set the tail scrollbar minimum and maximum to 0 on
        /// each load, so these starting values last only until the first load.
        /// </summary>
        private double _tailEditorHScrollbarMinimum = 100;
        private double _tailEditorHScrollbarViewportSize = 100;





        // synthesize editor


        // Vibrato
        private List<INode> _vibratoNodes = new List<INode>();
        private ObservableCollection<Point> _editWavAreaVibratoPoints = new ObservableCollection<Point>();
        private ObservableCollection<Ellipse> _editWavAreaVibratoEllipses = new ObservableCollection<Ellipse>();


        // scrollbar
        private double _synthesizeEditorHScrollbarMaximum = 100;
        /// <summary>
        /// As with the tail editor, loads reset both synthesize scrollbar bounds to 0.
        /// </summary>
        private double _synthesizeEditorHScrollbarMinimum = 100;
        private double _synthesizeEditorHScrollbarViewportSize = 100;

        // Area size
        private Size _synthesizeEditorHRulerSize = new Size(850, 20);
        private Size _synthesizeEditorVRulerSize = new Size(38, 129);
        private ObservableCollection<Line> _synthesizeEditorVRulerScaleLines = new ObservableCollection<Line>();
        private ObservableCollection<TextBlock> _synthesizeEditorVRulerScaleTextBlocks = new ObservableCollection<TextBlock>();
        private Size _editWavAreaSize = new Size(811, 111);
        private string _editWavAreaCoordinate = string.Empty;

        // synthesize mode
        private SynthesizeMode _synthesizeEditorSynthesizeMode = SynthesizeMode.HeadAndTail;

        // can edit amplitude nodes
        private bool _synthesizeEditorCanEditAmplitudeNode = true;

        // original/synthesize tail-sample
        private List<int> _synthesizeEditorOriginalSamples = new List<int>();
        /// <summary>
        /// GenerateSynthesizeEditorSynthesizeSamples refills this list after changes to nodes,
        /// ranges or the env file. The edit area polylines are drawn from it afterwards.
        /// </summary>
        private List<int> _synthesizeEditorSynthesizeSamples = new List<int>();

        // tmp file
        private string _synthesizePlayerTmpFile = string.Empty;


        // for repeat
        double _synthesizeEditorRepeatBase = 1.2;

        // for envelope editor
        private Point _editWavAreaPrevMsLeftBtnDownPt = new Point(0, 0);

        // can edit release node
        private bool _canEditRelese = true;




        /// <summary>
        /// Both bounds are reset to -1 together when a sustain start or sustain end mark drag is
        /// finished in the StopPlay handler.
        /// </summary>
        private long _nodeAbscissaMin = -1;
        private long _nodeAbscissaMax = -1;

        #endregion // Fields

        #region Constructors
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="projectService"></param>
        /// <param name="dialogService"></param>
        /// <param name="communicatingService"></param>
        public InstrumentEditorViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            // init QMidi Service
            _projectService = projectService;
            // Project service events are attached before the editors are initialized. Any of them
            // raised after construction reaches this instance.
            _projectService.IcSeriesChanged += this.ProjectService_IcSeriesChanged;
            _projectService.ProjectLoaded += this.ProjectService_ProjectLoaded;
            _projectService.CurrentIdbChanged += this.ProjectService_CurrentIdbChanged;
            _projectService.PitchSectionRemoved += this.ProjectService_PitchSectionRemoved;
            _projectService.TimbreRemoved += this.ProjectService_TimbreRemoved;
            _projectService.WavFileChanged += this.ProjectService_WavFileChanged;
            _projectService.WavFileRemoved += this.ProjectService_WavFileRemoved;
            _projectService.AdsrEnvFileReplaced += this.ProjectService_AdsrEnvFileReplaced;
            _projectService.AdsrEnvFileRemoved += this.ProjectService_AdsrEnvFileRemoved;
            _projectService.AdsrEnvChanged += this.ProjectService_AdsrEnvChanged;

            // init Common Servive use CommunicatingService
            _communicatingService = communicatingService;
            // These events come from other views through the shared communicating service.
            // EditTimbre and EditPitchSection are the ones that load data into both editors.
            _communicatingService.ClearAll += this.CommunicatingService_ClearAll;
            _communicatingService.EditPitchSection += this.CommunicatingService_EditPitchSection;
            _communicatingService.EditTimbre += this.CommunicatingService_EditTimbre;
            _communicatingService.IdbFileMerged += this.CommunicatingService_IdbFileMerged;
            _communicatingService.StopPlay += this.CommunicatingService_StopPlay;
            _communicatingService.LanguageChanged += this.CommunicatingService_LanguageChanged;

            // init Dialog Service
            _dialogService = dialogService;

            // init Tail Editor (public properties)
            InitializeTailEditor();

            // init Synthesize Editor (public properties)
            InitializeSynthesizeEditor();

            // SynchronizationContext.Current is null on a thread without a context, such as a
            // thread-pool thread. This therefore holds the UI context only when the view model is
            // built on the UI thread.
            _synchronizationContext = SynchronizationContext.Current;

        }
        #endregion // Constructors

        #region Event Handler
        private void ProjectService_AdsrEnvFileReplaced(object sender, AdsrEnvFileEventArgs e)
        {
            // Both files are required, because the new file's path is compared with the edited
            // pitch section's env file.
            if (e.OldFile == null || e.NewFile == null)
            {
                return;
            }

            // Only a pitch section is refreshed here. When a timbre is edited instead, a replaced
            // env file changes nothing in the editors.
            if (_pitchSection != null)
            {
                // AdsrEnv file matches editing wav file, then refresh synthMode and nodes
                if (_pitchSection.EnvFile != null)
                {
                    // The match is made on the new path, so the section must already point to the
                    // replacement file whose nodes are read below.
                    if (_pitchSection.EnvFile.FilePath == e.NewFile.FilePath)
                    {
                        // The node list is emptied in place and refilled, so the editor sees only
                        // the new file's nodes.
                        _synthesizeEditorAmplitudeNodes.Clear();

                        foreach (EnvNode envNode in _pitchSection.EnvFile.EnvNodes)
                        {
                            // Env node ordinates are percentages and abscissas are ms. They are
                            // converted to sample values and to sample indexes at the wav's rate,
                            // the units the synthesize editor works in.
                            int sampleValue = WavUtility.PercentageToSampleValue(envNode.Ordinate);

                            LineNode lineNode = new LineNode(
                             (double)WavUtility.MsToSampleIndex(envNode.Abscissa, _wavFile.SampleRate),
                             (double)sampleValue);

                            _synthesizeEditorAmplitudeNodes.Add(lineNode);
                        }


                        if (_synthesizeEditorAmplitudeNodes.Count > 0)
                        {
                            INode lastNode = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                            // When the last node lies past the synthesized length, the length
                            // grows to reach it. The section's SynthesizeWavTime is updated so the
                            // two stay consistent. A shorter envelope leaves the length as it is.
                            if (lastNode.Abscissa > _synthesizeSampleCount)
                            {
                                _synthesizeSampleCount = (long)lastNode.Abscissa;

                                // The + 0.5 rounds to the nearest ms before the int cast. For
                                // example, 66150 samples at 44100 Hz give exactly 1500 ms, and
                                // 66173 samples give about 1500.52, which becomes 1501.
                                double synthesizeTimeMs = (double)_synthesizeSampleCount / (double)_wavFile.SampleRate * 1000;
                                _pitchSection.SynthesizeWavTime = (int)(synthesizeTimeMs + 0.5);

                                // The ruler is set to the new last sample index and reset to the
                                // start at ratio 1. All scrollbar values go to 0, the same state a
                                // fresh load gives.
                                _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
                                _synthesizeEditorHRulerProperties.StartValue = 0;
                                _synthesizeEditorHRulerProperties.Ratio = 1;

                                _synthesizeEditorHScrollbarMaximum = 0;
                                _synthesizeEditorHScrollbarMinimum = 0;
                                _synthesizeEditorHScrollbarValue = 0;
                                _synthesizeEditorHScrollbarViewportSize = 0;
                            }
                        }



                    }
                }
            }
        }

        private void ProjectService_AdsrEnvFileRemoved(object sender, AdsrEnvFileEventArgs e)
        {
            // env file of editing pitch section removed, then refresh synthesize samples and content
            if (_pitchSection != null)
            {
                // Rebuilding happens only when the edited section no longer has an env file.
                // Samples are regenerated first, because the edit area content is drawn from them.
                if (_pitchSection.EnvFile == null)
                {
                    GenerateSynthesizeEditorSynthesizeSamples();
                    GenerateEditWavAreaContent();
                }
            }
        }

        private void ProjectService_AdsrEnvChanged(object sender, AdsrEnvChangedEventArgs e)
        {
            switch (e.Type)
            {
                case System.IO.WatcherChangeTypes.Deleted:
                    break;
                case System.IO.WatcherChangeTypes.Changed:
                    break;
            }
        }

        private void IdbFileAction(GalaSoft.MvvmLight.Messaging.NotificationMessageAction<string> notificationMessageAction)
        {
            string projectFile = string.Empty;

            if (projectFile != string.Empty)
            {
                notificationMessageAction.Execute(projectFile);
            }
        }

        /// <summary>
        /// Frame CommunicatingService_LanguageChanged event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicatingService_LanguageChanged(object sender, LanguageEventArgs e)
        {
            // Only the two ruler unit properties are raised again, so their bindings re-read them
            // after the language switch.
            this.RaisePropertyChanged("TailEditorHRulerUnit");
            this.RaisePropertyChanged("SynthesizeEditorHRulerUnit");
        }

        /// <summary>
        /// QMidi Frame CommunicatingService_StopPlay event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicatingService_StopPlay(object sender, EventArgs e)
        {
            // stop tail area player
            ExecuteTailEditorStop();

            // stop synthesize area player
            ExecuteSynthesizeEditorStop();

            // release _tailArea Mouse capture
            if (_tailArea != null)
            {
                // A drag that still holds mouse capture on the tail area is released, so the area
                // stops receiving mouse events after playback stops.
                if (_tailArea.IsMouseCaptured)
                {
                    _tailArea.ReleaseMouseCapture();
                }
            }

            // pencil mode
            if (_tailEditorMode == EditMode.Pencil)
            {
                // A selected amplitude ellipse in pencil mode means a node drag was left open. It
                // is committed here: the samples are regenerated, the polylines redrawn, and the
                // editors synchronized with IsSync cleared.
                if (_editTailAreaSelectAmplitudeEllipse != null)
                {
                    GenerateTailEditorSynthesizeSamples();
                    GenerateEditTailAreaWavPolylines();

                    IsSync = false;
                    this.ExecuteSynchroize();

                    // Clearing the ellipse ends the drag, so a later StopPlay does not commit it
                    // again. ReportContentChanged then tells the other views that the content
                    // changed.
                    _editTailAreaSelectAmplitudeEllipse = null;

                    _communicatingService.ReportContentChanged();
                }
            }

            if (_editMarkArea != null)
            {
                // Capture on the mark area is released before the mark drag is finished below.
                if (_editMarkArea.IsMouseCaptured)
                {
                    _editMarkArea.ReleaseMouseCapture();
                }
            }

            // A selected polygon means an envelope mark drag was left open. Its name chooses how
            // the drag is finished, and the editor is then rebuilt.
            if (_synthesizeEditorSelectedPolygon != null)
            {
                Point point = System.Windows.Input.Mouse.GetPosition(_editMarkArea);
                SynthesizeEditorPosXToSampleIndex(point.X);

                switch (_synthesizeEditorSelectedPolygon.Name)
                {
                    // Ending a sustain start drag only clears the drag bounds and the selected
                    // ellipse.
                    case _sustainStartMarkName:
                        _nodeAbscissaMax = -1;
                        _nodeAbscissaMin = -1;
                        _editWavAreaSelectAmplitudeEllipse = null;
                        break;
                    case _sustainEndMarkName:
                        // if user only drag one pentagon, then sustain range is empty , and sustain pentagon is on top of release pentagon
                        // we need remove sustain pentagon
                        if (_synthesizeEditorSustainRange != null)
                        {
                            // A sustain range with Start equal to End means both sustain marks sit
                            // on one sample. All nodes at that abscissa except the first are
                            // removed, and the sustain range is cleared.
                            if (_synthesizeEditorSustainRange.Start == _synthesizeEditorSustainRange.End)
                            {
                                List<int> indexOfSameAbscissaList = new List<int>();

                                foreach (INode node in _synthesizeEditorAmplitudeNodes)
                                {
                                    if (node.Abscissa == _synthesizeEditorSustainRange.Start)
                                    {
                                        int index = _synthesizeEditorAmplitudeNodes.IndexOf(node);
                                        indexOfSameAbscissaList.Add(index);
                                    }
                                }

                                // Removal goes from the highest index down, so the indexes still
                                // to be removed do not shift. For example, with matches at 3, 4
                                // and 5, nodes 5 and 4 are removed and node 3 is kept.
                                if (indexOfSameAbscissaList.Count > 1)
                                {
                                    // delete node from large index to small index
                                    for (int i = indexOfSameAbscissaList.Count - 1; i >= 1; i--)
                                    {
                                        _synthesizeEditorAmplitudeNodes.RemoveAt(indexOfSameAbscissaList[i]);
                                    }
                                }

                                _synthesizeEditorSustainRange = null;
                                SetSustainRange(_synthesizeEditorSustainRange);
                            }
                        }

                        // The drag bounds and the selected ellipse are cleared for every sustain
                        // end drag, whether or not the range was emptied.
                        _nodeAbscissaMax = -1;
                        _nodeAbscissaMin = -1;
                        _editWavAreaSelectAmplitudeEllipse = null;
                        break;
                    case _releaseStartMarkName:
                        {
                            // if amplitude nodes are present and the first node is not at 0, insert a full-scale node at 0
                            if (_synthesizeEditorAmplitudeNodes.Count > 0)
                            {
                                // After a release start drag, when the first node starts later
                                // than sample 0, a node at 0 with value 32767, the largest 16-bit
                                // sample, is put in front. The envelope then begins at full scale
                                // from the first sample.
                                if (_synthesizeEditorAmplitudeNodes[0].Abscissa > 0)
                                {
                                    LineNode lineNode = new LineNode(0, 32767);
                                    _synthesizeEditorAmplitudeNodes.Insert(0, lineNode);
                                }
                            }
                        }
                        break;
                }
                // The polygon is cleared first. Samples are regenerated before the polylines, mark
                // canvas, ADSR lines, pencil canvas and information bar, all of which are drawn
                // from the samples and nodes.
                _synthesizeEditorSelectedPolygon = null;

                GenerateSynthesizeEditorSynthesizeSamples();
                GenerateEditWavAreaWavPolylines();
                GenerateSynthesizeEditorEditMarkAreaCanvas();
                GenerateEditWavAreaAdsrLineCanvas();
                GenerateEditWavAreaPencilModeCanvas();
                RefreshSynthesizeEditorInformation();
            }

            // release _synthesizeArea Mouse capture
            if (_synthesizeArea != null)
            {
                if (_synthesizeArea.IsMouseCaptured)
                {
                    // Capture on the synthesize area is released in the same way as on the tail
                    // area.
                    _synthesizeArea.ReleaseMouseCapture();
                }
            }

            // Pencil mode
            if (_synthesizeEditorMode == EditMode.Pencil)
            {
                // A pencil drag in the synthesize editor is committed like the tail editor's,
                // except that no synchronization is run.
                if (_editWavAreaSelectAmplitudeEllipse != null)
                {
                    GenerateSynthesizeEditorSynthesizeSamples();
                    GenerateEditWavAreaWavPolylines();
                    GenerateEditWavAreaPencilModeCanvas();

                    _editWavAreaSelectAmplitudeEllipse = null;

                    _communicatingService.ReportContentChanged();
                }
            }
        }

        /// <summary>
        /// After loading editing timber-file, reset instrument editor
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicatingService_IdbFileMerged(object sender, IdbFileEventArgs e)
        {
            // reset player
            TailEditorStopPlayer();
            // Both players are stopped and their playing flags cleared before the editors are
            // emptied, so no playback state outlives the merged IDB.
            _tailEditorIsPlaying = false;

            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;

            // IcSeries is re-read from the current demo setting. SupportVibrato is raised
            // afterwards, so its binding is read against the new series.
            IDemoSetting currentDemoSetting = _projectService.GetCurrentDemoSetting();
            this.IcSeries = _projectService.GetIcSeries(currentDemoSetting);
            this.RaisePropertyChanged("SupportVibrato");

            // clear everything
            this.ClearAll();
        }

        /// <summary>
        /// When user edit a timbre, 
        /// we need refresh EditArea and CanEdit property
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicatingService_EditTimbre(object sender, EditTimbreEventArgs e)
        {
            // exit when edit nothing
            if (e.EditTimbre == null) { return; }

            // Editing is enabled first. The NY5Plus Lite check at the end of this handler can turn
            // it off again.
            this.CanEdit = true;

            // reset player
            TailEditorStopPlayer();
            _tailEditorIsPlaying = false;

            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;

            IDemoSetting currentDemoSetting = _projectService.GetCurrentDemoSetting();
            this.IcSeries = _projectService.GetIcSeries(currentDemoSetting);
            this.RaisePropertyChanged("SupportVibrato");

            if (e.EditTimbre != null)
            {
                // refresh _wavFile , _timbre , _pitchSection
                if (_timbre != null)
                {
                    // The previous timbre's sample data is dropped. When that timbre is chosen
                    // again, the empty-data check below reloads it from disk.
                    if (_timbre.SourceFile != null)
                    {
                        _timbre.SourceFile.SampleData = null;
                        _timbre.SourceFile.Samples.Clear();
                    }
                }

                _timbre = e.EditTimbre;
                if (_timbre != null)
                {
                    // Detaching before attaching keeps a single subscription when the same timbre
                    // is chosen again.
                    _timbre.PropertyChanged -= this._timbre_PropertyChanged;
                    _timbre.PropertyChanged += this._timbre_PropertyChanged;
                }
                // A timbre and a pitch section are never edited together. The other one is
                // cleared, and later code checks _pitchSection to tell which one is edited.
                _pitchSection = null;

                // open source wav file from disk if SampleData is null
                if (_timbre.SourceFile.SampleData == null || _timbre.SourceFile.SampleData.Length == 0)
                {
                    // The wav is read from the file path only when its data is missing or empty.
                    // If OpenWavFile returns null, the source keeps no data.
                    WavFile wavFile = _projectService.OpenWavFile(_timbre.SourceFile.FilePath);
                    if (wavFile != null)
                    {
                        _timbre.SourceFile.SampleData = wavFile.SampleData;
                        _timbre.SourceFile.Samples = wavFile.Samples;
                    }
                }
                _wavFile = _timbre.SourceFile;

                // refresh properties

                #region Tail Editor (public properties)
                // LoopRange
                if (_timbre != null)
                {
                    if (_timbre.LoopRange != null)
                    {
                        // A new Range is built from the timbre's bounds instead of sharing the
                        // timbre's instance. No loop range gives null.
                        _tailEditorLoopRange = new Range(_timbre.LoopRange.Start, _timbre.LoopRange.End);
                    }
                    else
                    {
                        _tailEditorLoopRange = null;
                    }
                }
                else
                {
                    _tailEditorLoopRange = null;
                }

                // tail editor amplitude nodes
                _tailEditorOriginalAmplitudeNodes = _timbre.OriginalDefaultAmplitudeNodes; // synthesize related
                _tailEditorAmplitudeNodes = _timbre.OriginalAmplitudeNodes;        // synthesize related

                // get synthesize mode
                _synthesizeEditorSynthesizeMode = _timbre.Mode;

                // horizontal ruler
                _tailEditorHRulerProperties.Minimum = 0;
                // need double sample size as symmetric wav data
                long wavDataSize = _wavFile.SampleDataLength / 2;
                // For example, a SampleDataLength of 88200 gives 44100 samples, so the ruler runs
                // from 0 to 44099.
                _tailEditorHRulerProperties.Maximum = wavDataSize - 1;
                _tailEditorHRulerProperties.StartValue = 0;
                // The ruler starts at value 0 with ratio 1, and both scrollbar bounds start at 0,
                // so each newly chosen timbre opens unscrolled.
                _tailEditorHRulerProperties.Ratio = 1;

                // set scroll bar
                _tailEditorHScrollbarMinimum = 0;
                _tailEditorHScrollbarMaximum = 0;

                // generate synthesize tail wav samples
                GenerateTailEditorSynthesizeSamples();

                // refresh selected range and current sample index , make sure the value is under maximum
                if (_tailEditorSelectedSampleRange != null)
                {
                    // A selection ending past the last tail sample is dropped and the cursor set
                    // to 0. Without a selection, only the cursor is clamped. For example, with
                    // 1000 samples, indexes up to 999 are kept.
                    if (_tailEditorSelectedSampleRange.End > _tailEditorSynthesizeSamples.Count - 1)
                    {
                        _tailEditorSelectedSampleRange = null;
                        _tailEditorCurrentSampleIndex = 0;
                    }
                }
                else
                {
                    if (_tailEditorCurrentSampleIndex > _tailEditorSynthesizeSamples.Count - 1)
                    {
                        _tailEditorCurrentSampleIndex = 0;
                    }
                }

                // refresh tail editor UI-Content
                this.GenerateTailEditorContent();

                // refresh tail editor information bar
                this.RefreshTailEditorInformation();
                #endregion // Tail Editor (public properties)

                #region Synthesize Editor (public properties)



                // LoopRange
                if (_timbre != null)
                {
                    if (_timbre.LoopRange != null)
                    {
                        _synthesizeEditorLoopRange = new Range(_timbre.LoopRange.Start, _timbre.LoopRange.End);
                    }
                    else
                    {
                        _synthesizeEditorLoopRange = null;
                    }
                }
                else
                {
                    _synthesizeEditorLoopRange = null;
                }

                // reset attack part , we need attack is from 0 to loop start
                if (_timbre.LoopRange != null)
                {
                    if (_timbre.AttackDecayRange != null)
                    {
                        if (_timbre.AttackDecayRange.End != _timbre.LoopRange.Start)
                        {
                            // Attack/decay must run from 0 to the loop start. A range ending
                            // elsewhere is replaced, a missing one is created only when the loop
                            // starts after 0, and with no loop the range is removed. The rule is
                            // written back to the timbre.
                            _timbre.AttackDecayRange = new Range(0, _timbre.LoopRange.Start);
                        }
                    }
                    else
                    {
                        if (_timbre.LoopRange.Start > 0)
                        {
                            _timbre.AttackDecayRange = new Range(0, _timbre.LoopRange.Start);
                        }
                    }
                }
                else
                {
                    _timbre.AttackDecayRange = null;
                }

                // The editor ranges are read after the attack/decay rule above, so they reflect
                // any range it just changed.
                _synthesizeEditorAttackDecayRange = _timbre.AttackDecayRange;
                _synthesizeEditorSustainRange = _timbre.SustainRange;
                _synthesizeEditorReleaseRange = _timbre.ReleaseRange;


                // synthesize editor amplitude nodes
                _synthesizeEditorOriginalAmplitudeNodes = _timbre.SynthesizeDefaultAmplitudeNodes; // synthesize related
                _synthesizeEditorAmplitudeNodes = _timbre.SynthesizeAmplitudeNodes;        // synthesize related


                // The synthesized length is rounded to whole samples. For example, 501 ms at 11025
                // Hz gives 5523.525, and adding 0.5 then casting gives 5524.
                _synthesizeSampleCount = (int)((_timbre.SynthesizeWavTime / 1000.0) * _wavFile.SampleRate + 0.5);


                // _pitchSection was cleared above, so here the timbre's SynthesizeWavTime sets the
                // count.
                if (_pitchSection != null)
                {
                    _synthesizeSampleCount = (int)((_pitchSection.SynthesizeWavTime / 1000.0) * _wavFile.SampleRate + 0.5);
                }
                else
                {
                    _synthesizeSampleCount = (int)((_timbre.SynthesizeWavTime / 1000.0) * _wavFile.SampleRate + 0.5);
                }




                // Both sample lists are rebuilt from the new source, ranges and nodes before the
                // ruler is set and the content drawn.
                GenerateSynthesizeEditorOriginalSamples();
                GenerateSynthesizeEditorSynthesizeSamples();

                _synthesizeEditorHRulerProperties.Minimum = 0;
                _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
                _synthesizeEditorHRulerProperties.StartValue = 0;
                _synthesizeEditorHRulerProperties.Ratio = 1;

                // set scroll bar
                _synthesizeEditorHScrollbarMinimum = 0;
                _synthesizeEditorHScrollbarMaximum = 0;

                // refresh selected range and current sample index , make sure the value is under maximum
                if (_synthesizeEditorSelectedSampleRange != null)
                {
                    // The synthesize editor's selection and cursor are clamped against the
                    // synthesized length, not the tail sample count.
                    if (_synthesizeEditorSelectedSampleRange.End > _synthesizeSampleCount - 1)
                    {
                        _synthesizeEditorSelectedSampleRange = null;
                        _synthesizeEditorCurrentSampleIndex = 0;
                    }
                }
                else
                {
                    if (_synthesizeEditorCurrentSampleIndex > _synthesizeSampleCount - 1)
                    {
                        _synthesizeEditorCurrentSampleIndex = 0;
                    }
                }

                this.GenerateSynthesizeEditorContent();
                this.RefreshSynthesizeEditorInformation();
                #endregion // Synthesize Editor (public properties)

                // other information
                this.InstrumentName = this._wavFile.Name;   // Instrument Name
                this.HasSource = true;                      // enable 'Synchronize' button
            }
            else
            {
                this.ClearAll();    // clear everything
            }

            // un-editable restriction

            if (_icSeries == IcSeries.NY5Plus)
            {
                // The as/is pattern yields false for a null or non-NY5Plus setting. Only a Lite
                // project under NY5Plus makes a timbre read-only.
                if (currentDemoSetting as Ny5PlusDemoSetting is Ny5PlusDemoSetting ny5PlusInstrument && ny5PlusInstrument.Type == ProjectType.Lite)
                {
                    if (_timbre != null)
                    {
                        this.CanEdit = false;
                    }
                }
            }
        }

        /// <summary>
        /// When user edit a pitch-section-file, 
        /// we need refresh EditArea and CanEdit property
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicatingService_EditPitchSection(object sender, EditPitchSectionEventArgs e)
        {
            // exit when edit nothing
            if (e.EditPitchSection == null) { return; }

            // Editing is enabled first, and Lite handling further down restricts only the release
            // path.
            this.CanEdit = true;

            // reset player
            TailEditorStopPlayer();
            _tailEditorIsPlaying = false;

            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;


            IDemoSetting currentDemoSetting = _projectService.GetCurrentDemoSetting();
            this.IcSeries = _projectService.GetIcSeries(currentDemoSetting);
            this.RaisePropertyChanged("SupportVibrato");

            if (e.EditPitchSection != null)
            {
                // refresh _wavFile , _timbre , _pitchSection

                if (_pitchSection != null)
                {
                    if (_pitchSection.SourceFile != null)
                    {
                        // The previous section's sample data is dropped. The empty-data check
                        // below reloads it when that section is chosen again.
                        _pitchSection.SourceFile.SampleData = null;
                        _pitchSection.SourceFile.Samples.Clear();
                    }
                }

                _pitchSection = e.EditPitchSection;
                if (_pitchSection != null)
                {
                    // Detaching before attaching keeps a single subscription when the same section
                    // is chosen again.
                    _pitchSection.PropertyChanged -= this._pitchSection_PropertyChanged;
                    _pitchSection.PropertyChanged += this._pitchSection_PropertyChanged;
                }
                // Clearing _timbre marks the pitch section as the edited object for the other
                // handlers, such as WavFileChanged.
                _timbre = null;

                // open source wav file from disk if SampleData is null
                if (_pitchSection.SourceFile.SampleData == null || _pitchSection.SourceFile.SampleData.Length == 0)
                {
                    // The wav is read from the file path only when its data is missing or empty.
                    // If OpenWavFile returns null, the source keeps no data.
                    WavFile wavFile = _projectService.OpenWavFile(_pitchSection.SourceFile.FilePath);
                    if (wavFile != null)
                    {
                        _pitchSection.SourceFile.SampleData = wavFile.SampleData;
                        _pitchSection.SourceFile.Samples = wavFile.Samples;
                    }
                }
                _wavFile = _pitchSection.SourceFile;

                // refresh properties

                #region Tail Editor (public properties)
                // LoopRange
                if (_pitchSection != null)
                {
                    if (_pitchSection.LoopRange != null)
                    {
                        _tailEditorLoopRange = new Range(_pitchSection.LoopRange.Start, _pitchSection.LoopRange.End);
                    }
                    else
                    {
                        _tailEditorLoopRange = null;
                    }
                }
                else
                {
                    _tailEditorLoopRange = null;
                }

                // amplitude nodes
                _tailEditorOriginalAmplitudeNodes = _pitchSection.OriginalDefaultAmplitudeNodes; // synthesize related
                _tailEditorAmplitudeNodes = _pitchSection.OriginalAmplitudeNodes;        // synthesize related

                // get synthesize mode
                _synthesizeEditorSynthesizeMode = _pitchSection.Mode;

                // horizontal ruler
                _tailEditorHRulerProperties.Minimum = 0;
                // need double sample size as symmetric wav data
                long wavDataSize = _wavFile.SampleDataLength / 2;
                // As with a timbre, the tail ruler's maximum is half of SampleDataLength, minus 1.
                _tailEditorHRulerProperties.Maximum = wavDataSize - 1;
                _tailEditorHRulerProperties.StartValue = 0;
                _tailEditorHRulerProperties.Ratio = 1;

                // set scroll bar
                _tailEditorHScrollbarMinimum = 0;
                _tailEditorHScrollbarMaximum = 0;

                // generate synthesize tail wav samples
                GenerateTailEditorSynthesizeSamples();

                // refresh selected range and current sample index , make sure the value is under maximum
                if (_tailEditorSelectedSampleRange != null)
                {
                    // The larger of Start and End is checked, so a range dragged from right to
                    // left is caught too. For example, Start 1200 and End 50 with 1000 samples are
                    // dropped, and the cursor goes to 0.
                    if (Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End) >= (_tailEditorSynthesizeSamples.Count))
                    {
                        _tailEditorSelectedSampleRange = null;
                        _tailEditorCurrentSampleIndex = 0;
                    }
                }
                else
                {
                    if (_tailEditorCurrentSampleIndex > _tailEditorSynthesizeSamples.Count - 1)
                    {
                        _tailEditorCurrentSampleIndex = 0;
                    }
                }

                // refresh tail editor UI-Content
                this.GenerateTailEditorContent();

                // refresh tail editor information bar
                this.RefreshTailEditorInformation();
                #endregion // Tail Editor (public properties)

                #region Synthesize Editor (public properties)

                // LoopRange
                if (_pitchSection != null)
                {
                    if (_pitchSection.LoopRange != null)
                    {
                        _synthesizeEditorLoopRange = new Range(_pitchSection.LoopRange.Start, _pitchSection.LoopRange.End);
                    }
                    else
                    {
                        _synthesizeEditorLoopRange = null;
                    }
                }
                else
                {
                    _synthesizeEditorLoopRange = null;
                }

                _synthesizeEditorOriginalAmplitudeNodes = _pitchSection.SynthesizeDefaultAmplitudeNodes; // synthesize related

                // for NY5+ Lite, we do not support path for nodes, we use env file path to load envnodes
                bool canEditRelease = true;
                // Under an NY5Plus Lite demo setting, the release path cannot be edited. The
                // envelope comes from the section's env file instead of from stored nodes.
                if (_icSeries == IcSeries.NY5Plus)
                {
                    if (currentDemoSetting as Ny5PlusDemoSetting is Ny5PlusDemoSetting ny5PlusInstrument)
                    {
                        if (ny5PlusInstrument.Type == ProjectType.Lite)
                        {
                            canEditRelease = false;
                        }
                    }
                }

                if (canEditRelease)
                {
                    // For editable sections, the attack/decay rule matches the timbre's: from 0 to
                    // the loop start when there is a loop, otherwise no range.
                    this.CanEditRelease = true;

                    // reset attack part , we need attack is from 0 to loop start
                    if (_pitchSection.LoopRange != null)
                    {
                        if (_pitchSection.AttackDecayRange != null)
                        {
                            if (_pitchSection.AttackDecayRange.End != _pitchSection.LoopRange.Start)
                            {
                                _pitchSection.AttackDecayRange = new Range(0, _pitchSection.LoopRange.Start);
                            }
                        }
                        else
                        {
                            if (_pitchSection.LoopRange.Start > 0)
                            {
                                _pitchSection.AttackDecayRange = new Range(0, _pitchSection.LoopRange.Start);
                            }
                        }
                    }
                    else
                    {
                        _pitchSection.AttackDecayRange = null;
                    }

                    _synthesizeEditorAmplitudeNodes = _pitchSection.SynthesizeAmplitudeNodes;       // synthesize related
                }
                else
                {
                    // cannot edit release path , we need read env-file and generate point
                    this.CanEditRelease = false;

                    // edit mode force to pencil
                    this.SynthesizeEditorMode = EditMode.Pencil;

                    // synthesize mode
                    _pitchSection.Mode = SynthesizeMode.TailOnly;

                    // clear editable node
                    _pitchSection.AttackDecayRange = null;
                    // A Lite section has no ADSR ranges. The mode is forced to TailOnly, editing
                    // is forced to pencil mode, and the ranges are cleared on the section itself,
                    // not only in the editor.
                    _pitchSection.SustainRange = null;
                    _pitchSection.ReleaseRange = null;

                    _synthesizeEditorAmplitudeNodes = _pitchSection.SynthesizeAmplitudeNodes;
                    // The section's node list is emptied in place and refilled from the env file.
                    // Without an env file it stays empty.
                    _synthesizeEditorAmplitudeNodes.Clear();                    // realtime

                    // read each point from env-file
                    if (_pitchSection.EnvFile != null)
                    {
                        foreach (EnvNode envNode in _pitchSection.EnvFile.EnvNodes)
                        {
                            // Each env node's percentage becomes a sample value and its ms becomes
                            // a sample index at the wav's rate.
                            int sampleValue = WavUtility.PercentageToSampleValue(envNode.Ordinate);

                            LineNode lineNode = new LineNode(
                             (double)WavUtility.MsToSampleIndex(envNode.Abscissa, _wavFile.SampleRate),
                             (double)sampleValue);

                            _synthesizeEditorAmplitudeNodes.Add(lineNode);
                        }
                    }
                }

                // The ranges are read after either branch, so Lite sections give null ranges here.
                _synthesizeEditorAttackDecayRange = _pitchSection.AttackDecayRange;
                _synthesizeEditorSustainRange = _pitchSection.SustainRange;
                _synthesizeEditorReleaseRange = _pitchSection.ReleaseRange;


                // _pitchSection is set in this handler, so the section's SynthesizeWavTime gives
                // the count.
                if (_pitchSection != null)
                {
                    _synthesizeSampleCount = (int)((_pitchSection.SynthesizeWavTime / 1000.0) * _wavFile.SampleRate + 0.5);
                }
                else
                {
                    _synthesizeSampleCount = (int)((_timbre.SynthesizeWavTime / 1000.0) * _wavFile.SampleRate + 0.5);
                }

                GenerateSynthesizeEditorOriginalSamples();
                GenerateSynthesizeEditorSynthesizeSamples();



                _synthesizeEditorHRulerProperties.Minimum = 0;
                _synthesizeEditorHRulerProperties.Maximum = _synthesizeSampleCount - 1;
                _synthesizeEditorHRulerProperties.StartValue = 0;
                _synthesizeEditorHRulerProperties.Ratio = 1;

                // set scroll bar
                _synthesizeEditorHScrollbarMinimum = 0;
                _synthesizeEditorHScrollbarMaximum = 0;

                // refresh selected range and current sample index , make sure the value is under maximum
                if (_synthesizeEditorSelectedSampleRange != null)
                {
                    // As in the tail editor, the larger end of the selection is checked against
                    // the synthesized length.
                    if (Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End) >= (_synthesizeSampleCount))
                    {
                        _synthesizeEditorSelectedSampleRange = null;
                        _synthesizeEditorCurrentSampleIndex = 0;
                    }
                }
                else
                {
                    if (_synthesizeEditorCurrentSampleIndex > _synthesizeSampleCount - 1)
                    {
                        _synthesizeEditorCurrentSampleIndex = 0;
                    }
                }

                this.GenerateSynthesizeEditorContent();
                this.RefreshSynthesizeEditorInformation();
                #endregion // Synthesize Editor (public properties)

                // other information
                this.InstrumentName = this._wavFile.Name;   // Instrument Name
                this.HasSource = true;                      // enable 'Synchronize' button
            }
            else
            {
                this.ClearAll();    // clear everything
            }
        }

        /// <summary>
        /// clear everything when application idle , execute when close idb-files
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicatingService_ClearAll(object sender, EventArgs e)
        {
            // reset player
            TailEditorStopPlayer();
            // Both players are stopped and their flags cleared before everything is cleared, then
            // editing is re-enabled.
            _tailEditorIsPlaying = false;

            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;

            IDemoSetting currentDemoSetting = _projectService.GetCurrentDemoSetting();
            // The series is refreshed so SupportVibrato and the Lite checks use the current demo
            // setting after the clear.
            this.IcSeries = _projectService.GetIcSeries(currentDemoSetting);
            this.RaisePropertyChanged("SupportVibrato");

            // clear everything
            this.ClearAll();

            // reset editable flag
            this.CanEdit = true;
        }

        /// <summary>
        /// Frame ProjectService_ProjectLoaded event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            // The series is updated only when the project has a current demo setting. CanEdit is
            // reset to true either way.
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                this.IcSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
                this.RaisePropertyChanged("SupportVibrato");
            }
            this.CanEdit = true;
        }

        /// <summary>
        /// Frame ProjectService_IcSeriesChanged event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectService_IcSeriesChanged(object sender, ProjectEventArgs e)
        {
            // The series is updated only when the project has a current demo setting. CanEdit is
            // reset to true before the Lite check.
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                this.IcSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
                this.RaisePropertyChanged("SupportVibrato");
            }
            this.CanEdit = true;

            // un-editable restriction
            if (_icSeries == IcSeries.NY5Plus)
            {
                // Switching to an NY5Plus Lite setting while a timbre is edited makes the editor
                // read-only. A pitch section stays editable.
                if (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting is Ny5PlusDemoSetting ny5PlusInstrument && ny5PlusInstrument.Type == ProjectType.Lite)
                {
                    if (_timbre != null)
                    {
                        this.CanEdit = false;
                    }
                }
            }
        }

        /// <summary>
        /// WavFile File Changed event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectService_WavFileChanged(object sender, EditWavFileEventArgs e)
        {
            // A pitch section takes precedence. The timbre's source is compared only when no pitch
            // section is edited.
            bool wavFileMath = false;

            if (_pitchSection != null)
            {
                if (_pitchSection.SourceFile.FilePath == e.EditWavFile.FilePath)
                {
                    wavFileMath = true;
                }
            }
            else if (_timbre != null)
            {
                if (_timbre.SourceFile.FilePath == e.EditWavFile.FilePath)
                {
                    wavFileMath = true;
                }
            }

            if (wavFileMath)
            {
                // The wav is reloaded only when the changed file is the source currently being
                // edited.
                this.ReloadWavFile2();
            }
        }
        #endregion // Event Handler
    }
}
