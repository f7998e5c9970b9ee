/*
 * Keeps an observable list of Ev1FileItem wrappers, one per EnvFile of the project's current idb
 * file, in step with QMidiProjectService, and drives the grid that shows it. Service events for
 * project load and close, file add, remove, change, replace, reorder and current-idb switch
 * rebuild or patch _ev1FileItems. File-system notifications arriving through Ev1Changed are
 * marshalled onto the captured SynchronizationContext and answered with replace or remove calls,
 * asking the user when a file was deleted. User actions (add dialog, drag and drop, delete, move,
 * column sort, letter type-ahead) are lazily built RelayCommands that never touch _ev1FileItems
 * themselves; they call the service, and the list changes only in the service event handlers.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Data;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
	public class Ev1FileManagerViewModel : ViewModelBase
	{
		#region Field

		/// <summary>
		/// Source of project state and events; every change to the list in this view model is made
		/// by a handler subscribed to it in the constructor.
		/// </summary>
		private Model.QMidiProjectService _projectService = null;
		/// <summary>
		/// Shows message boxes and file dialogs; its results, a Yes/No answer or a chosen path,
		/// decide whether a file is replaced or removed.
		/// </summary>
		private Model.DialogService _dialogService = null;

		/// <summary>
		/// Bound list shown in the grid; the handlers keep it in the same order as the current idb
		/// file's Ev1Files, one item per non-null EnvFile.
		/// </summary>
		private ObservableCollection<Ev1FileItem> _ev1FileItems = new ObservableCollection<Ev1FileItem>();
		/// <summary>
		/// Backing field of Ev1FileItem; KeyDown uses its position as the starting point of the
		/// letter search.
		/// </summary>
		private Ev1FileItem _ev1FileItem = null;

		/// <summary>
		/// Starts at NY7, the same value ProjectClosed resets to.
		/// </summary>
		private IcSeries _icSeries = IcSeries.NY7;

		/// <summary>
		/// SyncEv1File is run on this context via Send, so the view model has to be constructed on
		/// the thread that should show the prompts in SyncEv1File.
		/// </summary>
		private SynchronizationContext _synchronizationContext = null;

		#region RelayCommand
		#region AddEnv
		/// <summary>
		/// Each command field stays null until its public property is first read, then holds that
		/// single instance.
		/// </summary>
		private RelayCommand _addEnv;
		#endregion

		#region DeleteEnv
		private RelayCommand<DataGrid> _deleteEnv;
		#endregion

		#region DragEnter
		private RelayCommand<DragEventArgs> _dragEnter;
		#endregion

		#region DragOver
		private RelayCommand<DragEventArgs> _dragOver;
		#endregion

		#region Drop
		private RelayCommand<DragEventArgs> _drop;
		#endregion

		#region MouseMove
		private RelayCommand<MouseEventArgs> _mouseMove;
		#endregion

		#region ContextMenuOpening
		private RelayCommand<ContextMenuEventArgs> _contextMenuOpening;
		#endregion

		#region KeyDown
		private RelayCommand<KeyEventArgs> _keyDown;
		#endregion

		#region Sorting
		private RelayCommand<DataGridSortingEventArgs> _sorting;
		#endregion
		#region MoveUp
		private RelayCommand<DataGrid> _moveUp;
		#endregion
		#region MoveDown
		private RelayCommand<DataGrid> _moveDown;
		#endregion
		#endregion

		#endregion

		/// <summary>
		/// Only subscribes to the service events; nothing here reads the current project, so a
		/// project already open when this runs is not listed until one of the events arrives.
		/// </summary>
		public Ev1FileManagerViewModel(Model.QMidiProjectService projectService, Model.DialogService dialogService)
		{
			this._projectService = projectService;
			_projectService.ProjectLoaded += ProjectService_ProjectLoaded;
			_projectService.ProjectClosed += ProjectService_ProjectClosed;

			_projectService.Ev1FileAdded += ProjectService_Ev1FileAdded;
			_projectService.Ev1FileRemoved += ProjectService_Ev1FileRemoved;
			_projectService.Ev1FileChanged += ProjectService_Ev1FileChanged;
			_projectService.Ev1FileIndexChanged += ProjectService_Ev1FileIndexChanged;
			_projectService.Ev1FileReplaced += ProjectService_Ev1FileReplaced;
			_projectService.Ev1Changed += ProjectService_Ev1Changed;
			_projectService.CurrentIdbChanged += ProjectService_CurrentIdbChanged;


			this._dialogService = dialogService;

			// SynchronizationContext.Current is null on a thread that has none, and
			// ProjectService_Ev1Changed would then have no context to send to.
			this._synchronizationContext = SynchronizationContext.Current;

		}

		/// <summary>
		/// Rebuilds the list from scratch for the loaded project: the IC series comes from the
		/// current demo setting, items come from CurrentIdbFile.Ev1Files in stored order with null
		/// files skipped. A null Project only clears the list.
		/// </summary>
		private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
		{
			if(_ev1FileItems.Count > 0)
			{
				_ev1FileItems.Clear();
			}


			if(e.Project != null)
			{
				if (e.Project.DemoSettings.Current != null)
				{
					var demoSetting = e.Project.DemoSettings.Current;
					// Setting the property rather than the field raises the IcSeries change
					// notification.
					IcSeries = _projectService.GetIcSeries(demoSetting);

					if(_icSeries== IcSeries.NY8L)
					{
						_ev1FileItems.Clear();
						RaisePropertyChanged("Ev1FileItems");
					}
				}

				// Cleared again unconditionally, so the rebuild below always starts from an empty
				// list whatever the series branch did.
				_ev1FileItems.Clear();
				if (e.Project.CurrentIdbFile != null)
				{
					foreach (var ev1File in e.Project.CurrentIdbFile.Ev1Files)
					{
						var ev1FileItem = GenerateEv1FileItem(ev1File);
						if(ev1FileItem != null)
						{
							_ev1FileItems.Add(ev1FileItem);
						}
					}
				}
				RaisePropertyChanged("Ev1FileItems");

				// Editing stays enabled for every demo setting except Ny8LDemoSetting; a
				// Ny5PlusDemoSetting or a null current setting leaves enabled at true.
				var enabled = true;
				if(e.Project.DemoSettings.Current is Ny5PlusDemoSetting)
				{

				}
				else if(e.Project.DemoSettings.Current is Ny8LDemoSetting)
				{
					enabled = false;
				}

				Ev1IsEnabled = enabled;
			}

			
		}

		/// <summary>
		/// Returns to the no-project state: no items, series NY7, editing enabled.
		/// </summary>
		private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
		{
			_ev1FileItems.Clear();
			RaisePropertyChanged("Ev1FileItems");

			IcSeries = IcSeries.NY7;
			Ev1IsEnabled = true;
		}

		/// <summary>
		/// 当Ev1文件添加时
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProjectService_Ev1FileAdded(object sender, EnvFileEventArgs e)
		{
			// Appends one item per added file at the end of the list; an empty EnvFiles changes
			// nothing and raises nothing.
			if(e.EnvFiles.Count > 0)
			{
				foreach(var envFile in e.EnvFiles)
				{
					var ev1FileItem = GenerateEv1FileItem(envFile);
					if(ev1FileItem != null)
					{
						_ev1FileItems.Add(ev1FileItem);
					}
				}

				RaisePropertyChanged("Ev1FileItems");
			}
		}

		/// <summary>
		/// 当Ev1被移除时
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProjectService_Ev1FileRemoved(object sender, EnvFileEventArgs e)
		{
			// Items are matched by reference to the removed EnvFile, not by path, and a file with
			// no matching item is skipped. Each removal looks its index up again, so an earlier
			// removal in the same event cannot shift a later one onto the wrong row.
			if (e.EnvFiles.Count > 0)
			{
				foreach (var envFile in e.EnvFiles)
				{
					int index = -1;
					foreach (var item in _ev1FileItems)
					{
						if (item.EnvFile == envFile)
						{
							index = _ev1FileItems.IndexOf(item);
							break;
						}
					}
					if (index != -1)
					{
						_ev1FileItems.RemoveAt(index);
					}
				}
				RaisePropertyChanged("Ev1FileItems");
			}
		}

		/// <summary>
		/// Ev1文件发生改变
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProjectService_Ev1FileChanged(object sender, EnvFileEventArgs e)
		{
			// Matches by FilePath, reloads the file through OpenEnvFileEx and copies only its
			// EnvNodes into the existing EnvFile, so the item keeps its place and identity. Each
			// break ends only the inner loop after the first matching path; a null reload leaves
			// the old nodes.
			if(e.EnvFiles != null && e.EnvFiles.Count > 0)
			{
				foreach(var item in _ev1FileItems)
				{
					foreach(var ev1 in e.EnvFiles)
					{
						if(item.EnvFile != null && item.EnvFile.FilePath == ev1.FilePath)
						{
							var newEnv = _projectService.OpenEnvFileEx(ev1.FilePath);
							if(newEnv == null)
							{
								break;
							}
							item.EnvFile.EnvNodes = newEnv.EnvNodes;
							break;
						}
					}
				}
			}
		}


		/// <summary>
		/// .Ev1 发生 改变时
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProjectService_Ev1Changed(object sender, Ev1ChangedEventArgs e)
		{
			// Send blocks the raising thread until SyncEv1File has finished on the captured
			// context, including any message box the user must answer there.
			_synchronizationContext.Send(new SendOrPostCallback(SyncEv1File), e);
		}

		/// <summary>
		/// Turns a file-system change kind into a service call: Changed reloads by replacing the
		/// file with itself, Deleted asks the user and then relinks to a picked file or removes it,
		/// Renamed relinks the old path to the new one. Other kinds are ignored.
		/// </summary>
		private void SyncEv1File(object obj)
		{
			Ev1ChangedEventArgs e = obj as Ev1ChangedEventArgs;
			if (e == null)
			{
				return;
			}

			switch (e.Type)
			{
				case System.IO.WatcherChangeTypes.Changed:
					// A Changed notice for a path that no longer exists is skipped, so no reload
					// is attempted for a file already gone.
					if (e.FullPath != string.Empty)
					{
						if (File.Exists(e.FullPath))
						{
							_projectService.ReplaceEv1(e.FullPath, e.FullPath);
						}
					}
					break;
				case System.IO.WatcherChangeTypes.Deleted:
					{
						string fileName = System.IO.Path.GetFileName(e.FullPath);
						// Message 1006 is filled with the bare file name, e.g. C:\snd\bell.ev1
						// gives bell.ev1.
						string msg = Service.MessageService.GetMessage(1006, new string[] { fileName});
						MessageBoxResult result = _dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.YesNo, MessageBoxImage.Hand);
						if (result == MessageBoxResult.Yes)
						{
							string dir = System.IO.Path.GetDirectoryName(e.FullPath);
							// The picker opens in the deleted file's folder; an empty returned
							// path is taken as a cancel and the file is removed, as it is on No.
							string newPath = _dialogService.OpenEv1(dir);
							if (newPath != string.Empty)
							{
								_projectService.ReplaceEv1(e.FullPath, newPath);
							}
							else
							{
								_projectService.RemoveEv1(e.FullPath);
							}
						}
						else
						{
							_projectService.RemoveEv1(e.FullPath);
						}

						break;
					}
				case System.IO.WatcherChangeTypes.Renamed:
					if (e.OldFullPath != string.Empty && e.FullPath != string.Empty)
					{
						// Both paths must be non-empty before the old entry is replaced by the
						// renamed file.
						_projectService.ReplaceEv1(e.OldFullPath, e.FullPath);
					}
					break;
				default:
					break;
			}

		}


		/// <summary>
		/// 当Ev1文件替换时
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProjectService_Ev1FileReplaced(object sender, EnvFileEventArgs e)
		{
			// Swaps the wrapper in place: the item whose FilePath equals the old file's path is
			// removed and a new item for NewFile is inserted at the same index, so a third row
			// stays third. If no item has the old path, nothing is inserted.
			if(e.OldFile == null || e.NewFile == null)
			{
				return;
			}

			int index = -1;
			foreach (var item in _ev1FileItems)
			{
				if (item.FilePath == e.OldFile.FilePath)
				{
					index = _ev1FileItems.IndexOf(item);
					break;
				}
			}

			if (index != -1)
			{
				_ev1FileItems.RemoveAt(index);

				var ev1FileItem = GenerateEv1FileItem(e.NewFile);
				if(ev1FileItem != null)
				{
					_ev1FileItems.Insert(index, ev1FileItem);
				}
			}
		}

		/// <summary>
		/// EnvFile索引改变
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProjectService_Ev1FileIndexChanged(object sender, EnvFileEventArgs e)
		{
			// IndexEnvFileDictionary maps a target index to an EnvFile, and entries are applied
			// one by one in enumeration order, each finding the file's current index by reference
			// and moving it there. With items [A, B, C] and entries {0: C, 2: A}: C moves from 2
			// to 0 giving [C, A, B], then A moves from 1 to 2 giving [C, B, A].
			if(e.IndexEnvFileDictionary != null && e.IndexEnvFileDictionary.Count>0)
			{
				foreach(var item in e.IndexEnvFileDictionary)
				{
					int index = -1;

					foreach (var ei in _ev1FileItems)
					{
						if (ei.EnvFile == item.Value)
						{
							index = _ev1FileItems.IndexOf(ei);
							break;
						}
					}

					if (index != -1 && index != item.Key)
					{
						_ev1FileItems.Move(index, item.Key);
					}
				}

				RaisePropertyChanged("Ev1FileItems");
			}
		}

		/// <summary>
		/// Reacts only when exactly one idb file is reported; the list is then replaced by that
		/// file's Ev1Files, or emptied when the entry is null. Zero or several idb files leave the
		/// list as it is.
		/// </summary>
		private void ProjectService_CurrentIdbChanged(object sender, IdbFileEventArgs e)
		{
			if(e.IdbFiles != null && e.IdbFiles.Count == 1)
			{
				var idb = e.IdbFiles[0];
				_ev1FileItems.Clear();

				if (idb != null)
				{
					foreach (var ev1File in idb.Ev1Files)
					{
						var ev1FileItem = GenerateEv1FileItem(ev1File);

						if(ev1FileItem != null)
						{
							_ev1FileItems.Add(ev1FileItem);
						}
					}
				}

				RaisePropertyChanged("Ev1FileItems");
			}
		}

		/// <summary>
		/// 根据 envFile 生成 Ev1FileItem
		/// </summary>
		/// <param name="envFile"></param>
		/// <returns></returns>
		private Ev1FileItem GenerateEv1FileItem(EnvFile envFile)
		{
			// Returns null for a null EnvFile, and every caller checks for that, so no empty
			// wrapper enters the list.
			Ev1FileItem item = null;
			if(envFile != null)
			{
				item = new Ev1FileItem() { EnvFile = envFile };
			}
			return item;
		}

		#region Command

		#region AddEnv
		/// <summary>
		/// Adds files chosen in a dialog opened at the project directory; a null result ends
		/// quietly. If any chosen name is already in the project, nothing at all is added and only
		/// the first such name is reported with message 1002.
		/// </summary>
		private void ExecuteAddEnv()
		{
			string path = _projectService.GetProjectDirectory();

			string[] files = _dialogService.AddEv1(path);

			if (files != null)
			{
				bool exist = false;
				string fileName = string.Empty;
				foreach (var file in files)
				{
					string name = System.IO.Path.GetFileName(file);
					// Only the file name, not the full path, is passed to ContainsEv1.
					if (_projectService.ContainsEv1(name))
					{
						exist = true;
						fileName = name;
						break;
					}
				}
				if (exist)
				{
					string msg = Service.MessageService.GetMessage(1002, new string[] { fileName });

					_dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}



				List<string> outFiles = null;
				// On failure AddEv1 reports the rejected paths in outFiles; their names are joined
				// with ", ", e.g. C:\a\x.ev1 and C:\a\y.ev1 become "x.ev1, y.ev1", and message
				// 2018 is used for one name, 2019 for several, both filled with the list and the
				// program title.
				if (!_projectService.AddEv1(files, out outFiles))
				{

					string outMsg = String.Empty;
					for (int i = 0; i < outFiles.Count; i++)
					{
						string file = Path.GetFileName(outFiles[i]);
						outMsg += file;
						if (i != outFiles.Count - 1)
						{
							outMsg += ", ";
						}
					}

					string[] param = new string[] { outMsg, "Q-MIDI" };
					string msg = string.Empty;

					if (outFiles.Count == 1)
					{
						msg = Service.MessageService.GetMessage(2018, param);
					}
					else if (outFiles.Count > 1)
					{
						msg = Service.MessageService.GetMessage(2019, param);
					}
					_dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
				}

			}
		}
		#endregion

		#region DragEnter
		/// <summary>
		/// True only when every name ends in .ev1, compared in lower case so X.EV1 passes, and
		/// every name without extension passes AppUtility.CheckSubpatchWavFileName. An empty array
		/// yields true, so callers check the length first.
		/// </summary>
		private bool IsSupport(string[] files)
		{
			bool support = true;
			foreach (string file in files)
			{
				if (!file.ToLower().EndsWith(".ev1"))
				{
					support = false;
					break;
				}
			}

			foreach (string file in files)
			{
				if (!AppUtility.CheckSubpatchWavFileName( Path.GetFileNameWithoutExtension(file)))
				{
					support = false;
					break;
				}
			}

			return support;
		}
		/// <summary>
		/// Allows a copy drop only while the project can be edited and the data carries file paths
		/// that all pass IsSupport; in every other case the effect is None and the event is marked
		/// handled so it goes no further.
		/// </summary>
		private void ExecuteDragEnter(DragEventArgs e)
		{
			if (!_projectService.CanEditProject())
			{
				e.Effects = DragDropEffects.None;
				e.Handled = true;
				return;
			}

			// GetData gives null when the drag carries no FileDrop data, such as dragged text, and
			// the null check below turns that into a refusal.
			var files = (string[])e.Data.GetData(DataFormats.FileDrop);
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
		#endregion

		#region DragOver
		/// <summary>
		/// Runs the same checks as ExecuteDragEnter on each pointer move; the effect set here is
		/// what the cursor shows while hovering over the grid.
		/// </summary>
		private void ExecuteDragOver(DragEventArgs e)
		{
			if (!_projectService.CanEditProject())
			{
				e.Effects = DragDropEffects.None;
				e.Handled = true;
				return;
			}

			var files = (string[])e.Data.GetData(DataFormats.FileDrop);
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
		#endregion

		#region Drop
		/// <summary>
		/// Checks again before adding, then follows the add path of ExecuteAddEnv: unsupported
		/// files are ignored without a message, a name already in the project stops the whole drop
		/// with message 1002, and files the service rejects are listed in message 2018 or 2019.
		/// </summary>
		private void ExecuteDrop(DragEventArgs e)
		{
			if (!_projectService.CanEditProject())
			{
				e.Effects = DragDropEffects.None;
				e.Handled = true;
				return;
			}
			var files = (string[])e.Data.GetData(DataFormats.FileDrop);
			if (files != null && files.Length > 0)
			{
				if (!IsSupport(files))
				{
					return;
				}

				bool exist = false;
				string fileName = string.Empty;
				foreach(var file in files)
				{
					string name = System.IO.Path.GetFileName(file);
					if(_projectService.ContainsEv1(name))
					{
						exist = true;
						fileName = name;
						break;
					}
				}
				if(exist)
				{
					string msg = Service.MessageService.GetMessage(1002, new string[] { fileName });

					_dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}



				List<string> outFiles = null;
				if (!_projectService.AddEv1(files, out outFiles))
				{
				
					string outMsg = String.Empty;
					for (int i = 0; i < outFiles.Count; i++)
					{
						string file = Path.GetFileName(outFiles[i]);
						outMsg += file;
						if (i != outFiles.Count - 1)
						{
							outMsg += ", ";
						}
					}

					string[] param = new string[] { outMsg, "Q-MIDI" };
					string msg = string.Empty;

					if (outFiles.Count == 1)
					{
						msg = Service.MessageService.GetMessage(2018, param);
					}
					else if (outFiles.Count > 1)
					{
						msg = Service.MessageService.GetMessage(2019, param);
					}
					_dialogService.ShowMessageBox(msg, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}

		}
		#endregion

		#region MouseMove
		/// <summary>
		/// Starts a drag of the selected item's EnvFile when the left button is held; the row hit
		/// test keeps presses on parts of the grid outside any row from starting one. The dragged
		/// data is the EnvFile object itself, offered as Copy.
		/// </summary>
		private void ExecuteMouseMove(MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				var draggedVisual = e.Source as DataGrid;

				var dragPoint = e.GetPosition(draggedVisual);

				if (draggedVisual.SelectedItem != null)
				{
					var item = draggedVisual.SelectedItem as Ev1FileItem;


					var row = Utility.UiUtility.TryFindFromPoint<DataGridRow>(draggedVisual, dragPoint);
					if (row != null && item.EnvFile != null)
					{
						// Initiate the drag-and-drop operation.

						DragDrop.DoDragDrop(draggedVisual, item.EnvFile, DragDropEffects.Copy);
					}
				}
			}
		}
		#endregion

		#region DeleteEnv
		/// <summary>
		/// Copies the selected EnvFiles into a separate list before removing any, so SelectedItems
		/// is fully read before the removals can change the grid's items. Rows whose item or
		/// EnvFile is null are skipped, and the selection is cleared afterwards.
		/// </summary>
		private void ExecuteDeleteEnv(DataGrid dataGrid)
		{
			if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
			{
				List<EnvFile> envItems = new List<EnvFile>();


				foreach (var item in dataGrid.SelectedItems)
				{
					Ev1FileItem ev1FileItem = item as Ev1FileItem;
					if(ev1FileItem != null && ev1FileItem.EnvFile != null)
					{
						envItems.Add(ev1FileItem.EnvFile);
					}
				}

				foreach(var item in envItems)
				{
					_projectService.RemoveEv1(item);
				}


				dataGrid.SelectedItems.Clear();
				dataGrid.SelectedItem = null;

				envItems = null;
			}
		}
		#endregion

		#region ContextMenuOpening
		/// <summary>
		/// Sets menu items by name each time the grid's context menu opens: delete needs a selected
		/// row; move up and move down need a selected row and at least two items, so a one-item
		/// list leaves both disabled. Items with other names keep their state.
		/// </summary>
		private void ExecuteContextMenuOpening(ContextMenuEventArgs e)
		{
			if (e.Source is DataGrid)
			{
				DataGrid grid = e.Source as DataGrid;

				foreach (var item in grid.ContextMenu.Items)
				{
					MenuItem menuItem = item as MenuItem;
					if(menuItem != null)
					{
						switch (menuItem.Name)
						{
							case "deleteEv1MenuItem":
								if (grid.SelectedItem != null)
								{
									menuItem.IsEnabled = true;
								}
								else
								{
									menuItem.IsEnabled = false;
								}
								break;
							case "moveUpEv1MenuItem":
							case "moveDownEv1MenuItem":
								if (_ev1FileItems.Count <= 1)
								{
									menuItem.IsEnabled = false;
								}
								else
								{
									if (grid.SelectedItem != null)
									{
										menuItem.IsEnabled = true;
									}
									else
									{
										menuItem.IsEnabled = false;
									}
								}
								break;
							default:
								break;
						}
						
					}
				}
			}
		}
		#endregion

		#region KeyDown
		/// <summary>
		/// Type-ahead: pressing A to Z selects the next item whose file name without extension
		/// starts with that letter, in any case. The search starts just after the current
		/// Ev1FileItem, or at the first row when there is none, and wraps to the top when nothing
		/// further down matches.
		/// </summary>
		private void ExecuteKeyDown(KeyEventArgs e)
		{
			DataGrid dataGrid = e.Source as DataGrid;
			if (dataGrid == null)
			{
				return;
			}

			if (dataGrid.Items.Count == 0)
			{
				return;
			}
			// Key.A through Key.Z form one contiguous range in the Key enum, so digits, function
			// keys and modifiers return here.
			if(e.Key < Key.A || e.Key > Key.Z)
			{
				return;
			}


			// Key.B becomes "b", compared against the lowered file name.
			string key = e.Key.ToString().ToLower();

			int t = 0;
			// With items alpha, beta, apple and alpha current, pressing A starts at index 1 and
			// picks apple; pressing A again starts at 3, finds nothing, and the wrap-around pass
			// picks alpha.
			int index = _ev1FileItems.IndexOf(_ev1FileItem);
			if(index != -1)
			{
				t = index + 1;
			}

			bool hasNext = false;
			for(int i = t; i < _ev1FileItems.Count; i++)
			{
				Ev1FileItem item = _ev1FileItems[i];
				if(item.EnvFile != null)
				{
					if(Path.GetFileNameWithoutExtension(item.EnvFile.FilePath).ToLower().StartsWith(key))
					{
						hasNext = true;
						this.Ev1FileItem = item;
						// Scrolling and focus act on the grid's SelectedItem; a row whose
						// container has not been generated ends the search without moving focus.
						if (dataGrid.SelectedItem != null)
						{
							dataGrid.ScrollIntoView(dataGrid.SelectedItem);

							DataGridRow selectedRow = (dataGrid.ItemContainerGenerator.ContainerFromItem(
								dataGrid.SelectedItem) as DataGridRow);
							if (selectedRow == null)
							{
								break;
							}

							selectedRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
						}
						break;
					}
				}
			}

			if(!hasNext)
			{
				// The wrap-around pass from the top includes the current item, so a lone match is
				// selected again.
				for (int i = 0; i < _ev1FileItems.Count; i++)
				{
					Ev1FileItem item = _ev1FileItems[i];
					if (item.EnvFile != null)
					{
						if (Path.GetFileNameWithoutExtension(item.EnvFile.FilePath).ToLower().StartsWith(key))
						{
							this.Ev1FileItem = item;
							if (dataGrid.SelectedItem != null)
							{
								dataGrid.ScrollIntoView(dataGrid.SelectedItem);


								DataGridRow selectedRow = (dataGrid.ItemContainerGenerator.ContainerFromItem(
									dataGrid.SelectedItem) as DataGridRow);
								if (selectedRow == null)
								{
									break;
								}

								selectedRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
							}
							break;
						}
					}
				}
			}
		}
		#endregion

		#region Sorting
		/// <summary>
		/// Runs when a column header asks to sort. The owning grid is read through the column's
		/// non-public DataGridOwner property, since DataGridColumn has no public link to it. The
		/// selection is saved now, and the rest is posted to the dispatcher so it runs after the
		/// grid has applied the new sort to its items view.
		/// </summary>
		private void ExecuteSorting(DataGridSortingEventArgs e)
		{
			var clr = e.Column.GetType();

			var parent = clr.GetProperty("DataGridOwner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(e.Column, null);

			DataGrid dataGrid = parent as DataGrid;

			if (dataGrid == null)
			{
				return;
			}


			Ev1FileItem currEnv = null;
			List<Ev1FileItem> selectEnvs = new List<Ev1FileItem>();
			foreach (Ev1FileItem item in dataGrid.SelectedItems)
				selectEnvs.Add(item);
			if (selectEnvs.Count > 0)
			{
				// The last selected item becomes the row that is scrolled to and focused
				// afterwards.
				currEnv = selectEnvs[selectEnvs.Count - 1];
			}

			dataGrid.Dispatcher.BeginInvoke(new Action(
								() =>
								{
									// dataGrid.Items follows the sorted view, so the EnvFile list
									// handed to ReOrderEv1Files is the order the user now sees.
									List<EnvFile> list = new List<EnvFile>();

									for (int i = 0; i < dataGrid.Items.Count; i++)
									{
										Ev1FileItem item = dataGrid.Items[i] as Ev1FileItem;
										if (item != null)
										{
											if (item.EnvFile != null)
											{
												list.Add(item.EnvFile);
											}
										}
									}
									_projectService.ReOrderEv1Files(list);

									if (currEnv != null)
									{
										// The saved selection is reapplied, then the layout is
										// updated so the row container can be generated before it
										// is looked up.
										dataGrid.SelectedItem = currEnv;
										dataGrid.SelectedItems.Clear();
										foreach (Ev1FileItem item in selectEnvs)
											dataGrid.SelectedItems.Add(item);
										dataGrid.UpdateLayout();

										dataGrid.ScrollIntoView(currEnv);
										var cell = dataGrid.CurrentCell;

										var col = dataGrid.Columns.IndexOf(e.Column);
										var row = dataGrid.Items.IndexOf(currEnv);

										// The cell under the sorted column is found through the
										// row's cell presenter; if that cell is not realized, the
										// column is scrolled into view and the lookup tried once
										// more before focusing.
										DataGridRow rowContainer = dataGrid.ItemContainerGenerator.ContainerFromIndex(row) as DataGridRow;
										rowContainer.ApplyTemplate();
										DataGridCellsPresenter presenter = Utility.UiUtility.FindVisualChild<DataGridCellsPresenter>(rowContainer);
										if (presenter != null)
										{
											DataGridCell cellContainer =
												presenter.ItemContainerGenerator.ContainerFromIndex(col) as DataGridCell;
											if (cellContainer == null)
											{
												dataGrid.ScrollIntoView(currEnv, dataGrid.Columns[col]);
												cellContainer = presenter.ItemContainerGenerator.ContainerFromIndex(col) as DataGridCell;
											}
											if (cellContainer != null)
												cellContainer.Focus();
										}


									}

									list.Clear();
									list = null;
									currEnv = null;
									selectEnvs.Clear();
									selectEnvs = null;
								}
							));


		}
		#endregion

		#region MoveUp
		/// <summary>
		/// The element shown in a cell has the DataGridCell as its Parent; null is returned when
		/// the column is null or its content has not been generated.
		/// </summary>
		private DataGridCell GetDataGridCell(DataGridCellInfo cellInfo)
		{
			if (cellInfo.Column == null)
				return null;

			var Content = cellInfo.Column.GetCellContent(cellInfo.Item);
			if (Content != null)
				return (DataGridCell)Content.Parent;
			return null;
		}
		/// <summary>
		/// Moves the selected files up through the service. Any column sort is removed first, so
		/// the grid shows the collection's own order and the move is visible. After a successful
		/// move the saved selection is restored, scrolled into view and the current cell focused.
		/// </summary>
		private void ExecuteMoveUp(DataGrid dataGrid)
		{
			if(dataGrid == null)
			{
				return;
			}
			Ev1FileItem currEnv = null;
			List<Ev1FileItem> selectEnvs = new List<Ev1FileItem>();
			foreach (Ev1FileItem item in dataGrid.SelectedItems)
				selectEnvs.Add(item);
			if (selectEnvs.Count > 0)
			{
				currEnv = selectEnvs[selectEnvs.Count - 1];
			}

			List<EnvFile> envItems = new List<EnvFile>();

			// EnvFiles are gathered in SelectedItems order and passed as one group to the service.
			foreach (var item in dataGrid.SelectedItems)
			{
				Ev1FileItem ev1FileItem = item as Ev1FileItem;
				if (ev1FileItem != null)
				{
					envItems.Add(ev1FileItem.EnvFile);
				}
			}

			if (envItems.Count > 0)
			{
				ICollectionView dataView = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
				if (dataView != null)
				{
					if (dataView.SortDescriptions.Count > 0)
						dataView.SortDescriptions.Clear();
				}

				if (_projectService.MoveUpEv1File(envItems))
				{
					dataGrid.SelectedItem = currEnv;
					dataGrid.SelectedItems.Clear();
					foreach (Ev1FileItem item in selectEnvs)
						dataGrid.SelectedItems.Add(item);
					if (dataGrid.SelectedItem != null)
					{
						dataGrid.ScrollIntoView(dataGrid.SelectedItem);
					}
					dataGrid.UpdateLayout();
					var cell = dataGrid.CurrentCell;
					var cellContainer = GetDataGridCell(dataGrid.CurrentCell);
					if (cellContainer != null)
						cellContainer.Focus();
				}
			}

			selectEnvs.Clear();
			selectEnvs = null;

			envItems.Clear();
			envItems = null;

		}
		#endregion
		#region MoveDown
		/// <summary>
		/// Same steps as ExecuteMoveUp, calling MoveDownEv1File instead; sort clearing, selection
		/// restore and focus work the same way.
		/// </summary>
		private void ExecuteMoveDown(DataGrid dataGrid)
		{
			if (dataGrid == null)
			{
				return;
			}
			Ev1FileItem currEnv = null;
			List<Ev1FileItem> selectEnvs = new List<Ev1FileItem>();
			foreach (Ev1FileItem item in dataGrid.SelectedItems)
				selectEnvs.Add(item);
			if (selectEnvs.Count > 0)
			{
				currEnv = selectEnvs[selectEnvs.Count - 1];
			}

			List<EnvFile> envItems = new List<EnvFile>();

			foreach (var item in dataGrid.SelectedItems)
			{
				Ev1FileItem ev1FileItem = item as Ev1FileItem;
				if (ev1FileItem != null)
				{
					envItems.Add(ev1FileItem.EnvFile);
				}
			}

			if (envItems.Count > 0)
			{
				ICollectionView dataView = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
				if (dataView != null)
				{
					if (dataView.SortDescriptions.Count > 0)
						dataView.SortDescriptions.Clear();
				}

				if (_projectService.MoveDownEv1File(envItems))
				{
					dataGrid.SelectedItem = currEnv;
					dataGrid.SelectedItems.Clear();
					foreach (Ev1FileItem item in selectEnvs)
						dataGrid.SelectedItems.Add(item);
					if (dataGrid.SelectedItem != null)
					{
						dataGrid.ScrollIntoView(dataGrid.SelectedItem);
					}
					dataGrid.UpdateLayout();
					var cell = dataGrid.CurrentCell;
					var cellContainer = GetDataGridCell(dataGrid.CurrentCell);
					if (cellContainer != null)
						cellContainer.Focus();
				}
			}

			selectEnvs.Clear();
			selectEnvs = null;

			envItems.Clear();
			envItems = null;
		}
		#endregion
		#endregion

		#region AddEnvCommand
		/// <summary>
		/// Built on first read and reused after; the false argument is MvvmLight's keepTargetAlive,
		/// so the command holds its handler through a weak reference. Every command below follows
		/// this pattern and passes no CanExecute.
		/// </summary>
		public RelayCommand AddEnvCommand
		{
			get
			{
				return _addEnv ?? (_addEnv = new RelayCommand(ExecuteAddEnv, false));
			}
		}
		#endregion

		#region DeleteEnvCommand
		public RelayCommand<DataGrid> DeleteEnvCommand
		{
			get
			{
				return _deleteEnv ?? (_deleteEnv = new RelayCommand<DataGrid>(
					ExecuteDeleteEnv, false));
			}
		}
		#endregion

		#region DragEnterCommand
		public RelayCommand<DragEventArgs> DragEnterCommand
		{
			get
			{
				return _dragEnter ?? (_dragEnter = new RelayCommand<DragEventArgs>(ExecuteDragEnter, false));
			}
		}
		#endregion

		#region DragOverCommand
		public RelayCommand<DragEventArgs> DragOverCommand
		{
			get
			{
				return _dragOver ?? (_dragOver = new RelayCommand<DragEventArgs>(ExecuteDragOver, false));
			}
		}
		#endregion

		#region DropCommand
		public RelayCommand<DragEventArgs> DropCommand
		{
			get
			{
				return _drop ?? (_drop = new RelayCommand<DragEventArgs>(ExecuteDrop, false));
			}
		}
		#endregion

		#region MouseMoveCommand
		public RelayCommand<MouseEventArgs> MouseMoveCommand
		{
			get
			{
				return _mouseMove ?? (_mouseMove = new RelayCommand<MouseEventArgs>(ExecuteMouseMove, false));
			}
		}
		#endregion

		#region ContextMenuOpening
		public RelayCommand<ContextMenuEventArgs> ContextMenuOpeningCommand
		{
			get
			{
				return _contextMenuOpening ??
					(_contextMenuOpening = new RelayCommand<ContextMenuEventArgs>(
					ExecuteContextMenuOpening, false));
			}
		}
		#endregion

		#region KeyDown
		public RelayCommand<KeyEventArgs> KeyDownCommand
		{
			get
			{
				return _keyDown ?? (_keyDown = new RelayCommand<KeyEventArgs>(
					ExecuteKeyDown, false));
			}
		}
		#endregion

		#region Sorting
		public RelayCommand<DataGridSortingEventArgs> SortingCommand
		{
			get
			{
				return _sorting ?? (_sorting = new RelayCommand<DataGridSortingEventArgs>(
					ExecuteSorting, false));
			}
		}
		#endregion
		#region MoveUp
		public RelayCommand<DataGrid> MoveUpCommand
		{
			get
			{
				return _moveUp ?? (_moveUp = new RelayCommand<DataGrid>(
					ExecuteMoveUp, false));
			}
		}
		#endregion
		#region MoveDown
		public RelayCommand<DataGrid> MoveDownCommand
		{
			get
			{
				return _moveDown ?? (_moveDown = new RelayCommand<DataGrid>(
					ExecuteMoveDown, false));
			}
		}
		#endregion



		#region Property

		/// <summary>
		/// 是否可以编辑ev1文件
		/// </summary>
		private bool _ev1IsEnabled = true;
		/// <summary>
		/// False only after loading a project whose current demo setting is Ny8LDemoSetting, and
		/// set back to true on close. The setter raises notification only when the value differs.
		/// </summary>
		public bool Ev1IsEnabled
		{
			get
			{
				return _ev1IsEnabled;
			}
			set
			{
				if(_ev1IsEnabled != value)
				{
					_ev1IsEnabled = value;
					RaisePropertyChanged("Ev1IsEnabled");
				}
			}
		}

		/// <summary>
		/// IC 系列
		/// </summary>
		public IcSeries IcSeries
		{
			get
			{
				return _icSeries;
			}
			set
			{
				// Set on project load from the current demo setting and reset to NY7 on close;
				// notification fires only on a real change.
				if(_icSeries != value)
				{
					_icSeries = value;
					RaisePropertyChanged("IcSeries");
				}
			}
		}

		/// <summary>
		/// ev1文件
		/// </summary>
		public ObservableCollection<Ev1FileItem> Ev1FileItems
		{
			get
			{
				return _ev1FileItems;
			}
			set
			{
				// Replacing the collection changes what every event handler edits, since they all
				// work on the _ev1FileItems field.
				if (_ev1FileItems != value)
				{
					_ev1FileItems = value;
					RaisePropertyChanged("Ev1FileItems");
				}
			}
		}

		/// <summary>
		/// 选中的ev1文件
		/// </summary>
		public Ev1FileItem Ev1FileItem
		{
			get
			{
				return _ev1FileItem;
			}
			set
			{
				// KeyDown reads this item's index as its search start, so an item no longer in the
				// list makes the next search begin at the top.
				if (_ev1FileItem != value)
				{
					_ev1FileItem = value;
					RaisePropertyChanged("Ev1FileItem");
				}
			}
		}
		#endregion
	}


}
