/*
 * Edits an envelope as a table of nodes, each a time in milliseconds and a value, kept in
 * ascending time order. InitializeModel sorts the incoming points and locks the first and last
 * nodes. The grid's edit, add and delete handlers keep those end nodes in place and refuse times
 * that repeat another node or fall after the last one. CheckNode finds the insert position used by
 * adding, editing and re-sorting, and NodeModel_PropertyChanged moves a node whose time changes.
 * IsDirty records any change, and OK closes the dialog with a true result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Service;
using QMelody.Ui.Utils;
using QMelody.Ui.View;
using System.Linq;
using System.Text.RegularExpressions;

namespace QMelody.Ui.ViewModel
{
    public class EnvelopeListDialogViewModel : ViewModelBase
    {
        private DialogService DialogService { get; } = new DialogService();

        /// <summary>
        /// These strings are compared with the grid's column header text to tell which column is
        /// being edited, so they must match the headers exactly.
        /// </summary>
        private const string xHead = "Time (ms)";
        private const string yHead = "Value";

        public EnvelopeListDialogViewModel(List<Point> envList)
        {
            InitializeModel(envList);
        }

        #region Public Property

        private ObservableCollection<EnvelopeListNodeModel> _nodeCollection = new ObservableCollection<EnvelopeListNodeModel>();

        public ObservableCollection<EnvelopeListNodeModel> NodeCollection
        {
            get { return _nodeCollection; }
            set
            {
                _nodeCollection = value;
                RaisePropertyChanged("NodeCollection");
            }
        }

        public bool IsDirty { get; private set; }

        /// <summary>
        /// Null until the grid first raises a selection change, which keeps Delete disabled until
        /// then.
        /// </summary>
        public IList SelectNodes { get; private set; }

        public string XHead
        {
            get { return xHead; }
        }

        public string YHead
        {
            get { return yHead; }
        }

        #endregion

        #region Command Event

        private RelayCommand<SelectionChangedEventArgs> _selectionNodesChangedCommand;

        public ICommand SelectionNodesChangedCommand
        {
            get { return _selectionNodesChangedCommand ?? (_selectionNodesChangedCommand = new RelayCommand<SelectionChangedEventArgs>(SelectNodesChangeEvent)); }
        }

        private RelayCommand<DataGrid> _addNodeCommand;

        public ICommand AddNodeCommand
        {
            get { return _addNodeCommand ?? (_addNodeCommand = new RelayCommand<DataGrid>(AddNodeClick)); }
        }

        private RelayCommand _deleteNodeCommand;

        public ICommand DeleteNodeCommand
        {
            // Delete is enabled only while at least one row is selected.
            get { return _deleteNodeCommand ?? (_deleteNodeCommand = new RelayCommand(DeleteNodeClick, CanDeleteNode)); }
        }

        private RelayCommand<DataGridCellEditEndingEventArgs> _dataGridCellEditingCommand;

        public ICommand DataGridCellEditingCommand
        {
            get { return _dataGridCellEditingCommand ?? (_dataGridCellEditingCommand = new RelayCommand<DataGridCellEditEndingEventArgs>(DataGridCellEditing)); }
        }

        private RelayCommand<DataGridBeginningEditEventArgs> _dataGridBeginningEditCommand;

        public ICommand DataGridBeginningEditCommand
        {
            get { return _dataGridBeginningEditCommand ?? (_dataGridBeginningEditCommand = new RelayCommand<DataGridBeginningEditEventArgs>(DataGridBeginningEditEvent)); }
        }

        private RelayCommand<Window> _okBtnCommand;

        public ICommand OkButtonCommand
        {
            get { return _okBtnCommand ?? (_okBtnCommand = new RelayCommand<Window>(OkClick)); }
        }

        private RelayCommand<TextCompositionEventArgs> _previewTextInputCommand;

        public ICommand PreviewTextInputCommand
        {
            get { return _previewTextInputCommand ?? (_previewTextInputCommand = new RelayCommand<TextCompositionEventArgs>(TextInputMethod)); }
        }

        private RelayCommand<KeyEventArgs> _previewKeyDownCommand;

        public ICommand PreviewKeyDownCommand
        {
            get { return _previewKeyDownCommand ?? (_previewKeyDownCommand = new RelayCommand<KeyEventArgs>(PreviewKeyDownMethod)); }
        }

        private void TextInputMethod(TextCompositionEventArgs e)
        {
            // Each text composition must be exactly one digit, so signs, separators and letters
            // are blocked.
            Regex re = new Regex("^[0-9]$");
            if (!re.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        private void PreviewKeyDownMethod(KeyEventArgs e)
        {
            // Space is stopped here at key level; the digit filter above handles the other
            // characters.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void DataGridBeginningEditEvent(DataGridBeginningEditEventArgs e)
        {
            EnvelopeListNodeModel model = e.Row.Item as EnvelopeListNodeModel;
            // Rows whose item is not a node cannot be edited.
            if (model == null)
            {
                e.Cancel = true;
                return;
            }

            ObservableCollection<EnvelopeListNodeModel> list = NodeCollection;
            int index = list.IndexOf(model);

            TextBlock tb = e.Column.Header as TextBlock;
            // A header that is not a TextBlock cannot be matched against the column names, so the
            // edit is refused.
            if (tb == null)
            {
                e.Cancel = true;
                return;
            }

            string header = tb.Text;
            // The times of the first and last nodes are fixed so the envelope keeps its start and
            // end; their values can still be edited.
            if ((index == 0 || index == list.Count - 1) && header == xHead)
            {
                e.Cancel = true;
                return;
            }
        }

        private void DataGridCellEditing(DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits are checked; a cancelled edit needs no validation.
            if (e.EditAction != DataGridEditAction.Commit) return;

            TextBlock tb = e.Column.Header as TextBlock;
            if (tb == null) return;

            string header = tb.Text;
            if (header == xHead)
            {
                CommitXTime(e);
            }
            else if (header == yHead)
            {
                CommitYValue(e);
            }
        }

        private void CommitXTime(DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Copied so the edited node can be removed from the copy and compared only against
                // the other nodes.
                List<EnvelopeListNodeModel> nodeList = NodeCollection.ToList();

                // The new text is read from the editing TextBox because the bound node is not yet
                // updated when the edit is ending.
                TextBox value = UiHelpers.GetVisualChild<TextBox>(e.EditingElement);
                DataGrid dataDrid = UiHelpers.TryFindParent<DataGrid>(e.EditingElement);

                string text = value.Text;

                //不符合数字要求或者为空，禁止编辑
                if (!IsTextInputMatch(text))
                {
                    // Cancel refuses the commit and CancelEdit abandons the cell edit, so the old
                    // time remains.
                    e.Cancel = true;
                    dataDrid?.CancelEdit(DataGridEditingUnit.Cell);
                    return;
                }

                EnvelopeListNodeModel model = e.EditingElement.DataContext as EnvelopeListNodeModel;
                if (model == null)
                {
                    e.Cancel = true;
                    dataDrid?.CancelEdit(DataGridEditingUnit.Cell);
                    return;
                }

                nodeList.Remove(model);

                int insertIndex = 0;

                // A number too large for Int32 throws here and is refused by the catch below.
                int inputX = Convert.ToInt32(text);

                //不得跟其他节点重复
                if (CheckNode(i =>
                {
                    insertIndex = i;
                }, nodeList, inputX) || insertIndex == nodeList.Count - 1)
                {
                    e.Cancel = true;
                    dataDrid?.CancelEdit(DataGridEditingUnit.Cell);
                    return;
                }
            }
            catch (Exception exception)
            {
                // Any exception, such as a format or overflow error, refuses the commit without
                // calling CancelEdit.
                string message = exception.Message;
                e.Cancel = true;
            }
        }


        private void CommitYValue(DataGridCellEditEndingEventArgs e)
        {
            try
            {
                TextBox value = UiHelpers.GetVisualChild<TextBox>(e.EditingElement);
                DataGrid dataDrid = UiHelpers.TryFindParent<DataGrid>(e.EditingElement);

                int inputY = Convert.ToInt32(value.Text);

                //数值不得超出0-255
                if (!(inputY >= 0 && inputY <= 255))
                {
                    e.Cancel = true;
                    dataDrid?.CancelEdit(DataGridEditingUnit.Cell);
                    return;
                }
            }
            catch (Exception exception)
            {
                string message = exception.Message;
                e.Cancel = true;
            }
        }

        private bool IsTextInputMatch(string value)
        {
            // Needs at least one digit and nothing else, so an empty cell fails.
            var re = new Regex(@"^\d+$");
            return re.IsMatch(value);
        }

        private void SelectNodesChangeEvent(SelectionChangedEventArgs e)
        {
            DataGrid dataGrid = e.Source as DataGrid;
            if (dataGrid == null) return;

            // Stores the grid's own SelectedItems list rather than a copy, so later selection
            // changes and the Clear and Add in AddNodeClick act on the grid's selection.
            SelectNodes = dataGrid.SelectedItems;
        }

        private bool CanDeleteNode()
        {
            return SelectNodes != null && SelectNodes.Count > 0;
        }

        private void DeleteNodeClick()
        {
            List<EnvelopeListNodeModel> list = SelectNodes.Cast<EnvelopeListNodeModel>().ToList();
            ObservableCollection<EnvelopeListNodeModel> collection = NodeCollection;

            // Pairs each selected node with its position and drops the first and last, so end
            // nodes survive even when selected. The list is built before any removal, so every
            // position refers to the unchanged collection.
            List<EnvelopeListNodeModel> removeList = list
                .Select(item => new
                {
                    item,
                    index = collection.IndexOf(item)
                })
                .Where(a => a.index != 0 && a.index != collection.Count - 1)
                .Select(a => a.item)
                .ToList();

            foreach (EnvelopeListNodeModel item in removeList)
            {
                // Detaches the handler so a removed node no longer reaches
                // NodeModel_PropertyChanged.
                item.PropertyChanged -= NodeModel_PropertyChanged;
                collection.Remove(item);
            }

            // IsDirty is set only if something was removed, so a selection of only end nodes
            // changes nothing.
            if (removeList.Count > 0)
            {
                IsDirty = true;
                RaisePropertyChanged("NodeCollection");
            }
        }

        private void AddNodeClick(DataGrid e)
        {
            try
            {
                AddEnvelopeNodeViewModel param = new AddEnvelopeNodeViewModel();

                bool? result = DialogService.ShowDialog<AddEnvelopeNodeDialog>(this, param);
                // Any result other than true leaves the table unchanged.
                if (result != true) return;

                int? inputX = param.XTime;
                int? inputY = param.YValue;

                // Both fields must be present and the value must lie in 0 to 255; otherwise
                // nothing is added and no message is shown.
                if (!(inputX != null && inputY != null)) return;

                if (!(inputY >= 0 && inputY <= 255)) return;

                List<EnvelopeListNodeModel> nodeList = NodeCollection.ToList();

                int insertIndex = 0;

                //不得跟其他节点重复
                if (CheckNode(i =>
                {
                    insertIndex = i;
                }, nodeList, inputX.Value)) return;

                //禁止序列的末位添加
                if (insertIndex == nodeList.Count - 1) return;

                EnvelopeListNodeModel model = new EnvelopeListNodeModel
                {
                    XTime = inputX.Value,
                    YValue = inputY.Value
                };
                // New nodes get the same handler as loaded ones, so later edits mark the dialog
                // dirty and re-sort the table.
                model.PropertyChanged += NodeModel_PropertyChanged;

                // Inserted just after the last node with a smaller time: for times 0, 100 and 500,
                // a new time of 250 lands at position 2.
                NodeCollection.Insert(insertIndex + 1, model);

                IsDirty = true;

                // Replaces the grid's selection with the new node; before any selection change,
                // SelectNodes is null and this step is skipped.
                SelectNodes?.Clear();
                SelectNodes?.Add(model);


                RaisePropertyChanged("NodeCollection");
            }
            catch (Exception exception)
            {
                // Exceptions end the add and are neither shown nor rethrown.
                string message = exception.Message;
            }
        }

        private void NodeModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change on a node marks the envelope as changed; only a time change also
            // moves the node.
            IsDirty = true;

            if (e.PropertyName != "XTime") return;

            ObservableCollection<EnvelopeListNodeModel> collection = NodeCollection;
            List<EnvelopeListNodeModel> nodeList = collection.ToList();

            EnvelopeListNodeModel model = sender as EnvelopeListNodeModel;
            nodeList.Remove(model);

            int insertIndex = 0;

            // Finds the node's place among the other nodes and moves it just after the last node
            // with a smaller time, so the table stays sorted after a time edit.
            CheckNode(i =>
            {
                insertIndex = i;
            }, nodeList, model.XTime);

            collection.Remove(model);
            collection.Insert(insertIndex + 1, model);
            RaisePropertyChanged("NodeCollection");
        }

        #endregion

        #region Private Method

        private void OkClick(Window e)
        {
            Window window = e;
            if (window != null) window.DialogResult = true;
        }

        private void InitializeModel(List<Point> envList)
        {
            // Sorted by time first, so the first and last entries become the locked end nodes.
            List<Point> orderList = envList.OrderBy(e => e.X).ToList();

            ObservableCollection<EnvelopeListNodeModel> collection = new ObservableCollection<EnvelopeListNodeModel>();

            foreach (Point item in orderList)
            {
                int index = orderList.IndexOf(item);

                // The int casts truncate the point coordinates to whole numbers.
                EnvelopeListNodeModel model = new EnvelopeListNodeModel
                {
                    IsLock = index == 0 || index == orderList.Count - 1,
                    XTime = (int)item.X,
                    YValue = (int)item.Y,
                };
                model.PropertyChanged += NodeModel_PropertyChanged;
                collection.Add(model);
            }

            NodeCollection = collection;
        }

        /// <summary>
        /// 检测是否有节点重复，并发送插入位置到回调函数
        /// </summary>
        private bool CheckNode(Action<int> action, List<EnvelopeListNodeModel> nodeList, int x)
        {
            // Scans in list order, which callers keep sorted by time. insertIndex tracks the last
            // node with a smaller time and stays 0 when none is smaller.
            int insertIndex = 0;

            bool result = false;
            for (int i = 0; i < nodeList.Count; i++)
            {
                EnvelopeListNodeModel itemModel = nodeList[i];

                //节点重复了
                if (itemModel.XTime == x)
                {
                    // An equal time stops the scan and reports a repeat; insertIndex still holds
                    // the last smaller node.
                    result = true;
                    break;
                }

                //比目标点大了，跳出循环
                if (itemModel.XTime > x)
                {
                    break;
                }
                else
                {
                    insertIndex = i;
                }
            }

            // The position goes out through the callback and is passed even when a repeat was
            // found.
            action.Invoke(insertIndex);

            return result;
        }
        #endregion
    }
}
