/*
 * Keeps the in-memory state of one open project: MIDI, IDB, audio and envelope models, plus a
 * setting model and an IDB collection for each IC series. It raises events so views can follow
 * changes to that state. Public methods add, remove, reload, reorder and export these models; most
 * first stop playback and then mark the project dirty, and every file added gets a
 * FileSystemWatcher whose events are forwarded. Projects open from .mpj, .spr or .mpj2 files and
 * are saved as .mpj2, which copies the MIDI and IDB files into the project folder. Two
 * BackgroundWorkers run encoding: one only converts, and the other also exports a demo .qc,
 * compiles it and hands the .bin to Q-Writer. Results come back through progress and completion
 * events.
 */
using GalaSoft.MvvmLight.Messaging;
using Nyquest.Audio;
using Nyquest.Audio.Core;
using Nyquest.Bin;
using Nyquest.Tools;
using Nyquest.Tools.QCode;
using Nyquest.Tools.QCode.BuildService;
using Nyquest.Tools.QWriter;
using QMelody.Ui.Data.Audio;
using QMelody.Ui.Data.Convert;
using QMelody.Ui.Data.Envelope;
using QMelody.Ui.Data.Idb;
using QMelody.Ui.Data.Midi;
using QMelody.Ui.Data.Track;
using QMelody.Ui.Data.Version;
using QMelody.Ui.Demo.Config;
using QMelody.Ui.Enum;
using QMelody.Ui.Encode;
using QMelody.Ui.Encode.Option;
using QMelody.Ui.Encode.Result;
using QMelody.Ui.Encode.Result.Midi;
using QMelody.Ui.File;
using QMelody.Ui.File.Envelope;
using QMelody.Ui.File.Mpj2Project;
using QMelody.Ui.File.MpjProject;
using QMelody.Ui.File.SprProject;
using QMelody.Ui.Infomation;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.File;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Model.Project;
using QMelody.Ui.Model.Track;
using QMelody.Ui.Model.TreeNode;
using QMelody.Ui.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Point = System.Windows.Point;

namespace QMelody.Ui.Service
{
	public class UiDataService
	{
		#region Private

		/// <summary>
		/// Build service shared with the rest of the application through
		/// Application.Current.Resources. It is fetched or created on the first download and reused
		/// afterwards.
		/// </summary>
		private QCodeBuildService _qCodeBuildService;
		
		/// <summary>
		/// Runs the full download pipeline (convert, export demo .qc, compile, write). Its progress
		/// and completion handlers turn the worker's results into this service's events.
		/// </summary>
		private BackgroundWorker _downloadBackgroundWorker;

		/// <summary>
		/// Last stage percentage reported by the download pipeline. Convert-message reports reuse
		/// it as their percentage.
		/// </summary>
		private double _downloadProgress;

		/// <summary>
		/// Share of the progress bar given to compilation. It is set to 100 minus the download
		/// progress once the demo is exported, which is 60 with the stages used here.
		/// </summary>
		private double _qcBuildProgress;

		/// <summary>
		/// Runs conversion only, without the demo export or compilation.
		/// </summary>
		private BackgroundWorker _convertBackgroundWorker;

		/// <summary>
		/// Stage percentage reported by the convert pipeline.
		/// </summary>
		private double _convertProgress;

		/// <summary>
		/// Holds one FileSystemWatcher per watched MIDI file. A watcher is matched back to a path
		/// by combining its Path and Filter.
		/// </summary>
		private List<FileSystemWatcher> MidiFileWatcherList { get; set; } = new List<FileSystemWatcher>();

		/// <summary>
		/// Watchers for IDB files, managed the same way as the MIDI list.
		/// </summary>
		private List<FileSystemWatcher> IdbFileWatcherList { get; set; } = new List<FileSystemWatcher>();
		private List<FileSystemWatcher> AudioFileWatcherList { get; set; } = new List<FileSystemWatcher>();
		private List<FileSystemWatcher> EnvelopeFileWatcherList { get; set; } = new List<FileSystemWatcher>();

		/// <summary>
		/// Text captured from the Q-Code console during a build. It is set only when the compiler
		/// reports OVER_ROM_SIZE, and it is shown when no .bin was produced.
		/// </summary>
		private string _qCodeBuildMessage = string.Empty;

		#endregion

		#region Event Handler Define

		/// <summary>
		/// Delegates for the events below. The sender is whatever object the caller passed, or this
		/// service for changes it starts itself.
		/// </summary>
		public delegate void ChangeProjectEventHandler(object sender);
		public delegate void AddMidiEventHandler(object sender, List<MidiModel> midiModelList);
		public delegate void RemoveMidiEventHandler(object sender, List<MidiModel> midiModelList);
		public delegate void AddIdbEventHandler(object sender, List<IdbModel> midiModelList);
		public delegate void RemoveIdbEventHandler(object sender, List<IdbModel> midiModelList);
		public delegate void CurrentIdbEventHandler(object sender, IdbModel idbModel);
		public delegate void ChangedIcSeriesEventHandler(object sender, IcSeries ic);
		public delegate void ChangedMidiEventHandler(object sender, MidiModel midi);
		public delegate void ChangedAudioEventHandler(object sender, AudioModel audio);
		public delegate void ChangedPatchEventHandler(object sender, IPatch patch);
		public delegate void ConvertDataEventHandler(object sender, bool isConvert);
		public delegate void ConvertMessageEventHandler(object sender, List<string> messageList);
		public delegate void ErrorMessageEventHandler(object sender, List<MessageResult> messageList);
		public delegate void BuildInformationEventHandler(object sender, List<AbstractMidiResult> midiResultList);
		public delegate void ChangedProjectTreeNodeEventHandler(object sender, ITreeNode node);
		public delegate void StopPlayAudioEventHandler(object sender, string functionName);
		public delegate void IsProjectDirtyEventHandler(object sender, bool isDirty);
		public delegate void ProjectSettingChangeEventHandler(object sender);
		public delegate void ReloadingMidiEventHandler(object sender, MidiModel model);
		public delegate void ReloadingIdbEventHandler(object sender, IdbModel model);
		public delegate void ReloadingAudioSourceEventHandler(object sender, AudioModel model);
		public delegate void ReloadingEnvelopeSourceEventHandler(object sender, EnvelopeModel model);
		public delegate void ReloadedMidiEventHandler(object sender, MidiModel model, string message);
		public delegate void ReloadedIdbEventHandler(object sender, IdbModel model, string message);
		public delegate void ReloadedAudioSourceEventHandler(object sender, AudioModel model, string message);
		public delegate void ReloadedEnvelopeSourceEventHandler(object sender, EnvelopeModel model, string message);
		public delegate void MidiWatcherEventHandler(object sender, FileSystemEventArgs fileSystemEventArgs);
		public delegate void IdbWatcherEventHandler(object sender, FileSystemEventArgs fileSystemEventArgs);
		public delegate void AudioWatcherEventHandler(object sender, FileSystemEventArgs fileSystemEventArgs);
		public delegate void EnvelopeWatcherEventHandler(object sender, FileSystemEventArgs fileSystemEventArgs);
		#endregion

		#region Event Handler
		//Change Project Event Handler
		public event ChangeProjectEventHandler ChangeProjectSource;
		//Add Midi Model Event Handler
		public event AddMidiEventHandler AddMidiModels;
		//Sub Midi Model Event Handler
		public event RemoveMidiEventHandler RemoveMidiModels;
		//Add Idb Model Event Handler
		public event AddIdbEventHandler AddIdbModels;
		//Remove Idb Model Event Handler
		public event RemoveIdbEventHandler RemoveIdbModels;
		//Current IDB Event Handler
		public event CurrentIdbEventHandler CurrentIdbChanged;
		//Changed IcSeries Event Handler
		public event ChangedIcSeriesEventHandler ChangedIcSeries;
		//Changed Midi Event Handler
		public event ChangedMidiEventHandler ChangedMidi;
		//Changed Audio Event Handler
		public event ChangedAudioEventHandler ChangedAudio;
		//Changed Patch Event Handler
		public event ChangedPatchEventHandler ChangedPatch;
		//Convert Data Event Handler
		public event ConvertDataEventHandler ConvertSource;
		//Convert Message Event Handler
		public event ConvertMessageEventHandler ConvertMessageChanged;
		//Convert Error Message Event Handler
		public event ErrorMessageEventHandler ConvertErrorMessageChanged;
		//Build Information Data Changed Event Handler
		public event BuildInformationEventHandler BuildInformationChanged;
		//Tree Node Changed Event Handler
		public event ChangedProjectTreeNodeEventHandler ChangedProjectTreeNode;
		//Stop Play Audio Event Handler
		public event StopPlayAudioEventHandler StopPlayAudioEvent;
		//Project Dirty Event Handler
		public event IsProjectDirtyEventHandler IsProjectDirtyEvent;
		//Project Setting Change Event Handler
		public event ProjectSettingChangeEventHandler ProjectSettingChangeEvent;
		//Encoding Qc Progress Changed Event Handler
		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
		//Qc File Builded Event Handler
		public event EventHandler<BuildQcEventArgs> QcFileBuilded;
		//Convert Progress Changed Event Handler
		public event EventHandler<ConvertEventArgs> ProjectConverted;
		//Reloading Midi Event Handler
		public event ReloadingMidiEventHandler ReloadingMidiEvent;
		//Reloading Idb Event Handler
		public event ReloadingIdbEventHandler ReloadingIdbEvent;
		//Reloading Audio Source Event Handler
		public event ReloadingAudioSourceEventHandler ReloadingAudioSourceEvent;
		//Reloading Envelope Source Event Handler
		public event ReloadingEnvelopeSourceEventHandler ReloadingEnvelopeSourceEvent;
		//Reloaded Midi Event Handler
		public event ReloadedMidiEventHandler ReloadedMidiEvent;
		//Reloaded Idb Event Handler
		public event ReloadedIdbEventHandler ReloadedIdbEvent;
		//Reloaded Audio Source Event Handler
		public event ReloadedAudioSourceEventHandler ReloadedAudioSourceEvent;
		//Reloaded Envelope Source Event Handler
		public event ReloadedEnvelopeSourceEventHandler ReloadedEnvelopeSourceEvent;
		//Change Midi File Watcher Event Handler
		public event MidiWatcherEventHandler MidiWatcherChanged;
		//Change Idb File Watcher Event Handler
		public event IdbWatcherEventHandler IdbWatcherChanged;
		//Change Envelope File Watcher Event Handler
		public event EnvelopeWatcherEventHandler EnvelopeWatcherChanged;
		//Change Audio File Watcher Event Handler
		public event MidiWatcherEventHandler AudioWatcherChanged;
		#endregion

		#region Public Properties

		/// <summary>
		/// MIDI models in display order. MoveUpMidi and MoveDownMidi reorder it, and SaveProject
		/// writes that order.
		/// </summary>
		public ObservableCollection<MidiModel> MidiList { get; private set; } = new ObservableCollection<MidiModel>();

		/// <summary>
		/// IDB collection of the active IC series. It is the same instance stored in IdbDictionary
		/// for that series, and it is reassigned when the series changes or a project is created or
		/// opened.
		/// </summary>
		public ObservableCollection<IdbModel> IdbList { get; private set; } = new ObservableCollection<IdbModel>();

		/// <summary>
		/// Audio source models. Each model added gets its own watcher.
		/// </summary>
		public ObservableCollection<AudioModel> AudioSource { get; private set; } = new ObservableCollection<AudioModel>();

		public ObservableCollection<EnvelopeModel> EnvelopeSource { get; private set; } = new ObservableCollection<EnvelopeModel>();

		/// <summary>
		/// One setting model per IC series, created on first use by ChangeIcSeries, by new-project
		/// creation or by project opening. CreativeProjectSetting returns null for any series other
		/// than Ny5B5C, and that null is stored as well.
		/// </summary>
		public Dictionary<IcSeries, IProjectSettingModel> ProjectSettingDictionary { get; private set; } = new Dictionary<IcSeries, IProjectSettingModel>();

		/// <summary>
		/// IDB collections keyed by IC series. SaveProject writes every entry, not only the active
		/// one.
		/// </summary>
		public Dictionary<IcSeries, ObservableCollection<IdbModel>> IdbDictionary { get; private set; } = new Dictionary<IcSeries, ObservableCollection<IdbModel>>();

		/// <summary>
		/// Full path of the .mpj2 file, empty after ClearAllData. ProjectName and ProjectDir are
		/// derived from it.
		/// </summary>
		public string ProjectPath { get; private set; }

		/// <summary>
		/// Example: "C:\Work\Song\Song.mpj2" gives "Song". With no path the result is an empty
		/// string.
		/// </summary>
		public string ProjectName
		{
			get
			{
				if (!string.IsNullOrEmpty(ProjectPath))
				{
					return Path.GetFileNameWithoutExtension(ProjectPath);
				}

				return string.Empty;
			}
		}

		/// <summary>
		/// The same example gives "C:\Work\Song". With no path it is empty, so paths built from it
		/// start with the separator.
		/// </summary>
		public string ProjectDir
		{
			get
			{
				if (!string.IsNullOrEmpty(ProjectPath))
				{
					return Path.GetDirectoryName(ProjectPath);
				}

				return string.Empty;
			}
		}

		/// <summary>
		/// Setting of the active series, always taken from ProjectSettingDictionary.
		/// </summary>
		public IProjectSettingModel ProjectSetting { get; private set; }

		/// <summary>
		/// Is dirty flag
		/// </summary>
		public bool IsProjectDirty { get; private set; } = true;

		/// <summary>
		/// Current IC Serise
		/// </summary>
		public IcSeries IcSeries { get; private set; } = IcSeries.Ny5B5C;

		#endregion
		#region Construct
		/// <summary>
		/// Both workers report progress. Their ProgressChanged and RunWorkerCompleted handlers run
		/// on the thread that called RunWorkerAsync when that thread has a synchronization context,
		/// such as the WPF dispatcher.
		/// </summary>
		public UiDataService()
		{
			_convertBackgroundWorker = new BackgroundWorker();
			_convertBackgroundWorker.WorkerReportsProgress = true;
			_convertBackgroundWorker.DoWork += ConvertBackgroundWorker_DoWork;
			_convertBackgroundWorker.ProgressChanged += ConvertBackgroundWorker_ProgressChanged;
			_convertBackgroundWorker.RunWorkerCompleted += ConvertBackgroundWorker_RunWorkerCompleted;

			_downloadBackgroundWorker = new BackgroundWorker();
			_downloadBackgroundWorker.WorkerReportsProgress = true;
			_downloadBackgroundWorker.DoWork += DownloadBackgroundWorker_DoWork;
			_downloadBackgroundWorker.ProgressChanged += DownloadBackgroundWorker_ProgressChanged;
			_downloadBackgroundWorker.RunWorkerCompleted += DownloadBackgroundWorker_RunWorkerCompleted;
		}

		#endregion

		#region Basic Process

		/// <summary>
		/// Raised before a reload starts. The matching Reloaded event follows, carrying the reload
		/// message, once the reload call has returned.
		/// </summary>
		private void MidiReloading(object sender, MidiModel model)
		{
			ReloadingMidiEvent?.Invoke(sender, model);
		}

		private void IdbReloading(object sender, IdbModel model)
		{
			ReloadingIdbEvent?.Invoke(sender, model);
		}

		private void AudioSourceReloading(object sender, AudioModel model)
		{
			ReloadingAudioSourceEvent?.Invoke(sender, model);
		}

		private void EnvelopeSourceReloading(object sender, EnvelopeModel model)
		{
			ReloadingEnvelopeSourceEvent?.Invoke(sender, model);
		}

		private void MidiReloaded(object sender, MidiModel model, string message)
		{
			ReloadedMidiEvent?.Invoke(sender, model, message);
		}

		private void IdbReloaded(object sender, IdbModel model, string message)
		{
			ReloadedIdbEvent?.Invoke(sender, model, message);
		}

		private void AudioSourceReloaded(object sender, AudioModel model, string message)
		{
			ReloadedAudioSourceEvent?.Invoke(sender, model, message);
		}

		private void EnvelopeSourceReloaded(object sender, EnvelopeModel model, string message)
		{
			ReloadedEnvelopeSourceEvent?.Invoke(sender, model, message);
		}

		private void ProjectSettingChange(object sender)
		{
			ProjectSettingChangeEvent?.Invoke(sender);
		}

		/// <summary>
		/// Besides ClearAllData, this is the only place that changes IsProjectDirty. The flag is
		/// set before the event is raised, so handlers read the new value.
		/// </summary>
		private void ProjectIsDirty(object sender, bool isDirty)
		{
			IsProjectDirty = isDirty;
			IsProjectDirtyEvent?.Invoke(sender, isDirty);
		}

