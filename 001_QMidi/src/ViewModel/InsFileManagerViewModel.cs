/*
 * Keeps a bindable list of instrument wave files in step with the project service and turns grid
 * commands into service calls. The commands validate input and call QMidiProjectService to add,
 * insert, remove or reorder files; they don't change InsFileItems themselves. The service's events
 * then rebuild or patch InsFileItems, and each structural change ends with a renumbering of every
 * row's Index. File-system notifications arrive through InsChanged and are run on the
 * synchronization context captured in the constructor, where they become replace or remove calls
 * back on the service.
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
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Q_Midi.ViewModel
{
	public class InsFileManagerViewModel : ViewModelBase
	{
		private QMidiProjectService _projectService;
		private DialogService _dialogService;
		private CommunicatingService _communicatingService;

		/// <summary>
		/// Filled once in the constructor with every supported pitch number, minimum to maximum
		/// inclusive.
		/// </summary>
		private ObservableCollection<int> _pitchNumbers = new ObservableCollection<int>();
		private ObservableCollection<InsFileItem> _insFileItems;
		private InsFileItem _insFileItem;
		/// <summary>
		/// Captured at construction so that InsChanged, whichever thread raises it, can run
		/// SyncInstrumentFile on this context.
		/// </summary>
		private System.Threading.SynchronizationContext _synchronizationContext;

		private RelayCommand _addInsFile;
		private RelayCommand<DataGrid> _insertInsFile;
		private RelayCommand<DataGrid> _deleteInsFile;
		private RelayCommand _clearInsFile;
		private RelayCommand<DataGrid> _moveUpInsFile;
		private RelayCommand<DataGrid> _moveDownInsFile;
		private RelayCommand<ContextMenuEventArgs> _contextMenuOpening;
		private RelayCommand<KeyEventArgs> _keyDown;
		private RelayCommand<ComboBox> _dropDownClosed;

		private IcSeries _icSeries = IcSeries.NY7;
		/// <summary>
		/// Add and insert refuse a whole batch that would push the row count past this; e.g. 14
		/// rows plus 3 chosen files gives 17, which is over 16, so nothing is added and message
		/// 1013 is shown.
		/// </summary>
		private int _insFileItemMaxCount = 16;

		/// <summary>
		/// Each command is created on its first read and cached in its field, so later reads return
		/// the same instance.
		/// </summary>
		public RelayCommand AddInsFileCommand
		{
			get { return _addInsFile ?? (_addInsFile = new RelayCommand(ExecuteAddInsFile)); }
		}
		
		public RelayCommand<DataGrid> InsertInsFileCommand
		{
			get { return _insertInsFile ?? (_insertInsFile = new RelayCommand<DataGrid>(ExecuteInsertInsFile)); }
		}
		
		public RelayCommand<DataGrid> DeleteInsFileCommand
		{
			get { return _deleteInsFile ?? (_deleteInsFile = new RelayCommand<DataGrid>(ExecuteDeleteInsFile)); }
		}
		
		public RelayCommand ClearInsFileCommand
		{
			get { return _clearInsFile ?? (_clearInsFile = new RelayCommand(ExecuteClearInsFile)); }
		}
		
		public RelayCommand<DataGrid> MoveUpInsFileCommand
		{
			get { return _moveUpInsFile ?? (_moveUpInsFile = new RelayCommand<DataGrid>(ExecuteMoveUpInsFile)); }
		}
		
		public RelayCommand<DataGrid> MoveDownInsFileCommand
		{
			get { return _moveDownInsFile ?? (_moveDownInsFile = new RelayCommand<DataGrid>(ExecuteMoveDownInsFile)); }
		}
		
		public RelayCommand<ContextMenuEventArgs> ContextMenuOpeningCommand
		{
			get { return _contextMenuOpening ?? (_contextMenuOpening = new RelayCommand<ContextMenuEventArgs>(ExecuteContextMenuOpening)); }
		}
		
		public RelayCommand<KeyEventArgs> KeyDownCommand
		{
			get { return _keyDown ?? (_keyDown = new RelayCommand<KeyEventArgs>(ExecuteKeyDown)); }
		}

		public RelayCommand<ComboBox> DropDownClosedCommand
		{
			get { return _dropDownClosed ?? (_dropDownClosed = new RelayCommand<ComboBox>(ExecuteDropDownClosed)); }
		}


		public ObservableCollection<int> PitchNumbers
		{
			get { return _pitchNumbers; }
			set 
			{
				if (_pitchNumbers == value)
					return;

				_pitchNumbers = value;
				RaisePropertyChanged("PitchNumbers");
			}
		}

		public ObservableCollection<InsFileItem> InsFileItems
		{
			get { return _insFileItems; }
			set 
			{
				if (_insFileItems == value)
					return;

				_insFileItems = value;
				RaisePropertyChanged("InsFileItems");
			}
		}
		
		public InsFileItem InsFileItem
		{
			get { return _insFileItem; }
			set 
			{
				if (_insFileItem == value)
					return;

				_insFileItem = value;
				RaisePropertyChanged("InsFileItem");
			}
		}

		public IcSeries IcSeries
		{
			get { return _icSeries; }
			set 
			{
				if (_icSeries != value)
				{
					_icSeries = value;
					RaisePropertyChanged("IcSeries");
				}
			}
		}

		/// <summary>
		/// The collection is created here, so the event handlers can use _insFileItems without a
		/// null check.
		/// </summary>
		public InsFileManagerViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
		{
			_projectService = projectService;
			_projectService.ProjectLoaded += ProjectService_ProjectLoaded;
			_projectService.InstrumentFileAdded += ProjectService_InstrumentFileAdded;
			_projectService.InstrumentFileRemoved += ProjectService_InstrumentFileRemoved;
			_projectService.InstrumentFileIndexChanged += ProjectService_InstrumentFileIndexChanged;
			_projectService.InstrumentFileReplaced += ProjectService_InstrumentFileReplaced;
			_projectService.InsChanged += ProjectService_InsChanged;
			
			_dialogService = dialogService;
			_communicatingService = communicatingService;

			for (int index = PitchUtility.SupportedMinPitchNumber; index <= PitchUtility.SupportedMaxPitchNumber; index++)
				_pitchNumbers.Add(index);
			_insFileItems = new ObservableCollection<InsFileItem>();

			_synchronizationContext = System.Threading.SynchronizationContext.Current;
		}

		/// <summary>
		/// Sets each row's Index to its current position, e.g. after removing row 1 of rows 0, 1
		/// and 2, the old row 2 becomes 1. Every insert, remove or move shifts positions, so the
		/// handlers call this afterwards.
		/// </summary>
		private void RefreshInsFileItemIndex()
		{
			if (_insFileItems != null)
			{
				for (int index = 0; index < _insFileItems.Count; index++)
					_insFileItems[index].Index = index;
			}
		}

		/// <summary>
		/// Runs three checks over all chosen files and collects every problem before reporting: any
		/// error rejects the whole batch after one report, while warnings are reported and the add
		/// goes ahead.
		/// </summary>
		private void ExecuteAddInsFile()
		{
			string insFileDirectory = _projectService.GetInsFileDirectory();
			string[] filePaths = _dialogService.AddInsFile(insFileDirectory);
			if (filePaths != null)
			{
				List<Message> errorMessages = new List<Message>();
				List<Message> warnningMessages = new List<Message>();

				// Check valid filename.
				foreach (string filePath in filePaths)
				{
					if (AppUtility.ContainsInvalidFileNameChars(Path.GetFileName(filePath)))
					{
						Message errorMessage = MessageService.GetMessage(42, MessageType.Error);
						errorMessages.Add(errorMessage);
					}
				}
				
				// When the current demo setting is an Ny8LDemoSetting, files are checked against
				// its oscillator; otherwise they are checked against the current IC series.
				Ny8LDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny8LDemoSetting;

				foreach (string filePath in filePaths)
				{
					Message message = demoSetting != null ? _projectService.IsNy8LSupportWav(filePath, demoSetting.Oscillator) : _projectService.IsSupportWav(filePath, _icSeries, true);
					if (message != null)
					{
						if (message.Type == MessageType.Error)
							errorMessages.Add(message);
						else if (message.Type == MessageType.Warnning)
							warnningMessages.Add(message);
					}
				}

				// Duplicates are found by file name alone, case-insensitively and ignoring the
				// folder, so "Bass.wav" from another folder is rejected when "bass.wav" is already
				// listed.
				foreach (string filePath in filePaths)
				{
					string fileName = Path.GetFileName(filePath);
					foreach (InsFileItem insFileItem in _insFileItems)
					{
						string name = Path.GetFileName(insFileItem.FilePath);
						if (fileName.ToLower() == name.ToLower())
						{
							string[] parameters = { fileName };
							Message errorMessage = MessageService.GetMessage(1002, MessageType.Error, parameters);
							errorMessages.Add(errorMessage);
							break;
						}
					}
				}

				if (errorMessages.Count > 0)
				{
					_communicatingService.ReportMessages(errorMessages);
					return;
				}
				else
				{
					errorMessages = null;
					if (warnningMessages.Count > 0)
					{
						_communicatingService.ReportMessages(warnningMessages);
						warnningMessages = null;
					}
				}

				// The limit is applied after validation, so warnings may already have been
				// reported when the batch is refused.
				if (_insFileItems.Count + filePaths.Length <= _insFileItemMaxCount)
					_projectService.AddInsFile(filePaths);
				else
				{
					string[] parameters = { _insFileItemMaxCount.ToString() };
					string message = MessageService.GetMessage(1013, parameters);
					_dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}
		
		/// <summary>
		/// Inserts the chosen files at the selected row. Unlike add, it has no file-name character
		/// check and always validates against the IC series, and errors go through
		/// MessageService.AddMessage.
		/// </summary>
		private void ExecuteInsertInsFile(DataGrid dataGrid)
		{
			string insFileDirectory = _projectService.GetInsFileDirectory();
			string[] filePaths = _dialogService.AddInsFile(insFileDirectory);
			if (filePaths != null)
			{
				List<Message> errorMessages = new List<Message>();
				List<Message> warnningMessages = new List<Message>();

				foreach (string filePath in filePaths)
				{
					Message message = _projectService.IsSupportWav(filePath, _icSeries, true);
					if (message != null)
					{
						if (message.Type == MessageType.Error)
							MessageService.AddMessage(errorMessages, message);
						else if (message.Type == MessageType.Warnning)
							MessageService.AddMessage(warnningMessages, message);
					}
				}

				foreach (string filePath in filePaths)
				{
					string fileName = Path.GetFileName(filePath);
					foreach (InsFileItem insFileItem in _insFileItems)
					{
						string name = Path.GetFileName(insFileItem.FilePath);
						if (fileName.ToLower() == name.ToLower())
						{
							string[] parameters = { fileName };
							Message errorMessage = MessageService.GetMessage(1002, MessageType.Error, parameters);
							errorMessages.Add(errorMessage);
							break;
						}
					}
				}

				if (errorMessages.Count > 0)
				{
					_communicatingService.ReportMessages(errorMessages);
					return;
				}
				else
				{
					errorMessages = null;
					if (warnningMessages.Count > 0)
					{
						_communicatingService.ReportMessages(warnningMessages);
						warnningMessages = null;
					}
				}

				// With no selected row nothing is inserted, even though warnings may already have
				// been reported.
				if (dataGrid != null && dataGrid.SelectedItem != null)
				{
					InsFileItem insFileItem = dataGrid.SelectedItem as InsFileItem;
					// The selected row's position becomes the insert position passed to the
					// service; the resulting InstrumentFileAdded event then places the new rows
					// there.
					int index = _insFileItems.IndexOf(insFileItem);
					if (_insFileItems.Count + filePaths.Length <= _insFileItemMaxCount)
						_projectService.InsertInsFile(index, filePaths);
					else
					{
						string[] parameters = { _insFileItemMaxCount.ToString() };
						string message = MessageService.GetMessage(1013, parameters);
						_dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
					}
				}
			}
		}
		
		/// <summary>
		/// Removes the files of every selected row in one service call; the rows disappear later,
		/// when InstrumentFileRemoved is handled.
		/// </summary>
		private void ExecuteDeleteInsFile(DataGrid dataGrid)
		{
			if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
			{
				List<string> filePaths = new List<string>();
				foreach (InsFileItem insFileItem in dataGrid.SelectedItems)
					filePaths.Add(insFileItem.FilePath);
				_projectService.RemoveInsFile(filePaths);

				// It is required because selected item is removed. 
				dataGrid.Focus();
			}
		}

		/// <summary>
		/// With an empty list no service call is made.
		/// </summary>
		private void ExecuteClearInsFile()
		{
			List<string> filePaths = new List<string>();
			foreach (InsFileItem insFileItem in _insFileItems)
				filePaths.Add(insFileItem.FilePath);

			if (filePaths.Count > 0)
				_projectService.RemoveInsFile(filePaths);
		}
		
		/// <summary>
		/// The generated cell content sits inside a DataGridCell, which is returned as its parent;
		/// the result is null when the cell info has no column or its content isn't generated.
		/// </summary>
		private DataGridCell GetDataGridCell(DataGridCellInfo cellInfo)
		{
			if (cellInfo.Column == null)
				return null;

			FrameworkElement fe = cellInfo.Column.GetCellContent(cellInfo.Item);
			if (fe != null)
				return (DataGridCell)fe.Parent;

			return null;
		}

		/// <summary>
		/// Selected rows are keyed by grid position in a SortedDictionary, so they are visited in
		/// ascending order. If any of them is already at row 0, the whole move is skipped so the
		/// selected block keeps its shape. Otherwise each file is moved one position up, first row
		/// first: with rows 2 and 3 selected, row 2 goes to 1 and then row 3 goes to 2, leaving the
		/// old row 1 at 3.
		/// </summary>
		private void ExecuteMoveUpInsFile(DataGrid dataGrid)
		{
			if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
			{
				SortedDictionary<int, InsFileItem> insFileItemDictionary = new SortedDictionary<int, InsFileItem>();
				foreach (object item in dataGrid.SelectedItems)
				{
					InsFileItem insFileItem = item as InsFileItem;
					if (insFileItem != null)
					{
						int index = dataGrid.Items.IndexOf(item);
						insFileItemDictionary.Add(index, insFileItem);
					}
				}

				bool moved = true;
				foreach (var pair in insFileItemDictionary)
				{
					if (pair.Key - 1 < 0)
					{
						moved = false;
						break;
					}
				}
				
				if (moved)
				{
					foreach (var pair in insFileItemDictionary)
						_projectService.ChangeInstrumentFileIndex(pair.Value.FilePath, pair.Key - 1);
				}
				
				insFileItemDictionary.Clear();
				insFileItemDictionary = null;

				// It is needed to avoid to rarely crash. 
				dataGrid.UpdateLayout();

				// It is required because selection is lost. 
				DataGridCell dataGridCell = GetDataGridCell(dataGrid.CurrentCell);
				if (dataGridCell != null)
					dataGridCell.Focus();
			}
		}

		/// <summary>
		/// Works like move-up in mirror image. The move is skipped if any selected row is already
		/// the last one. Rows are then moved one position down, last row first: with rows 3 and 4
		/// selected in six rows, row 4 goes to 5 and then row 3 goes to 4, so neither move lands on
		/// a row that hasn't moved yet.
		/// </summary>
		private void ExecuteMoveDownInsFile(DataGrid dataGrid)
		{
			if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
			{
				SortedDictionary<int, InsFileItem> insFileItemDictionary = new SortedDictionary<int, InsFileItem>();
				foreach (object item in dataGrid.SelectedItems)
				{
					InsFileItem insFileItem = item as InsFileItem;
					if (insFileItem != null)
					{
						int index = dataGrid.Items.IndexOf(item);
						insFileItemDictionary.Add(index, insFileItem);
					}
				}

				bool moved = true;
				foreach (var pair in insFileItemDictionary)
				{
					if (pair.Key + 1 >= dataGrid.Items.Count)
					{
						moved = false;
						break;
					}
				}

				if (moved)
				{
					List<int> indexes = insFileItemDictionary.Keys.ToList();
					indexes.Sort();
					indexes.Reverse();

					foreach (var index in indexes)
					{
						int newIndex = index + 1;
						_projectService.ChangeInstrumentFileIndex(insFileItemDictionary[index].FilePath, newIndex);
					}
					
					indexes.Clear();
					indexes = null;
				}
				
				insFileItemDictionary.Clear();
				insFileItemDictionary = null;

				// It is needed to avoid to rarely crash. 
				dataGrid.UpdateLayout();

				// It is required because selection is lost. 
				DataGridCell dataGridCell = GetDataGridCell(dataGrid.CurrentCell);
				if (dataGridCell != null)
					dataGridCell.Focus();
			}
		}

		/// <summary>
		/// The delete, move-up and move-down menu items are enabled only while the grid has a
		/// selected item; all other menu items are left as they are.
		/// </summary>
		private void ExecuteContextMenuOpening(ContextMenuEventArgs e)
		{
			if (e.Source is DataGrid)
			{
				DataGrid dataGrid = e.Source as DataGrid;

				bool enable = false;
				if (dataGrid.SelectedItem != null)
					enable = true;

				foreach (object item in dataGrid.ContextMenu.Items)
				{
					if (item is MenuItem)
					{
						MenuItem menuItem = item as MenuItem;

						if (menuItem.Name == "deleteInsMenuItem" || menuItem.Name == "moveUpInsMenuItem" || menuItem.Name == "moveDownInsMenuItem")
							menuItem.IsEnabled = enable;
					}
				}
			}
		}

		/// <summary>
		/// Pushes the combo box's selection to its binding source as soon as the drop-down closes,
		/// then commits the edit of the DataGrid that contains it. This way a pitch choice reaches
		/// InsFileItem.Pitch, and from there the WavFile, without waiting for the row to lose
		/// focus.
		/// </summary>
		private void ExecuteDropDownClosed(ComboBox comboBox)
		{
			if (comboBox != null)
			{
				var bindingExpression = comboBox.GetBindingExpression(ComboBox.SelectedItemProperty);
				if (bindingExpression != null)
					bindingExpression.UpdateSource();

				DataGrid dataGrid = UiUtility.TryFindParent<DataGrid>(comboBox);
				if (dataGrid != null)
					dataGrid.CommitEdit();
			}
		}

		/// <summary>
		/// Jumps to the next row whose file name, without extension, starts with the pressed
		/// letter. Only the keys A to Z are handled, and the search begins after the current
		/// InsFileItem and then wraps to the top. E.g. with rows "bass", "bell" and "drum" and
		/// "bass" current, B selects "bell"; pressing B again wraps back to "bass".
		/// </summary>
		private void ExecuteKeyDown(KeyEventArgs e)
		{
			DataGrid dataGrid = e.Source as DataGrid;
			if (dataGrid == null)
				return;

			if (dataGrid.Items.Count == 0)
				return;

			if (e.Key < Key.A || Key.Z < e.Key)
				return;

			string text = e.Key.ToString().ToLower();
			bool found = false;
			int index = 0;

			// IndexOf returns -1 when no item is current (including null), so the search then
			// starts at row 0.
			int selectedIndex = _insFileItems.IndexOf(_insFileItem);
			if (selectedIndex != -1)
				index = selectedIndex + 1;

			for (int i = index; i < _insFileItems.Count; i++)
			{
				InsFileItem insFileItem = _insFileItems[i];
				
				if (Path.GetFileNameWithoutExtension(insFileItem.FilePath).ToLower().StartsWith(text))
				{
					found = true;

					// The grid's selection follows this property only through the view's binding;
					// if SelectedItem is still null afterwards, scrolling and focus are skipped.
					this.InsFileItem = insFileItem;

					if (dataGrid.SelectedItem == null)
						break;

					dataGrid.ScrollIntoView(dataGrid.SelectedItem);

					// The row container can be null if the row hasn't been generated; focus is
					// then left where it was.
					DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem);
					if (row == null)
						break;

					row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
					break;
				}
			}
			
			// Search from first item. 
			if (!found)
			{
				for (int i = 0; i < _insFileItems.Count; i++)
				{
					InsFileItem insFileItem = _insFileItems[i];
					if (Path.GetFileNameWithoutExtension(insFileItem.FilePath).ToLower().StartsWith(text))
					{
						this.InsFileItem = insFileItem;

						if (dataGrid.SelectedItem == null)
							break;

						dataGrid.ScrollIntoView(dataGrid.SelectedItem);

						DataGridRow row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem);
						if (row == null)
							break;

						row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
						break;
					}
				}
			}
		}
		/// <summary>
		/// On a null project nothing changes. Otherwise the IC series is updated only when the
		/// project has a current demo setting, and the previous series is kept if not. The rows are
		/// rebuilt in project order, with each row's Index equal to its position.
		/// </summary>
		private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
		{
			if (e.Project != null)
			{
				if (e.Project.DemoSettings.Current != null)
					this.IcSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);

				_insFileItems.Clear();
				for (int index = 0; index < e.Project.InsFiles.Count; index++)
				{
					WavFile wavFile = e.Project.InsFiles[index];
					InsFileItem insFileItem = new InsFileItem() { Index = index, FilePath = wavFile.FilePath, Name = Path.GetFileName(wavFile.FilePath), 
																  Pitch = (PitchEnum)wavFile.BasePitch, WavFile = wavFile, SampleRate = wavFile.SampleRate };
					_insFileItems.Add(insFileItem);
				}
			}
		}

		/// <summary>
		/// A NewIndex of -1 means the files are appended at the end. Otherwise each Insert at the
		/// same NewIndex pushes earlier inserts down, so the rows end in the reverse of the order
		/// iterated: iterating B then A at index 2 leaves A at 2 and B at 3.
		/// </summary>
		private void ProjectService_InstrumentFileAdded(object sender, InsFileEventArgs e)
		{
			if (e.NewIndex != -1)
			{
				e.InsFiles.Reverse();
				foreach (WavFile wavFile in e.InsFiles)
				{
					InsFileItem insFileItem = new InsFileItem(wavFile.FilePath) 
					{ Index = e.NewIndex, FilePath = wavFile.FilePath, Name = Path.GetFileName(wavFile.FilePath), Pitch = (PitchEnum)wavFile.BasePitch, WavFile = wavFile, SampleRate = wavFile.SampleRate };
					_insFileItems.Insert(e.NewIndex, insFileItem);
				}
			}
			else
			{
				foreach (WavFile wavFile in e.InsFiles)
				{
					InsFileItem insFileItem = new InsFileItem(wavFile.FilePath) 
					{ Index = _insFileItems.Count, FilePath = wavFile.FilePath, Name = Path.GetFileName(wavFile.FilePath), Pitch = (PitchEnum)wavFile.BasePitch, WavFile = wavFile, SampleRate = wavFile.SampleRate };
					insFileItem.Name = Path.GetFileName(wavFile.FilePath);
					insFileItem.Index = _insFileItems.Count;
					_insFileItems.Add(insFileItem);
				}
			}

			// Indexes set while creating the rows are overwritten here with the final positions.
			RefreshInsFileItemIndex();
		}

		/// <summary>
		/// Files are matched by exact, case-sensitive path, and files with no matching row are
		/// ignored. Rows are removed from the highest index down, so each removal leaves the
		/// remaining indexes valid: for rows 1 and 3, row 3 goes first, then row 1.
		/// </summary>
		private void ProjectService_InstrumentFileRemoved(object sender, InsFileEventArgs e)
		{
			List<int> indexes = new List<int>();
			foreach (WavFile wavFile in e.InsFiles)
			{
				foreach (InsFileItem insFileItem in _insFileItems)
				{
					if (insFileItem.FilePath == wavFile.FilePath)
					{
						int index = _insFileItems.IndexOf(insFileItem);
						indexes.Add(index);
						break;
					}
				}
			}

			if (indexes.Count > 0)
			{
				indexes.Sort();
				indexes.Reverse();
				foreach (int index in indexes)
					_insFileItems.RemoveAt(index);
				
				RefreshInsFileItemIndex();
			}
		}

		/// <summary>
		/// Only single-file moves whose old and new indexes both lie inside the list are applied;
		/// any other event is ignored.
		/// </summary>
		private void ProjectService_InstrumentFileIndexChanged(object sender, InsFileEventArgs e)
		{
			if (e.InsFiles.Count == 1 && e.NewIndex != -1 && e.OldIndex != -1 && 
				0 <= e.NewIndex && e.NewIndex < _insFileItems.Count && 
				0 <= e.OldIndex && e.OldIndex < _insFileItems.Count)
			{
				_insFileItems.Move(e.OldIndex, e.NewIndex);
				RefreshInsFileItemIndex();
			}
		}

		/// <summary>
		/// The old file's row is found by path and replaced at the same position, with its Index
		/// set to that position, so no renumbering is needed. If no row has that path, nothing
		/// changes.
		/// </summary>
		private void ProjectService_InstrumentFileReplaced(object sender, InsFileEventArgs e)
		{
			if (e.OldFile == null || e.NewFile == null)
				return;

			int oldIndex = -1;
			foreach (InsFileItem insFileItem in _insFileItems)
			{
				if (insFileItem.FilePath == e.OldFile.FilePath)
				{
					oldIndex = _insFileItems.IndexOf(insFileItem);
					break;
				}
			}

			if (oldIndex != -1)
			{
				InsFileItem insFileItem = new InsFileItem(e.NewFile.FilePath) 
				{ Index = oldIndex, FilePath = e.NewFile.FilePath, Name = Path.GetFileName(e.NewFile.FilePath), Pitch = (PitchEnum)e.NewFile.BasePitch, WavFile = e.NewFile, SampleRate = e.NewFile.SampleRate };
				_insFileItems.RemoveAt(oldIndex);
				_insFileItems.Insert(oldIndex, insFileItem);
			}
		}
		
		private void ProjectService_InsChanged(object sender, InsChangedEventArgs e)
		{
			// Send runs SyncInstrumentFile synchronously on the captured context and blocks the
			// raising thread until it returns, so the dialogs in the Deleted case are shown there.
			_synchronizationContext.Send(new System.Threading.SendOrPostCallback(SyncInstrumentFile), e);
		}

		/// <summary>
		/// A change to the file reloads it by replacing the path with itself, and a rename replaces
		/// the old path with the new one. Created notifications are ignored.
		/// </summary>
		private void SyncInstrumentFile(object obj)
		{
			InsChangedEventArgs args = obj as InsChangedEventArgs;
			if (args == null)
				return;

			switch (args.Type)
			{
				case WatcherChangeTypes.Changed:
					if (args.FullPath != string.Empty && File.Exists(args.FullPath))
						_projectService.ReplaceInsFile(args.FullPath, args.FullPath);
					
					break;
					
				case WatcherChangeTypes.Created:
					break;

				case WatcherChangeTypes.Deleted:
					string[] parameters = { Path.GetFileName(args.FullPath) };
					string message = MessageService.GetMessage(1006, parameters);
					// Yes opens a picker in the deleted file's folder: a chosen file replaces the
					// deleted one, while an empty result removes it. No removes the file at once.
					if (_dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
					{
						string dir = Path.GetDirectoryName(args.FullPath);
						string newInsFile = _dialogService.AddSingleInsFile(dir);
						
						if (newInsFile != string.Empty)
							_projectService.ReplaceInsFile(args.FullPath, newInsFile);
						else
						{
							List<string> insFiles = new List<string>() { args.FullPath };
							_projectService.RemoveInsFile(insFiles);
						}
					}
					else
					{
						List<string> insFiles = new List<string>() { args.FullPath };
						_projectService.RemoveInsFile(insFiles);
					}
					break;

				case WatcherChangeTypes.Renamed:
					if (args.OldFullPath != string.Empty && args.FullPath != string.Empty)
						_projectService.ReplaceInsFile(args.OldFullPath, args.FullPath);

					break;
			}
		}
	}
}
