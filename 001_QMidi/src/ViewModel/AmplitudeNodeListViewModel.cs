/*
 * Backs a dialog that lists envelope nodes as editable rows of time and percentage. Initialize
 * converts Nodes, which are in samples and sample values, into NodeItem rows using SampleRate. Add
 * and Remove then change the rows, and RefreshNodeItems renumbers them, sets their limits and
 * locks the times of the first and last rows. OK turns the rows, sorted by time, into EditNodes,
 * which stays null until OK runs. The caller sets DialogService, Nodes, SampleRate, SampleCount
 * and OrdinateMaximum before it calls Initialize.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// Amplitude node list dialog: the nodes of an envelope as rows of time (ms) and percentage, to edit, add
    /// and remove. The first and the last node keep their time.
    /// </summary>
    public class AmplitudeNodeListViewModel : ViewModelBase
    {
        private ObservableCollection<NodeItem> _nodeItems = new ObservableCollection<NodeItem>();
        private NodeItem _selectedNodeItem;
        /// <summary>
        /// Only ExecuteOk builds this list, so EditNodes is null after Cancel or after the window
        /// is closed without OK.
        /// </summary>
        private List<INode> _editNodes;

        private RelayCommand _add;
        private RelayCommand _remove;
        private RelayCommand<Window> _ok;
        private RelayCommand<Window> _cancel;

        public AmplitudeNodeListViewModel()
        {
        }

        public DialogService DialogService { get; set; }

        /// <summary>
        /// The nodes to edit: abscissa in samples, ordinate as sample value.
        /// </summary>
        public List<INode> Nodes { get; set; }

        public double SampleRate { get; set; }

        public int SampleCount { get; set; }

        /// <summary>
        /// Highest percentage a node may have.
        /// </summary>
        public double OrdinateMaximum { get; set; }

        /// <summary>
        /// The edited nodes after OK: abscissa in ms, ordinate in percent.
        /// </summary>
        public List<INode> EditNodes
        {
            get { return _editNodes; }
        }

        public ObservableCollection<NodeItem> NodeItems
        {
            get { return _nodeItems; }
        }

        public NodeItem SelectedNodeItem
        {
            get { return _selectedNodeItem; }
            set
            {
                if (_selectedNodeItem == value)
                {
                    return;
                }
                _selectedNodeItem = value;
                RaisePropertyChanged("SelectedNodeItem");
            }
        }

        public RelayCommand AddCommand
        {
            get { return _add ?? (_add = new RelayCommand(ExecuteAdd)); }
        }

        public RelayCommand RemoveCommand
        {
            get { return _remove ?? (_remove = new RelayCommand(ExecuteRemove)); }
        }

        public RelayCommand<Window> OkCommand
        {
            get { return _ok ?? (_ok = new RelayCommand<Window>(ExecuteOk)); }
        }

        public RelayCommand<Window> CancelCommand
        {
            get { return _cancel ?? (_cancel = new RelayCommand<Window>(ExecuteCancel)); }
        }

        /// <summary>
        /// Fills the rows from Nodes.
        /// </summary>
        public void Initialize()
        {
            _nodeItems.Clear();
            if (Nodes == null)
            {
                return;
            }
            foreach (INode node in Nodes)
            {
                // Time uses Math.Round's default round-half-to-even, so 2.5 ms gives 2. Percentage
                // rounds half away from zero, so 12.5 gives 13.
                _nodeItems.Add(new NodeItem
                {
                    Time = Math.Round(WavUtility.SampleIndexToMs((long)node.Abscissa, SampleRate)),
                    Percentage = Math.Round(WavUtility.SampleValueToPercentage(node.Ordinate), MidpointRounding.AwayFromZero)
                });
            }
            // Numbers and limits are set once the rebuilt list is complete, so the lock on the end
            // rows matches the new first and last rows.
            RefreshNodeItems();
        }

        /// <summary>
        /// Adds a node after the selected one (or before the last one), edited in the node properties dialog.
        /// </summary>
        private void ExecuteAdd()
        {
            // The new node is proposed between a neighbouring pair of rows, so at least two rows
            // must exist.
            if (DialogService == null || _nodeItems.Count < 2)
            {
                return;
            }
            // The pair starts at the selected row, capped at the second-to-last row so that index
            // + 1 stays valid. With no selection, the last pair is used. For example, with 5 rows
            // and the last one selected, Min(4, 3) = 3, so the pair is rows 3 and 4.
            int index = _selectedNodeItem == null ? _nodeItems.Count - 2 : Math.Min(_nodeItems.IndexOf(_selectedNodeItem), _nodeItems.Count - 2);
            NodeItem before = _nodeItems[index];
            NodeItem after = _nodeItems[index + 1];
            // The proposal sits at the rounded midpoint of the pair's times and takes the earlier
            // row's percentage. For example, 100 and 301 ms give 200.5, which rounds to even as
            // 200. A null result leaves the list unchanged.
            INode node = DialogService.EditEnvNodeProperties(new LineNode(Math.Round((before.Time + after.Time) / 2), before.Percentage), OrdinateMaximum);
            if (node == null)
            {
                return;
            }
            // The returned time is clamped between the first and last rows' times, and the
            // percentage is capped at OrdinateMaximum, so the end rows stay at the ends.
            double time = Math.Max(_nodeItems[0].Time, Math.Min(node.Abscissa, _nodeItems[_nodeItems.Count - 1].Time));
            NodeItem item = new NodeItem { Time = time, Percentage = Math.Min(node.Ordinate, OrdinateMaximum) };
            // The default slot is just before the last row. The loop takes the first row whose
            // time is greater, so a tie goes after existing rows of the same time. For example,
            // with times 0, 100 and 500, a new 100 is inserted at index 2, and a time equal to the
            // last row's still goes before it.
            int insertIndex = _nodeItems.Count - 1;
            for (int i = 1; i < _nodeItems.Count; i++)
            {
                if (_nodeItems[i].Time > time)
                {
                    insertIndex = i;
                    break;
                }
            }
            _nodeItems.Insert(insertIndex, item);
            RefreshNodeItems();
            // Selecting the new row makes a following Add propose its node right after this one.
            SelectedNodeItem = item;
        }

        private void ExecuteRemove()
        {
            if (_selectedNodeItem == null)
            {
                return;
            }
            int index = _nodeItems.IndexOf(_selectedNodeItem);
            // The first and last rows are never removed, so the envelope keeps its start and end.
            if (index > 0 && index < _nodeItems.Count - 1)
            {
                _nodeItems.RemoveAt(index);
                RefreshNodeItems();
            }
        }

        private void ExecuteOk(Window window)
        {
            _editNodes = new List<INode>();
            // Rows are sorted here because inner times may have been edited out of order. The new
            // nodes hold ms and percent, not the sample units that Nodes uses.
            foreach (NodeItem item in _nodeItems.OrderBy(nodeItem => nodeItem.Time))
            {
                _editNodes.Add(new LineNode(item.Time, item.Percentage));
            }
            if (window != null)
            {
                // A true DialogResult tells the caller that opened the window with ShowDialog that
                // EditNodes is ready to read.
                window.DialogResult = true;
                window.Close();
            }
        }

        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        /// <summary>
        /// Numbers the rows and sets their limits; the first and the last row keep their time.
        /// </summary>
        private void RefreshNodeItems()
        {
            // The time limit is the last sample's time, floored to a whole ms so it never exceeds
            // that sample. Without a positive SampleRate the limit is 0.
            double timeMaximum = SampleRate > 0 ? Math.Floor(WavUtility.SampleIndexToMs(SampleCount - 1, SampleRate)) : 0;
            for (int i = 0; i < _nodeItems.Count; i++)
            {
                NodeItem item = _nodeItems[i];
                item.Number = i + 1;
                item.TimeMaximum = timeMaximum;
                item.PercentageMaximum = OrdinateMaximum;
                // Only inner rows have an editable time. The end rows keep their times, and
                // ExecuteAdd clamps to those times.
                item.CanEditTime = i != 0 && i != _nodeItems.Count - 1;
            }
        }
    }
}
