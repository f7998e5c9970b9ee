/*
 * Shows the project's current IDB file as a tree for a WPF TreeView and turns tree gestures into
 * project edits. Project and communication service events rebuild the tree from the current IDB:
 * one root, then an Instruments and a Percussions group, then one node per instrument or
 * percussion, then one child per pitch section or timbre. The user's selection is kept in a shared
 * list whose first entry sets the kind of data copied and the reference row for drag feedback.
 * Copy, paste, move and drag handlers read that list and hand the real edits to the project
 * service, which raises events that rebuild the tree again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// InstrumentTreeView的ViewModel类：字段、构造、命令和树的生成
    /// </summary>
    public partial class InstrumentTreeViewModel : ViewModelBase
    {
        #region 字段

        /// <summary>
        /// The project service is both the source of the IDB model and the place every edit is
        /// sent; most of its events end in a full tree rebuild.
        /// </summary>
        private QMidiProjectService _projectService = null;
        private DialogService _dialogService = null;
        private CommunicatingService _communicatingService = null;

        /// <summary>
        /// Bound to the view through IdbFileNodes; RefreshIdbTree leaves it either empty or holding
        /// exactly one root node.
        /// </summary>
        private ObservableCollection<IdbNode> _idbFileNodes = new ObservableCollection<IdbNode>();
        /// <summary>
        /// Selected tree nodes in the order they were added; index 0 decides what Copy puts on the
        /// clipboard and which row drag feedback is measured against, and every rebuild empties it
        /// because the old node objects are discarded.
        /// </summary>
        private List<ICustomTreeNode> _newIdbTreeSelectedNodes = new List<ICustomTreeNode>();
        /// <summary>
        /// Cached from the project service on each rebuild and set to null when the project closes;
        /// copy and paste do nothing while it is null.
        /// </summary>
        private IdbFile _currentIdb = null;

        /// <summary>
        /// Starts as NY7 and is replaced from the project's current demo settings when a project
        /// loads or the IC series changes.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;
        /// <summary>
        /// Upper bound on pitch sections per instrument, checked by paste against the existing
        /// count plus the incoming count.
        /// </summary>
        private int _pitchSectionMaxCount = 128;
        /// <summary>
        /// Mirrors the flag carried by the communicating service's AgentMode event.
        /// </summary>
        private bool _isAgentsMode = false;

        private bool _canCopyFile = false;
        private DragDropEffects _dragDropEffects = DragDropEffects.None;
        /// <summary>
        /// The row text last given an overline or underline during drag-over, kept so that
        /// decoration can be removed before the next row is marked.
        /// </summary>
        private TextBlock _prevTextBlock = null;
        private Point _mouseDownStartPosition = new Point(0, 0);

        /// <summary>
        /// Backing fields for the command properties below; each is created on first read of its
        /// property and the same instance is returned afterwards.
        /// </summary>
        private RelayCommand<MouseEventArgs> _newIdbTreePreviewMouseDown;
        private RelayCommand<MouseEventArgs> _newIdbTreeMouseMove;
        private RelayCommand<MouseButtonEventArgs> _newIdbTreeMouseUp;
        private RelayCommand<MouseButtonEventArgs> _newIdbTreeMouseDoubleClick;
        private RelayCommand<RoutedPropertyChangedEventArgs<object>> _newIdbTreeSelectedItemChanged;
        private RelayCommand<KeyEventArgs> _newIdbTreePreviewKeyDown;
        private RelayCommand<DragEventArgs> _newIdbTreeDragEnter;
        private RelayCommand<DragEventArgs> _newIdbTreeDragOver;
        private RelayCommand<DragEventArgs> _newIdbTreeDragLeave;
        private RelayCommand<DragEventArgs> _newIdbTreeDrop;
        private RelayCommand _newIdbTreeCopy;
        private RelayCommand _newIdbTreePaste;
        private RelayCommand _newIdbTreeMoveUpSubpatch;
        private RelayCommand _newIdbTreeMoveDownSubpatch;
        private RelayCommand<TreeView> _newIdbTreeSaveSelectInstrumentsAs;
        private RelayCommand<TreeView> _newIdbTreeExportWav;
        private RelayCommand _exportAllEnv;
        private RelayCommand<TreeView> _collapseAll;
        private RelayCommand<TreeView> _expandAll;

        #endregion

        #region 构造

        public InstrumentTreeViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            _projectService = projectService;
            // Structural and content changes of the IDB are all routed to one handler that
            // rebuilds the whole tree, so the view never patches single nodes.
            _projectService.ProjectLoaded += ProjectService_ProjectLoaded;
            _projectService.ProjectClosed += ProjectService_ProjectClosed;
            _projectService.IcSeriesChanged += ProjectService_IcSeriesChanged;
            _projectService.CurrentIdbChanged += ProjectService_IdbContentChanged;
            _projectService.InstrumentChanged += ProjectService_IdbContentChanged;
            _projectService.InstrumentReplaced += ProjectService_IdbContentChanged;
            _projectService.PercussionChanged += ProjectService_IdbContentChanged;
            _projectService.PercussionReplaced += ProjectService_IdbContentChanged;
            _projectService.PitchSectionAdded += ProjectService_IdbContentChanged;
            _projectService.PitchSectionRemoved += ProjectService_IdbContentChanged;
            _projectService.PitchSectionIndexChanged += ProjectService_IdbContentChanged;
            // Moved pitch sections come with a different event-args type and so need their own
            // handler, though it also just rebuilds the tree.
            _projectService.PitchSectionMoved += ProjectService_PitchSectionMoved;
            _projectService.TimbreAdded += ProjectService_IdbContentChanged;
            _projectService.TimbreRemoved += ProjectService_IdbContentChanged;

            _dialogService = dialogService;

            _communicatingService = communicatingService;
            // Clear-all and merge notifications from other views also rebuild the tree, and an
            // error report moves the selection to the instrument it names.
            _communicatingService.ClearAll += CommunicatingService_ClearAll;
            _communicatingService.IdbFileMerged += CommunicatingService_IdbFileMerged;
            _communicatingService.AgentMode += CommunicatingService_AgentMode;
            _communicatingService.ErrorInstrument += CommunicatingService_ErrorInstrument;
        }

        #endregion

        #region 属性

        /// <summary>
        /// 当前IDB的树节点
        /// </summary>
        public ObservableCollection<IdbNode> IdbFileNodes
        {
            get { return _idbFileNodes; }
        }

        #endregion

        #region 命令

        public RelayCommand<MouseEventArgs> NewIdbTreePreviewMouseDownCommand
        {
            get
            {
                // The null-coalescing assignment creates the command once, so bindings that read
                // the property more than once share a single command object.
                return _newIdbTreePreviewMouseDown
                    ?? (_newIdbTreePreviewMouseDown = new RelayCommand<MouseEventArgs>(ExecuteNewIdbTreePreviewMouseDown));
            }
        }

        public RelayCommand<MouseEventArgs> NewIdbTreeMouseMoveCommand
        {
            get
            {
                return _newIdbTreeMouseMove
                    ?? (_newIdbTreeMouseMove = new RelayCommand<MouseEventArgs>(ExecuteNewIdbTreeMouseMove));
            }
        }

        public RelayCommand<MouseButtonEventArgs> NewIdbTreeMouseUpCommand
        {
            get
            {
                return _newIdbTreeMouseUp
                    ?? (_newIdbTreeMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteNewIdbTreeMouseUp));
            }
        }

        public RelayCommand<MouseButtonEventArgs> NewIdbTreeMouseDoubleClickCommand
        {
            get
            {
                return _newIdbTreeMouseDoubleClick
                    ?? (_newIdbTreeMouseDoubleClick = new RelayCommand<MouseButtonEventArgs>(ExecuteNewIdbTreeMouseDoubleClick));
            }
        }

        public RelayCommand<RoutedPropertyChangedEventArgs<object>> NewIdbTreeSelectedItemChangedCommand
        {
            get
            {
                return _newIdbTreeSelectedItemChanged
                    ?? (_newIdbTreeSelectedItemChanged = new RelayCommand<RoutedPropertyChangedEventArgs<object>>(ExecuteNewIdbTreeSelectedItemChanged));
            }
        }

        public RelayCommand<KeyEventArgs> NewIdbTreePreviewKeyDownCommand
        {
            get
            {
                return _newIdbTreePreviewKeyDown
                    ?? (_newIdbTreePreviewKeyDown = new RelayCommand<KeyEventArgs>(ExecuteNewIdbTreePreviewKeyDown));
            }
        }

        public RelayCommand<DragEventArgs> NewIdbTreeDragEnterCommand
        {
            get
            {
                return _newIdbTreeDragEnter
                    ?? (_newIdbTreeDragEnter = new RelayCommand<DragEventArgs>(ExecuteNewIdbTreeDragEnter));
            }
        }

        public RelayCommand<DragEventArgs> NewIdbTreeDragOverCommand
        {
            get
            {
                return _newIdbTreeDragOver
                    ?? (_newIdbTreeDragOver = new RelayCommand<DragEventArgs>(ExecuteNewIdbTreeDragOver));
            }
        }

        public RelayCommand<DragEventArgs> NewIdbTreeDragLeaveCommand
        {
            get
            {
                return _newIdbTreeDragLeave
                    ?? (_newIdbTreeDragLeave = new RelayCommand<DragEventArgs>(ExecuteNewIdbTreeDragLeave));
            }
        }

        public RelayCommand<DragEventArgs> NewIdbTreeDropCommand
        {
            get
            {
                return _newIdbTreeDrop
                    ?? (_newIdbTreeDrop = new RelayCommand<DragEventArgs>(ExecuteNewIdbTreeDrop));
            }
        }

        public RelayCommand NewIdbTreeCopyCommand
        {
            get
            {
                return _newIdbTreeCopy
                    ?? (_newIdbTreeCopy = new RelayCommand(ExecuteNewIdbTreeCopy));
            }
        }

        public RelayCommand NewIdbTreePasteCommand
        {
            get
            {
                // Paste is bound to ExecuteNewIdbTreePaste3 rather than to ExecuteNewIdbTreePaste2
                // in this file.
                return _newIdbTreePaste
                    ?? (_newIdbTreePaste = new RelayCommand(ExecuteNewIdbTreePaste3));
            }
        }

        public RelayCommand NewIdbTreeMoveUpSubpatchCommand
        {
            get
            {
                return _newIdbTreeMoveUpSubpatch
                    ?? (_newIdbTreeMoveUpSubpatch = new RelayCommand(ExecuteNewIdbTreeMoveUpSubpatch));
            }
        }

        public RelayCommand NewIdbTreeMoveDownSubpatchCommand
        {
            get
            {
                return _newIdbTreeMoveDownSubpatch
                    ?? (_newIdbTreeMoveDownSubpatch = new RelayCommand(ExecuteNewIdbTreeMoveDownSubpatch));
            }
        }

        public RelayCommand<TreeView> NewIdbTreeSaveSelectInstrumentsAsCommand
        {
            get
            {
                return _newIdbTreeSaveSelectInstrumentsAs
                    ?? (_newIdbTreeSaveSelectInstrumentsAs = new RelayCommand<TreeView>(ExecuteNewIdbTreeSaveSelectInstrumentsAs));
            }
        }

        public RelayCommand<TreeView> NewIdbTreeExportWavCommand
        {
            get
            {
                return _newIdbTreeExportWav
                    ?? (_newIdbTreeExportWav = new RelayCommand<TreeView>(ExecuteNewIdbTreeExportWav));
            }
        }

        public RelayCommand ExportAllEnvCommand
        {
            get
            {
                return _exportAllEnv
                    ?? (_exportAllEnv = new RelayCommand(ExecuteExportAllEnv));
            }
        }

        public RelayCommand<TreeView> CollapseAllCommand
        {
            get
            {
                return _collapseAll
                    ?? (_collapseAll = new RelayCommand<TreeView>(ExecuteCollapseAll));
            }
        }

        public RelayCommand<TreeView> ExpandAllCommand
        {
            get
            {
                return _expandAll
                    ?? (_expandAll = new RelayCommand<TreeView>(ExecuteExpandAll));
            }
        }

        #endregion

        #region 事件处理

        private void ProjectService_ProjectLoaded(object sender, ProjectEventArgs e)
        {
            // The IC series is read from the current demo settings only when both the project and
            // those settings exist; otherwise the previous value is kept.
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                _icSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
            }
            RefreshIdbTree();
        }

        private void ProjectService_ProjectClosed(object sender, ProjectEventArgs e)
        {
            // Clearing the selection list together with the nodes means no handler can act on
            // nodes of a closed project.
            _currentIdb = null;
            _newIdbTreeSelectedNodes.Clear();
            _idbFileNodes.Clear();
        }

        private void ProjectService_IcSeriesChanged(object sender, ProjectEventArgs e)
        {
            if (e.Project != null && e.Project.DemoSettings.Current != null)
            {
                _icSeries = _projectService.GetIcSeries(e.Project.DemoSettings.Current);
            }
        }

        private void ProjectService_IdbContentChanged(object sender, IdbFileEventArgs e)
        {
            RefreshIdbTree();
        }

        private void ProjectService_PitchSectionMoved(object sender, EditInstrumentEventArgs e)
        {
            RefreshIdbTree();
        }

        private void CommunicatingService_ClearAll(object sender, System.EventArgs e)
        {
            RefreshIdbTree();
        }

        private void CommunicatingService_IdbFileMerged(object sender, IdbFileEventArgs e)
        {
            RefreshIdbTree();
        }

        private void CommunicatingService_AgentMode(object sender, AgentModeEventArgs e)
        {
            _isAgentsMode = e.AgentMode;
        }

        /// <summary>
        /// The error list jumps to the instrument an error names: its node becomes the selected one
        /// and the editors follow it.
        /// </summary>
        private void CommunicatingService_ErrorInstrument(object sender, EditInstrumentEventArgs e)
        {
            // The match is by reference to the model object, so an instrument or percussion that
            // has no node in the tree leaves the selection untouched.
            PatchNode patchNode = GetPatchNode(e.EditInstrument);
            if (patchNode == null)
            {
                return;
            }
            // Old nodes lose their focus and selection flags first so their rows stop showing as
            // selected before the new node is marked.
            foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
            {
                node.Focused = false;
                node.Selected = false;
            }
            _newIdbTreeSelectedNodes.Clear();
            patchNode.Focused = true;
            patchNode.Selected = true;
            _newIdbTreeSelectedNodes.Add(patchNode);
            // The edit instrument is reported only after the tree selection is set, so listeners
            // see the tree and the editors pointing at the same patch.
            _communicatingService.ReportEditInstrument(e.EditInstrument);
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 根据当前IDB重新生成树节点
        /// </summary>
        private void RefreshIdbTree()
        {
            // The selection is cleared before the nodes because every node is rebuilt and old node
            // references would no longer be in the tree.
            _newIdbTreeSelectedNodes.Clear();
            _idbFileNodes.Clear();

            _currentIdb = _projectService.GetCurrentIdbFile();
            if (_currentIdb == null)
            {
                // With no current IDB the tree stays empty and _currentIdb remains null, which
                // turns copy and paste into no-ops.
                return;
            }

            // The root is labelled with the file name only, for example "bank.idb" from a full
            // path ending in that name, and keeps the IdbFile as its data.
            IdbNode idbNode = new IdbNode(Path.GetFileName(_currentIdb.FilePath), _currentIdb);

            // Instrument nodes are built in model order with their pitch sections as children in
            // model order, so a child's index in SubpatchNodes matches its place in the
            // instrument.
            PatchTypeNode instrumentsNode = new PatchTypeNode("Instruments", _currentIdb);
            foreach (Instrument instrument in _currentIdb.Instruments)
            {
                PatchNode patchNode = new PatchNode(instrument.Name, instrument);
                foreach (PitchSection pitchSection in instrument.PitchSections)
                {
                    patchNode.SubpatchNodes.Add(new SubpatchNode(pitchSection.Name, pitchSection));
                }
                instrumentsNode.PatchNodes.Add(patchNode);
            }

            PatchTypeNode percussionsNode = new PatchTypeNode("Percussions", _currentIdb);
            foreach (Percussion percussion in _currentIdb.Percussions)
            {
                PatchNode patchNode = new PatchNode(percussion.Name, percussion);
                foreach (Timbre timbre in percussion.Timbres)
                {
                    patchNode.SubpatchNodes.Add(new SubpatchNode(timbre.Name, timbre));
                }
                percussionsNode.PatchNodes.Add(patchNode);
            }

            // The Instruments group is always added before the Percussions group, even when either
            // is empty.
            idbNode.PatchTypeNodes.Add(instrumentsNode);
            idbNode.PatchTypeNodes.Add(percussionsNode);
            _idbFileNodes.Add(idbNode);
        }

        /// <summary>
        /// 取得子音色节点所属的音色节点
        /// </summary>
        private PatchNode GetPatchNode(IEnumerable<IdbNode> idbNodes, SubpatchNode subpatchNode)
        {
            // Walks every patch of every root and group and returns the first patch whose children
            // contain the given node, or null when it is not in the tree.
            foreach (IdbNode idbNode in idbNodes)
            {
                foreach (PatchTypeNode patchTypeNode in idbNode.PatchTypeNodes)
                {
                    foreach (PatchNode patchNode in patchTypeNode.PatchNodes)
                    {
                        if (patchNode.SubpatchNodes.Contains(subpatchNode))
                        {
                            return patchNode;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 取得乐器或打击乐的音色节点
        /// </summary>
        private PatchNode GetPatchNode(object patch)
        {
            // Tag and patch are both typed object, so == compares references and only the exact
            // model instance matches, not an equal copy.
            foreach (IdbNode idbNode in _idbFileNodes)
            {
                foreach (PatchTypeNode patchTypeNode in idbNode.PatchTypeNodes)
                {
                    foreach (PatchNode patchNode in patchTypeNode.PatchNodes)
                    {
                        if (patchNode.Tag == patch)
                        {
                            return patchNode;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 选中的子音色节点是否在同一音色中连续
        /// </summary>
        private bool IsConsecutive(List<ICustomTreeNode> nodes)
        {
            // Every node must be a sub-node of the same patch, and the sorted child indexes must
            // rise by exactly one: selecting indexes 3, 1, 2 sorts to 1, 2, 3 and is consecutive,
            // while 1, 3 is not.
            List<int> indexes = new List<int>();
            PatchNode patchNode = null;
            foreach (ICustomTreeNode node in nodes)
            {
                SubpatchNode subpatchNode = node as SubpatchNode;
                if (subpatchNode == null)
                {
                    // A patch node or group node anywhere in the selection makes the result false.
                    return false;
                }
                PatchNode parent = GetPatchNode(_idbFileNodes, subpatchNode);
                if (parent == null || (patchNode != null && parent != patchNode))
                {
                    return false;
                }
                patchNode = parent;
                indexes.Add(parent.SubpatchNodes.IndexOf(subpatchNode));
            }
            indexes.Sort();
            for (int i = 1; i < indexes.Count; i++)
            {
                if (indexes[i] != indexes[i - 1] + 1)
                {
                    return false;
                }
            }
            // An empty list yields no indexes and so returns false; a node listed twice gives a
            // repeated index such as 2, 2, which fails the step check.
            return indexes.Count > 0;
        }

        /// <summary>
        /// 取得选中的子音色（须属于同一乐器）
        /// </summary>
        private List<PitchSection> GetSelectedPitchSections(out Instrument instrument)
        {
            instrument = null;
            List<PitchSection> pitchSections = new List<PitchSection>();
            // Only pitch sections count; timbres, patch nodes and other node kinds in the
            // selection are skipped.
            foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
            {
                SubpatchNode subpatchNode = node as SubpatchNode;
                PitchSection pitchSection = subpatchNode == null ? null : subpatchNode.Tag as PitchSection;
                if (pitchSection == null)
                {
                    continue;
                }
                // The owning instrument comes from the project service rather than from the tree,
                // so it reflects the model as it is now.
                Instrument owner = _projectService.GetInstrumentByPitchSection(pitchSection);
                // Sections from two instruments empty the result: selecting A1, A2 and then B1
                // clears the list at B1, while instrument stays A, so callers must check the count
                // as well.
                if (instrument != null && owner != instrument)
                {
                    pitchSections.Clear();
                    break;
                }
                instrument = owner;
                pitchSections.Add(pitchSection);
            }
            return pitchSections;
        }

        private void ExecuteNewIdbTreeMoveUpSubpatch()
        {
            Instrument instrument;
            List<PitchSection> pitchSections = GetSelectedPitchSections(out instrument);
            // Nothing moves unless at least one pitch section of a single instrument is selected;
            // the service performs the move and its PitchSectionMoved event rebuilds the tree.
            if (instrument != null && pitchSections.Count > 0)
            {
                _projectService.MoveUpPitchSections(instrument, pitchSections);
            }
        }

        private void ExecuteNewIdbTreeMoveDownSubpatch()
        {
            Instrument instrument;
            List<PitchSection> pitchSections = GetSelectedPitchSections(out instrument);
            if (instrument != null && pitchSections.Count > 0)
            {
                _projectService.MoveDownPitchSections(instrument, pitchSections);
            }
        }

        /// <summary>
        /// 复制选中的子音色或音色到剪贴板
        /// </summary>
        private void ExecuteNewIdbTreeCopy()
        {
            // Needs an open IDB and at least one selected node.
            if (_currentIdb == null || _newIdbTreeSelectedNodes.Count <= 0)
            {
                return;
            }

            // The kind of the first selected node chooses the clipboard format; later nodes of the
            // other kind fail the type checks below and are left out.
            if (_newIdbTreeSelectedNodes[0] is SubpatchNode)
            {
                // Pitch sections and timbres both go into this list as Subpatch entries, and the
                // source file path is stored with them.
                SeriablePitchSectionList list = new SeriablePitchSectionList { IdbFilePath = _currentIdb.FilePath };
                foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
                {
                    SubpatchNode subpatchNode = node as SubpatchNode;
                    if (subpatchNode != null && subpatchNode.Tag is PitchSection pitchSection)
                    {
                        list.Add(new Subpatch(pitchSection));
                    }
                    else if (subpatchNode != null && subpatchNode.Tag is Timbre timbre)
                    {
                        list.Add(new Subpatch(timbre));
                    }
                }
                // The clipboard format name is the list type's full name, which is the same key
                // paste uses to read it back.
                Clipboard.SetData(typeof(SeriablePitchSectionList).FullName, list);
            }
            else if (_newIdbTreeSelectedNodes[0] is PatchNode)
            {
                // Each whole patch is copied as a group carrying its number, its name and all its
                // pitch sections or timbres; percussions are flagged so paste sends them to the
                // percussion list.
                SeriableSubpatchGroupList list = new SeriableSubpatchGroupList { IdbFilePath = _currentIdb.FilePath };
                foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
                {
                    PatchNode patchNode = node as PatchNode;
                    if (patchNode != null && patchNode.Tag is Instrument instrument)
                    {
                        SubpatchGroup group = new SubpatchGroup { Number = instrument.Number, Name = instrument.Name };
                        foreach (PitchSection pitchSection in instrument.PitchSections)
                        {
                            group.Subpatches.Add(new Subpatch(pitchSection));
                        }
                        list.Add(group);
                    }
                    else if (patchNode != null && patchNode.Tag is Percussion percussion)
                    {
                        SubpatchGroup group = new SubpatchGroup { Number = percussion.Number, Name = percussion.Name, IsPercussion = true };
                        foreach (Timbre timbre in percussion.Timbres)
                        {
                            group.Subpatches.Add(new Subpatch(timbre));
                        }
                        list.Add(group);
                    }
                }
                Clipboard.SetData(typeof(SeriableSubpatchGroupList).FullName, list);
            }
        }

        /// <summary>
        /// 粘贴从其他IDB复制的音色：各音色粘贴到当前IDB中编号相同的音色
        /// </summary>
        private void ExecuteNewIdbTreePaste2()
        {
            IDataObject data = Clipboard.GetDataObject();
            // Only the whole-patch group format is read here; the clipboard is left as it is when
            // that format is absent.
            SeriableSubpatchGroupList groups = data.GetData(typeof(SeriableSubpatchGroupList).FullName) as SeriableSubpatchGroupList;
            if (groups == null || _currentIdb == null)
            {
                return;
            }

            // Groups are applied one at a time, so when a later group fails a limit check and
            // returns, groups already pasted stay pasted.
            foreach (SubpatchGroup group in groups)
            {
                if (group.IsPercussion)
                {
                    // Targets are matched by patch number, not by name; a group whose number has
                    // no percussion in the current IDB is skipped.
                    Percussion percussion = _currentIdb.Percussions.Find(p => p.Number == group.Number);
                    if (percussion == null)
                    {
                        continue;
                    }
                    List<Timbre> timbres = new List<Timbre>();
                    foreach (Subpatch subpatch in group.Subpatches)
                    {
                        // Entries that do not convert to a timbre are dropped before the count
                        // check.
                        Timbre timbre = subpatch.ConvertToTimbre();
                        if (timbre != null)
                        {
                            timbres.Add(timbre);
                        }
                    }
                    // A percussion may hold at most one timbre after the paste: 0 existing plus 1
                    // incoming passes, while 1 existing plus 1 incoming gives 2 and stops the
                    // paste with a message.
                    if (percussion.Timbres.Count + timbres.Count > 1)
                    {
                        string message = MessageService.GetMessage(1001, new string[] { "1" });
                        _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    _projectService.PasteTimbres(percussion, timbres);
                }
                else
                {
                    // Instruments are matched by number in the same way, and unmatched groups are
                    // skipped.
                    Instrument instrument = _currentIdb.Instruments.Find(i => i.Number == group.Number);
                    if (instrument == null)
                    {
                        continue;
                    }
                    List<PitchSection> pitchSections = new List<PitchSection>();
                    foreach (Subpatch subpatch in group.Subpatches)
                    {
                        // Entries that do not convert to a pitch section are dropped before the
                        // count check.
                        PitchSection pitchSection = subpatch.ConvertToPitchSection();
                        if (pitchSection != null)
                        {
                            pitchSections.Add(pitchSection);
                        }
                    }
                    // With the cap at 128, an instrument holding 120 pitch sections and receiving
                    // 10 would reach 130, so the message is shown and pasting stops.
                    if (instrument.PitchSections.Count + pitchSections.Count > _pitchSectionMaxCount)
                    {
                        // The same message number as the percussion case is used, with the
                        // instrument cap filled in instead of 1.
                        string message = MessageService.GetMessage(1001, new string[] { _pitchSectionMaxCount.ToString() });
                        _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    _projectService.PastePitchSections(instrument, pitchSections);
                }
            }
        }

        /// <summary>
        /// 拖拽悬停：WAV文件可放入音色，子音色节点可在同一音色内移动
        /// </summary>
        private void ExecuteNewIdbTreeDragOver4(DragEventArgs e)
        {
            // While the project cannot be edited, every drag is refused and marked handled.
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Files from outside the application are judged only by IsSupport and get Copy or
            // None; they never reach the row highlighting below.
            string[] filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (filePaths != null)
            {
                e.Effects = IsSupport(filePaths) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Any other data must be the tree's own selection list; anything else is refused.
            if (!e.Data.GetDataPresent(typeof(List<ICustomTreeNode>)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            TreeView treeView = e.Source as TreeView;
            // When the event did not come from the TreeView itself, the method returns without
            // marking the event handled and without changing Effects.
            if (treeView == null)
            {
                return;
            }

            // The previous row's decoration is removed on every pass, so at most one row is marked
            // and a row the pointer has left is cleared.
            if (_prevTextBlock != null)
            {
                _prevTextBlock.TextDecorations = null;
                _prevTextBlock = null;
            }

            // None is the default and is kept whenever the checks below fail, for example when
            // hovering a patch node or one of the dragged nodes.
            e.Effects = DragDropEffects.None;
            TreeViewItem treeViewItem = UiUtility.TryFindFromPoint<TreeViewItem>(treeView, e.GetPosition(treeView));
            SubpatchNode subpatchNode = treeViewItem == null ? null : treeViewItem.DataContext as SubpatchNode;
            SubpatchNode firstNode = _newIdbTreeSelectedNodes.Count > 0 ? _newIdbTreeSelectedNodes[0] as SubpatchNode : null;
            // Feedback is given only when the drag started from sub-nodes and the hovered row is a
            // sub-node outside the selection.
            if (subpatchNode != null && firstNode != null && !_newIdbTreeSelectedNodes.Contains(subpatchNode))
            {
                PatchNode patchNode = GetPatchNode(_idbFileNodes, subpatchNode);
                TextBlock textBlock = UiUtility.FindVisualChild<TextBlock>(treeViewItem);
                // The hovered row must belong to the same patch as the first dragged node; rows of
                // another patch get no mark.
                if (textBlock != null && patchNode != null && patchNode == GetPatchNode(_idbFileNodes, firstNode))
                {
                    // A row above the first dragged node gets an overline and any row below it an
                    // underline: with the first dragged node at index 4, hovering index 1 gives an
                    // overline and hovering index 6 an underline.
                    if (patchNode.SubpatchNodes.IndexOf(subpatchNode) < patchNode.SubpatchNodes.IndexOf(firstNode))
                    {
                        textBlock.TextDecorations = TextDecorations.OverLine;
                    }
                    else
                    {
                        textBlock.TextDecorations = TextDecorations.Underline;
                    }
                    _prevTextBlock = textBlock;
                    e.Effects = DragDropEffects.Move;
                }
            }
            // Handled is set for the tree-node case whether or not a row was marked, so the effect
            // chosen here is the one that stays on the event.
            e.Handled = true;
        }

        #endregion
    }
}