		private void StopPlayAudio(object sender, string functionName)
		{
			StopPlayAudioEvent?.Invoke(sender, functionName);
		}

		private void BuildInformationDataChanged(object sender, List<AbstractMidiResult> midiResultList)
		{
			BuildInformationChanged?.Invoke(sender, midiResultList);
		}
		
		private void ConvertErrorMessage(object sender, List<MessageResult> messageList)
		{
			ConvertErrorMessageChanged?.Invoke(sender, messageList);
		}

		private void ConvertMessage(object sender, List<string> messageList)
		{
			ConvertMessageChanged?.Invoke(sender, messageList);
		}

		private void ConvertFinish(object sender, bool isConvert)
		{
			ConvertSource?.Invoke(sender, isConvert);
		}

		private void MidiChanged(object sender, MidiModel midi)
		{
			ChangedMidi?.Invoke(sender, midi);
		}

		private void AudioChanged(object sender, AudioModel audio)
		{
			ChangedAudio?.Invoke(sender, audio);
		}

		private void PatchChanged(object sender, IPatch patch)
		{
			ChangedPatch?.Invoke(sender, patch);
		}

		/// <summary>
		/// The series is stored before the event is raised, so handlers already see IcSeries
		/// updated.
		/// </summary>
		private void IcSeriesChanged(object sender, IcSeries ic)
		{
			IcSeries = ic;
			ChangedIcSeries?.Invoke(sender, ic);
		}

		private void ChangeProjectSourceData(object sender)
		{
			ChangeProjectSource?.Invoke(sender);
		}

		private void ChangedProjectNode(object sender, ITreeNode node)
		{
			ChangedProjectTreeNode?.Invoke(sender, node);
		}

		/// <summary>
		/// IsDisplayTreeTrack depends on IcSeries at call time. While a project is opening,
		/// ClearAllData has already reset IcSeries to Ny5B5C. Each model also gets a watcher, and
		/// listeners get the whole list once, after all the adds.
		/// </summary>
		private void AddMidiModelFiles(object sender, List<MidiModel> midiModelList)
		{
			foreach (MidiModel m in midiModelList)
			{
				m.IsDisplayTreeTrack = IcSeries == IcSeries.Ny5B5C? true : false;
				MidiList.Add(m);
				AddMidiFileWatcher(m);
			}
			AddMidiModels?.Invoke(sender, midiModelList);
		}

		/// <summary>
		/// Removes the given model instances and their watchers, then raises RemoveMidiModels once
		/// with the whole list.
		/// </summary>
		private void RemoveMidiModelFiles(object sender, List<MidiModel> midiModelList)
		{
			foreach (MidiModel m in midiModelList)
			{
				MidiList.Remove(m);
				RemoveMidiFileWatcher(m);
			}
			RemoveMidiModels?.Invoke(sender, midiModelList);
		}

		/// <summary>
		/// Creates the series collection even for an empty list, so IdbDictionary has the key
		/// afterwards. The early return then skips the current-IDB check and the events. Example:
		/// opening a project whose IDB files all fail still leaves an empty collection for that
		/// series.
		/// </summary>
		private void AddIdbModelFiles(object sender, List<IdbModel> idbModelList, IcSeries icSeries)
		{
			IcSeries ic = icSeries;
			if (!IdbDictionary.ContainsKey(ic))
			{
				IdbDictionary.Add(ic, CreativeIdbModelCollection(ic));
			}

			if (idbModelList.Count <= 0)
			{
				return;
			}

			var idbList = IdbDictionary[ic];
			foreach (IdbModel m in idbModelList)
			{
				idbList.Add(m);
				AddIdbFileWatcher(m);
			}

			// Normalising after all the adds leaves exactly one current IDB whenever the list is
			// non-empty. CurrentIdbChanged is raised before AddIdbModels.
			IdbModel idbModel = CheckCurrentIdb(idbList);
			ChangedCurrentIdb(this, idbModel);

			AddIdbModels?.Invoke(sender, idbModelList);
		}

		/// <summary>
		/// Works on IdbList, the active series, whatever series the removed models came from.
		/// </summary>
		private void RemoveIdbModelFiles(object sender, List<IdbModel> idbModelList)
		{
			var idbList = IdbList;
			foreach (IdbModel m in idbModelList)
			{
				idbList.Remove(m);
				RemoveIdbFileWatcher(m);
			}

			IdbModel idbModel = CheckCurrentIdb(idbList);
			ChangedCurrentIdb(this, idbModel);

			RemoveIdbModels?.Invoke(sender, idbModelList);
		}

		private void AddAudioModelFiles(object sender, List<AudioModel> modelList)
		{
			// Raises no service event, unlike MIDI and IDB adds. Only the collection's own change
			// notifications announce the new models.
			var audioSource = AudioSource;
			foreach (AudioModel m in modelList)
			{
				audioSource.Add(m);
				AddAudioFileWatcher(m);
			}
		}

		private void RemoveAudioModelFiles(object sender, List<AudioModel> modelList)
		{
			var audioSource = AudioSource;
			foreach (AudioModel m in modelList)
			{
				audioSource.Remove(m);
				RemoveAudioFileWatcher(m);
			}
		}

		private void AddEnvelopeModelFiles(object sender, List<EnvelopeModel> modelList)
		{
			var envelopeSource = EnvelopeSource;
			foreach (EnvelopeModel m in modelList)
			{
				envelopeSource.Add(m);
				AddEnvelopeFileWatcher(m);
			}
		}

		private void RemoveEnvelopeModelFiles(object sender, List<EnvelopeModel> modelList)
		{
			var envelopeSource = EnvelopeSource;
			foreach (EnvelopeModel m in modelList)
			{
				envelopeSource.Remove(m);
				RemoveEnvelopeFileWatcher(m);
			}
		}
		
		/// <summary>
		/// Ensures at most one IDB is flagged current and returns it. Example: flags
		/// [false,false,false] make the first current; [false,true,true] keep the second and clear
		/// the third. An empty list returns null and changes nothing.
		/// </summary>
		private IdbModel CheckCurrentIdb(ObservableCollection<IdbModel> list)
		{
			var l = list;
			if (l.Count <= 0)
			{
				return null;
			}

			var currentIdbs = l.Where(i => i.IsCurrent).ToList();
			if (currentIdbs.Count <= 0)
			{
				var firstModel = l.FirstOrDefault();
				if (firstModel == null)
				{
					return null;
				}
				firstModel.IsCurrent = true;
				return firstModel;
			}
			else
			{
				var firstModel = currentIdbs.FirstOrDefault();
				foreach (IdbModel m in currentIdbs)
				{
					if (firstModel != m)
					{
						m.IsCurrent = false;
					}
				}
				return firstModel;
			}
		}

		private void ChangedCurrentIdb(object sender, IdbModel idbModel)
		{
			CurrentIdbChanged?.Invoke(sender, idbModel);
		}

		#endregion

		#region Reload Source File Method

		/// <summary>
		/// Finds the model by exact FilePath. If it is missing, the action gets the M0004 resource
		/// formatted with the path and no reload events are raised. Otherwise Reloading is raised,
		/// AudioService.ReloadMidiModel runs while its message is captured, Reloaded is raised with
		/// that message, and the action gets the service's success flag and message.
		/// </summary>
		public void ReloadMidiFile(Action<bool, string> action, object sender, string path)
		{
			StopPlayAudio(this, "ReloadMidiFile");
			ProjectDirty(this);
			var midiList = MidiList;
			MidiModel midiModel = midiList.FirstOrDefault(f => f.FilePath == path);
			string message = string.Empty;
			if (midiModel == null)
			{
				string notFindPath = ResourceHelp.GetResourceValue<string>(MessageType.M0004);
				message = string.Format(notFindPath, path);
				action.Invoke(false, message);
				return;
			}

			MidiReloading(sender, midiModel);
			AudioService audioService = new AudioService();
			bool isFine = audioService.ReloadMidiModel((m) =>
			{
				message = m;
			}, midiModel);
			MidiReloaded(sender, midiModel, message);

			action.Invoke(isFine, message);
		}

		/// <summary>
		/// Same sequence for IDB files. The lookup searches every series in IdbDictionary, not only
		/// the active one.
		/// </summary>
		public void ReloadIdbFile(Action<bool, string> action, object sender, string path)
		{
			StopPlayAudio(this, "ReloadIdbFile");
			ProjectDirty(this);
			var idbDictionary = IdbDictionary;
			IdbModel idbModel = GetIdbModel(idbDictionary, path);
			string message = string.Empty;
			if (idbModel == null)
			{
				string notFindPath = ResourceHelp.GetResourceValue<string>(MessageType.M0004);
				message = string.Format(notFindPath, path);
				action.Invoke(false, message);
				return;
			}

			IdbReloading(sender, idbModel);
			IdbService idbService = new IdbService();
			bool isFine = idbService.ReloadIdbModel((m) =>
			{
				message = m;
			}, idbModel);
			IdbReloaded(sender, idbModel, message);

			action.Invoke(isFine, message);
		}

		/// <summary>
		/// Same sequence for audio files. ToList takes a snapshot of the collection before the
		/// search.
		/// </summary>
		public void ReloadAudioSourceFile(Action<bool, string> action, object sender, string path)
		{
			StopPlayAudio(this, "ReloadAudioSourceFile");
			ProjectDirty(this);
			var audioSource = AudioSource;
			AudioModel audioModel = audioSource.ToList().FirstOrDefault(f => f.FilePath == path);
			string message = string.Empty;
			if (audioModel == null)
			{
				string notFindPath = ResourceHelp.GetResourceValue<string>(MessageType.M0004);
				message = string.Format(notFindPath, path);
				action.Invoke(false, message);
				return;
			}

			AudioSourceReloading(sender, audioModel);
			AudioService audioService = new AudioService();
			bool isFine = audioService.ReloadAudioModel((m) =>
			{
				message = m;
			}, audioModel);
			AudioSourceReloaded(sender, audioModel, message);

			action.Invoke(isFine, message);
		}

		/// <summary>
		/// Envelope files are reloaded by ReloadEnvelopeFile in this class rather than by a
		/// service.
		/// </summary>
		public void ReloadEnvelopeSourceFile(Action<bool, string> action, object sender, string path)
		{
			StopPlayAudio(this, "ReloadEnvelopeSourceFile");
			ProjectDirty(this);
			var envSource = EnvelopeSource;
			EnvelopeModel envelopeModel = envSource.ToList().FirstOrDefault(f => f.FilePath == path);
			string message = string.Empty;
			if (envelopeModel == null)
			{
				string notFindPath = ResourceHelp.GetResourceValue<string>(MessageType.M0004);
				message = string.Format(notFindPath, path);
				action.Invoke(false, message);
				return;
			}

			EnvelopeSourceReloading(sender, envelopeModel);
			bool isFine = ReloadEnvelopeFile((m) =>
			{
				message = m;
			}, envelopeModel);
			
			EnvelopeSourceReloaded(sender, envelopeModel, message);

			action.Invoke(isFine, message);
		}

		/// <summary>
		/// Any non-empty read message counts as failure, even if data was returned. On success it
		/// overwrites tempo, interval and step and replaces every point. The model and its
		/// EnvelopeList stay the same instances, so existing references keep seeing the data.
		/// </summary>
		private bool ReloadEnvelopeFile(Action<string> action, EnvelopeModel model)
		{
			ProjectDirty(this);
			string message = string.Empty;
			string path = model.FilePath;
			var envInfo = ReadEnvelopeFile((m) =>
			{
				message = m;
			}, path);
			if (envInfo == null || !string.IsNullOrEmpty(message))
			{
				action.Invoke(message);
				return false;
			}

			model.Tempo = envInfo.Tempo;
			model.Interval = envInfo.Interval;
			model.Step = envInfo.Step;
			model.EnvelopeList.Clear();
			foreach (Point p in envInfo.EnvelopeList)
			{
				model.EnvelopeList.Add(p);
			}

			action.Invoke(message);
			return true;
		}

		/// <summary>
		/// Returns the first model, across all series, whose path matches exactly and
		/// case-sensitively, or null. It stops scanning further series after the first hit.
		/// </summary>
		private IdbModel GetIdbModel(Dictionary<IcSeries, ObservableCollection<IdbModel>> idbDictionary, string path)
		{
			try
			{
				IdbModel model = null;
				foreach (var kv in idbDictionary)
				{
					foreach (IdbModel m in kv.Value)
					{
						if (m.FilePath == path)
						{
							model = m;
							break;
						}
					}
					if(model != null)
					{
						break;
					}
				}
				return model;
			}
			catch (Exception ex)
			{
				string errMsg = ex.Message;
				return null;
			}
		}

		#endregion

		#region Define Method

		#region Project Setting

		public void ChangeProjectSetting(object sender)
		{
			ProjectSettingChange(sender);
		}

		/// <summary>
		/// Clears IsCurrent on every entry of the passed list, not of IdbList, then sets it on the
		/// model. The model does not have to be in that list. The project is marked dirty
		/// afterwards.
		/// </summary>
		public void SetCurrentIdb(object sender, IdbModel model, IList<IdbModel> idbList)
		{
			StopPlayAudio(this, "SetCurrentIdb");

			foreach (IdbModel m in idbList)
			{
				if (m.IsCurrent)
				{
					m.IsCurrent = false;
				}
			}
			model.IsCurrent = true;
			ChangedCurrentIdb(sender, model);

			ProjectDirty(this);
		}

		/// <summary>
		/// Creates the setting and IDB collection for a series the project has not used yet, then
		/// switches ProjectSetting and IdbList to that series' entries. A series used before keeps
		/// its earlier setting and IDBs. Example: ProjectPath "C:\Work\Song\Song.mpj2" gives a new
		/// Ny5B5C setting the DestinationPath "C:\Work\Song\Song.md2".
		/// </summary>
		public void ChangeIcSeries(object sender, IcSeries icSeries)
		{
			StopPlayAudio(this, "ChangeIcSeries");
			var ic = icSeries;
			string projectDir = ProjectDir;
			string projectName = ProjectName;

			//Creative default project setting model
			if (!ProjectSettingDictionary.ContainsKey(ic))
			{
				IProjectSettingModel setting = CreativeProjectSetting(ic);
				if (ic == IcSeries.Ny5B5C)
				{
					((Ny5BcProjectSettingModel)setting).DestinationPath = $"{projectDir}{Path.DirectorySeparatorChar}{projectName}.md2";
				}
				ProjectSettingDictionary.Add(ic, setting);
				ProjectSetting = setting;
			}

			//Creative default idb model list
			if (!IdbDictionary.ContainsKey(ic))
			{
				var idbList = CreativeIdbModelCollection(ic);
				IdbDictionary.Add(ic, idbList);
			}

			ProjectSetting = ProjectSettingDictionary[ic];
			IdbList = IdbDictionary[ic];
			IcSeriesChanged(sender, ic);
			ProjectDirty(this);
		}

		/// <summary>
		/// Mutating methods call this. Only a successful save or open, or ClearAllData, clears the
		/// flag again.
		/// </summary>
		public void ProjectDirty(object sender)
		{
			ProjectIsDirty(sender, true);
		}

		public void ChangeProjectNode(object sender, ITreeNode node)
		{
			ChangedProjectNode(sender, node);
		}

		public void ChangeMidi(object sender, MidiModel midi)
		{
			MidiChanged(sender, midi);
		}

		public void ChangeAudio(object sender, AudioModel audio)
		{
			AudioChanged(sender, audio);
		}

		public void ChangePatch(object sender, IPatch patch)
		{
			PatchChanged(sender, patch);
		}


		#endregion

		#region Project
		
		/// <summary>
		/// Creates a project and saves it at once. The order matters: ClearAllData runs first, then
		/// ProjectPath is set so ProjectDir and ProjectName resolve for the destination path and
		/// new IDBs, then the IDB step runs, then SaveProject. Example: location "C:\Work" and name
		/// "Song" give "C:\Work\Song\Song.mpj2". The action can be called twice, once with the IDB
		/// outcome and once with the save outcome.
		/// </summary>
		public void CreativeNewProject(Action<bool, string> action, object sender, NewProjectInfo projectInfo)
		{
			StopPlayAudio(this, "CreativeNewProject");
			var info = projectInfo;

			ClearAllData();
			string projectPath = $"{Path.Combine(info.LocationPath, info.ProjectName)}{Path.DirectorySeparatorChar}{info.ProjectName}.mpj2";

			ProjectPath = projectPath;
			var setting = CreativeProjectSetting(info.IcSeries);
			if (info.IcSeries == IcSeries.Ny5B5C)
			{
				((Ny5BcProjectSettingModel)setting).DestinationPath = $"{ProjectDir}{Path.DirectorySeparatorChar}{ProjectName}.md2";
			}
			ProjectSettingDictionary.Add(info.IcSeries, setting);
			ProjectSetting = setting;
		
			var idbList = CreativeIdbModelCollection(info.IcSeries);
			IdbDictionary.Add(info.IcSeries, idbList);
			IdbList = idbList;

			// Runs before IcSeries is assigned. ClearAllData has already reset IcSeries to Ny5B5C.
			NewProjectAddIdb(action, info);

			IcSeries = info.IcSeries;
			ChangeProjectSourceData(sender);
			SaveProject(action, sender, projectPath);
		}

