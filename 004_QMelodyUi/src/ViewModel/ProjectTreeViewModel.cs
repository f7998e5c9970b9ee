/*
 * Builds and drives the project tree: a single project root holding a MIDI branch and, for the
 * Ny5B5C series only, an instrument database branch, both filled from the collections that
 * UiDataService holds. The constructor subscribes to the service's project and IC-series change
 * events, and each one rebuilds the whole tree through Initialization. Commands read SelectNode,
 * which the tree's selection-change command keeps current, and hand their work to the service.
 * Adding files first copies them into folders beside the project file, asking before overwriting,
 * then passes the copied paths on. Errors come back through callbacks and are shown in message
 * boxes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Enum;
using QMelody.Ui.Infomation.DialogInfo;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.File;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Model.Track;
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
	/// プロジェクトツリーのビューモデルクラス
	/// </summary>
	public class ProjectTreeViewModel : ViewModelBase
    {
		#region フィールド

		/// <summary>
		/// 音源振り分け機
		/// </summary>
		private IcSeries _icSeries;
		#region コマンド
		/// <summary>
		/// MIDIファイル追加コマンド
		/// </summary>
		private RelayCommand _addMidiCommand;
		/// <summary>
		/// MIDIファイル削除コマンド
		/// </summary>
		private RelayCommand _removeMidiCommand;
		/// <summary>
		/// MIDIファイル全選択コマンド
		/// </summary>
		private RelayCommand _selectAllMidiCommand;
		/// <summary>
		/// MIDIファイル全選択解除コマンド
		/// </summary>
		private RelayCommand _deselectAllMidiCommand;
		/// <summary>
		/// MIDIファイル降格コマンド
		/// </summary>
		private RelayCommand _moveDownMidiCommand;
		/// <summary>
		/// MIDIファイル昇格コマンド
		/// </summary>
		private RelayCommand _moveUpMidiCommand;
		/// <summary>
		/// 音色変更コマンド
		/// </summary>
		private RelayCommand _changePatchCommand;
		/// <summary>
		/// IDBファイル新規作成コマンド
		/// </summary>
		private RelayCommand _newIdbCommand;
		/// <summary>
		/// IDBファイル追加コマンド
		/// </summary>
		private RelayCommand _addIdbCommand;
		/// <summary>
		/// IDBファイル削除コマンド
		/// </summary>
		private RelayCommand _removeIdbCommand;
		/// <summary>
		/// IDBファイルをカレントに設定するコマンド
		/// </summary>
		private RelayCommand _setIdbCurrentCommand;
		/// <summary>
		/// ツリー内のアイテム選択変更時のコマンド
		/// </summary>
		private RelayCommand<RoutedPropertyChangedEventArgs<object>> _selectItemChangeCommand;
		/// <summary>
		/// ツリーアイテムのダブルクリック押下時コマンド
		/// </summary>
		private RelayCommand<MouseButtonEventArgs> _treeMouseDoubleClickCommand;
        /// <summary>
        /// ドラッグアンドドロップ
        /// ドラッグエンターコマンド
        /// </summary>
        private RelayCommand<DragEventArgs> _dragEnterCommand;
        /// <summary>
        /// ドラッグアンドドロップ
        /// ドラッグオーバー
        /// </summary>
        private RelayCommand<DragEventArgs> _dragOverCommand;
        /// <summary>
        /// ドラッグアンドドロップ
        /// ドロップコマンド
        /// </summary>
        private RelayCommand<DragEventArgs> _dropCommand;
		#endregion
		#endregion

		/// <summary>
		/// Subscribes before the first build so that later project or series changes rebuild the
		/// tree. This class never unsubscribes, so the service's events keep a reference to this
		/// view model.
		/// </summary>
		public ProjectTreeViewModel(UiDataService dataService)
		{
			DataService = dataService;
			DataService.ChangeProjectSource += DataService_ChangeProjectSource;
			DataService.ChangedIcSeries += DataService_ChangedIcSeries;
			Initialization();
		}

		#region ファイルが変更された時のイベント

		/// <summary>
		/// Both handlers ignore their arguments and rebuild from the service's current state, so
		/// the new series is read back from DataService rather than from ic.
		/// </summary>
		private void DataService_ChangedIcSeries(object sender, IcSeries ic)
		{
			Initialization();
		}

		private void DataService_ChangeProjectSource(object sender)
		{
			Initialization();
		}

		#endregion

		#region プロパティ

		/// <summary>
		/// データサービスプロパティ
		/// </summary>
		private UiDataService DataService { get; set; }

        /// <summary>
        /// ダイアログサービスプロパティ
        /// </summary>
        private DialogService DialogService { get; set; } = new DialogService();

        /// <summary>
        /// 音源振り分け機
        /// </summary>
        public IcSeries IcSeries
        {
			get { return _icSeries; }
			set
			{
				// Raises the change notification on every set, even when the value is unchanged.
				_icSeries = value;
				RaisePropertyChanged();
			}
		}

		/// <summary>
		/// プロジェクトルートノード
		/// </summary>
		private ProjectRootNode ProjectRootNode { get; set; }
		/// <summary>
		/// MIDIルートノード
		/// </summary>
		private MidiRootNode MidiRootNode { get; set; }
		/// <summary>
		/// IDBルートノード
		/// </summary>
		private IdbDirRootNode IdbRootNode { get; set; }

		/// <summary>
		/// ベースになるノードコレクション
		/// </summary>
		private ObservableCollection<AbstractTreeNode> _nodes = new ObservableCollection<AbstractTreeNode>();

        /// <summary>
        /// ベースになるノードコレクション
        /// </summary>
        public ObservableCollection<AbstractTreeNode> Nodes
        {
            get { return _nodes; }
            set
            {
                _nodes = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Has no change notification and is set only by SelectItemChangedMethod. Every CanExecute
        /// method below reads it, so command availability follows the tree selection each time WPF
        /// asks the commands again.
        /// </summary>
        public ITreeNode SelectNode { get; set; }

        #endregion

        #region コマンド

        /// <summary>
        /// Each command is built on first read and cached in its field, so bindings always get the
        /// same instance.
        /// </summary>
        public ICommand AddMidiCommand
        {
			get { return _addMidiCommand ?? (_addMidiCommand = new RelayCommand(AddMidiMethod, CanAddMidi)); }
		}

		public ICommand RemoveMidiCommand
		{
			get { return _removeMidiCommand ?? (_removeMidiCommand = new RelayCommand(RemoveMidiMethod, CanRemoveMidi)); }
		}

		public ICommand SelectAllMidiCommand
		{
			get { return _selectAllMidiCommand ?? (_selectAllMidiCommand = new RelayCommand(SelectAllMidiMethod, CanSelectAllMidi)); }
		}

		public ICommand DeselectAllMidiCommand
		{
			get { return _deselectAllMidiCommand ?? (_deselectAllMidiCommand = new RelayCommand(DeselectAllMidiMethod, CanDeselectAllMidi)); }
		}

		public ICommand MoveUpMidiCommand
		{
			get { return _moveUpMidiCommand ?? (_moveUpMidiCommand = new RelayCommand(MoveUpMidiMethod, CanMoveUpMidi)); }
		}

		public ICommand MoveDownMidiCommand
		{
			get { return _moveDownMidiCommand ?? (_moveDownMidiCommand = new RelayCommand(MoveDownMidiMethod, CanMoveDownMidi)); }
		}

		public ICommand ChangePatchCommand
		{
			get { return _changePatchCommand ?? (_changePatchCommand = new RelayCommand(ChangePatchMethod, CanChangePatch)); }
		}

		public ICommand AddIdbCommand
		{
			get { return _addIdbCommand ?? (_addIdbCommand = new RelayCommand(AddIdbMethod, CanAddIdb)); }
		}

		public ICommand RemoveIdbCommand
		{
			get { return _removeIdbCommand ?? (_removeIdbCommand = new RelayCommand(RemoveIdbMethod, CanRemoveIdb)); }
		}

		public ICommand NewIdbCommand 
        { 
            // Reuses CanAddIdb, so creating a database has the same condition as importing one:
            // the IDB branch or an IDB file is selected and the series is Ny5B5C.
            get { return _newIdbCommand ?? (_newIdbCommand = new RelayCommand(NewIdbMethod, CanAddIdb)); }
        }
		public ICommand SetIdbCurrentCommand
		{
			get { return _setIdbCurrentCommand ?? (_setIdbCurrentCommand = new RelayCommand(SetIdbCurrentMethod, CanSetIdbCurrent)); }
		}

		public ICommand TreeMouseDoubleClickCommand
        {
			// The double-click, selection and drag commands have no CanExecute, so they are always
			// enabled and do their own checks.
			get { return _treeMouseDoubleClickCommand ?? (_treeMouseDoubleClickCommand = new RelayCommand<MouseButtonEventArgs>(TreeMouseDoubleClickMethod)); }
		}

		public ICommand SelectItemChangeCommand
        {
			get { return _selectItemChangeCommand ?? (_selectItemChangeCommand = new RelayCommand<RoutedPropertyChangedEventArgs<object>>(SelectItemChangedMethod)); }
		}

        public ICommand DragEnterCommand { get { return _dragEnterCommand ?? (_dragEnterCommand = new RelayCommand<DragEventArgs>(DragEnterMethod)); } }

        public ICommand DragOverCommand { get { return _dragOverCommand ?? (_dragOverCommand = new RelayCommand<DragEventArgs>(DragOverMethod)); } }

        public ICommand DropCommand { get { return _dropCommand ?? (_dropCommand = new RelayCommand<DragEventArgs>(DropMethod)); } }

        private void DropMethod(DragEventArgs e)
        {
            if (!DataService.BackgroundWorkerIsBusy())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            try
            {
                // Only the FileDrop format is read; other drag data gives null and ends the drop.
                // Files are split by extension after ToLower, so SONG.MID goes to the MIDI path,
                // x.idb goes to the IDB path and any other file is ignored.
                var files = (e.Data.GetData(DataFormats.FileDrop) as string[])?.ToList();
                if (files == null) return;
                var midiList = files.Where(f => f.ToLower().EndsWith(".mid")).ToList();
                // MIDI files are handled before IDB files. Each helper returns at once on an empty
                // list, so a drop holding only one kind runs one real add.
                AddMidiFile(midiList);
                var idbList = files.Where(f => f.ToLower().EndsWith(".idb")).ToList();
                AddIdbFile(idbList);
            }
            catch (Exception ex)
            {
                var str = ex.Message;
            }
        }

        private void DragEnterMethod(DragEventArgs e)
        {
            if (!DataService.BackgroundWorkerIsBusy())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
        }

        private void DragOverMethod(DragEventArgs e)
        {
            if (!DataService.BackgroundWorkerIsBusy())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Effects starts at None, so every early return below refuses the drag. Only a
            // non-empty list whose every file ends in .mid or .idb gets Copy, so a mixed drag such
            // as a.mid plus b.txt is refused as a whole.
            e.Effects = DragDropEffects.None;

            var result = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (result == null || result.Length == 0) return;
            if (!result.All(file => file.ToLower().EndsWith(".mid") || file.ToLower().EndsWith(".idb"))) return;
            e.Effects = DragDropEffects.Copy;
        }


        #endregion

        /// <summary>
        /// ツリー内のアイテム選択変更時のメソッド
        /// </summary>
        /// <param name="e"></param>
        private void SelectItemChangedMethod(RoutedPropertyChangedEventArgs<object> e)
        {
            // Items that are not tree nodes give null, which disables every command that needs a
            // selection. The service is told of each change, null included.
            SelectNode = e.NewValue as ITreeNode;
			DataService.ChangeProjectNode(this, SelectNode);
        }

		/// <summary>
		/// ツリーアイテムのダブルクリック押下時メソッド
		/// </summary>
		/// <param name="e"></param>
		private void TreeMouseDoubleClickMethod(MouseButtonEventArgs e)
		{
			// Acts on the node already recorded by the selection command. Node types other than
			// IDB and MIDI models are ignored.
			var node = SelectNode;
			if (node is IdbModel)
            {
				IdbDoubleClick(e, node);
            }
			else if (node is MidiModel)
            {
				MidiDoubleClick(e, node);
            }
        }

		private void MidiDoubleClick(MouseButtonEventArgs e, ITreeNode selectNode)
        {
			// Hit-tests the point under the mouse and acts only if the element found there is
			// bound to the very MidiModel that is selected. A double-click landing on an element
			// bound to other data therefore does nothing.
			var element = e.Source as FrameworkElement;
			var mousePos = e.GetPosition(element);
			var clickObject = element.TryFindFromPoint<FrameworkElement>(mousePos);
			if (!(clickObject.DataContext is MidiModel midiModel)) return;
			if (midiModel != selectNode as MidiModel) return;
			// Opening the MIDI file is left entirely to the service.
			DataService.ChangeMidi(this, selectNode as MidiModel);
		}

        private void IdbDoubleClick(MouseButtonEventArgs e, ITreeNode selectNode)
        {
			var element = e.Source as FrameworkElement;
			var mousePos = e.GetPosition(element);
			var clickObject = element.TryFindFromPoint<FrameworkElement>(mousePos);
			if (!(clickObject.DataContext is IdbModel idbModel)) return;
			if (idbModel != selectNode as IdbModel) return;
			// An IDB that is already current is left alone, so double-clicking it again never
			// calls SetCurrentIdb.
			if (idbModel.IsCurrent) return;
			var list = DataService.IdbList;
			SetCurrent(selectNode as IdbModel, list);
		}

		/// <summary>
		/// IDBファイル新規作成コマンドのメソッド
		/// </summary>
		private void NewIdbMethod()
        {
			string str;
			var dialogModel = new NewInstrumentViewModel();
			var result = DialogService.ShowDialog<NewInstrumentDialog>(this, dialogModel);
			// Only an OK result (true) continues; cancel or closing the dialog (false or null)
			// stops here.
			if (result != true) return;
			var dataService = DataService;
			var isFine = true;
			var message = string.Empty;
			// isFine starts true and only the callback can change it. It is read right after the
			// call, so only a callback run before CreateNewIdb returns is seen. If the callback
			// never runs, no error box appears.
			dataService.CreateNewIdb((fine, msg) =>
			{
				isFine = fine;
				message = msg;
			}, this, dialogModel.IdbName, dialogModel.IsCreateDefaultIdb, dataService.IcSeries);
			if (isFine) return;
			str = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
			DialogService.ShowMessageBox(this, message, str, MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		/// <summary>
		/// IDBファイル削除コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanRemoveIdb()
        {
            // Removal works on the single selected IDB node and only in the Ny5B5C series.
            return SelectNode is IdbModel && IcSeries == IcSeries.Ny5B5C;
		}

		/// <summary>
		/// IDBファイル削除コマンドのメソッド
		/// </summary>
		private void RemoveIdbMethod()
		{
			var idbModel = SelectNode as IdbModel;
			if (idbModel == null) return;
			var data = idbModel;
			// The one selected model is wrapped in a one-item list because the service removes
			// lists.
			DataService.RemoveIdbFiles(this, new List<IdbModel> { data });
		}

		/// <summary>
		/// IDBファイル追加コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanAddIdb()
        {
            return (SelectNode is IdbDirRootNode || SelectNode is IdbModel) && IcSeries == IcSeries.Ny5B5C;
		}

		/// <summary>
		/// IDBファイル追加コマンドのメソッド
		/// </summary>
		private void AddIdbMethod()
		{
			// Single selection here, but AddIdbFile takes a list so that a drop of several .idb
			// files can share the same path.
			var openList = new OpenFileInfo { Filter = "IDB Files (*.idb)|*.idb", MultiSelect = false };
			if (!DialogService.OpenFileDialog(this, openList, out var paths)) return;
			AddIdbFile(paths);
		}


		/// <summary>
		/// IDBファイルを追加するメソッド
		/// </summary>
		/// <param name="paths"></param>
		private void AddIdbFile(List<string> paths)
        {
			var dataService = DataService;
			var dialogService = DialogService;
			if (paths == null || paths.Count <= 0) return;
			// Copies each file into the project's IDB folder and returns the destination paths.
			// The service is given those copies, not the original files. An empty result, where
			// everything was skipped or declined, stops here.
			var response = GetCopyIdbList(paths, dataService, dialogService);
			if (response.Count <= 0) return;
			Mouse.SetCursor(Cursors.Wait);
			var isFine = false;
			var errorMessage = new Dictionary<string, string>();
			// isFine starts false and errorMessage starts empty, so if the callback never runs the
			// loop below shows nothing. On failure, each entry of the dictionary gets its own
			// message box, one after another.
			DataService.AddIdbFiles((fine, msg) =>
			{
				isFine = fine;
				errorMessage = msg;
			}, this, response, dataService.IcSeries);
			if (isFine) return;
			var title = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
			foreach (var mg in errorMessage)
            {
				var str = mg.Value;
				dialogService.ShowMessageBox(this, str, title, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
		private List<string> GetCopyFileList(Dictionary<string, string> filePaths, string rootPath)
		{
			var response = new List<string>();
			DirectoryUtils.CreateDirectory(rootPath);
			var flag = false;
			foreach (var kv in filePaths)
			{
				var srcPath = kv.Key;
				var dstPath = kv.Value;
				try
				{
					if (!flag)
					{
						DirectoryUtils.CreateDirectory(Path.GetDirectoryName(dstPath));
						flag = true;
					}
					if (!string.Equals(srcPath, dstPath, StringComparison.CurrentCultureIgnoreCase))
						System.IO.File.Copy(srcPath, dstPath, true);
					response.Add(dstPath);
				}
				catch (Exception ex)
				{
					var str = ex.Message;
				}
			}
			return response;
		}

		private Dictionary<bool, Tuple<string, string>> CheckFileDictionary(List<string> filePaths, 
			IList<IFileModel> fileList, string destinationDirPath, DialogService dialogService)
        {
			var response = new Dictionary<bool, Tuple<string, string>>();
			var title = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
			var destinationFolderPath = destinationDirPath;
			foreach (var sourcePath in filePaths)
			{
				try
				{
					if (!System.IO.File.Exists(sourcePath)) continue;
					var fileName = Path.GetFileName(sourcePath);
					if (string.IsNullOrEmpty(fileName)) continue;
					var destinationPath = Path.Combine(destinationFolderPath, fileName);

					var existsModel = fileList?.FirstOrDefault(file => file.FilePath == destinationPath) != null;
					if (string.Equals(sourcePath, destinationPath, StringComparison.CurrentCultureIgnoreCase))
					{
						response.Add(existsModel, Tuple.Create(sourcePath, destinationPath));
						continue;
					}
					if (System.IO.File.Exists(destinationPath))
					{
						var str = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0015), destinationPath);
						if (dialogService.ShowMessageBox(this, str, title,MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) continue;
					}

					response.Add(existsModel, Tuple.Create(sourcePath, destinationPath));
				}
				catch (Exception ex)
				{
					var str = ex.Message;
				}
			}
			return response;
		}
		/// <summary>
		/// The destination folder is "Instrument DataBase" next to the project file; a project in
		/// folder P puts song.idb at P\Instrument DataBase\song.idb. Both folders are created
		/// first, so the copy below has a target.
		/// </summary>
		private List<string> GetCopyIdbList(List<string> filePaths, UiDataService dataService, DialogService dialogService)
        {
			var response = new List<string>();
			var title = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
			var projectFolderPath = Path.GetDirectoryName(dataService.ProjectPath);
			DirectoryUtils.CreateDirectory(projectFolderPath);
			var idbFolderPath = $@"{projectFolderPath}{Path.DirectorySeparatorChar}Instrument DataBase";
			DirectoryUtils.CreateDirectory(idbFolderPath);
			var existsIdbList = dataService.IdbList?.ToList();
			foreach (var sourcePath in filePaths)
			{
				try
				{
					if (!System.IO.File.Exists(sourcePath)) continue;
					var fileName = Path.GetFileName(sourcePath);
					if (string.IsNullOrEmpty(fileName)) continue;
					var destinationPath = Path.Combine(idbFolderPath, fileName);
					// A file already inside the IDB folder is not copied. It is added only if no
					// listed IDB has that path, so re-adding a listed file does nothing. This
					// comparison is exact and case-sensitive.
					if (sourcePath == destinationPath)
                    {
						if (existsIdbList?.FirstOrDefault(file => file.FilePath == destinationPath) != null) continue;
						response.Add(destinationPath);
						continue;
					}
					// When the copy would overwrite an existing file, the user must answer Yes or
					// the file is skipped. After a Yes, any listed IDB at that path is removed
					// from the project before the copy, so the returned path does not sit beside
					// an old entry for the same file.
					if (System.IO.File.Exists(destinationPath))
					{
						var str = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0015), destinationPath);
						if (dialogService.ShowMessageBox(this, str, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) continue;
						var removeModel = existsIdbList?.FirstOrDefault(idb => idb.FilePath == destinationPath);
						if (removeModel != null)
						{
							dataService.RemoveIdbFiles(this, new List<IdbModel>() { removeModel });
						}
					}
					// The copy overwrites the target. An exception on one file skips only that
					// file, and the loop goes on with the rest.
					System.IO.File.Copy(sourcePath, destinationPath, true);
					response.Add(destinationPath);
				}
				catch (Exception ex)
				{
					var str = ex.Message;
					dialogService.ShowMessageBox(this, str, title, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			return response;
		}

		/// <summary>
		/// MIDIファイル追加コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanAddMidi()
        {
			// No series check here, so MIDI files can be added in every series, unlike IDB files.
			return SelectNode is MidiRootNode || SelectNode is MidiModel;
		}

		/// <summary>
		/// MIDIファイル追加コマンドのメソッド
		/// </summary>
		private void AddMidiMethod()
		{
			// Multiple selection is allowed, and the chosen paths take the same route as dropped
			// files.
			var openList = new OpenFileInfo { Filter = "MIDI Files (*.mid)|*.mid", MultiSelect = true };
			if (!DialogService.OpenFileDialog(this, openList, out var paths)) return;
			AddMidiFile(paths);
		}

		/// <summary>
		/// MIDIファイルを追加するメソッド
		/// </summary>
		/// <param name="paths"></param>
		private void AddMidiFile(List<string> paths)
        {
			var dataService = DataService;
			var dialogService = DialogService;
			if (paths == null || paths.Count <= 0) return;
			var title = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
			var nameErrorDictionary = new Dictionary<string, string>();
			
			// CheckFileName gets every path and long.MaxValue. When the collection it returns is
			// empty, the name errors from its callback are joined with one per line and shown in a
			// single box, and nothing is copied.
			if (dataService.CheckFileName((nameDictionary, usableFilePaths, errorFilePaths) =>
			{
				nameErrorDictionary = nameDictionary;
			}, paths, long.MaxValue).Count <= 0)
			{
				var str = string.Join(" \r\n", nameErrorDictionary.Values);
				dialogService.ShowMessageBox(this, str, title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			// Copies into the project's MIDI folder; an empty result means every file was missing,
			// declined or failed, so nothing is added.
			var response = GetCopyMidiList(paths, dataService, dialogService);
			if (response.Count <= 0) return;
			Mouse.SetCursor(Cursors.Wait);
			var isFine = false;
			Dictionary<string, string> errorMessage = null;
			// The service receives the copied paths, and its error dictionary is kept in
			// errorMessage through the callback.
			dataService.AddMidiFiles((fine, msg) =>
			{
				isFine = fine;
				errorMessage = msg;
			}, this, response);
			if (errorMessage.Count <= 0 && nameErrorDictionary.Count <= 0) return;
			var allErrorDictionary = new Dictionary<string, string>();
			foreach(var keyValue in nameErrorDictionary)
            {
				allErrorDictionary.Add(keyValue.Key, keyValue.Value);
            }
			foreach(var keyValue in errorMessage)
            {
				allErrorDictionary.Add(keyValue.Key, keyValue.Value);
			}
			var str2 = string.Join(" \r\n", allErrorDictionary.Values);
			dialogService.ShowMessageBox(this, str2, title, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

		/// <summary>
		/// 名前やサイズごとにコピー先のMIDIファイルを取得するメソッド
		/// </summary>
		/// <param name="filePaths"></param>
		/// <param name="dataService"></param>
		/// <param name="dialogService"></param>
		/// <returns></returns>
		private List<string> GetCopyMidiList(List<string> filePaths, UiDataService dataService, DialogService dialogService)
        {
			var response = new List<string>();
			var title = ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title));
			var projectFolderPath = Path.GetDirectoryName(dataService.ProjectPath);
			DirectoryUtils.CreateDirectory(projectFolderPath);
			// Mirrors GetCopyIdbList with a "MIDI" folder next to the project file, so the same
			// rules hold for skipping, prompting and overwriting.
			var midiFolderPath = $@"{projectFolderPath}{Path.DirectorySeparatorChar}MIDI";
			DirectoryUtils.CreateDirectory(midiFolderPath);
			var existsMidiList = dataService.MidiList?.ToList();
			foreach (var sourcePath in filePaths)
			{
				try
				{
					if (!System.IO.File.Exists(sourcePath)) continue;
					var fileName = Path.GetFileName(sourcePath);
					if (string.IsNullOrEmpty(fileName)) continue;
					var destinationPath = Path.Combine(midiFolderPath, fileName);
					// A file already in the MIDI folder is returned without copying, unless a
					// listed MidiModel has that exact path.
					if (sourcePath == destinationPath)
					{
						if (existsMidiList?.FirstOrDefault(file => file.FilePath == destinationPath) != null) continue;
						response.Add(destinationPath);
						continue;
					}
					// Uses the same overwrite prompt as the IDB path. A Yes removes the listed
					// MidiModel at that path through RemoveMidiFiles before the file is copied
					// over it.
					if (System.IO.File.Exists(destinationPath))
					{
						var str = string.Format(ResourceHelp.GetResourceValue<string>(MessageType.M0015), destinationPath);
						if (dialogService.ShowMessageBox(this, str, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) continue;
						var remodel = existsMidiList?.FirstOrDefault(midi => midi.FilePath == destinationPath);
						if (remodel != null)
						{
							dataService.RemoveMidiFiles(this, new List<MidiModel> { remodel });
						}
					}
					System.IO.File.Copy(sourcePath, destinationPath, true);
					response.Add(destinationPath);
				}
				catch (Exception ex)
				{
					var str = ex.Message;
					dialogService.ShowMessageBox(this, str, title, MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
			return response;
		}

		/// <summary>
		/// MIDIファイル削除コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanRemoveMidi()
		{
			var dataService = DataService;
			// Enabled while the MIDI branch or a MIDI file is selected and the list is not empty,
			// even if nothing is checked. In that case RemoveMidiMethod finds nothing to remove
			// and returns.
			return (SelectNode is MidiRootNode || SelectNode is MidiModel) && dataService.MidiList.Count > 0;
		}

		/// <summary>
		/// MIDIファイル削除コマンドのメソッド
		/// </summary>
		private void RemoveMidiMethod()
		{
			var dataService = DataService;
			// Removes every checked MIDI file, not the selected one. With three files where the
			// first and third are checked, those two go to RemoveMidiFiles in list order.
			var removeList = dataService.MidiList.ToList();
			var posiveList = new List<MidiModel>();
			foreach (var removeMidi in removeList)
			{
				if (removeMidi.IsChecked)
				{
					posiveList.Add(removeMidi);
				}
			}
			if (posiveList.Count <= 0) return;
			dataService.RemoveMidiFiles(this, posiveList);
		}

		/// <summary>
		/// MIDIファイル全選択コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanSelectAllMidi()
		{
			var dataService = DataService;
			return (SelectNode is MidiRootNode || SelectNode is MidiModel) && dataService.MidiList.Count > 0;
		}

		/// <summary>
		/// MIDIファイル全選択コマンドのメソッド
		/// </summary>
		private void SelectAllMidiMethod()
		{
			var dataService = DataService;
			// Works on a snapshot of the list and sets IsChecked on each model, which is the flag
			// RemoveMidiMethod reads.
			var midis = dataService.MidiList.ToList();
			foreach (var midi in midis)
			{
				midi.IsChecked = true;
			}
		}

		/// <summary>
		/// MIDIファイル全選択解除コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanDeselectAllMidi()
		{
			var dataService = DataService;
			return (SelectNode is MidiRootNode || SelectNode is MidiModel) && dataService.MidiList.Count > 0;
		}

		/// <summary>
		/// MIDIファイル全選択解除コマンドのメソッド
		/// </summary>
		private void DeselectAllMidiMethod()
		{
			var dataService = DataService;
			// The reverse of select-all: it clears the same IsChecked flag on every listed model.
			var midis = dataService.MidiList.ToList();
			foreach (var midi in midis)
			{
				midi.IsChecked = false;
			}
		}

		/// <summary>
		/// MIDIファイル降格コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanMoveDownMidi()
        {
			// Enabled only for a selected MidiModel that is in the service's list and not last. In
			// a list of 4, indexes 0 to 2 can move down and index 3 cannot.
			if (!(SelectNode is MidiModel)) return false;
			var selectedMidi = SelectNode as MidiModel;
			var midiList = DataService.MidiList.ToList();
			if (!midiList.Contains(selectedMidi)) return false;
			if (midiList.IndexOf(selectedMidi) == midiList.Count - 1) return false;
			return true; 
		}

		/// <summary>
		/// MIDIファイル降格コマンドのメソッド
		/// </summary>
		private void MoveDownMidiMethod()
		{
			var dataService = DataService;
			var selectedMidi = SelectNode as MidiModel;
			if (selectedMidi == null) return;
			// The reordering itself is done by the service.
			dataService.MoveDownMidi(this, selectedMidi);
		}

		/// <summary>
		/// MIDIファイル昇格コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanMoveUpMidi()
		{
			// The mirror of CanMoveDownMidi: in a list of 4, index 0 cannot move up and indexes 1
			// to 3 can.
			if (!(SelectNode is MidiModel)) return false;
			var selectedMidi = SelectNode as MidiModel;
			var midiList = DataService.MidiList.ToList();
			if (!midiList.Contains(selectedMidi)) return false;
			if (midiList.IndexOf(selectedMidi) == 0) return false;
			return true;
		}

		/// <summary>
		/// MIDIファイル昇格コマンドのメソッド
		/// </summary>
		private void MoveUpMidiMethod()
		{
			var dataService = DataService;
			var selectedMidi = SelectNode as MidiModel;
			if (selectedMidi == null) return;
			dataService.MoveUpMidi(this, selectedMidi);
		}

		/// <summary>
		/// 音色変更コマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanChangePatch()
        {
			// Needs a current IDB, a selected TrackPatchModel and the Ny5B5C series. The
			// comparison with true turns a null IdbList into false.
			return (DataService.IdbList?.Any(i => i.IsCurrent) == true) && SelectNode is TrackPatchModel && IcSeries == IcSeries.Ny5B5C;
		}

		/// <summary>
		/// 音色変更コマンドのメソッド
		/// </summary>
		private void ChangePatchMethod()
        {
			var track = SelectNode as TrackPatchModel;
			if (track == null) return;
			// If several IDBs are marked current, the first in list order supplies the patches.
			var currentList = DataService.IdbList.Where(i => i.IsCurrent).ToList();
			if (currentList.Count <= 0) return;
			var current = currentList.FirstOrDefault();
			// The dialog gets the current IDB's patches of the track's type, plus a PatchModel
			// describing the track's present patch, named by MidiUtils from the type and PatchId.
			var list = GetIdbPatchList(current, track.Type);
			var patch = new PatchModel { Type = track.Type, Name = MidiUtils.GetIdbPatchName(track.Type, track.PatchId), Id = track.PatchId };
			var viewModel = new ChangePatchDialogViewModel { PatchModelList = list, OriginalPatchModel = patch };
			var result = DialogService.ShowDialog<ChangePatchDialog>(this, viewModel);
			if (result != true) return;
			if (viewModel.SelectPatchModel == null) return;
			// Only ChangedPatchId is written, so PatchId keeps the original id. The project is
			// then marked dirty through the service.
			track.ChangedPatchId = viewModel.SelectPatchModel.Id;
			DataService.ProjectDirty(this);
		}

		private List<PatchModel> GetIdbPatchList(IdbModel model, PatchType type)
        {
			// Timbre and Percussion each have their own filter; any other type gives an empty
			// list, so the dialog offers nothing.
			switch (type)
            {
				case PatchType.Timbre:
					return GetInstrumentPatchList(model);
				case PatchType.Percussion:
					return GetPercussionPatchList(model);
				default: return new List<PatchModel>();
            }
        }

		private List<PatchModel> GetInstrumentPatchList(IdbModel model)
        {
			var listPatch = new List<PatchModel>();
			if (model == null) return listPatch;
			var allPatch = model.Timbres.ToList();
			foreach (var patch in allPatch)
			{
				// A timbre is offered only if it has at least one sub-patch whose Mode is
				// non-zero. Modes 0, 0, 2 qualify; modes 0, 0 do not. Sub-patch lists that are not
				// an ObservableCollection of SubPatchModel are skipped.
				if (patch.SubPatchList == null || patch.SubPatchList.Count <= 0) continue;
				var subPatchList = patch.SubPatchList as ObservableCollection<SubPatchModel>;
				if (subPatchList == null) continue;
				if (subPatchList?.ToList()?.Any(i => i.Mode != 0) == true)
				{
					PatchModel patchModel = new PatchModel()
					{
						Id = patch.Id,
						Name = patch.Name,
						Type = patch.Type
					};
					listPatch.Add(patchModel);
				}
			}
			return listPatch;
		}

		private List<PatchModel> GetPercussionPatchList(IdbModel model)
        {
			var listPatch = new List<PatchModel>();
			var allPatch = model.Percussion.ToList();
			foreach (var patch in allPatch)
			{
				// Percussion entries need only a non-empty sub-patch list; their Mode values are
				// not checked.
				if (patch.SubPatchList != null && patch.SubPatchList.Count > 0)
				{
					PatchModel patchModel = new PatchModel()
					{
						Id = patch.Id,
						Name = patch.Name,
						Type = patch.Type
					};
					listPatch.Add(patchModel);
				}
			}
			return listPatch;
        }

		/// <summary>
		/// カレントIDBファイルを設定するコマンドが押下出来る時のメソッド
		/// </summary>
		/// <returns></returns>
		private bool CanSetIdbCurrent()
        {
			// Unlike the double-click path, this stays enabled for an IDB that is already current.
			return SelectNode is IdbModel && IcSeries == IcSeries.Ny5B5C;
		}

		/// <summary>
		/// カレントIDBファイルを設定するコマンドのメソッド
		/// </summary>
		private void SetIdbCurrentMethod()
        {
			var idb = SelectNode as IdbModel;
			if (idb == null) return;
			var list = DataService.IdbList;
			SetCurrent(idb, list);
		}

		/// <summary>
		/// カレントIDBファイルを設定する
		/// </summary>
		/// <param name="model"></param>
		/// <param name="idbList"></param>
		private void SetCurrent(IdbModel model, IList<IdbModel> idbList)
        {
			var dataService = DataService;
			// The whole list is passed along with the chosen model, and the service does the
			// marking.
			dataService.SetCurrentIdb(this, model, idbList);
		}
		

		/// <summary>
		/// 新たにノードを作るメソッド
		/// </summary>
		/// <param name="icSeries"></param>
		/// <param name="projectName"></param>
		public void CreateNewTreeNode(IcSeries icSeries, string projectName)
        {
			// The IDB branch exists only for Ny5B5C. Otherwise IdbRootNode ends up null, which
			// tells Initialization to skip filling it.
			var projectRootNode = new ProjectRootNode(projectName);
			var midiRootNode = new MidiRootNode();
			IdbDirRootNode idbRootNode = null;
			if (icSeries == IcSeries.Ny5B5C)
				idbRootNode = new IdbDirRootNode();

			// The old nodes are cleared before the new root is added, so after this call Nodes
			// holds exactly one project root.
			ClearAllNode();
            projectRootNode.Children.Add(midiRootNode);
			if (idbRootNode != null)
				projectRootNode.Children.Add(idbRootNode);
			Nodes.Add(projectRootNode);
			
			MidiRootNode = midiRootNode;
			
			IdbRootNode = idbRootNode;
		}


		/// <summary>
		/// ツリー初期化メソッド
		/// </summary>
		public void Initialization()
		{
			// Called from the constructor and from both service events, so the tree is rebuilt
			// from scratch each time rather than patched.
			var dataService = DataService;
			
			var projectName = dataService.ProjectName;
			var icSeries = dataService.IcSeries;
			IcSeries = icSeries;
			CreateNewTreeNode(icSeries, projectName);
			if (MidiRootNode != null)
            {
				var list = dataService.MidiList;
				foreach (var midi in list)
				{
					var trackList = midi.TrackDataList;
					// Tracks show under each MIDI node only for Ny5B5C, and every MIDI node is
					// collapsed again on each rebuild.
					midi.IsDisplayTreeTrack = icSeries == IcSeries.Ny5B5C;
					midi.IsExpanded = false;
					foreach (var track in trackList)
					{
						track.IsVisible = icSeries == IcSeries.Ny5B5C;
					}
				}
				MidiRootNode.Children = list;

			}
			if (IdbRootNode != null)
            {
				IdbRootNode.Children = dataService.IdbList;
            }
		}

		/// <summary>
		/// 全てのノードをクリア
		/// </summary>
		public void ClearAllNode()
		{
			// The selected node is deselected first because Initialization puts the same service
			// models back into the new tree, where they would otherwise keep IsSelected.
			// SelectNode itself is not cleared here.
			var abs = SelectNode as AbstractTreeNode;
			if(abs != null)
            {
				abs.IsSelected = false;
			}
			Nodes.Clear();
		}
	}
}
