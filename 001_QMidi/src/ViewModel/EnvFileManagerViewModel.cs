/*
 * Keeps a list of envelope files in step with the project service and turns grid commands into
 * service calls. The add, insert, delete, clear and move commands never edit EnvFileItems
 * directly: they check the input and call the service. All adding, removing, moving and replacing
 * of items happens in the service event handlers, which then renumber Index. File change notices
 * arrive through EnvChanged and are run on the constructing thread's context, where they become
 * replace or remove requests. Keyboard and context-menu handlers act on the DataGrid passed in as
 * the command parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Service;

namespace Q_Midi.ViewModel
{
  public class EnvFileManagerViewModel : ViewModelBase
  {
    private QMidiProjectService _projectService;
    private DialogService _dialogService;
    private CommunicatingService _communicatingService;
    private ObservableCollection<EnvFileItem> _envFileItems;
    private EnvFileItem _envFileItem;
    /// <summary>
    /// Starts as NY7 and goes back to NY7 when a project closes; on load it is taken from the
    /// current demo setting.
    /// </summary>
    private IcSeries _icSeries = IcSeries.NY7;
    /// <summary>
    /// Captured in the constructor and used by EnvChanged to run SyncEnvelopeFile on that context,
    /// so this object has to be created on the thread that owns the UI.
    /// </summary>
    private SynchronizationContext _synchronizationContext;
    private RelayCommand _addEnvFile;
    private RelayCommand<DataGrid> _insertEnvFile;
    private RelayCommand<DataGrid> _deleteEnvFile;
    private RelayCommand _clearEnvFile;
    private RelayCommand<DataGrid> _moveUpEnvFile;
    private RelayCommand<DataGrid> _moveDownEnvFile;
    private RelayCommand<ContextMenuEventArgs> _contextMenuOpening;
    private RelayCommand<KeyEventArgs> _keyDown;

    /// <summary>
    /// Upper bound on the number of envelope files; add and insert reject any batch that would push
    /// the total past it.
    /// </summary>
    private int _envFileItemMaxCount = 16;

    public EnvFileManagerViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
    {
      _projectService = projectService;
      // The handlers wired up here do all adding, removing, moving and replacing of items after
      // construction.
      _projectService.ProjectLoaded += ProjectService_ProjectLoaded;
      _projectService.ProjectClosed += ProjectService_ProjectClosed;
      _projectService.EnvelopeFileAdded += ProjectService_EnvelopeFileAdded;
      _projectService.EnvelopeFileRemoved += ProjectService_EnvelopeFileRemoved;
      _projectService.EnvelopeFileIndexChanged += ProjectService_EnvelopeFileIndexChanged;
      _projectService.EnvelopeFileReplaced += ProjectService_EnvelopeFileReplaced;
      _projectService.EnvChanged += ProjectService_EnvChanged;
      _dialogService = dialogService;
      _communicatingService = communicatingService;
      _envFileItems = new ObservableCollection<EnvFileItem>();
      _synchronizationContext = SynchronizationContext.Current;
    }

    public RelayCommand AddEnvFileCommand
    {
      get
      {
        // Each command is created on first get and then cached, so every binding receives the same
        // instance.
        return _addEnvFile ?? (_addEnvFile = new RelayCommand(ExecuteAddEnvFile));
      }
    }

    public RelayCommand<DataGrid> InsertEnvFileCommand
    {
      get
      {
        return _insertEnvFile ?? (_insertEnvFile = new RelayCommand<DataGrid>(ExecuteInsertEnvFile));

      }
    }

    public RelayCommand<DataGrid> DeleteEnvFileCommand
    {
      get
      {
        return _deleteEnvFile ?? (_deleteEnvFile = new RelayCommand<DataGrid>(ExecuteDeleteEnvFile));
      }
    }

    public RelayCommand ClearEnvFileCommand
    {
      get
      {
        return _clearEnvFile ?? (_clearEnvFile = new RelayCommand(ExecuteClearEnvFile));
      }
    }

    public RelayCommand<DataGrid> MoveUpEnvFileCommand
    {
      get
      {
        return _moveUpEnvFile ?? (_moveUpEnvFile = new RelayCommand<DataGrid>(ExecuteMoveUpEnvFile));
      }
    }

    public RelayCommand<DataGrid> MoveDownEnvFileCommand
    {
      get
      {
        return _moveDownEnvFile ?? (_moveDownEnvFile = new RelayCommand<DataGrid>(ExecuteMoveDownEnvFile));
      }
    }

    public RelayCommand<ContextMenuEventArgs> ContextMenuOpeningCommand
    {
      get
      {
        return _contextMenuOpening ?? (_contextMenuOpening = new RelayCommand<ContextMenuEventArgs>(ExecuteContextMenuOpening));
      }
    }

    public RelayCommand<KeyEventArgs> KeyDownCommand
    {
      get
      {
        return _keyDown ?? (_keyDown = new RelayCommand<KeyEventArgs>(ExecuteKeyDown));
      }
    }

    public ObservableCollection<EnvFileItem> EnvFileItems
    {
      get
      {
        return _envFileItems;
      }
      set
      {
        if (_envFileItems == value)
        {
          return;
        }

        _envFileItems = value;
        RaisePropertyChanged("EnvFileItems");
      }
    }

    public EnvFileItem EnvFileItem
    {
      get
      {
        return _envFileItem;
      }
      set
      {
        if (_envFileItem == value)
        {
          return;
        }

        _envFileItem = value;
        RaisePropertyChanged("EnvFileItem");
      }
    }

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
        RaisePropertyChanged("IcSeries");
      }
    }

    /// <summary>
    /// Makes each item's Index equal its position. For example, after the item at 1 is removed from
    /// four items, the remaining three get 0, 1 and 2.
    /// </summary>
    private void RefreshEnvFileItemIndex()
    {
      if (_envFileItems != null)
      {
        for (int i = 0; i < _envFileItems.Count; i++)
        {
          _envFileItems[i].Index = i;
        }
      }
    }

    /// <summary>
    /// Lets the user pick files and rejects the whole batch if any chosen file name is already in
    /// the list. Otherwise it asks the service to append the files, as long as the total stays
    /// within the limit.
    /// </summary>
    private void ExecuteAddEnvFile()
    {
      string directory = _projectService.GetEnvFileDirectory();
      string[] filePaths = _dialogService.AddEnvFile(directory);

      // A null result from the dialog means no files were chosen, so nothing happens.
      if (filePaths != null)
      {
        List<Message> missmatchingWaveFormFileMessages = new List<Message>();
        foreach (string filePath in filePaths)
        {
          string name1 = Path.GetFileName(filePath);
          foreach (EnvFileItem envFileItem in _envFileItems)
          {
            string name2 = Path.GetFileName(envFileItem.FilePath);
            // Names are compared without their directory and without regard to case, so
            // C:\a\Pad.env clashes with an existing D:\b\pad.env.
            if (name1.ToLower() == name2.ToLower())
            {
              Message message = MessageService.GetMessage(1002, MessageType.Error, Path.GetFileName(filePath));
              missmatchingWaveFormFileMessages.Add(message);
              break;
            }
          }
        }

        // One error message per clashing file is reported together, and no file of the batch is
        // added.
        if (missmatchingWaveFormFileMessages.Count > 0)
        {
          _communicatingService.ReportMessages(missmatchingWaveFormFileMessages);
          return;
        }

        // With 14 items, 2 new files give 16 ≤ 16 and pass; 3 new files give 17 and fail, and a
        // message box states the limit instead.
        if (_envFileItems.Count + filePaths.Length <= _envFileItemMaxCount)
        {
          // The collection itself changes only in ProjectService_EnvelopeFileAdded.
          _projectService.AddEnvelopeFile(filePaths);
        }
        else
        {
          string message = MessageService.GetMessage(1012, _envFileItemMaxCount.ToString());
          _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
        }

      }
    }

    /// <summary>
    /// Runs the same checks as ExecuteAddEnvFile but places the files at the selected row's
    /// position instead of at the end.
    /// </summary>
    private void ExecuteInsertEnvFile(DataGrid dataGrid)
    {
      string directory = _projectService.GetEnvFileDirectory();
      string[] filePaths = _dialogService.AddEnvFile(directory);
      if (filePaths != null)
      {
        List<Message> missmatchingWaveFormFileMessages = new List<Message>();
        foreach (string filePath in filePaths)
        {
          string name1 = Path.GetFileName(filePath);
          foreach (EnvFileItem envFileItem in _envFileItems)
          {
            string name2 = Path.GetFileName(envFileItem.FilePath);
            if (name1.ToLower() == name2.ToLower())
            {
              Message message = MessageService.GetMessage(1002, MessageType.Error, Path.GetFileName(filePath));
              missmatchingWaveFormFileMessages.Add(message);
              break;
            }
          }
        }

        if (missmatchingWaveFormFileMessages.Count > 0)
        {
          _communicatingService.ReportMessages(missmatchingWaveFormFileMessages);
          return;
        }

        // The selected row gives the insert position; with no grid or no selection, the method
        // ends here without inserting.
        if (dataGrid != null && dataGrid.SelectedItem != null)
        {
          EnvFileItem selectedItem = dataGrid.SelectedItem as EnvFileItem;
          // If the selection is not an EnvFileItem in the list, IndexOf gives -1, and that value
          // is passed to the service as is.
          int index = _envFileItems.IndexOf(selectedItem);

          if (_envFileItems.Count + filePaths.Length <= _envFileItemMaxCount)
          {
            _projectService.InsertEnvelopeFile(index, filePaths);
          }
          else
          {
            string message = MessageService.GetMessage(1012, _envFileItemMaxCount.ToString());
            _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
          }
          // Returns keyboard focus to the grid after the file dialog.
          dataGrid.Focus();
        }
      }
    }

    /// <summary>
    /// Collects the paths of all selected rows and removes them in one service call; the rows
    /// disappear through ProjectService_EnvelopeFileRemoved.
    /// </summary>
    private void ExecuteDeleteEnvFile(DataGrid dataGrid)
    {
      if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
      {
        List<string> filePaths = new List<string>();
        // The foreach casts each selected object to EnvFileItem, so every selected row must be
        // one.
        foreach (EnvFileItem item in dataGrid.SelectedItems)
        {
          filePaths.Add(item.FilePath);
        }
        _projectService.RemoveEnvelopeFile(filePaths);

        dataGrid.Focus();
      }
    }

    /// <summary>
    /// Removes every listed file through the same service call as delete; with an empty list the
    /// call is still made.
    /// </summary>
    private void ExecuteClearEnvFile()
    {
      List<string> filePaths = new List<string>();
      foreach (EnvFileItem waveFormItem in _envFileItems)
      {
        filePaths.Add(waveFormItem.FilePath);
      }
      _projectService.RemoveEnvelopeFile(filePaths);
    }

    /// <summary>
    /// Finds the visual cell for a cell info, because the column's generated content element has
    /// the DataGridCell as its parent. Returns null when there is no current column or the row's
    /// content has not been generated.
    /// </summary>
    private DataGridCell GetDataGridCell(DataGridCellInfo cellInfo)
    {
      if (cellInfo.Column == null)
      {
        return null;
      }

      FrameworkElement frameworkElement = cellInfo.Column.GetCellContent(cellInfo.Item);
      if (frameworkElement != null)
      {
        return (DataGridCell)frameworkElement.Parent;
      }

      return null;
    }

    /// <summary>
    /// Moves every selected row up by one, or moves none at all if any selected row is already
    /// first.
    /// </summary>
    private void ExecuteMoveUpEnvFile(DataGrid dataGrid)
    {
      if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
      {
        // Keys are grid positions, which SortedDictionary keeps in ascending order.
        SortedDictionary<int, EnvFileItem> selectedItemDictionary = new SortedDictionary<int, EnvFileItem>();
        foreach (object selectedItem in dataGrid.SelectedItems)
        {
          EnvFileItem item = selectedItem as EnvFileItem;
          if (item != null)
          {
            int index = dataGrid.Items.IndexOf(selectedItem);
            selectedItemDictionary.Add(index, item);
          }
        }

        bool isRunning = true;
        // A selection at positions 0 and 3 stops here, so neither row moves.
        foreach (KeyValuePair<int, EnvFileItem> pair in selectedItemDictionary)
        {
          if (pair.Key - 1 < 0)
          {
            isRunning = false;
            break;
          }
        }

        if (isRunning)
        {
          // Ascending order keeps one move from undoing another. With 2 and 3 selected, 2 goes to
          // 1 and then 3 goes to 2. Taken the other way round, 3 would go to 2 and then be pushed
          // back to 3 when the item moves past it.
          foreach (KeyValuePair<int, EnvFileItem> pair in selectedItemDictionary)
          {
            _projectService.ChangeEnvelopeFileIndex(pair.Value.FilePath, pair.Key - 1);
          }
        }

        selectedItemDictionary.Clear();
        selectedItemDictionary = null;

        // Makes the grid regenerate its rows after the moves so the current cell can be found and
        // focused.
        dataGrid.UpdateLayout();

        DataGridCell dataGridCell = GetDataGridCell(dataGrid.CurrentCell);
        if (dataGridCell != null)
        {
          dataGridCell.Focus();
        }
      }
    }

    /// <summary>
    /// Mirrors ExecuteMoveUpEnvFile: nothing moves if any selected row is already last.
    /// </summary>
    private void ExecuteMoveDownEnvFile(DataGrid dataGrid)
    {
      if (dataGrid != null && dataGrid.SelectedItems.Count > 0)
      {
        SortedDictionary<int, EnvFileItem> selectedItemDictionary = new SortedDictionary<int, EnvFileItem>();
        foreach (object selectedItem in dataGrid.SelectedItems)
        {
          EnvFileItem item = selectedItem as EnvFileItem;
          if (item != null)
          {
            int index = dataGrid.Items.IndexOf(selectedItem);
            selectedItemDictionary.Add(index, item);
          }
        }

        bool isRunning = true;
        foreach (KeyValuePair<int, EnvFileItem> pair in selectedItemDictionary)
        {
          if (pair.Key + 1 >= dataGrid.Items.Count)
          {
            isRunning = false;
            break;
          }
        }

        if (isRunning)
        {
          // The keys are already ascending; sorting and reversing them moves the row nearest the
          // end first. With rows 1 and 2 of four selected, 2 goes to 3 and then 1 goes to 2.
          List<int> keyList = selectedItemDictionary.Keys.ToList();
          keyList.Sort();
          keyList.Reverse();

          foreach (int key in keyList)
          {
            int newIndex = key + 1;
            _projectService.ChangeEnvelopeFileIndex(selectedItemDictionary[key].FilePath, newIndex);
          }
          keyList.Clear();
          keyList = null;
        }

        selectedItemDictionary.Clear();
        selectedItemDictionary = null;

        dataGrid.UpdateLayout();

        DataGridCell dataGridCell = GetDataGridCell(dataGrid.CurrentCell);
        if (dataGridCell != null)
        {
          dataGridCell.Focus();
        }
      }
    }

    /// <summary>
    /// Just before the menu opens, enables or disables the grid's context menu entries found by
    /// Name; entries with other names are left as they are.
    /// </summary>
    private void ExecuteContextMenuOpening(ContextMenuEventArgs e)
    {
      if (e.Source is DataGrid)
      {
        DataGrid dataGrid = e.Source as DataGrid;

        foreach (object item in dataGrid.ContextMenu.Items)
        {
          MenuItem menuItem = item as MenuItem;
          if (menuItem != null)
          {
            switch (menuItem.Name)
            {
              case "deleteEnvMenuItem":
                if (dataGrid.SelectedItem != null)
                {
                  menuItem.IsEnabled = true;
                }
                else
                {
                  menuItem.IsEnabled = false;
                }
                break;
              case "moveUpEnvMenuItem":
              case "moveDownEnvMenuItem":
                // Moving needs at least two items and a selected row; with a single item, both
                // move entries stay disabled.
                if (_envFileItems.Count > 1)
                {
                  if (dataGrid.SelectedItem != null)
                  {
                    menuItem.IsEnabled = true;
                  }
                  else
                  {
                    menuItem.IsEnabled = false;
                  }
                }
                else
                {
                  menuItem.IsEnabled = false;
                }
                break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Selects the next file whose name without extension starts with the pressed letter, searching
    /// after the current item and wrapping round to the start.
    /// </summary>
    private void ExecuteKeyDown(KeyEventArgs e)
    {
      DataGrid dataGrid = e.Source as DataGrid;
      if (dataGrid == null)
      {
        return;
      }

      // Only letter keys count; Key.A through Key.Z are contiguous in the Key enum, so digits and
      // all other keys return here.
      if (dataGrid.Items.Count == 0 || e.Key < Key.A || e.Key > Key.Z)
      {
        return;            
      }

      // Letter keys have single-letter names, so pressing P gives p.
      string key = e.Key.ToString().ToLower();

      int offset = 0;
      // With no current item, IndexOf gives -1, the offset stays 0 and the search starts at the
      // top.
      int index = _envFileItems.IndexOf(_envFileItem);
      if (index != -1)
      {
        offset = index + 1;
      }

      bool found = false;
      for (int i = offset; i < _envFileItems.Count; i++)
      {
        EnvFileItem item = _envFileItems[i];

        // Items bass, bell and drum with bass current: pressing B starts the search at bell and
        // selects it. Pressing B again finds no match after bell, so the second loop wraps round
        // to bass.
        if (Path.GetFileNameWithoutExtension(item.FilePath).ToLower().StartsWith(key))
        {
          found = true;
          // Sets the property, not the grid; the grid's own SelectedItem is read back below.
          EnvFileItem = item;

          if (dataGrid.SelectedItem == null)
          {
            break;
          }

          dataGrid.ScrollIntoView(dataGrid.SelectedItem);
          DataGridRow selectedDataGridRow = dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem) as DataGridRow;
          if (selectedDataGridRow == null)
          {
            break;
          }

          // Moves keyboard focus from the selected row's container in the Next direction.
          selectedDataGridRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
          break;
        }
      }

      // Wrap-round pass from the first item; it can land on the current item itself when that is
      // the only match.
      if (!found)
      {
        for (int i = 0; i < _envFileItems.Count; i++)
        {
          EnvFileItem item = _envFileItems[i];
          if (Path.GetFileNameWithoutExtension(item.FilePath).ToLower().StartsWith(key))
          {
            EnvFileItem = item;

            if (dataGrid.SelectedItem == null)
            {
              break;
            }

            dataGrid.ScrollIntoView(dataGrid.SelectedItem);
            DataGridRow selectedDataGridRow = dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem) as DataGridRow;
            if (selectedDataGridRow == null)
            {
              break;
            }

            selectedDataGridRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            break;
          }
        }
      }
    }

    #region QMidiProjectService Event Handler

    /// <summary>
    /// Rebuilds the list from the loaded project's EnvFiles in order, numbering each item by its
    /// position; a null project leaves the list and IcSeries unchanged.
    /// </summary>
    private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
    {
      if (e.Project != null)
      {
        if (e.Project.DemoSettings.Current != null)
        {
          // IcSeries is updated only when the project has a current demo setting; otherwise the
          // earlier value stays.
          IcSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
        }
        _envFileItems.Clear();
        for (int i = 0; i < e.Project.EnvFiles.Count; i++)
        {
          EnvFile item = e.Project.EnvFiles[i];
          EnvFileItem envFileItem = new EnvFileItem()
          {
            Index = i,
            FilePath = item.FilePath,
            Name = Path.GetFileName(item.FilePath)
          };
          _envFileItems.Add(envFileItem);
        }
      }
    }

    /// <summary>
    /// Empties the list, raises a property change for EnvFileItems and returns IcSeries to NY7.
    /// </summary>
    private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
    {
      _envFileItems.Clear();
      RaisePropertyChanged("EnvFileItems");
      IcSeries = IcSeries.NY7;
    }

    private void ProjectService_EnvelopeFileAdded(object sender, EnvFileEventArgs e)
    {
      // A NewIndex of -1 means append; any other value is the insert position.
      if (e.NewIndex != -1)
      {
        // Reverses the event's list in place so that inserting each file at the same index keeps
        // the original order. A, B, C at index 2 are inserted as C, B, A and end up as A, B, C
        // from position 2.
        e.EnvFiles.Reverse();
        foreach (EnvFile envFile in e.EnvFiles)
        {
          EnvFileItem envFileItem = new EnvFileItem(envFile.FilePath);
          _envFileItems.Insert(e.NewIndex, envFileItem);
        }
      }
      else
      {
        foreach (EnvFile envFile in e.EnvFiles)
        {
          EnvFileItem envFileItem = new EnvFileItem(envFile.FilePath)
          {
            Name = Path.GetFileName(envFile.FilePath),
            Index = _envFileItems.Count
          };

          _envFileItems.Add(envFileItem);
        }
      }

      // Renumbers all items, because an insert shifts every item after the insert point.
      RefreshEnvFileItemIndex();
    }

    /// <summary>
    /// Finds each removed file by exact, case-sensitive path and collects its position; files not
    /// in the list are skipped.
    /// </summary>
    private void ProjectService_EnvelopeFileRemoved(object sender, EnvFileEventArgs e)
    {
      List<int> removeIndexList = new List<int>();

      foreach (EnvFile envFile in e.EnvFiles)
      {
        foreach (EnvFileItem envFileItem in _envFileItems)
        {
          if (envFileItem.FilePath == envFile.FilePath)
          {
            int index = _envFileItems.IndexOf(envFileItem);
            removeIndexList.Add(index);
            break;
          }
        }
      }

      if (removeIndexList.Count > 0)
      {
        // Removes from the highest position down so that earlier removals don't shift later ones:
        // removing 1 and 3 deletes 3 first, then 1.
        removeIndexList.Sort();
        removeIndexList.Reverse();

        foreach (int index in removeIndexList)
        {
          _envFileItems.RemoveAt(index);
        }

        RefreshEnvFileItemIndex();
      }
    }

    private void ProjectService_EnvelopeFileIndexChanged(object sender, EnvFileEventArgs e)
    {
      // Applies only single-file moves where both indexes fall inside the list; all other events
      // are ignored.
      if (e.EnvFiles.Count == 1 && e.NewIndex != -1 && e.OldIndex != -1)
      {
        EnvFile envFile = e.EnvFiles[0];

        if (0 <= e.NewIndex && e.NewIndex < _envFileItems.Count && 0 <= e.OldIndex && e.OldIndex < _envFileItems.Count)
        {
          // Move shifts every item between the two positions by one, so all indexes are refreshed
          // afterward.
          _envFileItems.Move(e.OldIndex, e.NewIndex);
          RefreshEnvFileItemIndex();
        }
      }
    }

    /// <summary>
    /// Swaps the item for the old path with a new item at the same position. Nothing happens when
    /// the event lacks either file or the old path is not in the list.
    /// </summary>
    private void ProjectService_EnvelopeFileReplaced(object sender, EnvFileEventArgs e)
    {
      if (e.OldFile == null || e.NewFile == null)
      {
        return;
      }

      int index = -1;
      foreach (EnvFileItem envFileItem in _envFileItems)
      {
        if (envFileItem.FilePath == e.OldFile.FilePath)
        {
          index = _envFileItems.IndexOf(envFileItem);
          break;
        }
      }

      if (index != -1)
      {
        EnvFileItem envFileItem = new EnvFileItem()
        {
          Index = index,
          FilePath = e.NewFile.FilePath,
          Name = Path.GetFileName(e.NewFile.FilePath)
        };
        // RemoveAt followed by Insert puts a new object in the same slot, and the collection
        // raises a change notice for each step.
        _envFileItems.RemoveAt(index);
        _envFileItems.Insert(index, envFileItem);
      }

    }

    /// <summary>
    /// Send blocks the raising thread until SyncEnvelopeFile has finished on the captured context,
    /// including any message box it shows.
    /// </summary>
    private void ProjectService_EnvChanged(object sender, EnvChangedEventArgs e)
    {
      _synchronizationContext.Send(SyncEnvelopeFile, e);
    }

    #endregion

    private void SyncEnvelopeFile(object obj)
    {
      EnvChangedEventArgs e = obj as EnvChangedEventArgs;
      if (e == null)
      {
        return;
      }

      // Other change types, such as Created, match no case and do nothing.
      switch (e.Type)
      {
        case WatcherChangeTypes.Changed:
          if (e.FullPath != string.Empty && File.Exists(e.FullPath))
          {
            // Passes the same path as both old and new file, so the entry keeps its path.
            _projectService.ReplaceEnvelopeFile(e.FullPath, e.FullPath);
          }
          break;
        // Asks whether to pick a replacement. Picking a file replaces the entry; declining, or
        // getting an empty path back from the picker, removes the entry.
        case WatcherChangeTypes.Deleted:
          string deleteMessage = MessageService.GetMessage(1006, Path.GetFileName(e.FullPath));
          if (_dialogService.ShowMessageBox(deleteMessage, "Q-MIDI", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
          {
            string directory = Path.GetDirectoryName(e.FullPath);
            string newFilePath = _dialogService.AddSingleEnvFile(directory);
            if (newFilePath != string.Empty)
            {
              _projectService.ReplaceEnvelopeFile(e.FullPath, newFilePath);
            }
            else
            {
              List<string> updateFilePaths = new List<string>() { e.FullPath };
              _projectService.RemoveEnvelopeFile(updateFilePaths);
            }
          }
          else
          {
            List<string> filePaths = new List<string>() { e.FullPath };
            _projectService.RemoveEnvelopeFile(filePaths);
          }
          break;
        case WatcherChangeTypes.Renamed:
          // A rename is passed on as a replace from the old path to the new one; if either path is
          // empty, it is skipped.
          if (e.OldFullPath != string.Empty && e.FullPath != string.Empty)
          {
            _projectService.ReplaceEnvelopeFile(e.OldFullPath, e.FullPath);
          }
          break;
      }
    }
  }
}