		/// <summary>
		/// Applies only to Ny5B5C; other series get no IDB and the action is not called here. An
		/// exception from any branch is reported as failure with its message. An IdbSource outside
		/// the three cases keeps the initial values and reports success with an empty message.
		/// </summary>
		private void NewProjectAddIdb(Action<bool, string> action, NewProjectInfo projectInfo)
		{
			var info = projectInfo;
			var isNotHaveError = true;
			string message = string.Empty;

			//Only Ny5Bc Ic Series
			if (info.IcSeries != IcSeries.Ny5B5C)
			{
				return;
			}

			try
			{
				switch (info.IdbSource)
				{
					case IdbSourceType.Default:       //Load IDB
						NewProjectLoadDefaultIdb((i, m) =>
						{
							isNotHaveError = i;
							message = m;
						}, info);
						break;
					case IdbSourceType.New:       //Add new IDB
						NewProjectAddNewIdb((i, m) =>
						{
							isNotHaveError = i;
							message = m;
						}, info);
						break;
					case IdbSourceType.Link:       //Link IDB
						NewProjectAddLinkIdb((i, m) =>
						{
							isNotHaveError = i;
							message = m;
						}, info);
						break;
				}
				action.Invoke(isNotHaveError, message);
			}
			catch (Exception ex)
			{
				action.Invoke(false, ex.Message);
			}
		}

		/// <summary>
		/// Puts the default IDB at "&lt;location&gt;\&lt;name&gt;\Instrument
		/// DataBase\GM_Timbre.idb". The folder is built from the info, which matches ProjectDir
		/// when LocationPath has no trailing separator.
		/// </summary>
		private void NewProjectLoadDefaultIdb(Action<bool, string> action, NewProjectInfo projectInfo)
		{
			var info = projectInfo;
			string projectDir = $"{info.LocationPath}{Path.DirectorySeparatorChar}{info.ProjectName}";
			CreateDefaultIdb(action, this, projectDir, info.IcSeries);
		}

		/// <summary>
		/// The result of CreateNewIdb is discarded and success is always reported. The IDB is named
		/// after the project and placed under ProjectDir, which is already set at this point.
		/// </summary>
		private void NewProjectAddNewIdb(Action<bool, string> action, NewProjectInfo projectInfo)
		{
			var info = projectInfo;
			CreateNewIdb((i, m) =>
			{
			}, this, info.ProjectName, info.IsCreateIdbList, info.IcSeries);
			action.Invoke(true, String.Empty);
		}

		/// <summary>
		/// Adds the IDB found at IdbPath through AddIdbFiles, and an empty IdbPath counts as
		/// success. On failure the first message in the error dictionary is reported. The
		/// SaveProject call that follows project creation exports every IDB into the project's
		/// Instrument DataBase folder.
		/// </summary>
		private void NewProjectAddLinkIdb(Action<bool, string> action, NewProjectInfo projectInfo)
		{
			bool isOpen = true;
			string errorMessages = string.Empty;
			var info = projectInfo;

			bool isFine = false;
			var errorMessage = new Dictionary<string, string>();
			if (!string.IsNullOrEmpty(info.IdbPath))
			{
				AddIdbFiles((i, e) =>
				{
					isFine = i;
					errorMessage = e;
				}, this, new List<string>() { info.IdbPath }, info.IcSeries);
				if (!isFine)
				{
					errorMessages = errorMessage.FirstOrDefault().Value;
					isOpen = false;
				}
			}

			action.Invoke(isOpen, errorMessages);
		}


		/// <summary>
		/// Only Ny5B5C has a setting model. Every other series gets null.
		/// </summary>
		private IProjectSettingModel CreativeProjectSetting(IcSeries ic)
		{
			if (ic == IcSeries.Ny5B5C)
			{ 
				return new Ny5BcProjectSettingModel();
			}

			return null;
		}

		/// <summary>
		/// Ignores the series and returns a new empty collection for every series.
		/// </summary>
		private ObservableCollection<IdbModel> CreativeIdbModelCollection(IcSeries ic)
		{
			return new ObservableCollection<IdbModel>();
		}

		/// <summary>
		/// Writes the project as .mpj2 at projectPath, with MIDI copies in a MIDI folder and IDB
		/// exports in "Instrument DataBase" beside the project file. Watchers stay off during the
		/// save, so files it writes raise no change events, and finally turns them back on. In
		/// export mode the model paths, ProjectPath and stored destination stay unchanged;
		/// otherwise they move to the saved copies. Any exception, including a failed IDB export,
		/// reports false with its message.
		/// </summary>
		public void SaveProject(Action<bool, string> action, object sender, string projectPath, bool isExportMode=false)
		{
			try
			{
				StopPlayAudio(this, "SaveProject");

				DisableAllFileWatcher();
				var midiList = MidiList.ToList();

				string projectDir = Path.GetDirectoryName(projectPath);
				DirectoryUtils.CreateDirectory(projectDir);
				string midiDir = $"{projectDir}{Path.DirectorySeparatorChar}MIDI";
				DirectoryUtils.CreateDirectory(midiDir);

				var savePathDictionary = new Dictionary<string, string>();
				foreach (MidiModel m in midiList)
				{
					string midiFileName = Path.GetFileName(m.FilePath);
					if (string.IsNullOrEmpty(midiFileName))
					{
						continue;
					}

					string savePath = Path.Combine(midiDir, midiFileName);
					// Name clashes are resolved case-insensitively by adding a counter that starts
					// at 2. Example: two "a.mid" from different folders become "MIDI\a.mid" and
					// "MIDI\a_2.mid", and a third "A.MID" becomes "MIDI\A_3.MID".
					for (int n = 2; savePathDictionary.Values.Any(p => string.Equals(p, savePath, StringComparison.OrdinalIgnoreCase)); n++)
					{
						savePath = Path.Combine(midiDir, $"{Path.GetFileNameWithoutExtension(midiFileName)}_{n}{Path.GetExtension(midiFileName)}");
					}
					((Nyquest.Audio.Midi.AbstractNyquestMidiFile)m.DataBase).SaveMidi(savePath);
					if (!isExportMode)
					{
						// Retargets the model and its watcher to the saved copy before the key is
						// recorded. The dictionary key is therefore the new path in normal mode
						// and the original path in export mode.
						ReplaceMidiFilePath(m, savePath, null);
					}
					savePathDictionary.Add(m.FilePath, savePath);
				}

				var midiModelList = MidiList.ToList();
				// Built from all models, not only checked ones, so unchecked MIDI files are saved
				// too. The check state is stored in IsSelected.
				List<MidiData> midiDatas = ConvertToMidiDataList(midiModelList, false);
				foreach (MidiData m in midiDatas)
				{
					// The key matches MidiData.FilePath because both were taken from the model's
					// FilePath at the same stage of the save.
					string saveMidiPath = savePathDictionary[m.FilePath];
					if (!string.IsNullOrEmpty(saveMidiPath))
					{
						m.FilePath = saveMidiPath;
					}
				}

				var audioDatas = new List<AudioData>();
				foreach (var audio in AudioSource.ToList())
				{
					AudioData data = new AudioData()
					{
						FilePath = audio.FilePath
					};
					audioDatas.Add(data);
				}

				var envelopeDatas = new List<EnvelopeData>();
				foreach (var audio in EnvelopeSource.ToList())
				{
					EnvelopeData data = new EnvelopeData()
					{
						FilePath = audio.FilePath
					};
					envelopeDatas.Add(data);
				}

				var idbDatas = new Dictionary<IcSeries, List<IdbData>>();
				foreach (KeyValuePair<IcSeries, ObservableCollection<IdbModel>> keyvalue in IdbDictionary)
				{
					IcSeries ic = keyvalue.Key;
					List<IdbModel> idbList = keyvalue.Value.ToList();
					// The same folder is used for every series.
					string idbDir = $"{projectDir}{Path.DirectorySeparatorChar}Instrument DataBase";
					DirectoryUtils.CreateDirectory(idbDir);
					List<IdbData> idbSaveList = new List<IdbData>();
					foreach (IdbModel m in idbList)
					{
						string idbFileName = Path.GetFileName(m.FilePath);
						if (string.IsNullOrEmpty(idbFileName))
						{
							continue;
						}

						string savePath = Path.Combine(idbDir, idbFileName);
						// The index passed to the IDB save is the model's position in its own
						// series list.
						int index = idbList.IndexOf(m);
						bool isFine = false;
						string errorMessage = string.Empty;
						ExportIdbFile((i, e) =>
						{
							isFine = i;
							errorMessage = e;
						}, this, index, m, savePath);

						if (isFine)
						{
							IdbData data = new IdbData()
							{
								FilePath = savePath,
								IsCurrent = m.IsCurrent
							};
							idbSaveList.Add(data);

							if (!isExportMode)
							{ 
								m.FilePath = savePath;
							}
						}
						else
						{
							// A single failed export aborts the whole save through the catch
							// below.
							throw new IOException(errorMessage);
						}
					}

					idbDatas.Add(ic, idbSaveList);
				}

				var projectSettings = ProjectSettingDictionary;
				var convertDatas = new List<IConvertData>();
				foreach (KeyValuePair<IcSeries, IProjectSettingModel> kv in projectSettings)
				{
					if (kv.Key == IcSeries.Ny5B5C)
					{
						if (kv.Value is Ny5BcProjectSettingModel model)
						{
							// Saving to a different path (compared case-insensitively) moves the
							// destination to the new project file with .md2. Example:
							// "D:\B\B.mpj2" gives "D:\B\B.md2". In export mode the existing
							// destination is stored unchanged.
							if(!isExportMode && ProjectPath.ToLower() != projectPath.ToLower())
							{
								model.DestinationPath = Path.ChangeExtension(projectPath, ".md2");
							}
							// Only Ny5B5C settings are written; a null setting stored for another
							// series fails the type test and is skipped.
							Ny5BcConvertData data = new Ny5BcConvertData()
							{
								IsAdSrSmooth = model.IsAdSrSmooth,
								TimeBase = model.TimeBase,
								DestinationPath = model.DestinationPath,
							};

							convertDatas.Add(data);
						}
					}
				}

				var resourceService = new ResourceService();
				var toolVersion = new VersionData()
				{
					Name = resourceService.GetTitle(),
					Version = resourceService.GetProductVersion()
				};

				var dllVersion = new VersionData()
				{
					Name = "QMelody.Ui",
					Version = new Version("1.01.0.2012")
				};

				// The stored IcSeries is the active one, while the settings and IDB lists include
				// every series used in this session.
				Mpj2FileInfo saveInfo = new Mpj2FileInfo()
				{
					FilePath = projectPath,
					IcSeries = IcSeries,
					ConvertInformation = convertDatas,
					MidiInformation = midiDatas,
					AudioInformation = audioDatas,
					EnvelopeInformation = envelopeDatas,
					IdbInformation = idbDatas,
					ToolVersion = toolVersion,
					DllVersion = dllVersion,
				};

				Mpj2File mpj2File = new Mpj2File();
				string message = string.Empty;
				bool isSave = mpj2File.Write((m) =>
				{
					message = m;
				}, saveInfo);

				// ProjectPath moves only on a successful normal save. The dirty flag is cleared on
				// any successful save, export mode included.
				if (isSave && !isExportMode)
				{
					ProjectPath = projectPath;
				}

				action.Invoke(isSave, message);
				if (isSave)
				{
					ProjectIsDirty(this, false);
				}
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				action.Invoke(false, message);
			}
			finally
			{
				EnableAllFileWatcher();
			}
		}

		/// <summary>
		/// Moves the MIDI file on disk, then points the model and its watcher at the new path. The
		/// watcher is muted during the move and re-enabled afterwards, even on failure. Any
		/// exception, such as File.Move finding the target already present, returns false with the
		/// model unchanged.
		/// </summary>
		public bool ReplaceMidiModelPath(MidiModel model, string filePath)
		{
			FileSystemWatcher fileSystemWatcher = SearchFileSystemWatcher(MidiFileWatcherList, model.FilePath);
			try
			{
				if (fileSystemWatcher != null)
				{
					fileSystemWatcher.EnableRaisingEvents = false;
				}
				System.IO.File.Move(model.FilePath, filePath);
				return ReplaceMidiFilePath(model, filePath, fileSystemWatcher);
			}
			catch (Exception ex)
			{
				string errMsg = ex.Message;
				return false;
			}
			finally
			{
				if (fileSystemWatcher != null)
				{
					fileSystemWatcher.EnableRaisingEvents = true;
				}
			}
		}

