/*
 * Drives the instrument pane: the timbres and percussions of the current IDB as a tree, and the
 * audio and envelope source lists of the project. Selecting a patch hands it to the patch editor
 * through UiDataService.ChangePatch, and selecting an audio source hands it to the status bar
 * through ChangeAudio. The commands add patches, audio patches and envelopes to the current IDB,
 * rename patches, add audio and envelope source files, and edit the MIDI settings of the MIDI that
 * the mark editor shows. The tree is rebuilt whenever the project, the series, the current IDB or
 * its file changes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Nyquest.Audio.Core;
using QMelody.Ui.Enum;
using QMelody.Ui.Infomation.DialogInfo;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Model.TreeNode;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using QMelody.Ui.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// 樂器面板的 ViewModel
    /// </summary>
    public class InstrumentViewModel : ViewModelBase
    {
        #region [自定义字段]

        /// <summary>
        /// IDB 音色編號的個數
        /// </summary>
        private const int MaxPatchCount = 128;

        /// <summary>
        /// NY5B/5C 最多輸出的音軌數
        /// </summary>
        private const int MaxUsedTrackCount = 4;

        /// <summary>
        /// 新音色尾的預設包絡：步驟 256、更新間隔 8、速度 120
        /// </summary>
        private const int DefaultStep = 256;
        private const int DefaultInterval = 8;
        private const int DefaultTempo = 120;

        private IcSeries _icSeries;
        private IdbModel _currentIdb;
        private ITreeNode _selectNode;
        private AudioModel _selectAudio;
        private EnvelopeModel _selectEnvelope;
        private MidiModel _midiModel;
        private ObservableCollection<AbstractTreeNode> _nodes = new ObservableCollection<AbstractTreeNode>();

        private RelayCommand<RoutedPropertyChangedEventArgs<object>> _selectItemChangeCommand;
        private RelayCommand _addPatchCommand;
        private RelayCommand _addAudioPatchCommand;
        private RelayCommand _addEnvelopeCommand;
        private RelayCommand _renamePatchCommand;
        private RelayCommand _addAudioSourceCommand;
        private RelayCommand _addEnvelopeSourceCommand;
        private RelayCommand _midiSettingCommand;
        private RelayCommand _midiSettingListCommand;

        #endregion

        #region [构造函数]

        public InstrumentViewModel(UiDataService dataService)
        {
            DataService = dataService;
            DataService.ChangeProjectSource += DataService_ChangeProjectSource;
            DataService.ChangedIcSeries += DataService_ChangedIcSeries;
            DataService.CurrentIdbChanged += DataService_CurrentIdbChanged;
            DataService.ReloadedIdbEvent += DataService_ReloadedIdbEvent;
            DataService.ReloadedAudioSourceEvent += DataService_ReloadedAudioSourceEvent;
            DataService.ChangedMidi += DataService_ChangedMidi;
            DataService.RemoveMidiModels += DataService_RemoveMidiModels;
            Initialization();
        }

        #endregion

        #region [Event]

        private void DataService_ChangeProjectSource(object sender)
        {
            MidiModel = null;
            SelectAudio = null;
            SelectEnvelope = null;
            Initialization();
        }

        private void DataService_ChangedIcSeries(object sender, IcSeries ic)
        {
            Initialization();
        }

        private void DataService_CurrentIdbChanged(object sender, IdbModel idbModel)
        {
            Initialization();
        }

        /// <summary>
        /// A reloaded IDB holds new timbre and percussion collections, so the tree is rebuilt.
        /// </summary>
        private void DataService_ReloadedIdbEvent(object sender, IdbModel model, string message)
        {
            Initialization();
        }

        /// <summary>
        /// The status bar shows the selected source, so a reload of that source is handed on again.
        /// </summary>
        private void DataService_ReloadedAudioSourceEvent(object sender, AudioModel model, string message)
        {
            if (model != SelectAudio) return;
            DataService.ChangeAudio(this, model);
        }

        private void DataService_ChangedMidi(object sender, MidiModel midi)
        {
            MidiModel = midi;
        }

        private void DataService_RemoveMidiModels(object sender, List<MidiModel> midiModelList)
        {
            if (MidiModel != null && midiModelList.Contains(MidiModel)) MidiModel = null;
        }

        #endregion

        #region [Field]

        private UiDataService DataService { get; set; }

        private DialogService DialogService { get; set; } = new DialogService();

        public IcSeries IcSeries
        {
            get { return _icSeries; }
            set
            {
                _icSeries = value;
                RaisePropertyChanged("IcSeries");
            }
        }

        /// <summary>
        /// 目前的 IDB (IsCurrent)；沒有時為 null
        /// </summary>
        public IdbModel CurrentIdb
        {
            get { return _currentIdb; }
            set
            {
                _currentIdb = value;
                RaisePropertyChanged("CurrentIdb");
            }
        }

        /// <summary>
        /// 樂器樹：目前 IDB 的樂器與打擊樂
        /// </summary>
        public ObservableCollection<AbstractTreeNode> Nodes
        {
            get { return _nodes; }
            set
            {
                _nodes = value;
                RaisePropertyChanged("Nodes");
            }
        }

        /// <summary>
        /// 樂器樹中選擇的節點
        /// </summary>
        public ITreeNode SelectNode
        {
            get { return _selectNode; }
            set
            {
                _selectNode = value;
                RaisePropertyChanged("SelectNode");
            }
        }

        /// <summary>
        /// 專案的聲音來源檔案
        /// </summary>
        public ObservableCollection<AudioModel> AudioSource => DataService.AudioSource;

        /// <summary>
        /// 選擇的聲音來源；選擇時於狀態列顯示其資訊
        /// </summary>
        public AudioModel SelectAudio
        {
            get { return _selectAudio; }
            set
            {
                _selectAudio = value;
                RaisePropertyChanged("SelectAudio");
                DataService.ChangeAudio(this, value);
            }
        }

        /// <summary>
        /// 專案的包絡來源檔案
        /// </summary>
        public ObservableCollection<EnvelopeModel> EnvelopeSource => DataService.EnvelopeSource;

        public EnvelopeModel SelectEnvelope
        {
            get { return _selectEnvelope; }
            set
            {
                _selectEnvelope = value;
                RaisePropertyChanged("SelectEnvelope");
            }
        }

        /// <summary>
        /// 標記編輯區開啟的 MIDI；MIDI 設定的對象
        /// </summary>
        public MidiModel MidiModel
        {
            get { return _midiModel; }
            set
            {
                _midiModel = value;
                RaisePropertyChanged("MidiModel");
            }
        }

        #endregion

        #region [Command]

        public ICommand SelectItemChangeCommand
        {
            get { return _selectItemChangeCommand ?? (_selectItemChangeCommand = new RelayCommand<RoutedPropertyChangedEventArgs<object>>(SelectItemChanged)); }
        }

        public ICommand AddPatchCommand
        {
            get { return _addPatchCommand ?? (_addPatchCommand = new RelayCommand(AddPatch, CanAddPatch)); }
        }

        public ICommand AddAudioPatchCommand
        {
            get { return _addAudioPatchCommand ?? (_addAudioPatchCommand = new RelayCommand(AddAudioPatch, CanAddAudioPatch)); }
        }

        public ICommand AddEnvelopeCommand
        {
            get { return _addEnvelopeCommand ?? (_addEnvelopeCommand = new RelayCommand(AddEnvelope, CanAddEnvelope)); }
        }

        public ICommand RenamePatchCommand
        {
            get { return _renamePatchCommand ?? (_renamePatchCommand = new RelayCommand(RenamePatch, CanRenamePatch)); }
        }

        public ICommand AddAudioSourceCommand
        {
            get { return _addAudioSourceCommand ?? (_addAudioSourceCommand = new RelayCommand(AddAudioSource, CanAddSource)); }
        }

        public ICommand AddEnvelopeSourceCommand
        {
            get { return _addEnvelopeSourceCommand ?? (_addEnvelopeSourceCommand = new RelayCommand(AddEnvelopeSource, CanAddSource)); }
        }

        public ICommand MidiSettingCommand
        {
            get { return _midiSettingCommand ?? (_midiSettingCommand = new RelayCommand(MidiSetting, CanMidiSetting)); }
        }

        public ICommand MidiSettingListCommand
        {
            get { return _midiSettingListCommand ?? (_midiSettingListCommand = new RelayCommand(MidiSettingList, CanMidiSettingList)); }
        }

        #endregion

        #region [Method]

        /// <summary>
        /// Rebuilds the tree from the current IDB of the series: an Instruments branch over its
        /// timbres and a Percussions branch over its percussions. Without a current IDB the tree is
        /// empty.
        /// </summary>
        public void Initialization()
        {
            var dataService = DataService;
            IcSeries = dataService.IcSeries;
            CurrentIdb = dataService.IdbList?.FirstOrDefault(i => i.IsCurrent);
            SelectNode = null;
            Nodes.Clear();

            var idb = CurrentIdb;
            if (idb == null) return;

            var timbresRootNode = new TimbresRootNode { Children = idb.Timbres };
            var percussionRootNode = new PercussionRootNode { Children = idb.Percussion };
            Nodes.Add(timbresRootNode);
            Nodes.Add(percussionRootNode);
        }

        /// <summary>
        /// Every patch, sub-patch or audio patch that is selected goes to the patch editor; other
        /// nodes only change the selection.
        /// </summary>
        private void SelectItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            SelectNode = e.NewValue as ITreeNode;
            if (SelectNode is IPatch patch)
            {
                DataService.ChangePatch(this, patch);
            }
        }

        /// <summary>
        /// The list of patches that a new patch of the selected branch goes into.
        /// </summary>
        private ObservableCollection<PatchModel> GetSelectPatchList(out PatchType type)
        {
            type = PatchType.Timbre;
            var idb = CurrentIdb;
            if (idb == null) return null;

            switch (SelectNode)
            {
                case TimbresRootNode _:
                    type = PatchType.Timbre;
                    return idb.Timbres;
                case PercussionRootNode _:
                    type = PatchType.Percussion;
                    return idb.Percussion;
                case PatchModel patch:
                    type = patch.Type;
                    return patch.Type == PatchType.Percussion ? idb.Percussion : idb.Timbres;
                default:
                    return null;
            }
        }

        private bool CanAddPatch()
        {
            return IcSeries == IcSeries.Ny5B5C && GetSelectPatchList(out _) != null;
        }

        /// <summary>
        /// Offers the numbers that the branch does not use yet; the new patch is put in number order.
        /// </summary>
        private void AddPatch()
        {
            var patchList = GetSelectPatchList(out var type);
            if (patchList == null) return;

            var usedIndexList = patchList.Select(p => p.Id).ToList();
            var viewModel = new AddPatchViewModel(type, usedIndexList, MaxPatchCount);
            var result = DialogService.ShowDialog<AddPatchDialog>(this, viewModel);
            if (result != true) return;
            if (viewModel.SelectIndex < 0) return;
            if (patchList.Any(p => p.Id == viewModel.SelectIndex)) return;

            var patch = new PatchModel
            {
                Id = viewModel.SelectIndex,
                Name = viewModel.PatchName,
                Type = type
            };
            if (type == PatchType.Percussion)
                patch.SubPatchList = new ObservableCollection<AudioPatchModel>();
            else
                patch.SubPatchList = new ObservableCollection<SubPatchModel>();

            var index = patchList.TakeWhile(p => p.Id < patch.Id).Count();
            patchList.Insert(index, patch);
            IdbChanged();
        }

        private bool CanAddAudioPatch()
        {
            if (IcSeries != IcSeries.Ny5B5C || CurrentIdb == null) return false;
            switch (SelectNode)
            {
                case PatchModel _:
                    return true;
                case SubPatchModel subPatch:
                    return subPatch.Mode == SynthesizedMode.Head || subPatch.Mode == SynthesizedMode.Tail;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Makes an audio patch from an audio source. A percussion takes it directly; an instrument
        /// takes it as the tail of a new sub-patch; a sub-patch with only a head or only a tail
        /// takes it as the part it lacks.
        /// </summary>
        private void AddAudioPatch()
        {
            var viewModel = new AddAudioPatchViewModel { AudioCollection = DataService.AudioSource };
            var result = DialogService.ShowDialog<AddAudioPatchDialog>(this, viewModel);
            if (result != true) return;
            var audio = viewModel.SelectAudio;
            if (audio == null) return;

            switch (SelectNode)
            {
                case PatchModel patch when patch.Type == PatchType.Percussion:
                    {
                        var audioPatch = CreateAudioPatchModel(audio, PatchType.Percussion, SynthesizedMode.Head);
                        if (audioPatch == null || !(patch.SubPatchList is ObservableCollection<AudioPatchModel> audioList)) return;
                        audioPatch.Parent = patch;
                        audioList.Add(audioPatch);
                    }
                    break;
                case PatchModel patch:
                    {
                        var audioPatch = CreateAudioPatchModel(audio, PatchType.Timbre, SynthesizedMode.Tail);
                        if (audioPatch == null || !(patch.SubPatchList is ObservableCollection<SubPatchModel> subPatchList)) return;
                        var subPatch = new SubPatchModel
                        {
                            Name = Path.GetFileNameWithoutExtension(audio.FileName),
                            Type = PatchType.Timbre,
                            Children = new ObservableCollection<AudioPatchModel> { audioPatch },
                            Parent = patch
                        };
                        audioPatch.Parent = subPatch;
                        subPatchList.Add(subPatch);
                    }
                    break;
                case SubPatchModel subPatch:
                    {
                        var mode = subPatch.Mode == SynthesizedMode.Tail ? SynthesizedMode.Head : SynthesizedMode.Tail;
                        var audioPatch = CreateAudioPatchModel(audio, subPatch.Type, mode);
                        if (audioPatch == null || !(subPatch.Children is ObservableCollection<AudioPatchModel> audioList)) return;
                        audioPatch.Parent = subPatch;
                        audioList.Add(audioPatch);
                    }
                    break;
                default:
                    return;
            }

            IdbChanged();
        }

        /// <summary>
        /// An audio patch takes the samples and format of the source. An audio patch file (.nyw)
        /// also gives its pitches, factor and envelope; a wave file plays at its unity note only,
        /// and a tail made from it gets the default envelope.
        /// </summary>
        private AudioPatchModel CreateAudioPatchModel(AudioModel audio, PatchType type, SynthesizedMode mode)
        {
            if (!(audio.Source is AbstractRawAudioSource source)) return null;

            var samples = source.SampleDatas.ToList();
            var audioPatch = new AudioPatchModel
            {
                FileName = audio.FileName,
                SampleRate = source.Format.SamplesPerSecond,
                BitsPerSample = source.Format.BitsPerSample,
                SampleData = samples,
                Type = type,
                Mode = mode,
                Step = DefaultStep,
                Interval = DefaultInterval,
                Tempo = DefaultTempo
            };

            if (source is NywFile nyw)
            {
                var info = nyw.Info;
                audioPatch.BasePitch = info.BasePitch;
                audioPatch.MinPitch = info.MinPitch;
                audioPatch.MaxPitch = info.MaxPitch;
                audioPatch.Factor = info.Facotr;
                if (info.Envelope != null && info.Envelope.Count > 0)
                {
                    audioPatch.Step = info.Step;
                    audioPatch.Interval = info.Interval;
                    audioPatch.Tempo = info.Tempo;
                    audioPatch.EnvelopeCollection = new ObservableCollection<Point>(info.Envelope.Select(p => new Point(p.X, p.Y)));
                }
            }
            else
            {
                var basePitch = (source as WavFile)?.MidiUnityNote ?? 60;
                audioPatch.BasePitch = basePitch;
                audioPatch.MinPitch = basePitch;
                audioPatch.MaxPitch = basePitch;
            }

            if (mode == SynthesizedMode.Tail && audioPatch.EnvelopeCollection.Count <= 0)
            {
                var defineList = new List<Point> { new Point(0, 255), new Point(2000, 0) };
                var envelope = MidiUtils.CalculatorEnvelopeList(defineList, audioPatch.Step, audioPatch.Interval);
                audioPatch.EnvelopeCollection = new ObservableCollection<Point>(envelope);
            }

            audioPatch.RomSize = new IdbService().CountFactorRomSize(samples.Count * 2, audioPatch.Factor);
            return audioPatch;
        }

        /// <summary>
        /// The tail whose envelope the command replaces: the selected tail audio patch, or the
        /// tail of the selected sub-patch.
        /// </summary>
        private AudioPatchModel GetSelectTail()
        {
            switch (SelectNode)
            {
                case AudioPatchModel audioPatch when audioPatch.Mode == SynthesizedMode.Tail:
                    return audioPatch;
                case SubPatchModel subPatch:
                    return subPatch.GetAudioPatchModel(SynthesizedMode.Tail);
                default:
                    return null;
            }
        }

        private bool CanAddEnvelope()
        {
            return IcSeries == IcSeries.Ny5B5C && GetSelectTail() != null;
        }

        /// <summary>
        /// Gives the tail the points, tempo, step and interval of an envelope source. A new
        /// EnvelopeCollection is set, which the patch editor redraws from.
        /// </summary>
        private void AddEnvelope()
        {
            var tail = GetSelectTail();
            if (tail == null) return;

            var viewModel = new AddEnvelopeViewModel { EnvelopeCollection = DataService.EnvelopeSource };
            var result = DialogService.ShowDialog<AddEnvelopeDialog>(this, viewModel);
            if (result != true) return;
            var envelope = viewModel.SelectEnvelope;
            if (envelope == null || envelope.EnvelopeList.Count <= 0) return;

            tail.Tempo = envelope.Tempo;
            tail.Step = envelope.Step;
            tail.Interval = envelope.Interval;
            tail.EnvelopeCollection = new ObservableCollection<Point>(envelope.EnvelopeList);
            IdbChanged();
        }

        private bool CanRenamePatch()
        {
            return IcSeries == IcSeries.Ny5B5C && SelectNode is IPatch;
        }

        /// <summary>
        /// An empty name leaves the patch as it is.
        /// </summary>
        private void RenamePatch()
        {
            if (!(SelectNode is IPatch patch)) return;

            var viewModel = new RenameViewModel { PatchName = patch.Name };
            var result = DialogService.ShowDialog<RenameDialog>(this, viewModel);
            if (result != true) return;
            if (string.IsNullOrWhiteSpace(viewModel.PatchName)) return;
            if (viewModel.PatchName == patch.Name) return;

            patch.SetName(viewModel.PatchName);
            IdbChanged();
        }

        private bool CanAddSource()
        {
            return !string.IsNullOrEmpty(DataService.ProjectPath);
        }

        /// <summary>
        /// Adds wave and audio patch files to the project's audio sources; the files that cannot be
        /// added are listed in one message.
        /// </summary>
        private void AddAudioSource()
        {
            var openFileInfo = new OpenFileInfo
            {
                Filter = "Audio Files (*.wav;*.nyw)|*.wav;*.nyw",
                MultiSelect = true
            };
            if (!DialogService.OpenFileDialog(this, openFileInfo, out var paths)) return;
            if (paths == null || paths.Count <= 0) return;

            var isFine = false;
            var errorMessage = new Dictionary<string, string>();
            DataService.AddAudioSourceFiles((fine, msg) =>
            {
                isFine = fine;
                errorMessage = msg;
            }, this, paths);
            ShowErrorMessage(isFine, errorMessage);
        }

        /// <summary>
        /// Adds envelope files (.env) to the project's envelope sources; the files that cannot be
        /// added are listed in one message.
        /// </summary>
        private void AddEnvelopeSource()
        {
            var openFileInfo = new OpenFileInfo
            {
                Filter = "Envelope Files (*.env)|*.env",
                MultiSelect = true
            };
            if (!DialogService.OpenFileDialog(this, openFileInfo, out var paths)) return;
            if (paths == null || paths.Count <= 0) return;

            var isFine = false;
            var errorMessage = new Dictionary<string, string>();
            DataService.AddEnvelopeSourceFiles((fine, msg) =>
            {
                isFine = fine;
                errorMessage = msg;
            }, this, paths);
            ShowErrorMessage(isFine, errorMessage);
        }

        private void ShowErrorMessage(bool isFine, Dictionary<string, string> errorMessage)
        {
            if (isFine) return;
            if (errorMessage == null || errorMessage.Count <= 0) return;
            var title = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
            var message = string.Join(" \r\n", errorMessage.Values);
            DialogService.ShowMessageBox(this, message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private bool CanMidiSetting()
        {
            return IcSeries == IcSeries.Ny5B5C && MidiModel != null;
        }

        /// <summary>
        /// Edits the output channels and the tempo message of the MIDI in the mark editor. The
        /// first tracks, as many as the chosen channel count and at most four, are the output
        /// tracks.
        /// </summary>
        private void MidiSetting()
        {
            var midi = MidiModel;
            if (midi == null) return;

            var tracks = midi.TrackDataList.ToList();
            var viewModel = new MidiSettingDialogViewModel
            {
                TrackCount = (uint)tracks.Count,
                ChannelValue = tracks.Count(t => t.IsUsedTrack),
                IsInstMessage = true,
                IsTempoMessage = midi.IsTempoMessage
            };
            var result = DialogService.ShowDialog<MidiSettingDialog>(this, viewModel);
            if (result != true) return;

            midi.IsTempoMessage = viewModel.IsTempoMessage;
            var count = Math.Min(viewModel.ChannelValue, MaxUsedTrackCount);
            if (count > 0)
            {
                for (var i = 0; i < tracks.Count; i++)
                {
                    tracks[i].IsUsedTrack = i < count;
                }
            }

            DataService.ProjectDirty(this);
        }

        private bool CanMidiSettingList()
        {
            return DataService.MidiList.Count > 0;
        }

        /// <summary>
        /// The list edits the MIDI models directly; closing it with OK marks the project changed.
        /// </summary>
        private void MidiSettingList()
        {
            var viewModel = new MidiSettingListViewModel(DataService);
            var result = DialogService.ShowDialog<MidiSettingListDialog>(this, viewModel);
            if (result != true) return;
            DataService.ProjectDirty(this);
        }

        private void IdbChanged()
        {
            if (CurrentIdb != null) CurrentIdb.IsDirty = true;
            DataService.ProjectDirty(this);
        }

        #endregion
    }
}
