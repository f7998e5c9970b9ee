/*
 * Keeps a grid-bound list of envelope file items in step with the project service, and turns grid
 * commands and drag and drop into service calls. User actions (new, add, insert, remove, clear,
 * rename, move up or down, drop) check file names, duplicates and the per-project file limit here,
 * then ask QMidiProjectService to change the project. Handlers for the service's events add,
 * remove, move, rename or replace entries in EnvelopeItems to mirror each change. Project load,
 * IDB switch, IDB removal, merge and clear-all rebuild the whole list from an IdbFile. After each
 * structural change RefreshEnvFileItemIndex renumbers the items so every Index equals its
 * position, while IcSeries and EnvelopeIsEnabled follow the product of the loaded project.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// All state lives in the fields below; commands and service events both edit the same
    /// EnvelopeItems collection, so every change path ends by renumbering the items.
    /// </summary>
    public class EnvelopeManagerViewModel : ViewModelBase
    {
        #region フィールド

        //サービスクラス
        QMidiProjectService _projectService;
        DialogService _dialogService;
        CommunicatingService _communicatingService;
        /// <summary>
        /// Filled once in the constructor and read only by ProjectService_EnvChanged, which uses it
        /// to run SyncEnvelopeFile on the constructing thread.
        /// </summary>
        SynchronizationContext _synchronizationContext;

        //コマンド
        RelayCommand _newEnvelope;
        /// <summary>
        /// Each command field starts null and is created on the first read of its property, so
        /// every binding receives the same instance.
        /// </summary>
        RelayCommand _addEnvelope;
        /// <summary>
        /// Commands typed on DataGrid receive the grid itself as parameter, because they read its
        /// selection, row positions and focus directly.
        /// </summary>
        RelayCommand<DataGrid> _insertEnvelope;
        RelayCommand<DataGrid> _removeEnvelope;
        RelayCommand _clear;
        RelayCommand<DataGrid> _rename;
        RelayCommand<DataGrid> _moveUp;
        RelayCommand<DataGrid> _moveDown;
        /// <summary>
        /// Event-argument commands carry raw WPF event data, so their handlers can read the source
        /// element and set Effects or Handled.
        /// </summary>
        RelayCommand<ContextMenuEventArgs> _contextMenuOpening;
        RelayCommand<KeyEventArgs> _keyDown;
        RelayCommand<MouseEventArgs> _previewMouseMove;
        RelayCommand<DragEventArgs> _dragEnter;
        RelayCommand<DragEventArgs> _dragOver;
        RelayCommand<DragEventArgs> _drop;

        //パッチ
        ObservableCollection<EnvelopeItem> _envelopeItems = new ObservableCollection<EnvelopeItem>();
        /// <summary>
        /// NY7 is the default product both before a project loads and after
        /// ProjectService_ProjectClosed resets it.
        /// </summary>
        IcSeries _icSeries = IcSeries.NY7;
        /// <summary>
        /// Current selection; several handlers clear this field directly, without notification,
        /// before rebuilding the list, then raise EnvelopeItem or set the property afterwards.
        /// </summary>
        EnvelopeItem _envelopeItem;
        /// <summary>
        /// Stays false unless the loaded project is NY5Plus with a Lite demo setting.
        /// </summary>
        bool _envelopeIsEnabled;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="projectService">プロジェクトサービスクラス</param>
        /// <param name="dialogService">ダイアログサービスクラス</param>
        /// <param name="communicatingService">通知サービスクラス</param>
        public EnvelopeManagerViewModel
            (QMidiProjectService projectService,
            DialogService dialogService,
            CommunicatingService communicatingService)
        {
            // Project and IDB lifecycle events plus per-file add, remove, rename, move, replace
            // and watcher events are subscribed here; each handler edits EnvelopeItems to mirror
            // that change.
            _projectService = projectService;
            _projectService.ProjectLoaded +=
                new EventHandler<ProjectEventArgs>(ProjectService_ProjectLoaded);
            _projectService.ProjectClosed +=
                new EventHandler<ProjectEventArgs>(ProjectService_ProjectClosed);
            _projectService.AdsrEnvFileAdded +=
                new EventHandler<AdsrEnvFileEventArgs>(ProjectService_AdsrEnvFileAdded);
            _projectService.AdsrEnvFileRemoved +=
                new EventHandler<AdsrEnvFileEventArgs>(ProjectService_AdsrEnvFileRemoved);
            _projectService.AdsrEnvFileRenamed +=
                new EventHandler<AdsrEnvFileEventArgs>(ProjectService_AdsrEnvFileRenamed);
            _projectService.AdsrEnvFileIndexChanged +=
                new EventHandler<AdsrEnvFileEventArgs>(ProjectService_AdsrEnvFileIndexChanged);
            _projectService.AdsrEnvFileReplaced +=
                new EventHandler<AdsrEnvFileEventArgs>(ProjectService_AdsrEnvFileReplaced);
            _projectService.AdsrEnvChanged +=
                new EventHandler<AdsrEnvChangedEventArgs>(ProjectService_AdsrEnvChanged);
            _projectService.CurrentIdbChanged +=
                new EventHandler<IdbFileEventArgs>(ProjectService_CurrentIdbChanged);
            _projectService.IdbFileRemoved +=
                new EventHandler<IdbFileEventArgs>(ProjectService_IdbFileRemoved);

            // Communicating-service events cover clearing everything, IDB merges and node edits of
            // an envelope file made elsewhere.
            _communicatingService = communicatingService;
            _communicatingService.ClearAll +=
                new EventHandler(CommunicatingService_ClearAll);
            _communicatingService.IdbFileMerged +=
                new EventHandler<IdbFileEventArgs>(CommunicatingService_IdbFileMerged);
            _communicatingService.AdsrEnvFileNodesChanged +=
                new EventHandler<EditPitchSectionEventArgs>(CommunicatingService_AdsrEnvFileNodesChanged);

            _dialogService = dialogService;

            // Captured on the constructing thread; if that thread has no synchronization context
            // the field stays null.
            _synchronizationContext = SynchronizationContext.Current;
        }

        #endregion

        #region コマンド

        /// <summary>
        /// エンベロープファイルの新規追加コマンド
        /// </summary>
        public RelayCommand NewEnvelopeCommand
        {
            get
            {
                // The false argument is MVVM Light's keepTargetAlive flag, so the command refers
                // to its handler weakly; this view model keeps the command itself alive through
                // the field.
                return _newEnvelope
                    ?? (_newEnvelope = new RelayCommand(ExecuteNewEnvFile, false));
            }
        }

        /// <summary>
        /// エンベロープの追加コマンド
        /// </summary>
        public RelayCommand AddEnvelopeCommand
        {
            get
            {
                return _addEnvelope
                    ?? (_addEnvelope = new RelayCommand(ExecuteAddEnvFile, false));
            }
        }

        /// <summary>
        /// エンベロープファイルの挿入コマンド
        /// </summary>
        public RelayCommand<DataGrid> InsertEnvelopeCommand
        {
            get
            {
                return _insertEnvelope
                    ?? (_insertEnvelope = new RelayCommand<DataGrid>(ExecuteInsertEnvFile, false));
            }
        }

        /// <summary>
        /// エンベロープファイルの削除コマンド
        /// </summary>
        public RelayCommand<DataGrid> RemoveEnvelopeCommand
        {
            get
            {
                return _removeEnvelope
                    ?? (_removeEnvelope = new RelayCommand<DataGrid>(ExecuteRemoveEnvFile, false));
            }
        }

        /// <summary>
        /// エンベロープファイルのクリアコマンド
        /// </summary>
        public RelayCommand ClearCommand
        {
            get
            {
                return _clear
                    ?? (_clear = new RelayCommand(ExecuteClear, false));
            }
        }

        /// <summary>
        /// ソースファイルを変更するコマンド
        /// </summary>
        public RelayCommand<DataGrid> RenameCommand
        {
            get
            {
                return _rename
                    ?? (_rename = new RelayCommand<DataGrid>(ExecuteRename, false));
            }
        }

        /// <summary>
        /// ソースファイルを上に移動するコマンド
        /// </summary>
        public RelayCommand<DataGrid> MoveUpCommand
        {
            get
            {
                return _moveUp
                    ?? (_moveUp = new RelayCommand<DataGrid>(ExecuteMoveUp, false));
            }
        }

        /// <summary>
        /// ソースファイルを下に移動するコマンド
        /// </summary>
        public RelayCommand<DataGrid> MoveDownCommand
        {
            get
            {
                return _moveDown
                    ?? (_moveDown = new RelayCommand<DataGrid>(ExecuteMoveDown, false));
            }
        }

        /// <summary>
        /// ContextMenuが開くタイミングに発行されるコマンド
        /// </summary>
        public RelayCommand<ContextMenuEventArgs> ContextMenuOpeningCommand
        {
            get
            {
                return _contextMenuOpening
                    ?? (_contextMenuOpening = new RelayCommand<ContextMenuEventArgs>(ExecuteContextMenuOpening, false));
            }
        }

        /// <summary>
        /// KeyDownで発行されるコマンド
        /// </summary>
        public RelayCommand<KeyEventArgs> KeyDownCommand
        {
            get
            {
                return _keyDown
                    ?? (_keyDown = new RelayCommand<KeyEventArgs>(ExecuteKeyDown, false));
            }
        }

        /// <summary>
        /// マウスの左ボタンを押しながらソースファイル一覧上でマウスを移動させた時に
        /// 実行されるコマンド
        /// </summary>
        public RelayCommand<MouseEventArgs> PreviewMouseMoveCommand
        {
            get
            {
                return
                    _previewMouseMove ?? (_previewMouseMove = new RelayCommand<MouseEventArgs>(ExecutePreviewMouseMove, false));
            }
        }

        /// <summary>
        /// ソースファイル一覧上でドラックされたオブジェクトが重なった時に発行されるコマンド
        /// </summary>
        public RelayCommand<DragEventArgs> DragEnterCommand
        {
            get
            {
                return _dragEnter
                    ?? (_dragEnter = new RelayCommand<DragEventArgs>(ExecuteDragEnter, false));
            }
        }

        /// <summary>
        /// ソースファイル一覧上でドラックされたオブジェクトが移動した時に発行されるコマンド
        /// </summary>
        public RelayCommand<DragEventArgs> DragOverCommand
        {
            get
            {
                return _dragOver
                    ?? (_dragOver = new RelayCommand<DragEventArgs>(ExecuteDragOver, false));
            }
        }

        /// <summary>
        /// ソースファイル一覧上でオブジェクトがドロップさせた時に発行されるコマンド
        /// </summary>
        public RelayCommand<DragEventArgs> DropCommand
        {
            get
            {
                return _drop
                    ?? (_drop = new RelayCommand<DragEventArgs>(ExecuteDrop, false));
            }
        }

        #endregion

        #region プロパティ

        /// <summary>
        /// エンベローププリーセットのモデルコレクション
        /// </summary>
        public ObservableCollection<EnvelopeItem> EnvelopeItems
        {
            get
            {
                return _envelopeItems;
            }
            set
            {
                // Only a different collection object counts as a change; edits inside the
                // collection notify through ObservableCollection itself.
                if (_envelopeItems == value)
                    return;
                _envelopeItems = value;
                RaisePropertyChanged("EnvelopeItems");
            }
        }

        /// <summary>
        /// 選択しているエンベロープのモデル
        /// </summary>
        public EnvelopeItem EnvelopeItem
        {
            get
            {
                return _envelopeItem;
            }
            set
            {
                // Setting this from code, as key search and IDB switches do, raises EnvelopeItem
                // so a bound grid selection can follow the new item.
                if (_envelopeItem == value)
                    return;
                _envelopeItem = value;
                RaisePropertyChanged("EnvelopeItem");
            }
        }

        /// <summary>
        /// 製品のIC
        /// </summary>
        public IcSeries IcSeries
        {
            get
            {
                return _icSeries;
            }
            set
            {
                // Equal values raise nothing, so repeated loads of the same product cause no extra
                // notifications.
                if (_icSeries == value)
                    return;
                _icSeries = value;
                RaisePropertyChanged("IcSeries");
            }
        }

        /// <summary>
        /// エンベロープの利用可不かどうか
        /// NY5 plus <b>Liteプロジェクト</b><br/>
        /// の場合にtrueに設定される
        /// </summary>
        public bool EnvelopeIsEnabled
        {
            get
            {
                return _envelopeIsEnabled;
            }
            set
            {
                // Guard keeps the reset at project load from notifying when the flag is already
                // false.
                if (_envelopeIsEnabled == value)
                    return;
                _envelopeIsEnabled = value;
                RaisePropertyChanged("EnvelopeIsEnabled");
            }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// エンベロープファイル一覧(EnvelopeItem)のIndexプロパティを更新する
        /// </summary>
        void RefreshEnvFileItemIndex()
        {
            // Null check covers a null assigned through the EnvelopeItems setter. Example: after
            // removing the middle of three items indexed 0, 1, 2, the two left are renumbered 0
            // and 1.
            if (_envelopeItems != null)
            {
                for (int i = 0; i < _envelopeItems.Count; i++)
                {
                    _envelopeItems[i].Index = i;
                }
            }
        }

        /// <summary>
        /// エンベロープファイル新規追加コマンドのExecuteメソッド
        /// </summary>
        void ExecuteNewEnvFile()
        {
            // There must be room for one more file: with a limit of 8 and 8 items listed, 9
            // exceeds the limit and a message box showing the limit appears instead of the name
            // dialog.
            if (_envelopeItems.Count + 1 <= _projectService.Ny5PlusToneEnvFileMaxCount)
            {
                // Default-name collisions are checked against the current IDB's EnvFiles, while
                // the name finally chosen is checked against EnvelopeItems further down.
                IdbFile idbFile = _projectService.GetCurrentIdbFile();

                int num = 1;
                // Zero-padding width is the digit count of the limit: a limit of 32 gives the
                // format D2 and the first candidate Env_01; a three-digit limit gives D3 and
                // Env_001.
                string defaultFileName = "Env_" + num.ToString("D" + _projectService.Ny5PlusToneEnvFileMaxCount.ToString().Length.ToString());

                bool isSameName = true;
                // Each hit bumps the number and restarts the scan from the first file, so the loop
                // stops at the lowest free number; the comparison ignores extension and case, so
                // ENV_01.ent5 also blocks Env_01.
                while (isSameName)
                {
                    isSameName = false;

                    foreach (AdsrEnvFile adsrEnvFile in idbFile.EnvFiles)
                    {
                        string name = Path.GetFileNameWithoutExtension(adsrEnvFile.FilePath);

                        if (name.ToLower() == defaultFileName.ToLower())
                        {
                            isSameName = true;
                            num++;
                            // Every candidate after the first is padded to two digits, giving
                            // Env_02, Env_03 and so on.
                            defaultFileName = "Env_" + num.ToString("D2");
                            break;
                        }
                    }
                }

                // The dialog is seeded with the free default name; an empty result means nothing
                // is created.
                string fileName = _dialogService.NewAdserEnvFile(defaultFileName);

                if (fileName != string.Empty)
                {
                    // The extension test ignores case, so a typed name already ending in .ENT5 is
                    // kept as typed, while Bass becomes Bass.ent5.
                    if (!fileName.ToLower().EndsWith(".ent5"))
                    {
                        fileName += ".ent5";
                    }

                    List<Message> messages = new List<Message>();

                    // Duplicates are full file names including extension, compared without case
                    // against the items already listed.
                    foreach (EnvelopeItem envelopeItem in _envelopeItems)
                    {
                        string itemFileName = Path.GetFileName(envelopeItem.FilePath);

                        if (fileName.ToLower() == itemFileName.ToLower())
                        {
                            string[] format = { Path.GetFileName(fileName) };
                            Message message = MessageService.GetMessage(1002, MessageType.Error, format);
                            messages.Add(message);
                            break;
                        }
                    }

                    if (messages.Count > 0)
                    {
                        // Errors go to the message reporting channel rather than a message box,
                        // and no file is created.
                        _communicatingService.ReportMessages(messages);
                        return;
                    }

                    _projectService.NewAdserEnvFile2(fileName);
                }
            }
            else
            {
                string[] format = { _projectService.Ny5PlusToneEnvFileMaxCount.ToString() };
                string message = MessageService.GetMessage(1012, format);
                _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// エンベロープファイル追加コマンドのExecuteメソッド
        /// </summary>
        void ExecuteAddEnvFile()
        {
            // The picker opens in the project's envelope folder; a null result ends the command
            // with no change.
            string folderPath = _projectService.GetEnvFileDirectory();
            string[] files = _dialogService.AddAdsrEnv(folderPath);

            if (files != null)
            {
                // Problems from every picked file are gathered first so one report lists them all;
                // any single error cancels the whole batch.
                List<Message> messages = new List<Message>();

                foreach (string file in files)
                {
                    // Only the file-name part is checked for invalid characters, and this message
                    // carries no file name.
                    if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileName(file)))
                    {
                        Message message = MessageService.GetMessage(42, MessageType.Error);
                        messages.Add(message);
                    }
                }

                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);

                    // The inner break stops at the first matching item, so each picked file adds
                    // at most one duplicate message.
                    foreach (EnvelopeItem envelopeItem in _envelopeItems)
                    {
                        string itemFileName = Path.GetFileName(envelopeItem.FilePath);

                        if (fileName.ToLower() == itemFileName.ToLower())
                        {
                            string[] format = { Path.GetFileName(file) };
                            Message message = MessageService.GetMessage(1002, MessageType.Error, format);
                            messages.Add(message);
                            break;
                        }
                    }
                }

                if (messages.Count > 0)
                {
                    _communicatingService.ReportMessages(messages);
                    return;
                }

                // The limit covers the whole batch: with 6 items, a limit of 8 and 3 picked files,
                // 9 exceeds 8 and none of them are added.
                if (_envelopeItems.Count + files.Length <=
                    _projectService.Ny5PlusToneEnvFileMaxCount)
                {
                    _projectService.AddAdsrEnvFile(files);
                    // Renumbering after the service call keeps each Index equal to the item's
                    // position.
                    RefreshEnvFileItemIndex();
                }
                else
                {
                    string[] format = { _projectService.Ny5PlusToneEnvFileMaxCount.ToString() };
                    string message = MessageService.GetMessage(1012, format);
                    _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// エンベロープファイル挿入コマンドのExecuteメソッド
        /// </summary>
        void ExecuteInsertEnvFile(DataGrid dataGrid)
        {
            // Picking and validation match the add command; only the final step differs, inserting
            // at the selected row instead of appending.
            string folderPath = _projectService.GetEnvFileDirectory();
            string[] files = _dialogService.AddAdsrEnv(folderPath);

            if (files != null)
            {
                List<Message> messages = new List<Message>();

                foreach (string file in files)
                {
                    if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileName(file)))
                    {
                        Message message = MessageService.GetMessage(42, MessageType.Error);
                        messages.Add(message);
                    }
                }

                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);

                    foreach (EnvelopeItem envelopeItem in _envelopeItems)
                    {
                        string itemFileName = Path.GetFileName(envelopeItem.FilePath);

                        if (fileName.ToLower() == itemFileName.ToLower())
                        {
                            string[] format = { Path.GetFileName(file) };
                            Message message = MessageService.GetMessage(1002, MessageType.Error, format);
                            messages.Add(message);
                            break;
                        }
                    }
                }

                if (messages.Count > 0)
                {
                    _communicatingService.ReportMessages(messages);
                    return;
                }

                // Without a selected row the files are neither inserted nor reported, even after
                // passing validation.
                if (dataGrid != null && dataGrid.SelectedItem != null)
                {
                    EnvelopeItem envelopeItem = dataGrid.SelectedItem as EnvelopeItem;

                    // The selected item's position in EnvelopeItems is handed to the service as
                    // the insert index.
                    int insertIndex = _envelopeItems.IndexOf(envelopeItem);

                    if (_envelopeItems.Count + files.Length <=
                        _projectService.Ny5PlusToneEnvFileMaxCount)
                    {
                        _projectService.InsertAdsrEnvFile(insertIndex, files);
                        RefreshEnvFileItemIndex();
                    }
                    else
                    {
                        string[] format = { _projectService.Ny5PlusToneEnvFileMaxCount.ToString() };
                        string message = MessageService.GetMessage(1012, format);
                        _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }

                    // Focus returns to the grid only after a successful insert; the limit branch
                    // returns before this.
                    dataGrid.Focus();
                }
            }
        }

        /// <summary>
        /// エンベロープファイル削除コマンドのExecuteメソッド
        /// </summary>
        void ExecuteRemoveEnvFile(DataGrid dataGrid)
        {
            if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
            {
                // The selected rows are copied into a plain list first, so the prompt loop walks a
                // fixed set of files.
                List<AdsrEnvFile> adsrEnvFileList = new List<AdsrEnvFile>();
                foreach (EnvelopeItem envelopeItem in dataGrid.SelectedItems)
                {
                    adsrEnvFileList.Add(envelopeItem.AdsrEnvFile);
                }

                // oneTimeOnly is set by the Yes/No/Cancel dialog through ref; once true, no more
                // prompts appear and isDelete, the last answer, decides every remaining file.
                bool oneTimeOnly = false;
                bool isDelete = false;
                List<AdsrEnvFile> selectedList = new List<AdsrEnvFile>();

                // Example with A and B in use and C not: No with oneTimeOnly set on A skips A and
                // B yet removes C; Yes with it set removes all three; Cancel on B after an unused
                // A still removes A.
                foreach (AdsrEnvFile adsrEnvFile in adsrEnvFileList)
                {
                    if (!oneTimeOnly)
                    {
                        // Files not in use anywhere are collected without asking.
                        if (_projectService.AdsrEnvFileIsUsed(adsrEnvFile))
                        {
                            string[] format = { adsrEnvFile.Name };
                            string message = MessageService.GetMessage(1003, format);
                            MessageBoxResult result = _dialogService.ShowYesNoCancelMessageBox
                                (message, "Q-MIDI", ref oneTimeOnly);

                            if (result == MessageBoxResult.Yes)
                            {
                                isDelete = true;
                                selectedList.Add(adsrEnvFile);
                            }
                            else if (result == MessageBoxResult.No)
                            {
                                isDelete = false;
                            }
                            else
                            {
                                // Cancel stops the loop, but files already collected are still
                                // removed below.
                                break;
                            }
                        }
                        else
                        {
                            selectedList.Add(adsrEnvFile);
                        }
                    }
                    else
                    {
                        if (isDelete)
                        {
                            selectedList.Add(adsrEnvFile);
                        }
                        else
                        {
                            if (!_projectService.AdsrEnvFileIsUsed(adsrEnvFile))
                            {
                                selectedList.Add(adsrEnvFile);
                            }
                        }
                    }
                }

                // When nothing was collected no service call is made; otherwise all paths go in
                // one call and the items are renumbered.
                if (selectedList.Count > 0)
                {
                    List<string> filePaths = new List<string>();
                    foreach (AdsrEnvFile adsrEnvFile in selectedList)
                    {
                        filePaths.Add(adsrEnvFile.FilePath);
                    }
                    _projectService.RemoveAdsrEnvFile(filePaths);
                    RefreshEnvFileItemIndex();
                }

                dataGrid.Focus();
            }
        }

        /// <summary>
        /// エンベロープファイルクリアコマンドのExecuteメソッド
        /// </summary>
        void ExecuteClear()
        {
            // Applies the same prompt rules as the remove command, but to every listed item
            // instead of the selection.
            List<AdsrEnvFile> adsrEnvFileList = new List<AdsrEnvFile>();
            foreach (EnvelopeItem envelopeItem in _envelopeItems)
            {
                adsrEnvFileList.Add(envelopeItem.AdsrEnvFile);
            }

            bool oneTimeOnly = false;
            bool isDelete = false;
            List<AdsrEnvFile> selectedList = new List<AdsrEnvFile>();

            foreach (AdsrEnvFile adsrEnvFile in adsrEnvFileList)
            {
                if (!oneTimeOnly)
                {
                    if (_projectService.AdsrEnvFileIsUsed(adsrEnvFile))
                    {
                        string[] format = { adsrEnvFile.Name };
                        string message = MessageService.GetMessage(1003, format);
                        MessageBoxResult result = _dialogService.ShowYesNoCancelMessageBox
                            (message, "Q-MIDI", ref oneTimeOnly);

                        if (result == MessageBoxResult.Yes)
                        {
                            isDelete = true;
                            selectedList.Add(adsrEnvFile);
                        }
                        else if (result == MessageBoxResult.No)
                        {
                            isDelete = false;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        selectedList.Add(adsrEnvFile);
                    }
                }
                else
                {
                    if (isDelete)
                    {
                        selectedList.Add(adsrEnvFile);
                    }
                    else
                    {
                        if (!_projectService.AdsrEnvFileIsUsed(adsrEnvFile))
                        {
                            selectedList.Add(adsrEnvFile);
                        }
                    }
                }
            }

            // Nothing collected, for example after Cancel on the first used file, leaves the list
            // unchanged.
            if (selectedList.Count <= 0)
            {
                return;
            }

            List<string> filePaths = new List<string>();
            foreach (AdsrEnvFile adsrEnvFile in selectedList)
            {
                filePaths.Add(adsrEnvFile.FilePath);
            }
            _projectService.RemoveAdsrEnvFile(filePaths);
            RefreshEnvFileItemIndex();
        }

        /// <summary>
        /// プリーセットファイルの名前変更コマンドのExecuteメソッド
        /// </summary>
        void ExecuteRename(DataGrid dataGrid)
        {
            // Only a single-row selection can be renamed, matching the context menu's rename rule.
            if (dataGrid != null && dataGrid.SelectedItems.Count == 1)
            {
                EnvelopeItem envelopeItem = dataGrid.SelectedItem as EnvelopeItem;
                // The dialog is seeded with the current name minus its extension.
                string oldSourceName = Path.GetFileNameWithoutExtension(envelopeItem.Name);

                string newSourceName = _dialogService.RenameSourceFile(oldSourceName);

                // An empty dialog result cancels the rename.
                if (newSourceName != string.Empty)
                {
                    if (!newSourceName.ToLower().EndsWith(".ent5"))
                    {
                        newSourceName += ".ent5";
                    }

                    // Checks run in order and each failure shows a message box and stops: invalid
                    // file-name characters, then invalid path characters in the full path, then
                    // path length.
                    if (AppUtility.ContainsInvalidFileNameChars(newSourceName))
                    {
                        MessageBox.Show(MessageService.GetMessage(42, null), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    // The renamed file keeps the folder of the original file.
                    string filePath = Path.Combine(Path.GetDirectoryName(envelopeItem.FilePath), newSourceName);

                    if (AppUtility.ContainsInvalidPathChars(filePath))
                    {
                        MessageBox.Show(MessageService.GetMessage(42, null), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }

                    if (!AppUtility.IsValidFilePathLength(filePath))
                    {
                        MessageBox.Show(MessageService.GetMessage(75, null), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }

                    string name = newSourceName.ToLower();

                    // The scan includes the item being renamed, so a name equal to its current one
                    // in any letter case, such as env_01 for Env_01.ent5, is reported as a
                    // duplicate.
                    bool isSameName = false;
                    foreach (EnvelopeItem item in _envelopeItems)
                    {
                        if (Path.GetFileName(item.FilePath).ToLower() == name)
                        {
                            isSameName = true;
                            break;
                        }
                    }

                    if (isSameName)
                    {
                        string[] format = { Path.GetFileName(newSourceName) };
                        MessageBox.Show(MessageService.GetMessage(1002, format),
                            "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }

                    string envFilePath = Path.Combine(Path.GetDirectoryName(envelopeItem.FilePath), newSourceName);

                    // Old and new full paths go to the service; this method does not edit the list
                    // entry itself.
                    _projectService.RenameAdsrEnvFile(envelopeItem.FilePath, envFilePath);
                }
            }
        }

        /// <summary>
        /// ルーチ番号を上に移動するコマンドのExecuteメソッド
        /// </summary>
        void ExecuteMoveUp(DataGrid dataGrid)
        {
            if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
            {
                // Keys are row positions in the grid's Items, kept in ascending order by the
                // SortedDictionary.
                var moveSourceFiles = new SortedDictionary<int, EnvelopeItem>();

                foreach (var item in dataGrid.SelectedItems)
                {
                    EnvelopeItem envelopeItem = item as EnvelopeItem;

                    if (envelopeItem != null)
                    {
                        int index = dataGrid.Items.IndexOf(item);

                        moveSourceFiles.Add(index, envelopeItem);
                    }
                }

                bool canMove = true;

                foreach (KeyValuePair<int, EnvelopeItem> pair in moveSourceFiles)
                {
                    // If any selected row is already first the whole move is cancelled, so a
                    // selected block keeps its shape.
                    if (pair.Key - 1 < 0)
                    {
                        canMove = false;
                        break;
                    }
                }

                if (canMove)
                {
                    // Ascending order lets each row step into the slot the previous move just
                    // freed: in a, b, c, d with rows 1 and 2 selected, b moves to 0 and c to 1,
                    // giving b, c, a, d.
                    foreach (KeyValuePair<int, EnvelopeItem> pair in moveSourceFiles)
                    {
                        _projectService.MoveAdsrEnvFile(pair.Key - 1, pair.Value.FilePath);                        
                    }
                    
                    RefreshEnvFileItemIndex();

                }

                moveSourceFiles.Clear();
                moveSourceFiles = null;

                // UpdateLayout regenerates row containers after the moves so the current cell's
                // content can be found and refocused.
                dataGrid.UpdateLayout();
                var currentCell = dataGrid.CurrentCell;
                DataGridCell dataGridCell = GetDataGridCell(dataGrid.CurrentCell);
                // The cell lookup can return null, for example with no current cell, and focus is
                // then left alone.
                if (dataGridCell != null)
                    dataGridCell.Focus();
            }
        }

        /// <summary>
        /// ルーチ番号を下に移動するコマンドのExecuteメソッド
        /// </summary>
        void ExecuteMoveDown(DataGrid dataGrid)
        {
            if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
            {
                var moveSourceFiles = new SortedDictionary<int, EnvelopeItem>();

                foreach (var item in dataGrid.SelectedItems)
                {
                    EnvelopeItem envelopeItem = item as EnvelopeItem;

                    if (envelopeItem != null)
                    {
                        int index = dataGrid.Items.IndexOf(item);

                        moveSourceFiles.Add(index, envelopeItem);
                    }
                }

                bool canMove = true;

                foreach (KeyValuePair<int, EnvelopeItem> pair in moveSourceFiles)
                {
                    // Any selected row in the last position cancels the whole move.
                    if (pair.Key + 1 >= dataGrid.Items.Count)
                    {
                        canMove = false;
                        break;
                    }
                }

                if (canMove)
                {
                    // Highest row moves first so each row steps into a freed slot: in a, b, c, d
                    // with rows 1 and 2 selected, c moves to 3 then b to 2, giving a, d, b, c.
                    List<int> list = moveSourceFiles.Keys.ToList();
                    list.Sort();
                    list.Reverse();

                    foreach (int index in list)
                    {
                        int moveTo = index + 1;
                        _projectService.MoveAdsrEnvFile(moveTo, moveSourceFiles[index].FilePath);
                    }

                    list.Clear();
                    list = null;

                    RefreshEnvFileItemIndex();
                }

                moveSourceFiles.Clear();
                moveSourceFiles = null;

                dataGrid.UpdateLayout();
                var currentCell = dataGrid.CurrentCell;
                DataGridCell dataGridCell = GetDataGridCell(dataGrid.CurrentCell);
                if (dataGridCell != null)
                    dataGridCell.Focus();
            }
        }

        /// <summary>
        /// ContextMenuが開くタイミングに発行されるコマンドのExecuteメソッド
        /// </summary>
        void ExecuteContextMenuOpening(ContextMenuEventArgs e)
        {
            // Only acts when the event came from the grid itself.
            if (e.Source is DataGrid)
            {
                DataGrid dataGrid = e.Source as DataGrid;

                // In this loop each menu item falls through to the disable at the end unless a
                // branch enabled it or skipped it with continue.
                foreach (var item in dataGrid.ContextMenu.Items)
                {
                    MenuItem menuItem = item as MenuItem;
                    if (menuItem != null)
                    {
                        if (menuItem.Name == "deleteEnvelopeMenuItem")
                        {
                            // Delete is enabled whenever a row is selected.
                            if (dataGrid.SelectedItem != null)
                            {
                                menuItem.IsEnabled = true;
                                continue;
                            }
                        }
                        else if (menuItem.Name == "moveUpEnvelopeMenuItem" ||
                            menuItem.Name == "moveDownEnvelopeMenuItem")
                        {
                            // Moving needs at least two items in the list, and then a selected
                            // row.
                            if (_envelopeItems.Count <= 1)
                            {
                                menuItem.IsEnabled = false;
                                continue;
                            }

                            if (dataGrid.SelectedItem != null)
                            {
                                menuItem.IsEnabled = true;
                                continue;
                            }
                        }
                        else
                        {
                            // Other items, rename included, are left untouched here and handled by
                            // the next loop.
                            continue;
                        }

                        menuItem.IsEnabled = false;
                    }
                }

                bool canRename = false;

                // Rename is enabled only when exactly one row is selected.
                if (dataGrid.SelectedItems.Count == 1)
                {
                    canRename = true;
                }

                foreach (var item in dataGrid.ContextMenu.Items)
                {
                    if (item is MenuItem)
                    {
                        MenuItem menuItem = item as MenuItem;
                        if (menuItem.Name == "renameEnvelopeMenuItem")
                        {
                            menuItem.IsEnabled = canRename;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// KeyDownで実行されるメソッド
        /// </summary>
        void ExecuteKeyDown(KeyEventArgs e)
        {
            // Typing a letter jumps to the next item whose file name, without extension, starts
            // with that letter.
            DataGrid dataGrid = e.Source as DataGrid;

            if (dataGrid == null)
            {
                return;
            }

            if (dataGrid.Items.Count == 0)
            {
                return;
            }

            // WPF's Key values for A through Z are consecutive, so this range lets only letter
            // keys through; digits and other keys do nothing.
            if (e.Key < Key.A || Key.Z < e.Key)
            {
                return;
            }
            
            // The key's name is a single upper-case letter, lowered so it matches lower-cased file
            // names.
            string key = e.Key.ToString().ToLower();

            // The search starts just past the current selection, or at 0 when nothing is selected.
            int selectedIndex = 0;
            int index = _envelopeItems.IndexOf(_envelopeItem);
            if (index != -1)
                selectedIndex = index + 1;

            bool isFind = false;
            // Example with bass, beep and bell listed and beep selected: B finds bell; pressing B
            // again starts past the end, finds nothing here, and the wrap-around pass selects
            // bass.
            for (int i = selectedIndex; i < _envelopeItems.Count; i++)
            {
                EnvelopeItem envelopeItem = _envelopeItems[i];
                if (Path.GetFileNameWithoutExtension(envelopeItem.FilePath).ToLower().StartsWith(key))
                {
                    isFind = true;
                    // Setting the property changes the selection; scrolling and focus then need
                    // the grid's SelectedItem to have followed it.
                    EnvelopeItem = envelopeItem;
                    if (dataGrid.SelectedItem == null)
                        break;

                    dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                    // A virtualized row may have no container yet, in which case focus is not
                    // moved.
                    DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem);
                    if (row == null)
                    {
                        break;
                    }

                    // Focus moves from the found row to its next focusable element.
                    row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    break;
                }
            }

            // Wrap-around pass from the top when nothing matched after the selection; it can land
            // on the selected item itself.
            if (!isFind)
            {
                for (int i = 0; i < _envelopeItems.Count; i++)
                {
                    EnvelopeItem envelopeItem = _envelopeItems[i];
                    if (Path.GetFileNameWithoutExtension(envelopeItem.FilePath).ToLower().StartsWith(key))
                    {
                        EnvelopeItem = envelopeItem;
                        if (dataGrid.SelectedItem == null)
                            break;

                        dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                        DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem);
                        if (row == null)
                        {
                            break;
                        }

                        row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// マウスの左ボタンを押しながらサンプルファイル一覧上でマウスを移動させた時に
        /// 実行されるメソッド
        /// </summary>
        void ExecutePreviewMouseMove(MouseEventArgs e)
        {
            // A drag starts only while the left button is held and the pointer is over a row, so
            // moving over empty grid space does nothing.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DataGrid dataGrid = e.Source as DataGrid;
                DataGridRow row = UiUtility.TryFindFromPoint<DataGridRow>
                    (dataGrid, e.GetPosition(dataGrid));
                if (row == null)
                    return;

                if (dataGrid.SelectedItems.Count > 0)
                {
                    // The last entry of SelectedItems is dragged, with its AdsrEnvFile object, not
                    // a path, as the payload offered for copying.
                    EnvelopeItem envelopeItem = dataGrid.SelectedItems[dataGrid.SelectedItems.Count - 1] as EnvelopeItem;

                    if (envelopeItem != null)
                    {
                        // DoDragDrop does not return until the drag ends.
                        DragDrop.DoDragDrop(dataGrid, envelopeItem.AdsrEnvFile, DragDropEffects.Copy);
                    }
                }
            }
        }

        /// <summary>
        /// 対応されているデータファイルかどうかをチェックする
        /// </summary>
        /// <param name="files">対象のファイル</param>
        /// <returns>対応されているデータファイルの場合、trueを返す</returns>
        bool IsSupport(string[] files)
        {
            // A file set counts as supported only when every file ends in .ent5, ignoring case,
            // and every name without extension passes CheckSubpatchWavFileName; for a.ent5 and
            // b.wav the extension check fails.
            bool isSupport = true;

            bool exts = true;
            foreach (string file in files)
            {
                if (file.ToLower().EndsWith(".ent5")) exts = true;
                else
                {
                    exts = false;
                    break;
                }
            }

            // An empty array passes both loops and yields true; callers check for at least one
            // file first.
            if (exts)
            {
                bool checkSubpatchFileName = true;
                foreach (var file in files)
                {
                    string sourceName = Path.GetFileNameWithoutExtension(file);

                    checkSubpatchFileName = AppUtility.CheckSubpatchWavFileName(sourceName);

                    if (!checkSubpatchFileName)
                    {
                        isSupport = false;
                        break;
                    }
                }
            }
            else
            {
                isSupport = false;
            }

            return isSupport;
        }

        /// <summary>
        /// ソースファイル一覧上でドラックされたオブジェクトが重なった時に発行されるコマンドのExecuteメソッド
        /// </summary>
        void ExecuteDragEnter(DragEventArgs e)
        {
            // While the project cannot be edited the drag shows no effect and the event is marked
            // handled.
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Drag中のデータを取得
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

            // GetData returns null when the drag carries no file list, such as an AdsrEnvFile
            // dragged from this grid, and no drop effect is shown.
            if (files != null && files.Length > 0)
            {
                if (IsSupport(files))
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    // An unsupported set is marked handled with no effect, so the pointer shows
                    // the drop as refused.
                    e.Handled = true;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// ソースファイル一覧上でドラックされたオブジェクトが移動した時に発行されるコマンドのExecuteメソッド
        /// </summary>
        void ExecuteDragOver(DragEventArgs e)
        {
            // Repeats the drag-enter rules on every move so the effect stays current while the
            // pointer crosses the grid.
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Drag中のデータを取得
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

            if (files != null && files.Length > 0)
            {
                if (IsSupport(files))
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        DataGridCell GetDataGridCell(DataGridCellInfo cellInfo)
        {
            // A cell info without a column, as when the grid has no current cell, has no cell to
            // return.
            if (cellInfo.Column == null)
                return null;

            // GetCellContent returns the element inside the cell, whose Parent is the
            // DataGridCell; it is null when the row has no generated container, for example
            // scrolled out of a virtualized grid.
            var cellContent = cellInfo.Column.GetCellContent(cellInfo.Item);
            if (cellContent != null)
                return (DataGridCell)cellContent.Parent;
            else
                return null;
        }


        /// <summary>
        /// ソースファイル一覧上でオブジェクトがドロップさせた時に発行されるコマンドのExecuteメソッド
        /// </summary>
        void ExecuteDrop(DragEventArgs e)
        {
            // Drop repeats the add command's validation in full, since drag enter and drag over
            // only set the effect.
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

            if (files != null && files.Length > 0)
            {
                bool checkSubpatchFileName = true;
                // Names are checked first with their own message box; if any name fails, the
                // message appears and nothing is added.
                foreach (var file in files)
                {
                    string sourceName = Path.GetFileNameWithoutExtension(file);

                    checkSubpatchFileName = AppUtility.CheckSubpatchWavFileName(sourceName);

                    if (!checkSubpatchFileName)
                    {
                        break;
                    }
                }

                if (!checkSubpatchFileName)
                {
                    MessageBox.Show(MessageService.GetMessage(79),
                                       "Q-MIDI 4.60",
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Hand);
                    return;
                }

                // IsSupport repeats the name check and adds the extension check, so a set holding
                // a non-.ent5 file ends here silently.
                if (!IsSupport(files)) return;

                List<Message> messages = new List<Message>();

                foreach (string file in files)
                {
                    // Invalid characters and duplicate names are gathered across all dropped files
                    // and reported together before anything changes.
                    if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileName(file)))
                    {
                        Message message = MessageService.GetMessage(42, MessageType.Error);
                        messages.Add(message);
                    }
                }

                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);

                    foreach (EnvelopeItem envelopeItem in _envelopeItems)
                    {
                        string itemFileName = Path.GetFileName(envelopeItem.FilePath);

                        if (fileName.ToLower() == itemFileName.ToLower())
                        {
                            string[] format = { Path.GetFileName(file) };
                            Message message = MessageService.GetMessage(1002, MessageType.Error, format);
                            messages.Add(message);
                            break;
                        }
                    }
                }

                if (messages.Count > 0)
                {
                    _communicatingService.ReportMessages(messages);
                    return;
                }

                // Dropped files are appended at the end, and the limit applies to the whole set as
                // in the add command.
                if (_envelopeItems.Count + files.Length <=
                   _projectService.Ny5PlusToneEnvFileMaxCount)
                {
                    _projectService.AddAdsrEnvFile(files);
                    RefreshEnvFileItemIndex();
                }
                else
                {
                    string[] format = { _projectService.Ny5PlusToneEnvFileMaxCount.ToString() };
                    string message = MessageService.GetMessage(1012, format);
                    _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
        }

        /// <summary>
        /// ProjectServiceクラスのProjectLoadedイベントリスナーメソッド
        /// </summary>
        void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            // Reset first, so any project other than NY5Plus Lite leaves envelopes disabled.
            EnvelopeIsEnabled = false;

            if (e.Project != null)
            {
                // Without a current demo setting the previous IcSeries value stays and decides the
                // check below.
                if (e.Project.DemoSettings.Current != null)
                {
                    IcSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
                }

                //NY5 plus Liteをオープンして場合、エンベロープの利用可能を設定する
                if (IcSeries == IcSeries.NY5Plus)
                {
                    // NY5Plus projects of Lite type are the only case that enables envelopes.
                    if ((e.Project.DemoSettings.Current as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                    {
                        EnvelopeIsEnabled = true;
                    }
                }

                // The list is rebuilt from the project's current IDB in its file order, with Name
                // taken from each path's file name.
                _envelopeItems.Clear();
                for (int idx = 0; idx < e.Project.CurrentIdbFile.EnvFiles.Count; idx++)
                {
                    AdsrEnvFile file = e.Project.CurrentIdbFile.EnvFiles[idx];
                    EnvelopeItem envelopeItem = new EnvelopeItem() { FilePath = file.FilePath, Name = Path.GetFileName(file.FilePath), AdsrEnvFile = file };
                    _envelopeItems.Add(envelopeItem);
                }

                RefreshEnvFileItemIndex();
            }
        }

        /// <summary>
        /// ProjectServiceクラスのProjectClosedイベントリスナーメソッド
        /// </summary>
        void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            // The collection object is kept, so raising EnvelopeItems here comes on top of the
            // collection's own reset notice.
            _envelopeItems.Clear();

            RaisePropertyChanged("EnvelopeItems");

            // Restores the same defaults the fields start with.
            IcSeries = IcSeries.NY7;

            EnvelopeIsEnabled = false;
        }

        /// <summary>
        /// ProjectServiceクラスのAddAdsrEnvFileイベントリスナーメソッド
        /// </summary>
        void ProjectService_AdsrEnvFileAdded(object sender, AdsrEnvFileEventArgs e)
        {
            // An InsertIndex other than -1 marks an insert; the new items then go in at NewIndex.
            if (e.InsertIndex != -1)
            {
                // Reversed files are each inserted at the same NewIndex, pushing the previous one
                // down: A, B, C at NewIndex 2 go in as C, then B, then A, ending as A, B, C at
                // positions 2 to 4.
                e.AdsrEnvFiles.Reverse();

                foreach (AdsrEnvFile adsrEnvFile in e.AdsrEnvFiles)
                {
                    EnvelopeItem envelopeItem = new EnvelopeItem(adsrEnvFile.FilePath);
                    envelopeItem.AdsrEnvFile = adsrEnvFile;
                    _envelopeItems.Insert(e.NewIndex, envelopeItem);
                }
            }
            else
            {
                // Appends in event order, taking Name from the AdsrEnvFile.
                foreach (AdsrEnvFile adsrEnvFile in e.AdsrEnvFiles)
                {
                    EnvelopeItem envelopeItem = new EnvelopeItem(adsrEnvFile.FilePath);
                    envelopeItem.AdsrEnvFile = adsrEnvFile;
                    envelopeItem.Name = adsrEnvFile.Name;
                    _envelopeItems.Add(envelopeItem);
                }
            }

            RefreshEnvFileItemIndex();
        }

        /// <summary>
        /// ProjectServiceクラスのRemoveAdsrEnvFileイベントリスナーメソッド
        /// </summary>
        void ProjectService_AdsrEnvFileRemoved(object sender, AdsrEnvFileEventArgs e)
        {
            // Paths are matched exactly, case included, and a path not in the list is skipped.
            List<int> removeIndices = new List<int>();

            foreach (AdsrEnvFile adsrEnvFile in e.AdsrEnvFiles)
            {
                foreach (EnvelopeItem envelopeItem in _envelopeItems)
                {
                    if (envelopeItem.FilePath == adsrEnvFile.FilePath)
                    {
                        int index = _envelopeItems.IndexOf(envelopeItem);
                        removeIndices.Add(index);
                        break;
                    }
                }
            }

            if (removeIndices.Count > 0)
            {
                // Removing from the highest index down keeps the others valid: for 1 and 3,
                // removing 1 first would shift the item at 3 to 2 and the second removal would hit
                // the wrong row.
                removeIndices.Sort();
                removeIndices.Reverse();

                foreach (int index in removeIndices)
                {
                    _envelopeItems.RemoveAt(index);
                }

                RefreshEnvFileItemIndex();
            }

        }

        /// <summary>
        /// ProjectServiceクラスのAdsrEnvFileIndexChangedイベントリスナーメソッド
        /// </summary>
        void ProjectService_AdsrEnvFileIndexChanged(object sender, AdsrEnvFileEventArgs e)
        {
            // Only single-file moves with both indices set and inside the list are applied;
            // anything else is ignored.
            if (e.AdsrEnvFiles.Count == 1 && e.NewIndex != -1 && e.OldIndex != -1)
            {
                AdsrEnvFile adsrEnvFile = e.AdsrEnvFiles[0];

                if (0 <= e.NewIndex && e.NewIndex < _envelopeItems.Count &&
                    0 <= e.OldIndex && e.OldIndex < _envelopeItems.Count)
                {
                    // Move raises one move notification instead of a remove and an add.
                    _envelopeItems.Move(e.OldIndex, e.NewIndex);

                    RefreshEnvFileItemIndex();
                }
            }
        }

        /// <summary>
        /// ProjectServiceクラスのAdsrEnvFileRenamedイベントリスナーメソッド
        /// </summary>
        void ProjectService_AdsrEnvFileRenamed(object sender, AdsrEnvFileEventArgs e)
        {
            // A missing old or new path makes the event a no-op.
            if (string.IsNullOrEmpty(e.OldFilePath) || string.IsNullOrEmpty(e.NewFilePath))
            {
                return;
            }

            int index = -1;
            foreach (EnvelopeItem envelopeItem in _envelopeItems)
            {
                // This match ignores case, unlike the exact path match in the removed handler.
                if (envelopeItem.FilePath.ToLower() == e.OldFilePath.ToLower())
                {
                    index = _envelopeItems.IndexOf(envelopeItem);
                    break;
                }
            }

            if (index != -1)
            {
                _envelopeItems[index].FilePath = e.NewFilePath;
                _envelopeItems[index].Name = Path.GetFileName(e.NewFilePath);
            }
        }

        /// <summary>
        /// Runs SyncEnvelopeFile through the context captured at construction; Send waits for it to
        /// finish, so any dialog it shows runs on that thread before this returns.
        /// </summary>
        void ProjectService_EnvChanged(object sender, EnvChangedEventArgs e)
        {
            _synchronizationContext.Send(new SendOrPostCallback(SyncEnvelopeFile), e);
        }

        /// <summary>
        /// Swaps path, name and file object on the first item showing the old file; all other items
        /// stay as they are.
        /// </summary>
        void ProjectService_AdsrEnvFileReplaced(object sender, AdsrEnvFileEventArgs e)
        {
            if (e.OldFile == null || e.NewFile == null)
            {
                return;
            }

            foreach (EnvelopeItem item in _envelopeItems)
            {
                if (item.FilePath == e.OldFile.FilePath)
                {
                    item.FilePath = e.NewFile.FilePath;
                    item.Name = Path.GetFileName(e.NewFile.FilePath);
                    item.AdsrEnvFile = e.NewFile;
                    break;
                }
            }
        }

        /// <summary>
        /// Reacts to file-system changes on envelope files, matching items by exact full path.
        /// </summary>
        void ProjectService_AdsrEnvChanged(object sender, AdsrEnvChangedEventArgs e)
        {
            switch (e.Type)
            {
                case WatcherChangeTypes.Changed:
                    foreach (EnvelopeItem item in _envelopeItems)
                    {
                        if (item.FilePath == e.FullPath)
                        {
                            // A changed file makes the matching item rebuild its envelope and
                            // refresh its time value.
                            item.GenerateEnvelope();
                            item.RefresTime();
                            break;
                        }
                    }
                    break;
                case WatcherChangeTypes.Deleted:
                    int index = -1;
                    foreach (EnvelopeItem item in _envelopeItems)
                    {
                        if (item.FilePath == e.FullPath)
                        {
                            index = _envelopeItems.IndexOf(item);
                            break;
                        }
                    }
                    // An unknown path ends the handler without renumbering.
                    if (index == -1)
                        return;
                    _envelopeItems.RemoveAt(index);
                    RefreshEnvFileItemIndex();
                    break;
                case WatcherChangeTypes.Renamed:
                    foreach (EnvelopeItem item in _envelopeItems)
                    {
                        // Renames match on the old full path and update only path and name; the
                        // AdsrEnvFile object is kept.
                        if (item.FilePath == e.OldFullPath)
                        {
                            item.FilePath = e.FullPath;
                            item.Name = Path.GetFileName(e.FullPath);
                            break;
                        }
                    }
                    break;
            }
        }

        void ProjectService_AdsrEnvFileNodesChanged(object sender, EditPitchSectionEventArgs e)
        {
            if (e.EditPitchSection != null)
            {
            }
        }

        /// <summary>
        /// Applies a watcher change to the project through the service, asking the user what to do
        /// when a file is deleted; Created and All are ignored.
        /// </summary>
        void SyncEnvelopeFile(object obj)
        {
            EnvChangedEventArgs e = obj as EnvChangedEventArgs;
            if (e == null)
                return;

            switch (e.Type)
            {
                case WatcherChangeTypes.Created:
                    break;
                case WatcherChangeTypes.Changed:
                    // An empty path, or a file already gone by the time this runs, is skipped.
                    if (e.FullPath != string.Empty && File.Exists(e.FullPath))
                    {
                        _projectService.ReplaceEnvelopeFile(e.FullPath, e.FullPath);
                    }
                    break;
                case WatcherChangeTypes.Deleted:
                    string[] format = { Path.GetFileName(e.FullPath) };
                    string message = MessageService.GetMessage(1006, format);
                    // Yes lets the user pick a replacement in the deleted file's folder; No, or
                    // Yes with nothing picked, removes the deleted file from the project and
                    // renumbers.
                    if (_dialogService.ShowMessageBox(
                        message, "Q-MIDI", MessageBoxButton.YesNo, MessageBoxImage.Hand) ==
                        MessageBoxResult.Yes)
                    {
                        string folderPath = Path.GetDirectoryName(e.FullPath);
                        string filePath = _dialogService.AddSingleEnvFile(folderPath);
                        if (filePath != string.Empty)
                        {
                            _projectService.ReplaceEnvelopeFile(e.FullPath, filePath);
                            // Leaves the switch once a replacement has been handed to the service.
                            break;
                        }
                        else
                        {
                            List<string> paths = new List<string>() { e.FullPath };
                            _projectService.RemoveEnvelopeFile(paths);
                            RefreshEnvFileItemIndex();
                        }
                    }
                    else
                    {
                        List<string> paths = new List<string>() { e.FullPath };
                        _projectService.RemoveEnvelopeFile(paths);
                        RefreshEnvFileItemIndex();
                    }
                    break;
                case WatcherChangeTypes.Renamed:
                    // Both old and new paths must be non-empty for the rename to be passed on as a
                    // replacement.
                    if (e.OldFullPath != string.Empty && e.FullPath != string.Empty)
                    {
                        _projectService.ReplaceEnvelopeFile(e.OldFullPath, e.FullPath);
                        break;
                    }
                    break;
                case WatcherChangeTypes.All:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Rebuilds from whichever IDB is current after one is removed, trying to keep the
        /// selection at the same position; a null IDB in the event leaves everything unchanged.
        /// </summary>
        void ProjectService_IdbFileRemoved(object sender, IdbFileEventArgs e)
        {
            if (e.IdbFile == null)
            {
                return;
            }

            int index = -1;
            if (_envelopeItem != null)
            {
                index = _envelopeItems.IndexOf(_envelopeItem);
            }
            // The field is cleared without notification; the property setter below raises
            // EnvelopeItem only when a row is restored.
            _envelopeItem = null;

            _envelopeItems.Clear();
            IdbFile currentIdbFile = _projectService.GetCurrentIdbFile();

            // With no current IDB the list stays empty and nothing is raised for it.
            if (currentIdbFile != null)
            {
                for (int idx = 0; idx < currentIdbFile.EnvFiles.Count; idx++)
                {
                    AdsrEnvFile file = currentIdbFile.EnvFiles[idx];
                    EnvelopeItem envelopeItem = new EnvelopeItem() { FilePath = file.FilePath, Name = Path.GetFileName(file.FilePath), AdsrEnvFile = file };
                    _envelopeItems.Add(envelopeItem);
                }

                RefreshEnvFileItemIndex();
                RaisePropertyChanged("EnvelopeItems");
                // Selection is restored by position: index 4 with a new list of 3 items leaves
                // nothing selected, while with 5 items the item at index 4 is selected.
                if (index != -1 && index < _envelopeItems.Count)
                {
                    EnvelopeItem = _envelopeItems[index];
                }
            }
        }

        /// <summary>
        /// Rebuilds from the first IDB in the event and selects its first item; an empty IDB list
        /// in the event leaves everything as it was.
        /// </summary>
        void ProjectService_CurrentIdbChanged(object sender, IdbFileEventArgs e)
        {
            if (e.IdbFiles.Count > 0)
            {
                IdbFile idbFile = e.IdbFiles[0];

                _envelopeItem = null;

                _envelopeItems.Clear();
                for (int idx = 0; idx < idbFile.EnvFiles.Count; idx++)
                {
                    AdsrEnvFile file = idbFile.EnvFiles[idx];
                    EnvelopeItem envelopeItem = new EnvelopeItem() { FilePath = file.FilePath, Name = Path.GetFileName(file.FilePath), AdsrEnvFile = file };
                    _envelopeItems.Add(envelopeItem);
                }

                RefreshEnvFileItemIndex();
                RaisePropertyChanged("EnvelopeItems");
                // An IDB without envelope files leaves the selection empty.
                if (_envelopeItems.Count > 0)
                {
                    EnvelopeItem = _envelopeItems[0];
                }
            }
        }

        /// <summary>
        /// Field and collection are emptied first, then both properties are raised so bindings see
        /// the cleared selection.
        /// </summary>
        void CommunicatingService_ClearAll(object sender, EventArgs e)
        {
            _envelopeItem = null;
            _envelopeItems.Clear();

            RaisePropertyChanged("EnvelopeItem");
            RaisePropertyChanged("EnvelopeItems");
        }

        /// <summary>
        /// Rebuilds from the merged IDB and drops the selection; a null IDB leaves the list
        /// unchanged.
        /// </summary>
        void CommunicatingService_IdbFileMerged(object sender, IdbFileEventArgs e)
        {
            if (e.IdbFile == null)
            {
                return;
            }

            _envelopeItem = null;
            _envelopeItems.Clear();
            for (int idx = 0; idx < e.IdbFile.EnvFiles.Count; idx++)
            {
                AdsrEnvFile file = e.IdbFile.EnvFiles[idx];
                EnvelopeItem envelopeItem = new EnvelopeItem() { FilePath = file.FilePath, Name = Path.GetFileName(file.FilePath), AdsrEnvFile = file };
                _envelopeItems.Add(envelopeItem);
            }

            RefreshEnvFileItemIndex();
            RaisePropertyChanged("EnvelopeItem");
            RaisePropertyChanged("EnvelopeItems");
        }

        /// <summary>
        /// Points the item with the same path at the edited section's AdsrEnvFile object, so the
        /// item holds the object carrying the edited nodes; a null section is ignored.
        /// </summary>
        private void CommunicatingService_AdsrEnvFileNodesChanged(object sender, EditPitchSectionEventArgs e)
        {
            if (e.EditPitchSection == null)
            {
                return;
            }

            foreach (EnvelopeItem item in _envelopeItems)
            {
                // Paths are compared exactly, and only the first match is updated.
                if (item.FilePath == e.EditPitchSection.EnvFile.FilePath)
                {
                    item.AdsrEnvFile = e.EditPitchSection.EnvFile;
                    break;
                }
            }
        }

        #endregion

        #region DemoInit

        /// <summary>
        /// テスト用のデータを初期化
        /// </summary>
        void InitializeDemo()
        {
            // Builds one sample item with three nodes in memory, without reading any file, then
            // selects and numbers it.
            AdsrEnvFile adsrEnvFile = new AdsrEnvFile() { FilePath = @"C:\Quaneno\MyProject.env", Name = "MyProject.env" };
            adsrEnvFile.EnvNodes.Add(new EnvNode(0, 100));
            adsrEnvFile.EnvNodes.Add(new EnvNode(1000, 100));
            adsrEnvFile.EnvNodes.Add(new EnvNode(1100, 0));
            EnvelopeItem envelopeItem = new EnvelopeItem()
            {
                FilePath = adsrEnvFile.FilePath,
                Name = adsrEnvFile.Name,
                AdsrEnvFile = adsrEnvFile
            };
            _envelopeItems.Add(envelopeItem);
            RaisePropertyChanged("EnvelopeItems");
            EnvelopeItem = envelopeItem;
            RefreshEnvFileItemIndex();
        }

        #endregion
    }
}