		/// <summary>
		/// When no watcher is passed, one is looked up by the model's current path. The watcher
		/// keeps its handlers and only changes Path and Filter, so later searches by the new path
		/// find it.
		/// </summary>
		private bool ReplaceMidiFilePath(MidiModel model, string filePath, FileSystemWatcher fileSystemWatcher)
		{
			try
			{
				FileSystemWatcher fsw = fileSystemWatcher ?? SearchFileSystemWatcher(MidiFileWatcherList, model.FilePath);
				if (fsw != null)
				{
					fsw.Path = Path.GetDirectoryName(filePath);
					fsw.Filter = Path.GetFileName(filePath);
				}
				
				model.FilePath = filePath;
				return true;
			}
			catch (Exception ex)
			{
				string errMsg = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Clears all state before reading, so a failed open leaves an empty project. The extension
		/// picks the reader, case-insensitively. The return value only says whether the file could
		/// be read; problems with its contents reach the caller through the action, and the dirty
		/// flag is still cleared.
		/// </summary>
		public bool OpenProject(Action<bool, List<string>> action, object sender, string projectPath)
		{
			StopPlayAudio(this, "OpenProject");
			string path = projectPath;
			ClearAllData();
			string extension = Path.GetExtension(path);
			var fileType = ConvertToProjectType(extension);
			bool isReadFine;
			switch (fileType)
			{
				case ProjectFileType.Mpj:
					isReadFine = OpenMpjProject(action, path);
					break;
				case ProjectFileType.Spr:
					isReadFine = OpenSprProject(action, path);
					break;
				case ProjectFileType.Mpj2:
					isReadFine = OpenMpj2Project(action, path);
					break;
				default:
					action.Invoke(false, new List<string>() { "Extension is not support" });
					isReadFine = false;
					break;
			}

			if (isReadFine)
			{
				ProjectIsDirty(this, false);
			}
			return isReadFine;
		}

		private bool OpenMpj2Project(Action<bool, List<string>> action, string projectPath)
		{
			ProjectFileType type = ProjectFileType.Mpj2;
			string path = projectPath;
			// GetProjectReaderWriter returns a reader for each of the three types dispatched here.
			IFile reader = GetProjectReaderWriter(type);
			string message = string.Empty;
			IFileInfo fileInfo = reader?.Read((m) =>
			{
				message = m;
			}, path);
			// Fails only when nothing was read and a message explains why. A null result without a
			// message continues, and ConvertToModel then reports the project as not supported.
			if (fileInfo == null && !string.IsNullOrEmpty(message))
			{
				action.Invoke(false, new List<string>() { message });
				return false;
			}

			// Set before conversion because the setting's destination path is built from
			// ProjectDir and ProjectName.
			ProjectPath = projectPath;
			ConvertToModel(action, fileInfo, type);

			return true;
		}

		private bool OpenMpjProject(Action<bool, List<string>> action, string projectPath)
		{
			ProjectFileType type = ProjectFileType.Mpj;
			string path = projectPath;
			IFile reader = GetProjectReaderWriter(type);
			string message = string.Empty;
			IFileInfo fileInfo = reader?.Read((m) =>
			{
				message = m;
			}, path);
			if (fileInfo == null && !string.IsNullOrEmpty(message))
			{
				action.Invoke(false, new List<string>() { message });
				return false;
			}

			// The project keeps the .mpj file's folder and name but takes the .mpj2 extension, so
			// the next save writes a new file beside the original. Example: "C:\A\x.mpj" becomes
			// "C:\A\x.mpj2".
			string sv = ConvertToProjectExtension(ProjectFileType.Mpj2);
			string p = Path.ChangeExtension(path, sv);

			ProjectPath = p;
			ConvertToModel(action, fileInfo, type);

			return true;
		}

		private bool OpenSprProject(Action<bool, List<string>> action, string projectPath)
		{
			ProjectFileType type = ProjectFileType.Spr;
			string path = projectPath;
			IFile reader = GetProjectReaderWriter(type);
			string message = string.Empty;
			IFileInfo fileInfo = reader?.Read((m) =>
			{
				message = m;
			}, path);
			if (fileInfo == null && !string.IsNullOrEmpty(message))
			{
				action.Invoke(false, new List<string>() { message });
				return false;
			}

			string sv = ConvertToProjectExtension(ProjectFileType.Mpj2);
			string projectPath2 = path;
			string projectName = Path.GetFileNameWithoutExtension(projectPath2);
			string projectDir = Path.GetDirectoryName(projectPath2);
			// Example: "C:\A\x.spr" gives a folder "C:\A\x" followed by a 14-digit timestamp,
			// containing "x.mpj2". The project is saved there at once, which exports its IDB files
			// into that new folder. The save result is discarded and the method still returns
			// true.
			string timeString = DateTime.Now.ToString("yyyyMMddHHmmss");
			projectPath2 = $"{projectDir}{Path.DirectorySeparatorChar}{projectName}{timeString}{Path.DirectorySeparatorChar}{projectName}{sv}";

			ProjectPath = projectPath2;
			ConvertToModel(action, fileInfo, type);

			bool isSave = false;
			string errorMessage = string.Empty;
			SaveProject((i, m) =>
			{
				isSave = i;
				errorMessage = m;
			}, this, projectPath2, false);

			return true;
		}

		/// <summary>
		/// Other types do nothing. OpenProject never passes one.
		/// </summary>
		private void ConvertToModel(Action<bool, List<string>> action, IFileInfo fileInfo, ProjectFileType projectType) 
		{
			switch (projectType)
			{
				case ProjectFileType.Mpj:
					ConvertMpjProjectToModel(action, fileInfo);
					break;
				case ProjectFileType.Mpj2:
					ConvertMpj2ProjectToModel(action, fileInfo);
					break;
				case ProjectFileType.Spr:
					ConvertSprProjectToModel(action, fileInfo);
					break;
			}
		}

		/// <summary>
		/// Rejects non-Mpj info and Ny5A projects. Builds the setting: the destination from the
		/// .mpj2 ProjectPath, IsAdDelay copied into IsAdSrSmooth, and TimeBase. It then adds the
		/// single instrument file as an IDB and loads the MIDI files with their tempo flags and
		/// channel counts. The errors of each step are joined with " \r\n" into one message per
		/// step, and success means no step produced one.
		/// </summary>
		private void ConvertMpjProjectToModel(Action<bool, List<string>> action, IFileInfo fileInfo)
		{
			if(!(fileInfo is MpjFileInfo info) || info.IcSeries == IcSeries.Ny5A)
			{
				action.Invoke(false, new List<string>() { "Project is not support." });
				return;
			}
			var projectName = ProjectName;
			var projectDir = ProjectDir;

			var setting = CreativeProjectSetting(info.IcSeries);
			if(info.IcSeries == IcSeries.Ny5B5C)
			{
				if(setting is Ny5BcProjectSettingModel ny5bcSetting)
				{
					ny5bcSetting.DestinationPath = $"{projectDir}{Path.DirectorySeparatorChar}{projectName}.md2";
					ny5bcSetting.IsAdSrSmooth = info.IsAdDelay;
					ny5bcSetting.TimeBase = info.TimeBase;
				}
			}
			List<string> messages = new List<string>();
			ProjectSettingDictionary.Add(info.IcSeries, setting);
			ProjectSetting = setting;

			var idbList = CreativeIdbModelCollection(info.IcSeries);
			IdbDictionary.Add(info.IcSeries, idbList);
			IdbList = idbList;

			if(!string.IsNullOrEmpty(info.InstrumentFilePath))
			{
				var errMessages = new Dictionary<string, string>();
				AddIdbFiles((i, e) => {
					errMessages = e;
				}, this, new List<string>() { info.InstrumentFilePath }, info.IcSeries);

				if(errMessages.Count > 0)
				{
					string vs = string.Join(" \r\n", errMessages.Values);
					messages.Add(vs);
				}
			}


			// All MIDI paths are converted together. Models are matched back to their settings by
			// exact FilePath, and a model with no match keeps its track flags.
			if(info.MidiList != null && info.MidiList.Count > 0)
			{
				var errMessages = new Dictionary<string, string>();
				var paths = new List<string>();
				foreach(MpjMidiSetting m in info.MidiList)
				{
					paths.Add(m.FilePath);
				}
				var midiList = GetMidiModelList((b, m) => {
					errMessages = m;
				}, paths);

				foreach (MidiModel m in midiList) {
					MpjMidiSetting midiSetting = null;
					foreach (MpjMidiSetting mm in info.MidiList)
					{
						if (m.FilePath == mm.FilePath)
						{
							midiSetting = mm;
							break;
						}
					}
					if (midiSetting != null)
					{
						m.IsTempoMessage = midiSetting.IsTempoMessage;
						// Channel counts above 4 are treated as 4, and a count of 4 keeps every
						// track's existing flag. Below 4, every track is cleared and the first cnt
						// in list order are marked used. Example: OutputChannel 2 on five tracks
						// marks the first two used and the other three unused. OutputChannel 0
						// marks none.
						int cnt = midiSetting.OutputChannel>4? 4: midiSetting.OutputChannel;
						var tracks = m.TrackDataList;
						if(cnt < 4)
						{
							foreach (TrackModel t in tracks)
							{
								t.IsUsedTrack = false;
							}
							int i = 1;
							foreach (TrackModel t in tracks)
							{ 
								if(i > cnt)
								{
									break;
								}
								t.IsUsedTrack = true;
								i++;
							}
						}
					}

				}

				AddMidiModelFiles(this, midiList);

				if(errMessages.Count > 0)
				{
					string vs = string.Join(" \r\n", errMessages.Values);
					messages.Add(vs);
				}
			}

			// The series and change events are raised only after all the data is in place.
			IcSeriesChanged(this, info.IcSeries);
			ChangeProjectSourceData(this);
			action.Invoke(messages.Count <= 0, messages);
		}

		/// <summary>
		/// Same pattern for .spr: an IDB list plus audio and envelope files, with no MIDI. Audio
		/// and envelope go through the same name checks as manual adds, so names with characters
		/// from U+4E00 to U+9FA5 or longer than 20 characters are reported, not loaded.
		/// </summary>
		private void ConvertSprProjectToModel(Action<bool, List<string>> action, IFileInfo fileInfo)
		{
			if (!(fileInfo is SprFileInfo info) || info.IcSeries == IcSeries.Ny5A)
			{
				action.Invoke(false, new List<string>() { "Project is not support." });
				return;
			}

			var projectName = ProjectName;
			var projectDir = ProjectDir;
			List<string> messages = new List<string>();
			var setting = CreativeProjectSetting(info.IcSeries);
			if (info.IcSeries == IcSeries.Ny5B5C)
			{
				if (setting is Ny5BcProjectSettingModel ny5bcSetting)
				{
					ny5bcSetting.DestinationPath = $"{projectDir}{Path.DirectorySeparatorChar}{projectName}.md2";
				}
			}

			ProjectSettingDictionary.Add(info.IcSeries, setting);
			ProjectSetting = setting;

			var idbList = CreativeIdbModelCollection(info.IcSeries);
			IdbDictionary.Add(info.IcSeries, idbList);
			IdbList = idbList;

			
			if (info.IdbList != null && info.IdbList.Count > 0)
			{
				//add idb list
				var errMessages = new Dictionary<string, string>();
				AddIdbFiles((i, e) => {
					errMessages = e;
				}, this, info.IdbList, info.IcSeries);

				if(errMessages.Count > 0)
				{
					string vs = string.Join(" \r\n", errMessages.Values);
					messages.Add(vs);
				}

			}

			if (info.AudioList != null && info.AudioList.Count > 0)
			{
				//add audio list
				var notSupPathList = new Dictionary<string, string>();
				AddAudioSourceFiles((b, m) => {
					notSupPathList = m;
				}, this, info.AudioList);

				if (notSupPathList.Count > 0)
				{
					string vs = string.Join(" \r\n", notSupPathList.Values);
					messages.Add(vs);
				}

			}

			if (info.EnvelopeList != null && info.EnvelopeList.Count > 0)
			{
				//add audio envelop list
				var notSupPathList = new Dictionary<string, string>();
				AddEnvelopeSourceFiles((b, m) => {
					notSupPathList = m;
				}, this, info.EnvelopeList);

				if (notSupPathList.Count > 0)
				{
					string vs = string.Join(" \r\n", notSupPathList.Values);
					messages.Add(vs);
				}

			}

			IcSeriesChanged(this, info.IcSeries);
			ChangeProjectSourceData(this);
			action.Invoke(messages.Count <= 0, messages);
		}


		/// <summary>
		/// Restores a .mpj2 project in this order: setting, MIDI with track and patch state, the
		/// IDB list of every stored series with its current IDB, then audio and envelope files. The
		/// errors of each step become one joined message. Ny5A and non-Mpj2 info are rejected
		/// before anything is added.
		/// </summary>
		private void ConvertMpj2ProjectToModel(Action<bool, List<string>> action, IFileInfo fileInfo)
		{
			if (!(fileInfo is Mpj2FileInfo info) || info.IcSeries == IcSeries.Ny5A)
			{
				action.Invoke(false, new List<string>() { "Project is not support." });
				return;
			}
			List<string> messages = new List<string>();
			var projectDir = ProjectDir;
			var projectName = ProjectName;

			var setting = OpenProjectSettingModel(info, projectDir, projectName);
			ProjectSettingDictionary.Add(info.IcSeries, setting);
			ProjectSetting = setting;

			var midiMessages = new Dictionary<string, string>();
			var midiList = OpenProjectMidiFile((m) => {
				midiMessages = m;
			}, info);

			if (midiList != null && midiList.Count > 0)
			{
				AddMidiModelFiles(this, midiList);
			}

			if(midiMessages.Count > 0)
			{
				string vs = string.Join(" \r\n", midiMessages.Values);
				messages.Add(vs);
			}

			if (info.IdbInformation != null && info.IdbInformation.Count > 0)
			{
				foreach(KeyValuePair<IcSeries, List<IdbData>> kv in info.IdbInformation)
				{
					IcSeries ic = kv.Key;
					var idbList = kv.Value;
					bool isAddFine = false;
					// 於此加入 Idb 檔案
					var filePaths = idbList.Select(i => i.FilePath).ToList();
					var errMessages = new Dictionary<string, string>();
					AddIdbFiles((b, m) => {
						isAddFine = b;
						errMessages = m;
					}, this, filePaths, ic);

					if (errMessages.Count > 0)
					{
						string vs = string.Join(" \r\n", errMessages.Values);
						messages.Add(vs);
					}
					
					// If no stored IDB is flagged current, currentData is null and the first
					// loaded model becomes current. Otherwise the model with the same path does.
					// SetCurrentIdb also marks the project dirty, which the successful open then
					// clears.
					IdbData currentData = idbList.FirstOrDefault(i => i.IsCurrent == true);
					// The key exists because AddIdbFiles always ends in AddIdbModelFiles, which
					// creates the series collection even when no file loaded.
					var idbModels = IdbDictionary[ic]?.ToList();
					if (idbModels != null)
					{
						IdbModel currentModel = null;
						foreach (IdbModel m in idbModels)
						{
							if (currentData == null || m.FilePath == currentData.FilePath)
							{
								currentModel = m;
								break;
							}
						}
						if (currentModel != null)
						{
							SetCurrentIdb(this, currentModel, idbModels);
						}
					}
				}
			}

			// Ensures the project's own series has a collection even when the file stored no IDBs
			// for it, so IdbList is never read from a missing key.
			if (!IdbDictionary.ContainsKey(info.IcSeries))
			{
				var idbList = CreativeIdbModelCollection(info.IcSeries);
				IdbDictionary.Add(info.IcSeries, idbList);
			}
			IdbList = IdbDictionary[info.IcSeries];

			// Audio and envelope paths go through AddAudioSourceFiles and AddEnvelopeSourceFiles,
			// so the same name and duplicate checks apply as for manual adds.
			bool isAudioFine = false;
			var notSupportAudioFile = new Dictionary<string, string>();
			var audioList = OpenProjectAudioSourceFile(info);
			if (audioList?.Count > 0)
			{
				AddAudioSourceFiles((i, d) => {
					isAudioFine = i;
					notSupportAudioFile = d;
				}, this, audioList);
			}

			if (notSupportAudioFile.Count > 0)
			{
				string vs = string.Join(" \r\n", notSupportAudioFile.Values);
				messages.Add(vs);
			}


			bool isEnvelopeFine = false;
			var notSupportEnvFile = new Dictionary<string, string>();
			var envList = OpenProjectEnvelopeSourceFile(info);
			if (envList?.Count > 0)
			{
				AddEnvelopeSourceFiles((i, d) => {
					isEnvelopeFine = i;
					notSupportEnvFile = d;
				}, this, envList);
			}

			if (notSupportEnvFile.Count > 0)
			{
				string vs = string.Join(" \r\n", notSupportEnvFile.Values);
				messages.Add(vs);
			}


			IcSeriesChanged(this, info.IcSeries);
			ChangeProjectSourceData(this);
			action.Invoke(messages.Count <= 0, messages);
		}

		/// <summary>
		/// DestinationPath is always rebuilt from the current project location, and the stored
		/// destination is not used. Only the first Ny5Bc convert entry supplies IsAdSrSmooth and
		/// TimeBase; without one, the new model's initial values stay.
		/// </summary>
		private IProjectSettingModel OpenProjectSettingModel(Mpj2FileInfo info, string projectDir, string projectName)
		{
			var setting = CreativeProjectSetting(info.IcSeries);
			if (info.IcSeries == IcSeries.Ny5B5C)
			{
				if (setting is Ny5BcProjectSettingModel ny5bcSetting)
				{
					Ny5BcConvertData convertData = null;
					foreach (IConvertData d in info.ConvertInformation)
					{
						if (d is Ny5BcConvertData data)
						{
							convertData = data;
							break;
						}
					}
					ny5bcSetting.DestinationPath = $"{projectDir}{Path.DirectorySeparatorChar}{projectName}.md2";
					if (convertData != null)
					{
						ny5bcSetting.IsAdSrSmooth = convertData.IsAdSrSmooth;
						ny5bcSetting.TimeBase = convertData.TimeBase;
					}
				}
			}

			return setting;
		}

		/// <summary>
		/// Always returns a list, which is empty when the project stores no audio.
		/// </summary>
		private List<string> OpenProjectAudioSourceFile(Mpj2FileInfo info)
		{
			if(info.AudioInformation == null || info.AudioInformation.Count <= 0)
			{
				return new List<string>();
			}

			var paths = new List<string>();
			foreach (AudioData d in info.AudioInformation)
			{
				paths.Add(d.FilePath);
			}

			return paths;
		}

		private List<string> OpenProjectEnvelopeSourceFile(Mpj2FileInfo info)
		{
			if (info.EnvelopeInformation == null || info.EnvelopeInformation.Count <= 0)
			{
				return new List<string>();
			}

			var paths = new List<string>();
			foreach (EnvelopeData d in info.EnvelopeInformation)
			{
				paths.Add(d.FilePath);
			}

			return paths;
		}
		
		/// <summary>
		/// Returns null, not an empty list, when the project stores no MIDI; the caller checks for
		/// that. Saved state is matched to models by exact path, so a model whose path differs from
		/// the stored one keeps its initial state.
		/// </summary>
		private List<MidiModel> OpenProjectMidiFile(Action<Dictionary<string, string>> action, Mpj2FileInfo info)
		{
			if (info.MidiInformation == null || info.MidiInformation.Count <= 0)
			{
				return null;
			}

			bool isFine = false;
			var errDictionary = new Dictionary<string, string>();
			var paths = new List<string>();
			foreach (MidiData d in info.MidiInformation)
			{
				paths.Add(d.FilePath);
			}
			var midiList = GetMidiModelList((b, m) => {
				isFine = b;
				errDictionary = m;
			}, paths);

			foreach (MidiModel m in midiList)
			{
				MidiData data = null;
				foreach (MidiData d in info.MidiInformation)
				{
					if (m.FilePath == d.FilePath)
					{
						data = d;
						break;
					}
				}
				if (data != null)
				{
					m.IsTempoMessage = data.IsTempoMessage;
					m.IsChecked = data.IsSelected;
					SettingTrackUsed(m, data);
					SettingPatchChangeList(m, data);
				}
			}

			action.Invoke(errDictionary);
			return midiList;
		}

		/// <summary>
		/// Applies the stored used-track indexes only when there are 1 to 4 of them and at least
		/// one matches a track Index; otherwise the flags stay as they are. Example: stored [0,2]
		/// on tracks indexed 0 to 3 marks 0 and 2 used and 1 and 3 unused. Stored [7] with no track
		/// 7 changes nothing.
		/// </summary>
		private void SettingTrackUsed(MidiModel midiModel, MidiData midiData)
		{
			List<TrackModel> modelList = midiModel.TrackDataList?.ToList();
			if (modelList == null || modelList.Count <= 0)
			{
				return;
			}
			var configData = midiData.TrackDataList?.FirstOrDefault(i => i is Ny5BcTrackConfigData);
			List<int> useModels = (configData as Ny5BcTrackConfigData)?.UsedTrackList;
			if (useModels == null || useModels.Count <= 0 || useModels.Count > 4)
			{
				return;
			}

			if(!modelList.Any(i => useModels.Contains(i.Index)))
			{
				return;
			}

			foreach (TrackModel t in modelList)
			{
				t.IsUsedTrack = false;
			}
			foreach (int index in useModels)
			{
				TrackModel temp = modelList.FirstOrDefault(t => t.Index == index);
				if (temp != null)
				{
					temp.IsUsedTrack = true;
				}
			}
		}

		/// <summary>
		/// For each stored track, each saved change is applied to the first patch on that track
		/// whose PatchId equals the original id. Changes for a missing track or patch are skipped.
		/// </summary>
		private void SettingPatchChangeList(MidiModel midiModel, MidiData midiData)
		{
			List<TrackModel> modelList = midiModel.TrackDataList?.ToList();
			if(modelList == null || modelList.Count <= 0)
			{
				return;
			}
			var configData = midiData.TrackDataList?.FirstOrDefault(i => i is Ny5BcTrackConfigData);
			Dictionary<int, List<TrackPatchData>> patchDatas = (configData as Ny5BcTrackConfigData)?.PatchDataList;
			if (patchDatas == null || patchDatas.Count <= 0)
			{
				return;
			}

			foreach(var kv in patchDatas) { 
				var trackIndex = kv.Key;
				TrackModel temp = modelList.FirstOrDefault(t=>t.Index == trackIndex);
				List<TrackPatchModel> tempPatchList = temp?.PatchCollection?.ToList();
				if (tempPatchList != null && tempPatchList.Count > 0)
				{
					foreach (TrackPatchData data in kv.Value)
					{
						foreach (TrackPatchModel m in tempPatchList)
						{
							if (m.PatchId == data.OriginalPatchId)
							{
								m.ChangedPatchId = data.ChangePatchId;
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null for UnKnow. The callers use a null-conditional Read, so they get no file
		/// info.
		/// </summary>
		private IFile GetProjectReaderWriter(ProjectFileType projectType)
		{
			switch (projectType)
			{
				case ProjectFileType.Mpj:
					return new MpjFile();
				case ProjectFileType.Spr:
					return new SprFile();
				case ProjectFileType.Mpj2:
					return new Mpj2File();
				default:
					return null;
			}
		}

		/// <summary>
		/// Case-insensitive. Example: ".MPJ2" gives Mpj2, while null or an unlisted extension gives
		/// UnKnow.
		/// </summary>
		public ProjectFileType ConvertToProjectType(string extension)
		{
			switch (extension?.ToLower())
			{
				case ".mpj":
					return ProjectFileType.Mpj;

				case ".spr":
					return ProjectFileType.Spr;

				case ".mpj2":
					return ProjectFileType.Mpj2;

				default:
					return ProjectFileType.UnKnow;
			}
		}

		public string ConvertToProjectExtension(ProjectFileType fileType)
		{
			switch (fileType)
			{
				case ProjectFileType.Mpj:
					return ".mpj";

				case ProjectFileType.Spr:
					return ".spr";

				case ProjectFileType.Mpj2:
					return ".mpj2";

				default:
					return string.Empty;
			}
		}

		public void CloseProject()
		{
			StopPlayAudio(this, "CloseProject");
			ClearAllData();
		}

		/// <summary>
		/// Clears the collections in place, keeping the same instances, then resets the path, the
		/// series (to Ny5B5C) and the dirty flag. It also disables and drops every watcher. The
		/// series dictionaries are emptied too, so the next open or new project must recreate their
		/// entries.
		/// </summary>
		public void ClearAllData()
		{
			MidiList?.Clear();
			IdbList?.Clear();
			AudioSource?.Clear();
			EnvelopeSource?.Clear();
			ProjectSettingDictionary?.Clear();
			IdbDictionary?.Clear();

			ProjectPath = string.Empty;
			IcSeries = IcSeries.Ny5B5C;
			IsProjectDirty = false;
			ClearAllFileWatcher();
		}
		#endregion

		#region Download Qc File

		/// <summary>
		/// Returns false when either worker is running and true only when both are idle.
		/// </summary>
		public bool BackgroundWorkerIsBusy()
		{
			bool isBusy = true;
			if (_convertBackgroundWorker.IsBusy || _downloadBackgroundWorker.IsBusy)
			{
				isBusy = false;
			}

			return isBusy;
		}

		/// <summary>
		/// Runs on the worker thread. The stages report 5, 10, 30, 35 and 40 percent, and
		/// compilation fills the rest. e.Result ends as either the BuildQcEventArgs (success or an
		/// early failure) or, when encoding returned an error, the MelodyEncodeResult itself. The
		/// completion handler tells the two apart by type.
		/// </summary>
		private void DownloadBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			_downloadProgress = 0.0f;
			_qcBuildProgress = 0.0f;

			var buildArgs = e.Argument as BuildQcEventArgs;
			_qCodeBuildMessage = string.Empty;
			EncodeConfig config = GetEncodeConfig();
			if (config == null)
			{
				buildArgs.Result = false;
				e.Result = buildArgs;
				return;
			}

			_downloadProgress = 5.0f;
			_downloadBackgroundWorker.ReportProgress((int)_downloadProgress);

			// For Ny5B5C, a current IDB is required and its sub-patch pitch ranges must not
			// overlap. Overlap messages are carried back in the args instead of raised as events.
			if (config.IcSeries == IcSeries.Ny5B5C)
			{
				IdbModel currentIdb = IdbList.FirstOrDefault(i => i.IsCurrent == true);
				if (currentIdb == null)
				{
					buildArgs.Result = false;
					e.Result = buildArgs;
					return;
				}

				if (IsPatchOverlap2(sender, currentIdb, out List<string> convertMsgs, out List<MessageResult> errorMsgs))
				{
					buildArgs.Result = false;
					buildArgs.ConvertMessages = convertMsgs;
					buildArgs.ErrorMessages = errorMsgs;
					e.Result = buildArgs;
					return;
				}
			}

			_downloadProgress = 10.0f;
			_downloadBackgroundWorker.ReportProgress((int)_downloadProgress);
			ConvertService convertService = new ConvertService();
			convertService.ConvertMessageEvent += ConvertService_ConvertMessageEvent;
			// ConvertService messages arrive on this worker thread and reach the UI through
			// ReportProgress in ConvertService_ConvertMessageEvent.
			MelodyEncodeResult result = convertService.Convert(config) as MelodyEncodeResult;

			_downloadProgress = 30.0f;
			// Passing the encode result as UserState lets the progress handler publish messages,
			// build information and ROM sizes before compilation starts.
			_downloadBackgroundWorker.ReportProgress((int)_downloadProgress, result);

			if (result.ResultType == ResultType.Error)
			{
				e.Result = result;
				return;
			}

			IDemoConfig demoConfig = GetDemoConfig(config);
			if (demoConfig == null)
			{
				buildArgs.Result = false;
				e.Result = buildArgs;
				return;
			}

			_downloadProgress = 35.0f;
			_downloadBackgroundWorker.ReportProgress((int)_downloadProgress);

			DemoService demoService = new DemoService();
			if (!demoService.Export(demoConfig))
			{
				string notFindPath = ResourceHelp.GetResourceValue<string>(MessageType.M0004);
				string message = string.Format(notFindPath, demoConfig.ProjectPath);
				buildArgs.Result = false;

				MessageResult messageResult = new MessageResult
				{
					ResultType = ResultType.Error,
					Message = message
				};
				buildArgs.ErrorMessages.Add(messageResult);

				e.Result = buildArgs;
				return;
			}
			// The exported .qc path is also the base for the .bin name checked after the build.
			buildArgs.QcFilePath = demoConfig.ProjectPath;
			_downloadProgress = 40.0f;
			// 100 - 40 = 60, so compiler progress is mapped onto the last 60 percent of the bar.
			_qcBuildProgress = 100.0f - _downloadProgress;
			_downloadBackgroundWorker.ReportProgress((int)_downloadProgress);


			IToolInfo toolInfo = ToolInfoManager.GetInfo(ToolId.QCode);
			if (toolInfo == null)
			{
				string notFindPath = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0011), "Q-Code");
				buildArgs.Result = false;

				MessageResult messageResult = new MessageResult
				{
					ResultType = ResultType.Error,
					Message = notFindPath
				};
				buildArgs.ErrorMessages.Add(messageResult);

				e.Result = buildArgs;
				return;
			}
			double toolInfoDuringTime = Convert.ToDouble(toolInfo.Version.MainVersion);
			// Deleting any old .bin first means the existence check after the build only sees
			// output from this run. Path.ChangeExtension adds the dot, so "Demo5B.qc" becomes
			// "Demo5B.bin".
			string buildedFilePath = Path.ChangeExtension(demoConfig.ProjectPath, "bin");
			FileUtility.DeleteFile(buildedFilePath);

			QCodeCompilerInvokeParameter qcodeCompileConfig = new QCodeCompilerInvokeParameter(buildArgs.QcFilePath)
			{
				ToolName = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.ProductName))
			};
			// Only the OVER_ROM_SIZE console message is kept; other console output is ignored
			// here.
			qcodeCompileConfig.Message += delegate (object s, QCodeConsoleMessage eveArgs)
			{
				if (eveArgs.MsgText == "OVER_ROM_SIZE")
				{
					_qCodeBuildMessage = "Over ROM Size.";
				}
			};
			qcodeCompileConfig.ProgressChange += QcConfig_ProgressChange;

			// The service is cached in application resources under its type name and reused for
			// every later build. Without a running WPF Application, the build is abandoned with
			// Result false.
			if (_qCodeBuildService == null)
			{
				if (System.Windows.Application.Current != null)
				{
					var key = nameof(QCodeBuildService);
					if (System.Windows.Application.Current.Resources.Contains(key))
					{
						_qCodeBuildService = (QCodeBuildService)System.Windows.Application.Current.Resources[key];
					}
					else
					{
						var temp = QCodeBuildService.GetInstance(toolInfo);
						System.Windows.Application.Current.Resources.Add(key, temp);
						_qCodeBuildService = temp;
					}
				}
				else
				{
					buildArgs.Result = false;
					_downloadBackgroundWorker.ReportProgress(100);
					e.Result = buildArgs;
					return;
				}
			}

			// A false Build result or an exception marks failure. The completion handler then
			// decides from Result and from whether the .bin exists.
			try
			{
				if (_qCodeBuildService != null)
				{
					if (!_qCodeBuildService.Build(qcodeCompileConfig))
					{
						buildArgs.Result = false;
					}
				}
				else
				{
					buildArgs.Result = false;
				}
			}
			catch (Exception ex)
			{
				string vv = ex.Message;
				buildArgs.Result = false;
			}

			_downloadBackgroundWorker.ReportProgress(100);
			e.Result = buildArgs;
		}


		/// <summary>
		/// Convert messages are reported at the current stage percentage, with the list as
		/// UserState.
		/// </summary>
		private void ConvertService_ConvertMessageEvent(object sender, List<string> messageList)
		{
			_downloadBackgroundWorker.ReportProgress((int)_downloadProgress, messageList);
		}

		/// <summary>
		/// Maps compiler progress onto the rest of the bar. Example: with _qcBuildProgress at 60,
		/// compiler progress 50 gives 0.5 × 60 + 40 = 70, and 100 gives 100.
		/// </summary>
		private void QcConfig_ProgressChange(object sender, Nyquest.Tools.Nyasm.NyasmConsoleProgress e)
		{
			double progress = e.Progress / 100.0f * _qcBuildProgress + (100.0f - _qcBuildProgress);
			_downloadBackgroundWorker.ReportProgress((int)progress);
		}

		/// <summary>
		/// A message list is forwarded only as convert messages and does not raise ProgressChanged.
		/// An encode result updates error messages, build information and ROM sizes, and then also
		/// raises ProgressChanged.
		/// </summary>
		private void DownloadBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState is List<string>)
			{
				List<string> messages = e.UserState as List<string>;
				ConvertMessage(this, messages);
				return;
			}
			else if (e.UserState is MelodyEncodeResult)
			{
				var encodeResult = e.UserState as MelodyEncodeResult;
				ConvertErrorMessage(sender, encodeResult.MessageResultList);
				BuildInformationDataChanged(sender, encodeResult.MidiResultList);
				UpdateMidiRomSize(encodeResult.MidiResultList);
			}
			ProgressChanged?.Invoke(this, e);
		}

		/// <summary>
		/// An encode error or a worker exception ends with a new failed args carrying M0021. A
		/// failed args publishes its messages and has its errors replaced by M0021. A build with no
		/// .bin reports the captured console text or M0012, and a missing Q-Writer reports M0011.
		/// Otherwise the .bin is passed to Q-Writer. Every path raises ConvertSource(false) and
		/// QcFileBuilded.
		/// </summary>
		private void DownloadBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			MelodyEncodeResult encodeResult = e.Error == null ? e.Result as MelodyEncodeResult : null;
			if (encodeResult != null)
			{
				ConvertErrorMessage(this, encodeResult.MessageResultList);
				BuildInformationDataChanged(this, encodeResult.MidiResultList);
				UpdateMidiRomSize(encodeResult.MidiResultList);
			}

			BuildQcEventArgs args = e.Error == null ? e.Result as BuildQcEventArgs : null;
			if (args != null)
			{
				if (!args.Result)
				{
					ConvertMessage(this, args.ConvertMessages);
					ConvertErrorMessage(this, args.ErrorMessages);
					ConvertFinish(sender, false);
					// After clearing, only the generic failure message stays in the event args;
					// the detailed errors were already sent through ConvertErrorMessageChanged.
					args.ErrorMessages.Clear();
					var message = ResourceHelp.GetResourceValue<string>(MessageType.M0021);
					MessageResult result = new MessageResult
					{
						ResultType = ResultType.Error,
						Message = message
					};
					args.ErrorMessages.Add(result);
					QcFileBuilded?.Invoke(this, args);
					return;
				}

				//Build File Path
				string buildFilePath = Path.ChangeExtension(args.QcFilePath, "bin");
				// The .bin must exist for the build to count as successful; a Build call that
				// returned true without producing one still fails here.
				if (!System.IO.File.Exists(buildFilePath))
				{
					ConvertFinish(sender, false);
					var message = _qCodeBuildMessage;

					if (string.IsNullOrEmpty(message))
					{
						message = ResourceHelp.GetResourceValue<string>(MessageType.M0012);
					}

					args.Result = false;
					MessageResult result = new MessageResult
					{
						ResultType = ResultType.Error,
						Message = message
					};
					args.ErrorMessages.Add(result);
					QcFileBuilded?.Invoke(this, args);
					return;
				}

				//寫入Qc 開發版本資訊
				try
				{
					var resService = new ResourceService();
					string toolVersionName = resService.GetNyquestLongProductName();
					// The .bin is passed as both source and target, so the tool name is written
					// into the same file. Any failure is ignored and the download continues.
					BinFileManager.AnnexationToolInformation(buildFilePath, buildFilePath, new string[] { toolVersionName });
				}
				catch (Exception ex)
				{
					string vv = ex.Message;
				}


				//驅動 QWriter 將編譯後檔案(*.bin) 寫入裝置
				if (!ToolInfoManager.TryGetInfo(ToolId.QWriter, out IToolInfo writerInfo))
				{
					ConvertFinish(sender, false);
					string errorMessage = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0011), "Q-Writer");
					args.Result = false;

					MessageResult result = new MessageResult
					{
						ResultType = ResultType.Error,
						Message = errorMessage
					};
					args.ErrorMessages.Add(result);

					QcFileBuilded?.Invoke(this, args);
					return;
				}

				// Q-Writer opens with its dialog and the current UI culture. After it is invoked,
				// the handler finishes with args.Result as the worker left it.
				QWriterInvokeParameter writerConfig = new QWriterInvokeParameter(buildFilePath, Thread.CurrentThread.CurrentUICulture)
				{
					ShowDialog = true
				};

				writerInfo.Invoke(writerConfig);

			}
			ConvertFinish(sender, false);
			if (args == null)
			{
				args = new BuildQcEventArgs();
				if (encodeResult == null || encodeResult.ResultType == ResultType.Error)
				{
					args.Result = false;

					var message = ResourceHelp.GetResourceValue<string>(MessageType.M0021);
					MessageResult result = new MessageResult
					{
						ResultType = ResultType.Error,
						Message = message
					};
					args.ErrorMessages.Add(result);
				}
			}

			QcFileBuilded?.Invoke(this, args);
		}

		/// <summary>
		/// Only the download worker is checked; a running conversion does not block a download.
		/// </summary>
		public bool CanDownload()
		{
			if (_downloadBackgroundWorker.IsBusy)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Raises ConvertSource(true) before starting; the completion handler raises it again with
		/// false. If the worker is already running, RunWorkerAsync throws
		/// InvalidOperationException, which is caught here.
		/// </summary>
		public void Download(Action<bool, string> action, object sender)
		{
			try
			{
				StopPlayAudio(this, "Download");
				ConvertFinish(sender, true);
				BuildQcEventArgs args = new BuildQcEventArgs();

				_downloadBackgroundWorker.RunWorkerAsync(args);
			}
			catch (Exception ex)
			{
				string message = ex.Message;
			}
		}

		/// <summary>
		/// Only Ny5B5C has a demo configuration. Other series return null, and the download stops
		/// with Result false.
		/// </summary>
		private IDemoConfig GetDemoConfig(EncodeConfig encodeConfig)
		{
			var config = encodeConfig;
			if (config.IcSeries == IcSeries.Ny5B5C)
			{
				return GetNy5BcDemoConfig(config);
			}

			return null;
		}

		private Ny5ADemoConfig GetNy5ADemoConfig(EncodeConfig encodeConfig)
		{
			var config = encodeConfig;
			return new Ny5ADemoConfig()
			{
				ProjectPath = $"{config.ProjectDir}{Path.DirectorySeparatorChar}Demo5AA.qc"
			};
		}

		/// <summary>
		/// Requires Ny5Bc options holding Ny5Bc convert data. The demo goes to
		/// "&lt;ProjectDir&gt;\Demo5B.qc", takes the selected MIDI list, and uses the .md2
		/// destination as MdbFilePath.
		/// </summary>
		private Ny5BcDemoConfig GetNy5BcDemoConfig(EncodeConfig encodeConfig)
		{
			var config = encodeConfig;
			if (!(config.Option is Ny5BcEncodeOption option))
			{
				return null;
			}

			Ny5BcConvertData data = option.ConvertData as Ny5BcConvertData;
			if (data == null)
			{
				return null;
			}

			return new Ny5BcDemoConfig()
			{
				ProjectPath = $"{config.ProjectDir}{Path.DirectorySeparatorChar}Demo5B.qc",
				MidiList = option.MidiDataList.ToList(),
				MdbFilePath = data.DestinationPath,
			};
		}

		#endregion

		#region Convert Data

		/// <summary>
		/// Convert-only pipeline: it reports 10, 30, 40 and 100 percent. It ends with either the
		/// ConvertEventArgs for an early failure or the MelodyEncodeResult, following the same
		/// first checks as the download pipeline.
		/// </summary>
		private void ConvertBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			var buildArgs = e.Argument as ConvertEventArgs;

			_convertProgress = 10.0f;
			_convertBackgroundWorker.ReportProgress((int)_convertProgress);

			EncodeConfig config = GetEncodeConfig();

			if (config == null)
			{
				buildArgs.Result = false;
				e.Result = buildArgs;
				return;
			}

			_convertProgress = 30.0f;
			_convertBackgroundWorker.ReportProgress((int)_convertProgress);
			if (config.IcSeries == IcSeries.Ny5B5C)
			{
				IdbModel currentIdb = IdbList.FirstOrDefault(i => i.IsCurrent == true);
				if (currentIdb == null)
				{
					buildArgs.Result = false;
					e.Result = buildArgs;
					return;
				}

				if (IsPatchOverlap2(sender, currentIdb, out List<string> convertMsgs, out List<MessageResult> errorMsgs))
				{
					buildArgs.Result = false;
					buildArgs.ConvertMessages = convertMsgs;
					buildArgs.ErrorMessages = errorMsgs;
					e.Result = buildArgs;
					return;
				}
			}

			_convertProgress = 40.0f;
			_convertBackgroundWorker.ReportProgress((int)_convertProgress);
			ConvertService convertService = new ConvertService();
			convertService.ConvertMessageEvent += ConvertService_ConvertMessageEvent2;
			MelodyEncodeResult result = convertService.Convert(config) as MelodyEncodeResult;

			_convertProgress = 100.0f;
			_convertBackgroundWorker.ReportProgress((int)_convertProgress);
			e.Result = result;
		}

		private void ConvertService_ConvertMessageEvent2(object sender, List<string> messageList)
		{
			_convertBackgroundWorker.ReportProgress((int)_downloadProgress, messageList);
		}


		/// <summary>
		/// A message list becomes convert messages and does not raise ProgressChanged.
		/// </summary>
		private void ConvertBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState is List<string> messages)
			{
				ConvertMessage(this, messages);
				return;
			}

			ProgressChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Early failures publish the messages carried in the args. An encode result publishes its
		/// messages, build information and ROM sizes. If the worker threw, both casts give null and
		/// a new ConvertEventArgs with Result false is sent. ConvertSource(false) is raised before
		/// ProjectConverted.
		/// </summary>
		private void ConvertBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			ConvertEventArgs args = e.Error == null ? e.Result as ConvertEventArgs : null;
			if (args != null)
			{
				ConvertMessage(this, args.ConvertMessages);
				ConvertErrorMessage(this, args.ErrorMessages);
			}

			MelodyEncodeResult encodeResult = e.Error == null ? e.Result as MelodyEncodeResult : null;
			if (encodeResult != null)
			{
				ConvertErrorMessage(this, encodeResult.MessageResultList);
				BuildInformationDataChanged(this, encodeResult.MidiResultList);
				UpdateMidiRomSize(encodeResult.MidiResultList);
			}

			ConvertFinish(sender, false);
			
			if (args == null)
			{
				args = new ConvertEventArgs();
				if (encodeResult == null || encodeResult.ResultType == ResultType.Error)
				{
					args.Result = false;
				}
			}

			ProjectConverted?.Invoke(this, args);
		}

		/// <summary>
		/// ConvertSource(true) is raised before the try, so it is raised even if starting the
		/// worker throws.
		/// </summary>
		public void ConvertData(Action<bool> action, object sender)
		{
			ConvertFinish(sender, true);
			try
			{
				StopPlayAudio(this, "ConvertData");
				ConvertEventArgs args = new ConvertEventArgs();
				_convertBackgroundWorker.RunWorkerAsync(args);
			}
			catch (Exception ex)
			{
				string message = ex.Message;
			}
		}

		/// <summary>
		/// Creates one error per overlap message, each tagged with the IDB's file name.
		/// </summary>
		private List<MessageResult> ConvertOverlapMessage(string idbPath, List<string> messageList)
		{
			string idbFileName = Path.GetFileName(idbPath);
			List<MessageResult> msgList = new List<MessageResult>();
			foreach (string m in messageList)
			{
				MessageResult msg = new MessageResult
				{
					ResultType = ResultType.Error,
					FileName = idbFileName,
					Message = m
				};
				msgList.Add(msg);
			}
			return msgList;
		}

		private bool IsPatchOverlap(object sender, IdbModel idbModel)
		{
			IdbModel model = idbModel;
			List<string> msg = new List<string>();
			if (CheckPatchOverlap(m =>
			{
				msg = m;
			}, model))
			{
				List<string> messages = new List<string>
				{
					ResourceHelp.GetResourceValue<string>(MessageType.M0023) ?? "",
					ResourceHelp.GetResourceValue<string>(MessageType.M0021) ?? "",
					string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0025), msg.Count, 0) ?? ""
				};
				ConvertMessage(this, messages);

				List<MessageResult> errorMessage = ConvertOverlapMessage(model.FilePath, msg);
				ConvertErrorMessage(sender, errorMessage);

				return true;
			}

			return false;
		}

		/// <summary>
		/// On overlap it returns true with three summary lines (M0023, M0021, and M0025 formatted
		/// with the number of overlap messages and 0) plus one error per overlap. Otherwise both
		/// lists are empty. Returning the lists through out parameters lets the worker pass them
		/// back through e.Result.
		/// </summary>
		private bool IsPatchOverlap2(object sender, IdbModel idbModel, out List<string> convertMsgs, out List<MessageResult> errorMsgs)
		{
			convertMsgs = new List<string>();
			errorMsgs = new List<MessageResult>();
			IdbModel model = idbModel;
			List<string> msg = new List<string>();
			if (CheckPatchOverlap(m =>
			{
				msg = m;
			}, model))
			{
				List<string> messages = new List<string>
				{
					ResourceHelp.GetResourceValue<string>(MessageType.M0023) ?? "",
					ResourceHelp.GetResourceValue<string>(MessageType.M0021) ?? "",
					string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0025), msg.Count, 0) ?? ""
				};
				convertMsgs = messages;

				List<MessageResult> errorMessage = ConvertOverlapMessage(model.FilePath, msg);
				errorMsgs = errorMessage;

				return true;
			}

			return false;
		}


		/// <summary>
		/// Compares every pair of sub-patches within each timbre. Ranges are inclusive, so touching
		/// ends count as overlap. Each overlapping pair is found from both sides and yields two
		/// messages. Example: ranges 10–20 and 20–30 in timbre 7 give messages for (0,1) and (1,0),
		/// with the id shown as "007". Returns true when any message was produced.
		/// </summary>
		public bool CheckPatchOverlap(Action<List<string>> action, IdbModel idbModel)
		{
			var patchList = idbModel.Timbres;
			var messages = new List<string>();
			string timbreMessage = ResourceHelp.GetResourceValue<string>(MessageType.M0019);
			foreach (var p in patchList)
			{
				var subList = p.SubPatchList.Cast<SubPatchModel>().ToList();
				var id = p.Id;
				foreach (var sub1 in subList)
				{
					int minPitch = sub1.MinPitch;
					int maxPitch = sub1.MaxPitch;
					int index = subList.IndexOf(sub1);
					foreach (var sub2 in subList)
					{
						if (sub1 == sub2)
						{
							continue;
						}

						int minPitch2 = sub2.MinPitch;
						int maxPitch2 = sub2.MaxPitch;
						bool isCheck = (minPitch2 <= minPitch && maxPitch2 >= minPitch) ||
										(minPitch2 <= maxPitch && maxPitch2 >= maxPitch) ||
										(minPitch <= minPitch2 && maxPitch >= minPitch2) ||
										(minPitch <= maxPitch2 && maxPitch >= maxPitch2);
						if (isCheck)
						{
							int index2 = subList.IndexOf(sub2);
							string message = string.Format(timbreMessage, index, index2, string.Format("{0:000}", id));
							messages.Add(message);
						}
					}
				}
			}


			action.Invoke(messages);

			return messages.Count > 0;
		}

		/// <summary>
		/// Update Projec Tree Node Rom Size from Biuld Result
		/// </summary>
		/// <param name="midiResultList"></param>
		private void UpdateMidiRomSize(List<AbstractMidiResult> midiResultList)
		{
			var midiList = MidiList;
			foreach (AbstractMidiResult result in midiResultList)
			{
				foreach (MidiModel m in midiList)
				{
					if (Path.GetFileName(m.FilePath) != Path.GetFileName(result.MidiData.FilePath))
					{
						continue;
					}

					m.RomSize = result.RomSize;
					break;
				}
			}
		}

		/// <summary>
		/// Ny5A and any other unlisted series give null, which both workers report as failure.
		/// </summary>
		private EncodeConfig GetEncodeConfig()
		{
			switch (IcSeries)
			{
				case IcSeries.Ny5B5C:
					return GetNy5BcEncodeConfig();

				case IcSeries.Ny2A2B:
					return GetNy2AbEncodeConfig();

				case IcSeries.Ny2C:
					return GetNy2CEncodeConfig();

				default:
					return null;
			}
		}

		/// <summary>
		/// Returns null when the setting is not Ny5Bc or when no IDB is current. Only checked MIDI
		/// files are encoded.
		/// </summary>
		private EncodeConfig GetNy5BcEncodeConfig()
		{
			string projectDir = ProjectDir;
			string projectName = ProjectName;

			if (!(ProjectSetting is Ny5BcProjectSettingModel projectSetting))
			{
				return null;
			}

			IdbModel currentIdb = IdbList.FirstOrDefault(i => i.IsCurrent == true);
			if (currentIdb == null)
			{
				return null;
			}

			List<MidiModel> midiList = MidiList.ToList();
			var midiDatas = ConvertToMidiDataList(midiList, true);

			Ny5BcConvertData convertData = new Ny5BcConvertData{
				IsAdSrSmooth = projectSetting.IsAdSrSmooth,
				TimeBase = projectSetting.TimeBase,
				DestinationPath = projectSetting.DestinationPath,
			};

			Ny5BcEncodeOption option = new Ny5BcEncodeOption()
			{
				ConvertData = convertData,
				IdbPath = currentIdb.FilePath,
				MidiDataList = midiDatas,
			};

			return new EncodeConfig()
			{
				IcSeries = IcSeries.Ny5B5C,
				ProjectDir = projectDir,
				Option = option
			};
		}

		private EncodeConfig GetNy5AEncodeConfig()
		{
			string projectDir = ProjectDir;


			IdbModel currentIdb = IdbList.FirstOrDefault(i => i.IsCurrent == true);
			if (currentIdb == null)
			{
				return null;
			}

			List<MidiModel> midiList = MidiList.ToList();
			var midiDatas = ConvertToMidiDataList(midiList, true);

			Ny5AEncodeOption option = new Ny5AEncodeOption()
			{
				IdbPath = currentIdb.FilePath,
				MidiDataList = midiDatas
			};

			return new EncodeConfig()
			{
				IcSeries = IcSeries.Ny5A,
				ProjectDir = projectDir,
				Option = option
			};
		}

		/// <summary>
		/// This series needs no IDB; only the checked MIDI files are passed.
		/// </summary>
		private EncodeConfig GetNy2AbEncodeConfig()
		{
			string projectDir = ProjectDir;


			List<MidiModel> midiList = MidiList.ToList();
			var midiDatas = ConvertToMidiDataList(midiList, true);

			Ny2AbEncodeOption option = new Ny2AbEncodeOption()
			{
				MidiDataList = midiDatas
			};

			return new EncodeConfig()
			{
				IcSeries = IcSeries.Ny2A2B,
				ProjectDir = projectDir,
				Option = option
			};
		}

		private EncodeConfig GetNy2CEncodeConfig()
		{
			string projectDir = ProjectDir;


			List<MidiModel> midiList = MidiList.ToList();
			var midiDatas = ConvertToMidiDataList(midiList, true);

			Ny2CEncodeOption option = new Ny2CEncodeOption()
			{
				MidiDataList = midiDatas
			};

			return new EncodeConfig()
			{
				IcSeries = IcSeries.Ny2C,
				ProjectDir = projectDir,
				Option = option
			};
		}


		/// <summary>
		/// onlySelected is true for encoding and false for saving. OutputChannelCount is the number
		/// of used tracks capped at 4, or 4 when no Ny5Bc track data could be built. Example: 6
		/// used gives 4, 2 used gives 2, and 0 used gives 0.
		/// </summary>
		private List<MidiData> ConvertToMidiDataList(List<MidiModel> midiModelList, bool onlySelected)
		{
			var models = midiModelList;
			List<MidiData> result = new List<MidiData>();
			foreach (MidiModel m in models)
			{
				if (onlySelected && !m.IsChecked)
				{
					continue;
				}

				var configDatas = ConvertToTrackDataList(m);
				var count = (configDatas.FirstOrDefault(i => i is Ny5BcTrackConfigData) as Ny5BcTrackConfigData)?.UsedTrackList.Count ?? 4;
				count = count > 4 ? 4 : count;
				var data = new MidiData()
				{
					FilePath = m.FilePath,
					IsInstMessage = true,
					IsTempoMessage = m.IsTempoMessage,
					OutputChannelCount = count,
					IsSelected = m.IsChecked,
					TrackDataList = configDatas
				};

				result.Add(data);
			}

			return result;
		}

		private ITrackConfigData GetTrackConfigData(IcSeries icSeries, List<ITrackConfigData> trackConfigList)
		{
			if (icSeries == IcSeries.Ny5B5C)
			{
				if (trackConfigList == null)
				{
					return null;
				}

				return trackConfigList.FirstOrDefault(i => i is Ny5BcTrackConfigData);
			}

			return null;
		}

		/// <summary>
		/// Holds at most one entry: the Ny5Bc data, or nothing when building it failed.
		/// </summary>
		private List<ITrackConfigData> ConvertToTrackDataList(MidiModel midiModel)
		{
			List<ITrackConfigData> result = new List<ITrackConfigData>();
			ITrackConfigData convertNy5BcTrackData = ConvertNy5BcTrackData(midiModel);
			if (convertNy5BcTrackData != null)
			{
				result.Add(convertNy5BcTrackData);
			}


			return result;
		}

		/// <summary>
		/// Records the index of every used track and, for each track, the patches whose changed id
		/// differs from the original. Every track gets a patch entry, empty if nothing changed. Any
		/// exception, such as two tracks sharing an Index so that Dictionary.Add throws, returns
		/// null.
		/// </summary>
		private ITrackConfigData ConvertNy5BcTrackData(MidiModel midiModel)
		{
			try
			{
				MidiModel model = midiModel;
				List<int> usedTrack = new List<int>();
				Dictionary<int, List<TrackPatchData>> patchChange = new Dictionary<int, List<TrackPatchData>>();
				List<TrackModel> tracks = model.TrackDataList.ToList();
				foreach (TrackModel track in tracks)
				{
					int trackIndex = track.Index;
					if (track.IsUsedTrack)
					{
						usedTrack.Add(trackIndex);
					}
					List<TrackPatchModel> patchList = track.PatchCollection.ToList();
					var trackPatchList = new List<TrackPatchData>();
					foreach (var patch in patchList)
					{
						if (patch.PatchId != patch.ChangedPatchId)
						{
							TrackPatchData data = new TrackPatchData()
							{
								Type = patch.Type,
								OriginalPatchId = patch.PatchId,
								ChangePatchId = patch.ChangedPatchId
							};
							trackPatchList.Add(data);
						}
					}
					patchChange.Add(trackIndex, trackPatchList);
				}


				Ny5BcTrackConfigData trackData = new Ny5BcTrackConfigData()
				{
					UsedTrackList = usedTrack,
					PatchDataList = patchChange
				};

				return trackData;
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				return null;
			}
		}

		/// <summary>
		/// Creative Default IDB
		/// </summary>
		public void CreateDefaultIdb(Action<bool, string> action, object sender, string projectDir, IcSeries ic)
		{
			// The default IDB is always named GM_Timbre.idb inside the project's Instrument
			// DataBase folder.
			string path = $"{projectDir}{Path.DirectorySeparatorChar}Instrument DataBase{Path.DirectorySeparatorChar}GM_Timbre.idb";
			LoadDefaultIdb(action, this, path, ic);
		}

		/// <summary>
		/// Works only for Ny5B5C with a non-empty path; otherwise it returns without calling the
		/// action. It fails when the template is missing or the target path is already in IdbList.
		/// Otherwise it copies the template over any file at the target, adds it through
		/// AddIdbFiles, and reports the first error, if any.
		/// </summary>
		private void LoadDefaultIdb(Action<bool, string> action, object sender, string filePath, IcSeries icSeries)
		{
			StopPlayAudio(this, "LoadDefaultIdb");
			if (icSeries != IcSeries.Ny5B5C)
			{
				return;
			}

			if (string.IsNullOrEmpty(filePath))
			{
				return;
			}

			// The relative part is appended without a separator, relying on the application base
			// directory ending with one.
			string defaultIdbPath = AppDomain.CurrentDomain.BaseDirectory + @"Example\GM_Timbre.idb";
			string idbPath = filePath;
			if (!System.IO.File.Exists(defaultIdbPath))
			{
				string notFind = ResourceHelp.GetResourceValue<string>(MessageType.M0004);
				action.Invoke(false, string.Format(notFind, defaultIdbPath));
				return;
			}

			if (IdbList.Any(f => f.FilePath == idbPath))
			{
				string idbFileName = Path.GetFileName(idbPath);
				string hasMsgFormat = ResourceHelp.GetResourceValue<string>(MessageType.M0014);
				action.Invoke(false, string.Format(hasMsgFormat, idbFileName));
				return;
			}

			string directory = Path.GetDirectoryName(idbPath);
			if (directory == null)
			{
				return;
			}

			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			System.IO.File.Copy(defaultIdbPath, idbPath, true);

			bool isFine = false;
			var errorMessage = new Dictionary<string, string>();
			AddIdbFiles((i, e) => {
				isFine = i;
				errorMessage = e;
			}, this, new List<string>() { idbPath }, icSeries);

			action.Invoke(isFine, errorMessage?.FirstOrDefault().Value);
			ProjectDirty(this);
		}

		/// <summary>
		/// Creative New Idb Model
		/// </summary>
		public void CreateNewIdb(Action<bool, string> action, object sender, string fileName, bool isDefaultList, IcSeries icSeries)
		{
			// Other series return without calling the action. The new IDB is first written to
			// "<ProjectDir>\Instrument DataBase\<fileName>.idb", and it is added to the series
			// list only if that write succeeded.
			StopPlayAudio(this, "CreateNewIdb");
			if (icSeries != IcSeries.Ny5B5C)
			{
				return;
			}

			string projectDir = ProjectDir;
			string idbPath = $"{projectDir}{Path.DirectorySeparatorChar}Instrument DataBase{Path.DirectorySeparatorChar}{fileName}.idb";

			if (IdbList.Any(f => f.FilePath == idbPath))
			{
				string hasMsgFormat = ResourceHelp.GetResourceValue<string>(MessageType.M0014);
				action.Invoke(false, string.Format(hasMsgFormat, fileName));
				return;
			}

			IdbService idbService = new IdbService();
			IdbModel model = idbService.CreateNewIdbModel(idbPath, isDefaultList);

			int index = 0;
			string directory = Path.GetDirectoryName(idbPath);
			if (directory == null)
			{
				return;
			}

			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}

			bool isFine = false;
			string errorMessage = string.Empty;
			ExportIdbFile((i, m) => {
				isFine = i;
				errorMessage = m;
			}, this, index, model, idbPath);

			if (!isFine)
			{
				action.Invoke(false, errorMessage);
				return;
			}

			AddIdbModelFiles(sender, new List<IdbModel>() { model }, icSeries);
			action.Invoke(true, string.Empty);
			ProjectDirty(this);
		}

		/// <summary>
		/// Paths are matched exactly, and unknown paths are skipped.
		/// </summary>
		public void RemoveMidiFiles(object sender, List<string> filePaths)
		{
			var midiList = MidiList.ToList();
			List<MidiModel> removeMidis = new List<MidiModel>();
			foreach (var path in filePaths)
			{
				var model = midiList?.FirstOrDefault(f => f.FilePath == path);
				if (model == null)
				{
					continue;
				}
				removeMidis.Add(model);
			}
			RemoveMidiFiles(sender, removeMidis);
		}

		public void RemoveMidiFiles(object sender, List<MidiModel> midiPaths)
		{
			StopPlayAudio(this, "RemoveMidiFiles");
			RemoveMidiModelFiles(sender, midiPaths);

			ProjectDirty(this);
		}

		/// <summary>
		/// The action receives the conversion errors. Whatever models the conversion returned are
		/// then added, even if some files failed.
		/// </summary>
		public void AddMidiFiles(Action<bool, Dictionary<string, string>> action, object sender, List<string> midiPaths)
		{
			StopPlayAudio(this, "AddMidiFiles");
			var midiList = GetMidiModelList(action, midiPaths);

			AddMidiModelFiles(sender, midiList);
			ProjectDirty(this);
		}

		/// <summary>
		/// Moving the first entry does nothing. ObservableCollection.Move raises a single Move
		/// notification, and SaveProject keeps the new order.
		/// </summary>
		public void MoveUpMidi(object sender, MidiModel midiModel)
		{
			try
			{
				var list = MidiList;
				var model = midiModel;
				if (!list.Contains(model))
				{
					return;
				}

				int oldIndex = list.IndexOf(model);
				if (oldIndex == 0)
				{
					return;
				}

				int index = oldIndex - 1;
				list.Move(oldIndex, index);
				ProjectDirty(this);
			}
			catch (Exception ex)
			{
				string errMsg = ex.Message;
			}
		}

		/// <summary>
		/// Moving the last entry does nothing.
		/// </summary>
		public void MoveDownMidi(object sender, MidiModel midiModel)
		{
			try
			{
				var list = MidiList;
				var model = midiModel;
				if (!list.Contains(model))
				{
					return;
				}

				int oldIndex = list.IndexOf(model);
				if (oldIndex == list.Count - 1)
				{
					return;
				}

				int index = oldIndex + 1;
				list.Move(oldIndex, index);
				ProjectDirty(this);
			}
			catch (Exception ex)
			{
				string errMsg = ex.Message;
			}
		}

		/// <summary>
		/// Copies the conversion errors into a new dictionary; success means that dictionary is
		/// empty.
		/// </summary>
		private List<MidiModel> GetMidiModelList(Action<bool, Dictionary<string, string>> action, List<string> midiPaths)
		{
			var filePaths = midiPaths;
			AudioService audioService = new AudioService();
			var convertErrorDictionary = new Dictionary<string, string>();
			bool isAllConvertSupport = false;
			var midiList = audioService.ConvertMidiModels((isSupport, errorList) =>
			{
				isAllConvertSupport = isSupport;
				convertErrorDictionary = errorList;

			}, filePaths);

			Dictionary<string, string> messageDictionary = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> kv in convertErrorDictionary)
			{
				messageDictionary.Add(kv.Key, kv.Value);
			}

			action.Invoke(messageDictionary.Count <= 0, messageDictionary);

			return midiList;
		}

		/// <summary>
		/// Searches only the Ny5B5C collection. Dictionary's indexer throws KeyNotFoundException
		/// when that series has no entry.
		/// </summary>
		public void RemoveIdbFiles(object sender, List<string> filePaths)
		{
			var idbs = IdbDictionary[IcSeries.Ny5B5C].ToList();
			List<IdbModel> removeIdbs = new List<IdbModel>();
			foreach (var path in filePaths)
			{
				var model = idbs?.FirstOrDefault(f => f.FilePath == path);
				if (model == null)
				{
					continue;
				}
				removeIdbs.Add(model);
			}
			RemoveIdbFiles(sender, removeIdbs);
		}

		public void RemoveIdbFiles(object sender, List<IdbModel> idbPaths)
		{
			StopPlayAudio(this, "RemoveIdbFiles");
			RemoveIdbModelFiles(sender, idbPaths);

			ProjectDirty(this);
		}

		/// <summary>
		/// Duplicates are detected by file name only, against IdbList (the active series) whatever
		/// icSeries is. Example: "D:\b\GM.idb" is rejected when "C:\a\GM.idb" is already listed.
		/// Once any file fails, isAllSupport stays false. The action runs before the models are
		/// added, and AddIdbModelFiles runs even with no results, so the series collection exists
		/// afterwards.
		/// </summary>
		public void AddIdbFiles(Action<bool, Dictionary<string, string>> action, object sender, List<string> idbPaths, IcSeries icSeries)
		{
			StopPlayAudio(this, "AddIdbFiles");
			bool isAllSupport = true;
			var errorDictionary = new Dictionary<string, string>();
			var filePaths = idbPaths;
			var ic = icSeries;
			var idbList = IdbList;
			List<string> checkIdbList = new List<string>();
			string hasMessageFormat = ResourceHelp.GetResourceValue<string>(MessageType.M0014);
			foreach (string path in filePaths)
			{
				string pathName = Path.GetFileName(path);
				if (!idbList.Any(f => Path.GetFileName(f.FilePath) == pathName))
				{
					checkIdbList.Add(path);
				}
				else
				{
					isAllSupport = false;
					errorDictionary.Add(path, string.Format(hasMessageFormat, pathName));
				}
			}

			IdbService idbService = new IdbService();
			var result = idbService.ConvertIdbModels((isSupport, errorList) =>
			{
				isAllSupport = isAllSupport ? isSupport : isAllSupport;
				if (errorList != null)
				{
					foreach (KeyValuePair<string, string> kv in errorList)
					{
						errorDictionary.Add(kv.Key, kv.Value);
					}
				}

			}, checkIdbList, ic);

			action.Invoke(isAllSupport, errorDictionary);

			AddIdbModelFiles(sender, result, ic);

			ProjectDirty(this);
		}

		/// <summary>
		/// Drops paths the name check rejects, then rejects file names already in AudioSource and
		/// converts the rest. All messages are reported before the converted models are added.
		/// Success means no message at all, and the project is marked dirty either way.
		/// </summary>
		public void AddAudioSourceFiles(Action<bool, Dictionary<string, string>> action, object sender, List<string> filePaths)
		{
			StopPlayAudio(this, "AddAudioSourceFiles");
			var audioList = AudioSource;

			Dictionary<string, string> messageList = new Dictionary<string, string>();
			List<string> nameItemNotSurportPath = CheckFileName((ml, n, l)=> {
				messageList = ml;
			}, filePaths, 20);


			// The duplicate test compares AudioModel.FileName with the path's file name, and the
			// message is formatted with the full path.
			List<string> checkPathList = new List<string>();
			foreach (var path in nameItemNotSurportPath)
			{
				var fileName = Path.GetFileName(path);
				if (!audioList.Any(i => i.FileName == fileName))
				{
					checkPathList.Add(path);
				}
				else
				{
					var errorMessage = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0014), path);
					messageList.Add(path, errorMessage);
				}
			}

			AudioService audioService = new AudioService();
			Dictionary<string, string> convertMessageList = new Dictionary<string, string>();
			var modelList = audioService.ConvertAudioModels((i, m) => {
				convertMessageList = m;
			}, checkPathList);
			foreach (var kv in convertMessageList)
			{
				messageList.Add(kv.Key, kv.Value);
			}

			bool isSuccess = messageList.Count == 0 ? true : false;
			action.Invoke(isSuccess, messageList);
			AddAudioModelFiles(sender, modelList);

			ProjectDirty(this);
		}

		/// <summary>
		/// Sorts paths into supported, CJK-range and too-long lists and returns only the supported
		/// ones. Paths with no file name, or that throw, are dropped without a message. Example
		/// with maxLength 20: "abcdefghijklmnopqrstu.wav" has a 21-character name and goes to the
		/// long list.
		/// </summary>
		public List<string> CheckFileName(Action<Dictionary<string, string>, List<string>, List<string>> action, List<string> filePaths, long maxLength = long.MaxValue)
		{
			var supportList = new List<string>();
			var chineseList = new List<string>();
			var longNameList = new List<string>();
			foreach (string p in filePaths)
			{
				try
				{
					var fileName = Path.GetFileNameWithoutExtension(p);
					if (string.IsNullOrEmpty(fileName))
					{
						continue;
					}
					//Chinese Word
					bool? isChinese = CheckChineseName(p);
					if (isChinese == true)
					{
						chineseList.Add(p);
						continue;
					}

					if (fileName.Length > maxLength)
					{
						longNameList.Add(p);
						continue;
					}
					supportList.Add(p);
				}
				catch (Exception ex)
				{
					string message = ex.Message;
					continue;
				}
			}

			var messages = new Dictionary<string, string>();
			string nameChineseNotSupport = ResourceHelp.GetResourceValue<string>(MessageType.M0101);
			string nameTooLong = ResourceHelp.GetResourceValue<string>(MessageType.M0102);
			foreach (string p in chineseList)
			{
				var msg = string.Format(nameChineseNotSupport, Path.GetFileName(p));
				messages.Add(p, msg);
			}

			foreach (string p in longNameList)
			{
				var msg = string.Format(nameTooLong, p);
				messages.Add(p, msg);
			}

			action.Invoke(messages, chineseList, longNameList);

			return supportList;
		}

		/// <summary>
		/// True when the name without extension contains any character from U+4E00 to U+9FA5. Null
		/// when there is no name or the path makes Path throw.
		/// </summary>
		public bool? CheckChineseName(string path)
		{
			Regex _regCN = new Regex("[\u4e00-\u9fa5]");
			try
			{
				string fileName = Path.GetFileNameWithoutExtension(path);
				if (string.IsNullOrEmpty(fileName))
				{
					return null;
				}
				return _regCN.IsMatch(fileName);
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				return null;
			}
		}

		/// <summary>
		/// Paths are matched exactly, and unknown paths are ignored.
		/// </summary>
		public void RemoveAudioSourceFiles(Action<bool> action, object sender, List<string> filePaths)
		{
			var audioList = AudioSource.ToList();
			List<AudioModel> removeAudios = new List<AudioModel>();
			foreach (var path in filePaths)
			{
				var model = audioList?.FirstOrDefault(f => f.FilePath == path);
				if (model == null)
				{
					continue;
				}
				removeAudios.Add(model);
			}
			RemoveAudioSourceFiles(action, sender, removeAudios);
		}

		/// <summary>
		/// The action reports true before the project is marked dirty. An exception during removal
		/// reports false instead.
		/// </summary>
		public void RemoveAudioSourceFiles(Action<bool> action, object sender, List<AudioModel> audioModels)
		{
			try
			{
				StopPlayAudio(this, "RemoveAudioSourceFiles");
				RemoveAudioModelFiles(sender, audioModels);
				action.Invoke(true);
				ProjectDirty(this);
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				action.Invoke(false);
			}
		}

		/// <summary>
		/// Uses the same name and duplicate checks as audio. Each remaining file is then parsed
		/// with EnvFile, and a model is built from its tempo, interval, step and points. A null
		/// parse records the read message; an exception records the path followed by the exception
		/// message.
		/// </summary>
		public void AddEnvelopeSourceFiles(Action<bool, Dictionary<string, string>> action, object sender, List<string> filePaths)
		{
			StopPlayAudio(this, "AddEnvelopeSourceFiles");
			var envList = EnvelopeSource;

			Dictionary<string, string> messageList = new Dictionary<string, string>();
			List<string> nameItemNotSurportPath = CheckFileName((ml, n, l) => {
				messageList = ml;
			}, filePaths, 20);

			List<string> checkPathList = new List<string>();
			foreach (var path in nameItemNotSurportPath)
			{
				if (!envList.Any(i => i.FileName == Path.GetFileName(path)))
				{
					checkPathList.Add(path);
				}
				else
				{
					var errorMessage = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0014), path);
					messageList.Add(path, errorMessage);
				}
			}

			List<EnvelopeModel> modelList = new List<EnvelopeModel>();
			foreach (string p in checkPathList)
			{
				try
				{
					string errMsg = string.Empty;
					EnvFileInfo info = ReadEnvelopeFile(m => {
						errMsg = m;
					}, p);
					if(info == null)
					{
						messageList.Add(p, errMsg ?? "");
						continue;
					}
					EnvelopeModel model = new EnvelopeModel()
					{
						FilePath = p,
						Tempo = info.Tempo,
						Interval = info.Interval,
						Step = info.Step,
					};
					foreach (var point in info.EnvelopeList)
					{
						model.EnvelopeList.Add(point);
					}

					modelList.Add(model);
				}
				catch(Exception ex)
				{
					messageList.Add(p, p + " " + ex.Message);
					continue;
				}
			}

			bool isSuccess = messageList.Count == 0 ? true : false;
			action.Invoke(isSuccess, messageList);
			AddEnvelopeModelFiles(sender, modelList);
			ProjectDirty(this);
		}

		/// <summary>
		/// Always passes the reader's message, possibly empty, to the action before returning the
		/// parsed info or null.
		/// </summary>
		private EnvFileInfo ReadEnvelopeFile(Action<string> action, string path)
		{
			string errMsg = string.Empty;
			EnvFile file = new EnvFile();
			EnvFileInfo reslut = file.Read(m => {
				errMsg = m;
			}, path) as EnvFileInfo;
			action.Invoke(errMsg);

			return reslut;
		}

		public void RemoveEnvelopeSourceFiles(Action<bool> action, object sender, List<string> filePaths)
		{
			var envList = EnvelopeSource.ToList();
			List<EnvelopeModel> removeEnvs = new List<EnvelopeModel>();
			foreach (var path in filePaths)
			{
				var model = envList?.FirstOrDefault(f => f.FilePath == path);
				if (model == null)
				{
					continue;
				}
				removeEnvs.Add(model);
			}
			RemoveEnvelopeSourceFiles(action, sender, removeEnvs);
		}

		public void RemoveEnvelopeSourceFiles(Action<bool> action, object sender, List<EnvelopeModel> envModels)
		{
			try
			{
				StopPlayAudio(this, "RemoveEnvelopeSourceFiles");
				RemoveEnvelopeModelFiles(sender, envModels);
				action.Invoke(true);
				ProjectDirty(this);
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				action.Invoke(false);
			}
		}

		/// <summary>
		/// Success means Write left no message. The project is marked dirty after the try, whether
		/// or not the export worked.
		/// </summary>
		public void ExportEnvelopeFile(Action<bool, string> action, object sender, AudioPatchModel model, string path)
		{
			try
			{
				StopPlayAudio(this, "ExportEnvelopeFile");
				EnvFileInfo envInfo = new EnvFileInfo()
				{
					EnvelopeList = model.EnvelopeCollection.ToList(),
					Step = model.Step,
					Interval = model.Interval,
					Tempo = model.Tempo,
					FilePath = path,
				};
				string message = string.Empty;
				EnvFile envFile = new EnvFile();
				envFile.Write((m) =>
				{
					message = m;
				}, envInfo);

				action.Invoke(string.IsNullOrEmpty(message), message);
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				action.Invoke(false, message);
			}

			ProjectDirty(this);
		}

		/// <summary>
		/// Writes the patch as mono PCM together with its pitch, factor, tempo, step, interval and
		/// envelope data. The average byte rate is SampleRate × 16 / 8, so 16000 gives 32000, and
		/// blockAlign carries the sample count. If AudioManager.Write returns false, the action
		/// gets "&lt;path&gt; file format error.".
		/// </summary>
		public void ExportNywFile(Action<bool, string> action, object sender, AudioPatchModel audioModel, string path)
		{
			try
			{
				StopPlayAudio(this, "ExportNywFile");
				AudioPatchModel au = audioModel;
				int sourceCount = 2;//原資原檔案長度
				int channelCount = 1;//聲道路數
				var encoding = System.Speech.AudioFormat.EncodingFormat.Pcm;//編碼格式
				int bitPerSample = audioModel.BitsPerSample;//bit
				int avgBytePerSampe = ((au.SampleRate) * 16) / 8;//每秒位元數
				int sampleRate = au.SampleRate;//取樣頻率
				int blockAlign = au.SampleData.Count;//區塊長度

				short[] data = au.SampleData.ToArray();//資料內容
				// A null envelope collection is written as an empty point list.
				List<Point> packages = au.EnvelopeCollection?.ToList() ?? new List<Point>();
				var points = new List<PointF>();
				foreach (Point p in packages)
				{
					PointF point = new PointF((float)p.X, (float)p.Y);
					points.Add(point);
				}

				AudioSourceFormat format = new AudioSourceFormat(encoding, sampleRate, bitPerSample, channelCount, avgBytePerSampe, sourceCount, blockAlign);
				NywFileInfo nyw = new NywFileInfo()
				{
					BasePitch = au.BasePitch,
					MaxPitch = au.MaxPitch,
					MinPitch = au.MinPitch,
					Facotr = au.Factor,
					Tempo = au.Tempo,
					Step = au.Step,
					Interval = au.Interval,
					Envelope = points
				};
				NywFile file = new NywFile(format, data, nyw, new Nyquest.Audio.Wave.WaveCuePoint[0]);
				if (AudioManager.Write(file, path))
				{
					action.Invoke(true, string.Empty);
				}
				else
				{
					action.Invoke(false, path + " file format error.");
				}
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				action.Invoke(false, message);
			}

			ProjectDirty(this);
		}

		/// <summary>
		/// The watcher looked up is the one for the target path, so overwriting a watched IDB
		/// raises no change event. In finally it is re-enabled and the project is marked dirty,
		/// whatever the outcome.
		/// </summary>
		public void ExportIdbFile(Action<bool, string> action, object sender, int index, IdbModel idbModel, string path)
		{
			StopPlayAudio(this, "ExportIdbFile");
			var idbWatcherist = IdbFileWatcherList;
			FileSystemWatcher fileSystemWatcher = SearchFileSystemWatcher(idbWatcherist, path);
			try
			{
				if (fileSystemWatcher != null)
				{
					fileSystemWatcher.EnableRaisingEvents = false;
				}
				IdbService idbService = new IdbService();
				bool isSave = true;
				string message = string.Empty;
				idbService.SaveIdbFile((i, m) =>
				{
					isSave = i;
					message = m;
				}, index, idbModel, path);
				action.Invoke(isSave, message);
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				action.Invoke(false, message);
			}
			finally
			{
				if (fileSystemWatcher != null)
				{
					fileSystemWatcher.EnableRaisingEvents = true;
				}
				ProjectDirty(this);
			}
		}
		#endregion
		#endregion

		#region Watchers

		#region MidiWatcher

		/// <summary>
		/// Creates one watcher per distinct path; a path already watched (exact string match of
		/// directory plus filter) is skipped. Changed, Renamed and Deleted all go to one handler,
		/// which forwards them as MidiWatcherChanged.
		/// </summary>
		private void AddMidiFileWatcher(IFileModel model)
		{
			var fileWatcherList = MidiFileWatcherList ?? (MidiFileWatcherList = new List<FileSystemWatcher>());
			var filePath = model.FilePath;
			if (fileWatcherList.Any(f => Path.Combine(f.Path, f.Filter) == filePath))
			{
				return;
			}

			var fileSystemWatcher = CreateFileSystemWatcher(filePath);
			fileSystemWatcher.Changed += MidiWatcher_Changed;
			fileSystemWatcher.Renamed += MidiWatcher_Changed;
			fileSystemWatcher.Deleted += MidiWatcher_Changed;
			fileWatcherList.Add(fileSystemWatcher);
		}

		private void RemoveMidiFileWatcher(IFileModel model)
		{
			var fileWatcherList = MidiFileWatcherList;
			RemoveFileWatcher(fileWatcherList, model.FilePath);
		}

		private void MidiWatcher_Changed(object sender, FileSystemEventArgs e)
		{
			MidiWatcherChanged?.Invoke(this, e);
		}

		#endregion

		#region Idb Watcher

		/// <summary>
		/// Same scheme as for MIDI, forwarding events as IdbWatcherChanged.
		/// </summary>
		private void AddIdbFileWatcher(IFileModel model)
		{
			var fileWatcherList = IdbFileWatcherList ?? (IdbFileWatcherList = new List<FileSystemWatcher>());
			string filePath = model.FilePath;
			if (fileWatcherList.Any(f => Path.Combine(f.Path, f.Filter) == filePath))
			{
				return;
			}

			var fileSystemWatcher = CreateFileSystemWatcher(filePath);
			fileSystemWatcher.Changed += IdbWatcher_Changed;
			fileSystemWatcher.Renamed += IdbWatcher_Changed;
			fileSystemWatcher.Deleted += IdbWatcher_Changed;
			fileWatcherList.Add(fileSystemWatcher);
		}

		private void RemoveIdbFileWatcher(IFileModel model)
		{
			var fileWatcherList = IdbFileWatcherList;
			RemoveFileWatcher(fileWatcherList, model.FilePath);
		}

		private void IdbWatcher_Changed(object sender, FileSystemEventArgs e)
		{
			IdbWatcherChanged?.Invoke(this, e);
		}

		#endregion

		#region Audio Watcher
		/// <summary>
		/// Same scheme as for MIDI, forwarding events as AudioWatcherChanged.
		/// </summary>
		private void AddAudioFileWatcher(IFileModel model)
		{
			var fileWatcherList = AudioFileWatcherList ?? (AudioFileWatcherList = new List<FileSystemWatcher>());
			string filePath = model.FilePath;
			if (fileWatcherList.Any(f => Path.Combine(f.Path, f.Filter) == filePath))
			{
				return;
			}

			var fileSystemWatcher = CreateFileSystemWatcher(filePath);
			fileSystemWatcher.Changed += AudioWatcher_Changed;
			fileSystemWatcher.Renamed += AudioWatcher_Changed;
			fileSystemWatcher.Deleted += AudioWatcher_Changed;
			fileWatcherList.Add(fileSystemWatcher);
		}

		private void RemoveAudioFileWatcher(IFileModel model)
		{
			var fileWatcherList = AudioFileWatcherList;
			RemoveFileWatcher(fileWatcherList, model.FilePath);
		}

		private void AudioWatcher_Changed(object sender, FileSystemEventArgs e)
		{
			AudioWatcherChanged?.Invoke(this, e);
		}
		#endregion

		#region Envelope Watcher
		/// <summary>
		/// Same scheme as for MIDI, forwarding events as EnvelopeWatcherChanged.
		/// </summary>
		private void AddEnvelopeFileWatcher(IFileModel model)
		{
			var fileWatcherList = EnvelopeFileWatcherList ?? (EnvelopeFileWatcherList = new List<FileSystemWatcher>());
			string filePath = model.FilePath;
			if (fileWatcherList.Any(f => Path.Combine(f.Path, f.Filter) == filePath))
			{
				return;
			}

			var fileSystemWatcher = CreateFileSystemWatcher(filePath);
			fileSystemWatcher.Changed += EnvelopeWatcher_Changed;
			fileSystemWatcher.Renamed += EnvelopeWatcher_Changed;
			fileSystemWatcher.Deleted += EnvelopeWatcher_Changed;
			fileWatcherList.Add(fileSystemWatcher);
		}

		private void RemoveEnvelopeFileWatcher(IFileModel model)
		{
			var fileWatcherList = EnvelopeFileWatcherList;
			RemoveFileWatcher(fileWatcherList, model.FilePath);
		}

		private void EnvelopeWatcher_Changed(object sender, FileSystemEventArgs e)
		{
			EnvelopeWatcherChanged?.Invoke(this, e);
		}
		#endregion

		#region Defind Method
		/// <summary>
		/// SaveProject uses this to mute every watcher while it writes files; EnableAllFileWatcher
		/// undoes it.
		/// </summary>
		private void DisableAllFileWatcher()
		{
			DisableFileWatcherList(MidiFileWatcherList);
			DisableFileWatcherList(IdbFileWatcherList);
			DisableFileWatcherList(AudioFileWatcherList);
			DisableFileWatcherList(EnvelopeFileWatcherList);
		}

		private void EnableAllFileWatcher()
		{
			EnableFileWatcherList(MidiFileWatcherList);
			EnableFileWatcherList(IdbFileWatcherList);
			EnableFileWatcherList(AudioFileWatcherList);
			EnableFileWatcherList(EnvelopeFileWatcherList);
		}

		private void ClearAllFileWatcher()
		{
			ClearFileWatcherList(MidiFileWatcherList);
			ClearFileWatcherList(IdbFileWatcherList);
			ClearFileWatcherList(AudioFileWatcherList);
			ClearFileWatcherList(EnvelopeFileWatcherList);
		}

		/// <summary>
		/// Disables the watcher before dropping it, so no further events arrive for the removed
		/// file.
		/// </summary>
		private void RemoveFileWatcher(IList<FileSystemWatcher> fileWatcherList, string filePath)
		{
			FileSystemWatcher fileSystemWatcher = SearchFileSystemWatcher(fileWatcherList, filePath);
			if (fileSystemWatcher == null)
			{
				return;
			}

			fileSystemWatcher.EnableRaisingEvents = false;
			fileWatcherList.Remove(fileSystemWatcher);
		}

		/// <summary>
		/// Watches a single file by filtering its directory on the exact file name. Events start at
		/// once because EnableRaisingEvents is set on creation.
		/// </summary>
		private FileSystemWatcher CreateFileSystemWatcher(string filePath)
		{
			return new FileSystemWatcher()
			{
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
				Path = Path.GetDirectoryName(filePath),
				Filter = Path.GetFileName(filePath),
				EnableRaisingEvents = true
			};
		}

		/// <summary>
		/// Compares Path.Combine(Path, Filter) with the given path, ignoring case, and returns the
		/// first match or null.
		/// </summary>
		private FileSystemWatcher SearchFileSystemWatcher(IList<FileSystemWatcher> fileWatcherList, string filePath)
		{
			FileSystemWatcher fsw = null;
			foreach (FileSystemWatcher m in fileWatcherList)
			{
				if (!string.Equals(Path.Combine(m.Path, m.Filter), filePath, StringComparison.CurrentCultureIgnoreCase))
				{
					continue;
				}

				fsw = m;
				break;
			}
			return fsw;
		}

		/// <summary>
		/// Disables the watchers before clearing, so the dropped watchers raise no more events.
		/// </summary>
		private void ClearFileWatcherList(IList<FileSystemWatcher> fileWatcherList)
		{
			DisableFileWatcherList(fileWatcherList);
			fileWatcherList.Clear();
		}

		private void DisableFileWatcherList(IList<FileSystemWatcher> fileWatcherList)
		{
			foreach (FileSystemWatcher f in fileWatcherList)
			{
				f.EnableRaisingEvents = false;
			}
		}

		private void EnableFileWatcherList(IList<FileSystemWatcher> fileWatcherList)
		{
			foreach (FileSystemWatcher f in fileWatcherList)
			{
				f.EnableRaisingEvents = true;
			}
		}
		#endregion
		#endregion
	}
}
