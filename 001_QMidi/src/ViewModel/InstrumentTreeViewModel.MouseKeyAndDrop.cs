/*
 * Handles pointer, keyboard and drag-and-drop input for the IDB tree of InstrumentTreeViewModel.
 * Moving the mouse with the left button down starts one of two drags. Leaving the tree exports the
 * wav files behind the selected nodes as a file drop list. Moving onto another SubpatchNode inside
 * the tree drags the selection list itself, so that Drop can reorder pitch sections. Selection,
 * arrow keys and double clicks keep _newIdbTreeSelectedNodes and the nodes' Selected and Focused
 * flags in step, and report the chosen model object through _communicatingService, while Drop
 * checks incoming wav files against the project service and attaches them to an instrument or
 * percussion. The fields _canCopyFile, _dragDropEffects and _prevTextBlock are shared by the
 * mouse, drag-query and drop handlers and are reset when a drag ends.
 */
using System.Windows.Interactivity;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Q_Midi.Utility;
using System.Windows;
using Q_Midi.View;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;
using System.Collections.Specialized;
using System.IO;
using Q_Midi.Service;
using Q_Midi.Model;
using System;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Linq;
using System.Windows.Documents;
using Dispatcher = System.Windows.Threading.Dispatcher;
using Q_Midi.ViewModel;
using Q_Midi.SharedComponent;
using Q_Midi.SharedComponent.Utility;

namespace Q_Midi.ViewModel
{
    #region InstrumentTreeViewModel
    public partial class InstrumentTreeViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Methods
        /// <summary>
        /// Runs on every mouse move over the tree. With only the left button down (Ctrl and Shift
        /// are left to multi-selection), the pointer position picks the drag: outside the tree's
        /// bounds it exports files, and inside it may start an internal move. With no button down
        /// at all, it clears any drag state left over from the last drag.
        /// </summary>
        private void ExecuteNewIdbTreeMouseMove3(MouseEventArgs e)
        {
            TreeView treeView = e.Source as TreeView;
            // The position is relative to the tree, so a negative coordinate, or one beyond
            // ActualWidth or ActualHeight, means the pointer has left the control, e.g. X = -3
            // after dragging past the left edge.
            Point p = e.GetPosition(treeView);
            if (e.LeftButton == MouseButtonState.Pressed && !CtrlKeyIsPressed() && !ShiftKeyIsPressed())
            {
                if (p.X < 0 || p.X > treeView.ActualWidth ||
                    p.Y < 0 || p.Y > treeView.ActualHeight)
                {
                    // Drag Event when the Node is outside the TreeView.
                    if (_isAgentsMode)
                    {
                        // External file export happens only in _isAgentsMode. The list collects
                        // distinct source wav paths from every selected node, at whatever level of
                        // the tree it sits.
                        List<string> wavPathList = new List<string>();
                        // Each node level expands to the wav files below it. A SubpatchNode gives
                        // its own pitch section or timbre file, and a PatchNode gives all files of
                        // its instrument or percussion. A PatchTypeNode gives those of all its
                        // patches, and an IdbNode those of every instrument and percussion in the
                        // file. The Contains checks keep a path only once, even when a parent and
                        // its child are both selected.
                        foreach (ICustomTreeNode node in _newIdbTreeSelectedNodes)
                        {
                            if (node is SubpatchNode)
                            {
                                SubpatchNode subpatchNode = node as SubpatchNode;
                                // Stays empty when the tag is neither a PitchSection nor a Timbre,
                                // or has no SourceFile; the empty check below then skips it.
                                string path = string.Empty;
                                if (subpatchNode.Tag is PitchSection)
                                {
                                    PitchSection pitchSection = subpatchNode.Tag as PitchSection;
                                    path = pitchSection.SourceFile != null ? pitchSection.SourceFile.FilePath : string.Empty;
                                }
                                else if (subpatchNode.Tag is Timbre)
                                {
                                    Timbre timbre = subpatchNode.Tag as Timbre;
                                    path = timbre.SourceFile != null ? timbre.SourceFile.FilePath : string.Empty;
                                }
                                if (path != string.Empty && !wavPathList.Contains(path))
                                {
                                    wavPathList.Add(path);
                                }
                            }
                            else if (node is PatchNode)
                            {
                                PatchNode patchNode = node as PatchNode;
                                // Type patterns pick the model behind the patch; a tag of any
                                // other type adds no paths.
                                if (patchNode.Tag is Instrument instrument)
                                {
                                    foreach (PitchSection pitchSection in instrument.PitchSections)
                                    {
                                        if (pitchSection.SourceFile != null && !wavPathList.Contains(pitchSection.SourceFile.FilePath))
                                        {
                                            wavPathList.Add(pitchSection.SourceFile.FilePath);
                                        }
                                    }
                                }
                                else if (patchNode.Tag is Percussion percussion)
                                {
                                    foreach (Timbre timbre in percussion.Timbres)
                                    {
                                        if (timbre.SourceFile != null && !wavPathList.Contains(timbre.SourceFile.FilePath))
                                        {
                                            wavPathList.Add(timbre.SourceFile.FilePath);
                                        }
                                    }
                                }
                            }
                            else if (node is PatchTypeNode)
                            {
                                PatchTypeNode patchTypeNode = node as PatchTypeNode;
                                foreach (PatchNode patchNode in patchTypeNode.PatchNodes)
                                {
                                    if (patchNode.Tag is Instrument instrument)
                                    {
                                        foreach (PitchSection pitchSection in instrument.PitchSections)
                                        {
                                            if (pitchSection.SourceFile != null && !wavPathList.Contains(pitchSection.SourceFile.FilePath))
                                            {
                                                wavPathList.Add(pitchSection.SourceFile.FilePath);
                                            }
                                        }
                                    }
                                    else if (patchNode.Tag is Percussion percussion)
                                    {
                                        foreach (Timbre timbre in percussion.Timbres)
                                        {
                                            if (timbre.SourceFile != null && !wavPathList.Contains(timbre.SourceFile.FilePath))
                                            {
                                                wavPathList.Add(timbre.SourceFile.FilePath);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (node is IdbNode)
                            {
                                IdbNode idbNode = node as IdbNode;
                                // An IDB node gathers every instrument's pitch section files first
                                // and then every percussion's timbre files, so the paths appear in
                                // that order in the drop list.
                                if (idbNode.Tag is IdbFile idbFile)
                                {
                                    foreach (Instrument instrument in idbFile.Instruments)
                                    {
                                        foreach (PitchSection pitchSection in instrument.PitchSections)
                                        {
                                            if (pitchSection.SourceFile != null && !wavPathList.Contains(pitchSection.SourceFile.FilePath))
                                            {
                                                wavPathList.Add(pitchSection.SourceFile.FilePath);
                                            }
                                        }
                                    }
                                    foreach (Percussion percussion in idbFile.Percussions)
                                    {
                                        foreach (Timbre timbre in percussion.Timbres)
                                        {
                                            if (timbre.SourceFile != null && !wavPathList.Contains(timbre.SourceFile.FilePath))
                                            {
                                                wavPathList.Add(timbre.SourceFile.FilePath);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // When there is nothing to export, for instance when only nodes without
                        // source files are selected, no drag starts at all.
                        if (wavPathList.Count <= 0)
                        {
                            return;
                        }
                        // Wraps the paths as a standard file drop list, so that targets outside
                        // the application can receive them as a copy.
                        DataObject obj = new DataObject();
                        StringCollection strCol = new StringCollection();
                        strCol.AddRange(wavPathList.ToArray());
                        obj.SetFileDropList(strCol);
                        // Copy paired with a set _canCopyFile is the combination that
                        // TreeView_QueryContinueDrag2 lets through; that handler cancels a Copy
                        // drag whose _canCopyFile has been cleared.
                        _canCopyFile = true;
                        _dragDropEffects = DragDropEffects.Copy;
                        // The handler is attached only for the span of DoDragDrop, which blocks
                        // until the drop completes or is cancelled. It is detached straight after,
                        // so it runs only during drags started here.
                        treeView.QueryContinueDrag += TreeView_QueryContinueDrag2;
                        DragDrop.DoDragDrop(treeView, obj, _dragDropEffects);
                        treeView.QueryContinueDrag -= TreeView_QueryContinueDrag2;
                        // After the modal drag, focus returns to the tree. While the effect field
                        // still reads Copy or Move, mouse capture is taken back, so later moves
                        // keep reaching this handler until the button is released and the last
                        // branch releases capture.
                        treeView.Focus();
                        if ((_dragDropEffects == DragDropEffects.Copy ||
                            _dragDropEffects == DragDropEffects.Move) &&
                            !treeView.IsMouseCaptured)
                        {
                            treeView.CaptureMouse();
                        }
                    }
                }
                else
                {
                    // Drag Event when the Node is within the TreeView.
                    // I.e. : at IDB TreeView, to change the order of PitchSection in the specified PATCH node.
                    TreeViewItem treeViewItem = UiUtility.TryFindFromPoint<TreeViewItem>(treeView, p);
                    // No item under the pointer: clears the drop marker decoration left on
                    // _prevTextBlock and resets the drag fields, so no stale Copy or Move state
                    // survives.
                    if (treeViewItem == null)
                    {
                        if (_prevTextBlock != null)
                        {
                            _prevTextBlock.TextDecorations = null;
                            _prevTextBlock = null;
                        }
                        _canCopyFile = false;
                        _dragDropEffects = DragDropEffects.None;
                    }
                    else
                    {
                        // Only a SubpatchNode under the pointer can start an internal drag; the
                        // pointer over an IDB, patch type or patch row does nothing here.
                        SubpatchNode node = treeViewItem.DataContext as SubpatchNode;
                        if (node != null)
                        {
                            // While the pointer is still over one of the selected nodes, no drag
                            // starts. It begins once the pointer reaches a subpatch outside the
                            // selection, so a plain click on a selected row never starts one.
                            bool isExist = false;
                            foreach(ICustomTreeNode cn in _newIdbTreeSelectedNodes)
                            {
                                if (cn == node)
                                {
                                    isExist = true;
                                    break;
                                }
                            }
                            if (isExist)
                            {
                                return;
                            }
                            // Internal drags carry the selection list object itself as data, with
                            // the Move effect and _canCopyFile cleared. ExecuteNewIdbTreeDrop
                            // looks for List<ICustomTreeNode> data to reorder pitch sections.
                            treeView.QueryContinueDrag += TreeView_QueryContinueDrag2;
                            _canCopyFile = false;
                            _dragDropEffects = DragDropEffects.Move;
                            DragDrop.DoDragDrop(treeView, _newIdbTreeSelectedNodes, _dragDropEffects);
                            treeView.QueryContinueDrag -= TreeView_QueryContinueDrag2;
                            treeView.Focus();
                            if ((_dragDropEffects == DragDropEffects.Copy ||
                                _dragDropEffects == DragDropEffects.Move) &&
                                !treeView.IsMouseCaptured)
                            {
                                treeView.CaptureMouse();
                            }
                        }
                    }
                }
            }
            else if (e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed)
            {
                // Neither button down means any drag is over, so capture is released, the marker
                // decoration cleared and the fields reset. Removing the QueryContinueDrag handler
                // when it isn't attached has no effect, since removing an unsubscribed delegate
                // does nothing.
                treeView.ReleaseMouseCapture();
                if (_prevTextBlock != null)
                {
                    _prevTextBlock.TextDecorations = null;
                    _prevTextBlock = null;
                }
                _canCopyFile = false;
                _dragDropEffects = DragDropEffects.None;
                treeView.QueryContinueDrag -= TreeView_QueryContinueDrag2;
            }
            // Writes the position of every move to the console as a trace.
            Console.WriteLine("MouseMove3 : Location = " + p.X + ", " + p.Y);
        }
        /// <summary>
        /// WPF calls this repeatedly while DoDragDrop runs. It cancels the drag when the two shared
        /// fields disagree: a Move drag while _canCopyFile is set, or a Copy drag while it is
        /// cleared. In every other case e.Action keeps the value WPF supplied, so the drag goes on
        /// or drops as usual.
        /// </summary>
        private void TreeView_QueryContinueDrag2(object sender, QueryContinueDragEventArgs e)
        {
            object source = e.Source;
            if(_dragDropEffects == DragDropEffects.Move)
            {
                if (_canCopyFile)
                {
                    e.Action = DragAction.Cancel;
                    e.Handled = true;
                }
            }
            else if(!_canCopyFile && _dragDropEffects == DragDropEffects.Copy)
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
            Console.WriteLine("QueryContinueDrag2 : Action = " + e.Action.ToString() + ", DragEffect = " + _dragDropEffects.ToString());
        }

        /// <summary>
        /// A left double click toggles the expansion of IDB, patch type and patch rows. Subpatch
        /// rows are leaves and are left alone, and clicks on no item are ignored.
        /// </summary>
        private void ExecuteNewIdbTreeMouseDoubleClick(MouseButtonEventArgs e)
        {
            if(e.ChangedButton == MouseButton.Left)
            {
                TreeView treeView = e.Source as TreeView;
                if (treeView == null)
                {
                    return;
                }
                Point p = e.GetPosition(treeView);
                TreeViewItem treeViewItem = UiUtility.TryFindFromPoint<TreeViewItem>(treeView, p);
                if (treeViewItem == null)
                {
                    return;
                }
                if(treeViewItem.DataContext is IdbNode || treeViewItem.DataContext is PatchTypeNode || treeViewItem.DataContext is PatchNode)
                {
                    treeViewItem.IsExpanded = !treeViewItem.IsExpanded;
                }
            }
        }
        /// <summary>
        /// Keeps single selection in step when the tree's own selection changes with neither Ctrl
        /// nor Shift held. With a modifier held, nothing in this method runs.
        /// </summary>
        private void ExecuteNewIdbTreeSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            if(!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                ICustomTreeNode node = e.NewValue as ICustomTreeNode;
                if(node == null)
                {
                    return;
                }
                // Clears the flags on the old item and on every node in _newIdbTreeSelectedNodes,
                // then makes the new node the only entry, so after a plain selection the list
                // holds exactly one node.
                ICustomTreeNode oldNode = e.OldValue as ICustomTreeNode;
                if(oldNode != null)
                {
                    oldNode.Focused = false;
                    oldNode.Selected = false;
                }
                foreach(ICustomTreeNode cn in _newIdbTreeSelectedNodes)
                {
                    cn.Focused = false;
                    cn.Selected = false;
                }
                _newIdbTreeSelectedNodes.Clear();
                node.Focused = true;
                node.Selected = true;
                _newIdbTreeSelectedNodes.Add(node);

                // Reports the model behind the new node: a pitch section or timbre for a subpatch,
                // an instrument or percussion for a patch, and the whole percussion list of
                // _currentIdb for the patch type row. Other patch type rows and IDB rows report
                // nothing.
                SubpatchNode subpatchNode = node as SubpatchNode;
                if (subpatchNode != null)
                {
                    if (subpatchNode.Tag is PitchSection)
                    {
                        PitchSection pitchSection = subpatchNode.Tag as PitchSection;
                        _communicatingService.ReportEditPitchSection(pitchSection);
                    }
                    else if (subpatchNode.Tag is Timbre)
                    {
                        Timbre timbre = subpatchNode.Tag as Timbre;
                        _communicatingService.ReportEditTimbre(timbre);
                    }
                }
                else
                {
                    PatchNode patchNode = node as PatchNode;
                    if (patchNode != null)
                    {
                        if(patchNode.Tag is Instrument instrument)
                        {
                            _communicatingService.ReportEditInstrument(instrument);
                        }
                        else if (patchNode.Tag is Percussion percussion)
                        {
                            _communicatingService.ReportEditPercussion(percussion);
                        }
                    }
                    else
                    {
                        PatchTypeNode patchTypeNode = node as PatchTypeNode;
                        if(patchTypeNode != null)
                        {
                            // The percussion patch type row is recognised by its display text
                            // alone.
                            if(patchTypeNode.Text == "Percussions")
                            {
                                if (_currentIdb != null)
                                {
                                    _communicatingService.ReportEditPercusstions(_currentIdb.Percussions);
                                }
                            }
                        }
                    }
                }
            }
            IdbFile idbFile = _currentIdb;
        }
        /// <summary>
        /// Decides for each arrow key whether the TreeView's built-in navigation may run. Setting
        /// handled stops it at the tree's edges, or where there is nothing to move into. When the
        /// key is allowed, all selection flags are cleared, so the built-in move starts from a
        /// clean selection. Ctrl+Up and Ctrl+Down instead move the selected subpatch.
        /// </summary>
        private void ExecuteNewIdbTreePreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Up || e.Key == Key.Right || e.Key == Key.Down)
            {
                TreeViewItem treeViewItem = e.OriginalSource as TreeViewItem;
                // Ctrl+Up and Ctrl+Down pass even when the event didn't come from a TreeViewItem,
                // because those branches return before touching treeViewItem. In every other case
                // a missing item ends the handler.
                if (treeViewItem == null && !((e.Key == Key.Up || e.Key == Key.Down) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))))
                {
                    return;
                }
                bool handled = false;
                switch (e.Key)
                {
                    // Left collapses an expanded IDB, patch type or patch row instead of moving. A
                    // collapsed IDB row has no parent to move to, so the key is swallowed.
                    // Collapsed patch type and patch rows, and all subpatch rows, fall through to
                    // the default move to the parent; rows of any other type are swallowed.
                    case Key.Left:
                        if (treeViewItem.IsExpanded)
                        {
                            if (treeViewItem.DataContext is IdbNode)
                            {
                                treeViewItem.IsExpanded = false;
                                handled = true;
                            }
                            else if (treeViewItem.DataContext is PatchTypeNode)
                            {
                                treeViewItem.IsExpanded = false;
                                handled = true;
                            }
                            else if (treeViewItem.DataContext is PatchNode)
                            {
                                treeViewItem.IsExpanded = false;
                                handled = true;
                            }
                            else if (!(treeViewItem.DataContext is SubpatchNode))
                            {
                                handled = true;
                            }
                        }
                        else
                        {
                            if (treeViewItem.DataContext is IdbNode)
                            {
                                handled = true;
                            }
                            else if (!(treeViewItem.DataContext is PatchTypeNode) && !(treeViewItem.DataContext is PatchNode) && !(treeViewItem.DataContext is SubpatchNode))
                            {
                                handled = true;
                            }
                        }
                        break;
                    // Ctrl+Up hands off to ExecuteNewIdbTreeMoveUpSubpatch and returns at once,
                    // skipping the selection reset at the end.
                    case Key.Up:
                        if(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            ExecuteNewIdbTreeMoveUpSubpatch();
                            e.Handled = true;
                            return;
                        }
                        // Up is blocked only on the first IDB row, index 0 in _idbFileNodes, since
                        // nothing lies above it. The check is the same whether the row is expanded
                        // or collapsed.
                        if (treeViewItem.IsExpanded)
                        {
                            if (treeViewItem.DataContext is IdbNode)
                            {
                                IdbNode idbNode = treeViewItem.DataContext as IdbNode;
                                int i = _idbFileNodes.IndexOf(idbNode);
                                if (i == 0)
                                {
                                    handled = true;
                                }
                            }
                            else if (!(treeViewItem.DataContext is PatchTypeNode) && !(treeViewItem.DataContext is PatchNode) && !(treeViewItem.DataContext is SubpatchNode))
                            {
                                handled = true;
                            }
                        }
                        else
                        {
                            if (treeViewItem.DataContext is IdbNode)
                            {
                                IdbNode idbNode = treeViewItem.DataContext as IdbNode;
                                int i = _idbFileNodes.IndexOf(idbNode);
                                if (i == 0)
                                {
                                    handled = true;
                                }
                            }
                            else if (!(treeViewItem.DataContext is PatchTypeNode) && !(treeViewItem.DataContext is PatchNode) && !(treeViewItem.DataContext is SubpatchNode))
                            {
                                handled = true;
                            }
                        }
                        break;
                    // Right on an expanded row lets IDB and patch type rows move into their first
                    // child. A patch with no subpatches, a subpatch and any other row have no
                    // child to enter, so the key is swallowed.
                    case Key.Right:
                        if(treeViewItem.IsExpanded)
                        {
                            if (!(treeViewItem.DataContext is IdbNode) && !(treeViewItem.DataContext is PatchTypeNode))
                            {
                                if(treeViewItem.DataContext is PatchNode)
                                {
                                    PatchNode patchNode = treeViewItem.DataContext as PatchNode;
                                    // A count of zero means the patch has no subpatches, so Right
                                    // has nowhere to go.
                                    if(patchNode.SubpatchNodes.Count <= 0)
                                    {
                                        handled = true;
                                    }
                                }
                                else if(treeViewItem.DataContext is SubpatchNode)
                                {
                                    handled = true;
                                }
                                else
                                {
                                    handled = true;
                                }
                            }
                        }
                        else
                        {
                            // Right on a collapsed IDB, patch type or patch row expands it and
                            // keeps the selection where it is. Collapsed subpatch rows and rows of
                            // other types swallow the key.
                            if (treeViewItem.DataContext is IdbNode)
                            {
                                treeViewItem.IsExpanded = true;
                                handled = true;
                            }
                            else if(treeViewItem.DataContext is PatchTypeNode)
                            {
                                treeViewItem.IsExpanded = true;
                                handled = true;
                            }
                            else if(treeViewItem.DataContext is PatchNode)
                            {
                                treeViewItem.IsExpanded = true;
                                handled = true;
                            }
                            else if(treeViewItem.DataContext is SubpatchNode)
                            {
                                handled = true;
                            }
                            else
                            {
                                handled = true;
                            }
                        }
                        break;
                    // Ctrl+Down hands off to ExecuteNewIdbTreeMoveDownSubpatch, the mirror of
                    // Ctrl+Up.
                    case Key.Down:
                        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            ExecuteNewIdbTreeMoveDownSubpatch();
                            e.Handled = true;
                            return;
                        }
                        // Down is allowed on any expanded row of a known type, since its first
                        // child lies below it.
                        if (treeViewItem.IsExpanded)
                        {
                            if (!(treeViewItem.DataContext is IdbNode) && !(treeViewItem.DataContext is PatchTypeNode) && !(treeViewItem.DataContext is PatchNode) && !(treeViewItem.DataContext is SubpatchNode))
                            {
                                handled = true;
                            }
                        }
                        else
                        {
                            // On a collapsed row, Down is blocked only when the row is the last
                            // child at every level up to the last IDB. For example, with two IDB
                            // files, a collapsed PatchNode gives i = 1, j = the last patch type of
                            // that file and k = the last patch, so the key is swallowed. If k were
                            // any earlier patch, the default move would run.
                            if (treeViewItem.DataContext is IdbNode)
                            {
                                IdbNode idbNode = treeViewItem.DataContext as IdbNode;
                                int i = _idbFileNodes.IndexOf(idbNode);
                                // The last index is Count - 1: with three IDB files, Down on the
                                // collapsed third one (i = 2) is blocked.
                                if(i == _idbFileNodes.Count - 1)
                                {
                                    handled = true;
                                }
                            }
                            else if (treeViewItem.DataContext is PatchTypeNode)
                            {
                                PatchTypeNode patchTypeNode = treeViewItem.DataContext as PatchTypeNode;
                                // Searches the whole tree for the row's node to learn its position
                                // at each level. The inner break ends the search of that level at
                                // the match.
                                foreach (IdbNode idbNode in _idbFileNodes)
                                {
                                    foreach(PatchTypeNode patchTypeNode1 in idbNode.PatchTypeNodes)
                                    {
                                        if(patchTypeNode1 == patchTypeNode)
                                        {
                                            int i = _idbFileNodes.IndexOf(idbNode);
                                            int j = idbNode.PatchTypeNodes.IndexOf(patchTypeNode1);
                                            if (i == _idbFileNodes.Count - 1 && j == idbNode.PatchTypeNodes.Count - 1)
                                            {
                                                handled = true;
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            else if (treeViewItem.DataContext is PatchNode)
                            {
                                PatchNode patchNode = treeViewItem.DataContext as PatchNode;
                                foreach (IdbNode idbNode in _idbFileNodes)
                                {
                                    foreach (PatchTypeNode patchTypeNode1 in idbNode.PatchTypeNodes)
                                    {
                                        foreach(PatchNode patchNode1 in patchTypeNode1.PatchNodes)
                                        {
                                            if(patchNode1 == patchNode)
                                            {
                                                int i = _idbFileNodes.IndexOf(idbNode);
                                                int j = idbNode.PatchTypeNodes.IndexOf(patchTypeNode1);
                                                int k = patchTypeNode1.PatchNodes.IndexOf(patchNode1);
                                                if (i == _idbFileNodes.Count - 1 && j == idbNode.PatchTypeNodes.Count - 1 && k == patchTypeNode1.PatchNodes.Count - 1)
                                                {
                                                    handled = true;
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (treeViewItem.DataContext is SubpatchNode)
                            {
                                SubpatchNode subpatchNode = treeViewItem.DataContext as SubpatchNode;
                                foreach (IdbNode idbNode in _idbFileNodes)
                                {
                                    foreach (PatchTypeNode patchTypeNode1 in idbNode.PatchTypeNodes)
                                    {
                                        foreach (PatchNode patchNode1 in patchTypeNode1.PatchNodes)
                                        {
                                            foreach(SubpatchNode subpatchNode1 in patchNode1.SubpatchNodes)
                                            {
                                                if(subpatchNode1 == subpatchNode)
                                                {
                                                    int i = _idbFileNodes.IndexOf(idbNode);
                                                    int j = idbNode.PatchTypeNodes.IndexOf(patchTypeNode1);
                                                    int k = patchTypeNode1.PatchNodes.IndexOf(patchNode1);
                                                    int l = patchNode1.SubpatchNodes.IndexOf(subpatchNode1);
                                                    if (i == _idbFileNodes.Count - 1 && j == idbNode.PatchTypeNodes.Count - 1 && k == patchTypeNode1.PatchNodes.Count - 1 && l == patchNode1.SubpatchNodes.Count - 1)
                                                    {
                                                        handled = true;
                                                    }
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                handled = true;
                            }
                        }
                        break;
                    default:
                        break;
                }
                // A handled key stops here, so the TreeView neither moves nor changes selection.
                if (handled)
                {
                    e.Handled = true;
                    return;
                }
                // For an allowed key, every node at every level loses its Selected and Focused
                // flags and the selection list is emptied. The built-in move then leaves no
                // highlight from an old multi-selection.
                foreach (IdbNode idbNode in _idbFileNodes)
                {
                    idbNode.Selected = false;
                    idbNode.Focused = false;
                    foreach (PatchTypeNode patchTypeNode in idbNode.PatchTypeNodes)
                    {
                        patchTypeNode.Selected = false;
                        patchTypeNode.Focused = false;
                        foreach (PatchNode patchNode in patchTypeNode.PatchNodes)
                        {
                            patchNode.Selected = false;
                            patchNode.Focused = false;
                            foreach (SubpatchNode subpatchNode in patchNode.SubpatchNodes)
                            {
                                subpatchNode.Selected = false;
                                subpatchNode.Focused = false;
                            }
                        }
                    }
                }
                _newIdbTreeSelectedNodes.Clear();
            }
        }

        /// <summary>
        /// Returns true only when every path ends in ".wav", compared in lower case so that ".WAV"
        /// passes too. An empty array yields true.
        /// </summary>
        private bool IsSupport(string[] files)
        {
            bool dropEnabled = true;
            foreach (string filePath in files)
            {
                if (!filePath.ToLower().EndsWith(".wav"))
                {
                    dropEnabled = false;
                    break;
                }
            }
            return dropEnabled;
        }
        /// <summary>
        /// Refuses the drag with no effect while the project can't be edited; otherwise the event
        /// is left to default handling.
        /// </summary>
        private void ExecuteNewIdbTreeDragEnter(DragEventArgs e)
        {
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            IDataObject dataObj = e.Data;
        }
        /// <summary>
        /// All drag-over feedback is passed on to ExecuteNewIdbTreeDragOver4.
        /// </summary>
        private void ExecuteNewIdbTreeDragOver(DragEventArgs e)
        {
            ExecuteNewIdbTreeDragOver4(e);
        }
        /// <summary>
        /// Applies the same editability gate as ExecuteNewIdbTreeDragEnter when the pointer leaves
        /// the tree.
        /// </summary>
        private void ExecuteNewIdbTreeDragLeave(DragEventArgs e)
        {
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            IDataObject dataObj = e.Data;
        }
        /// <summary>
        /// Handles both kinds of drop. Wav files from outside, or a List&lt;WavFile&gt;, are
        /// attached to the instrument or percussion under the pointer, while
        /// List&lt;ICustomTreeNode&gt; data from an internal drag reorders the pitch sections of
        /// one instrument. Nothing changes while the project can't be edited.
        /// </summary>
        private void ExecuteNewIdbTreeDrop(DragEventArgs e)
        {
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            // File drops arrive as path strings, and other drags can carry a List<WavFile>. When
            // paths are present, the WavFile list is rebuilt from them below.
            string[] filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];          // for Files Drag/Drop
            List<WavFile> waves = e.Data.GetData(typeof(List<WavFile>)) as List<WavFile>;  // for dragoff/dragin
            // With neither kind of data present, this first phase is skipped and only the internal
            // reorder below is tried.
            if (filePaths != null || waves != null)
            {
                // Holds the paths of files not yet in the project; they are passed to AddWav just
                // before the new pitch section or timbre is created.
                List<string> willLoadWavPathList = new List<string>();
                if (filePaths != null)
                {
                    List<Message> messages = new List<Message>();
                    bool foundProblem = false;
                    // One file name that fails CheckSubpatchWavFileName rejects the whole drop
                    // with a single stop message, before any other check runs.
                    foreach (string file in filePaths)
                    {
                        if (!AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(file)))
                        {
                            foundProblem = true;
                            break;
                        }
                    }
                    if (foundProblem)
                    {
                        MessageBox.Show(MessageService.GetMessage(79, null), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }
                    // The checks are all-or-nothing. Missing or non-wav files, files IsSupportWav
                    // rejects for _icSeries, and names already used in the project each add a
                    // message. If any message exists, all are reported together and nothing is
                    // added.
                    List<string> validFilePaths = new List<string>();
                    foreach (string file in filePaths)
                    {
                        if(file.ToLower().EndsWith(".wav") && File.Exists(file))
                        {
                            validFilePaths.Add(file);
                        }
                        else
                        {
                            string[] strs = new string[1] { Path.GetFileName(file) };
                            Message message = MessageService.GetMessage(1022, MessageType.Error, strs);
                            messages.Add(message);
                        }
                    }
                    // Only files that passed the extension and existence check are checked here
                    // and in the next loop.
                    foreach (string file in validFilePaths)
                    {
                        // IsSupportWav returns null for an acceptable file and a message
                        // otherwise.
                        Message message1 = _projectService.IsSupportWav(file, _icSeries, true);
                        if (message1 != null)
                        {
                            messages.Add(message1);
                        }
                    }
                    foreach(string file in validFilePaths)
                    {
                        string wavFileName = Path.GetFileName(file);
                        if (_projectService.DuplicateWavFileName(wavFileName))
                        {
                            string[] strs = new string[1] { wavFileName };
                            Message message = MessageService.GetMessage(1002, MessageType.Error, strs);
                            messages.Add(message);
                        }
                    }
                    if(messages.Count > 0)
                    {
                        _communicatingService.ReportMessages(messages);
                        return;
                    }
                    // Files the project already knows are reused rather than registered again, so
                    // only unknown paths go into willLoadWavPathList.
                    foreach (string file in validFilePaths)
                    {
                        if (!_projectService.WavExisted(file))
                        {
                            willLoadWavPathList.Add(file);
                        }
                    }
                    // Builds the WavFile for each valid path, reusing the project's copy when it
                    // exists and opening the file otherwise. A failure on one file shows its
                    // error, takes the path out of the load list so it isn't registered, and
                    // carries on with the rest.
                    waves = new List<WavFile>();
                    foreach (string file in validFilePaths)
                    {
                        try
                        {
                            WavFile wav = null;
                            if(_projectService.WavExisted(file))
                            {
                                wav = _projectService.GetWavFile(file);
                            }
                            else
                            {
                                wav = _projectService.OpenWavFile(file);
                            }
                            if (wav != null)
                            {
                                waves.Add(wav);
                            }
                        }
                        catch (Exception ex)
                        {
                            string err = ex.Message;
                            willLoadWavPathList.Remove(file);
                            MessageBox.Show(err, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                // The drop target decides the owner. A PatchNode gives its own instrument or
                // percussion and is expanded so the new rows show, while a SubpatchNode is mapped
                // to its owning instrument or percussion through the project service. Other rows
                // leave both null, so nothing is added.
                if (e.Source is TreeView)
                {
                    TreeView treeView = e.Source as TreeView;
                    Point p = e.GetPosition(treeView);
                    TreeViewItem treeViewItem = UiUtility.TryFindFromPoint<TreeViewItem>(treeView, p);
                    if (treeViewItem != null)
                    {
                        if(waves != null)
                        {
                            Instrument instrument = null;
                            Percussion percussion = null;
                            if (treeViewItem.DataContext is PatchNode)
                            {
                                PatchNode patchNode = treeViewItem.DataContext as PatchNode;
                                if (patchNode.Tag is Instrument)
                                {
                                    instrument = patchNode.Tag as Instrument;
                                }
                                else if (patchNode.Tag is Percussion)
                                {
                                    percussion = patchNode.Tag as Percussion;
                                }
                                if (!treeViewItem.IsExpanded)
                                {
                                    treeViewItem.IsExpanded = true;
                                }
                            }
                            else if (treeViewItem.DataContext is SubpatchNode)
                            {
                                SubpatchNode subpatchNode = treeViewItem.DataContext as SubpatchNode;
                                if (subpatchNode.Tag is PitchSection)
                                {
                                    PitchSection pitchSection = subpatchNode.Tag as PitchSection;
                                    instrument = _projectService.GetInstrumentByPitchSection(pitchSection);
                                }
                                else if (subpatchNode.Tag is Timbre)
                                {
                                    Timbre timbre = subpatchNode.Tag as Timbre;
                                    percussion = _projectService.GetPercussionByTimbre(timbre);
                                }
                            }

                            // An instrument may hold at most _pitchSectionMaxCount pitch sections
                            // in total. With a limit of 8, six existing sections plus three
                            // dropped waves make 9, so a stop message naming the limit is shown
                            // and nothing is added.
                            if (instrument != null)
                            {
                                if (instrument.PitchSections.Count + waves.Count > _pitchSectionMaxCount)
                                {
                                    string[] param = new string[1] { _pitchSectionMaxCount.ToString() };
                                    string mess = MessageService.GetMessage(1001, param);
                                    if (_dialogService.ShowMessageBox(mess, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Stop) == MessageBoxResult.OK)
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    // For a Lite project under an Ny5PlusDemoSetting, the project
                                    // service can return further reasons why the sections can't be
                                    // added. Any such messages are reported and the drop is
                                    // abandoned.
                                    Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                                    if (demoSetting != null)
                                    {
                                        if (demoSetting.Type == ProjectType.Lite)
                                        {
                                            List<Message> messages = _projectService.Ny5PlusReducedMidiCanAddPitchSection(instrument, waves);
                                            if (messages != null && messages.Count > 0)
                                            {
                                                _communicatingService.ReportMessages(messages);
                                                return;
                                            }
                                        }
                                    }
                                    
                                    // New wav paths are registered with the project first, then
                                    // the waves are added to the instrument as pitch sections.
                                    _projectService.AddWav(willLoadWavPathList.ToArray());
                                    _projectService.AddPitchSection2(instrument, waves);
                                }
                            }
                            else if (percussion != null)
                            {
                                // A percussion takes at most one timbre in total. With none yet
                                // and one wave dropped the sum is 1 and passes; an existing timbre
                                // or a second wave goes over it and shows the limit message with
                                // "1".
                                if (percussion.Timbres.Count + waves.Count > 1)
                                {
                                    string[] param = new string[1] { "1" };
                                    string mess = MessageService.GetMessage(1001, param);
                                    if (_dialogService.ShowMessageBox(mess, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Stop) == MessageBoxResult.OK)
                                    {
                                        return;
                                    }
                                }
                                else if (waves.Count > 0)
                                {
                                    // Only waves[0] becomes the timbre; the count check guards
                                    // against an empty list, e.g. when every file failed to open.
                                    _projectService.AddWav(willLoadWavPathList.ToArray());
                                    _projectService.NewTimbre(percussion, waves[0]);
                                }
                            }
                        }
                    }
                }
            }
            
            // The second phase is also reached after file drops. It handles internal drags whose
            // data is the selection list.
            try
            {
                if (e.Data.GetDataPresent(typeof(List<ICustomTreeNode>)))
                {
                    List<ICustomTreeNode> myList = e.Data.GetData(typeof(List<ICustomTreeNode>)) as List<ICustomTreeNode>;
                    if(myList != null)
                    {
                        // Builds subpatchNodeList as the selected subpatches sorted by their
                        // position in their patch, inserting each new one from the end. For
                        // positions arriving as 3, 1, 2: [3], then 1 goes to the front giving [1,
                        // 3], then 2 lands after 1 giving [1, 2, 3]. Selected nodes that aren't
                        // subpatches are skipped.
                        List<SubpatchNode> subpatchNodeList = new List<SubpatchNode>();
                        foreach(ICustomTreeNode node in myList)
                        {
                            SubpatchNode subpatchNode = node as SubpatchNode;
                            if (subpatchNode != null)
                            {
                                PatchNode patchNode = GetPatchNode(_idbFileNodes, subpatchNode);
                                // Each node's position comes from its own parent patch, found by
                                // GetPatchNode across all IDB nodes.
                                int currentIndex = patchNode.SubpatchNodes.IndexOf(subpatchNode);
                                if (subpatchNodeList.Count <= 0)
                                {
                                    subpatchNodeList.Add(subpatchNode);
                                }
                                else
                                {
                                    bool isInserted = false;
                                    for (int i = subpatchNodeList.Count - 1; i >= 0; i--)
                                    {
                                        int tempIndex = patchNode.SubpatchNodes.IndexOf(subpatchNodeList[i]);
                                        if (currentIndex > tempIndex)
                                        {
                                            isInserted = true;
                                            // Inserting right after the first entry with a lower
                                            // position, found by scanning backwards, keeps the
                                            // list in ascending order.
                                            subpatchNodeList.Insert(i + 1, subpatchNode);
                                            break;
                                        }
                                    }
                                    if (!isInserted)
                                    {
                                        subpatchNodeList.Insert(0, subpatchNode);
                                    }
                                }
                            }
                        }
                        // The target is the TextBlock the drop landed on; dropping onto one of the
                        // dragged subpatches does nothing.
                        if (e.OriginalSource is TextBlock)
                        {
                            TextBlock textBlock = e.OriginalSource as TextBlock;
                            if (textBlock.DataContext is SubpatchNode)
                            {
                                SubpatchNode subpatchNode = textBlock.DataContext as SubpatchNode;
                                bool isExist = false;
                                foreach (SubpatchNode node in subpatchNodeList)
                                {
                                    if (subpatchNode == node)
                                    {
                                        isExist = true;
                                        break;
                                    }
                                }
                                if (isExist)
                                {
                                    return;
                                }
                                PatchNode patchNode = GetPatchNode(_idbFileNodes, subpatchNode);
                                // A target position is taken only when the text block carries an
                                // overline or underline marker. Both give the target's own index,
                                // and a block with neither marker ends the drop without
                                // reordering.
                                int index = -1;
                                if (textBlock.TextDecorations == TextDecorations.OverLine)
                                {
                                    index = patchNode.SubpatchNodes.IndexOf(subpatchNode);
                                }
                                else if (textBlock.TextDecorations == TextDecorations.Underline)
                                {
                                    index = patchNode.SubpatchNodes.IndexOf(subpatchNode);
                                }
                                else
                                {
                                    return;
                                }
                                // Reordering applies only to instrument patches; percussion
                                // patches stop here.
                                Instrument instrument = patchNode.Tag as Instrument;
                                if (instrument == null)
                                {
                                    return;
                                }
                                // The order of calls depends on direction. When the first dragged
                                // node lies above the target, nodes are processed top to bottom;
                                // when it lies below, bottom to top. Each node's index is read
                                // again just before its ExchangePitchSectionIndex call, so the
                                // position it has in SubpatchNodes at that moment is passed.
                                // Example: nodes at 1 and 2 dropped on 5 call first with (1, 5),
                                // then with node 2's position at that moment and 5.
                                int startIndex = patchNode.SubpatchNodes.IndexOf(subpatchNodeList[0]);
                                if(startIndex < index)
                                {
                                    for(int i = 0; i < subpatchNodeList.Count; i++)
                                    {
                                        SubpatchNode node = subpatchNodeList[i];
                                        int nodeIndex = patchNode.SubpatchNodes.IndexOf(node);
                                        _projectService.ExchangePitchSectionIndex(instrument, nodeIndex, index);
                                    }
                                }
                                else if(startIndex > index)
                                {
                                    for (int i = subpatchNodeList.Count - 1; i >= 0; i--)
                                    {
                                        SubpatchNode node = subpatchNodeList[i];
                                        int nodeIndex = patchNode.SubpatchNodes.IndexOf(node);
                                        _projectService.ExchangePitchSectionIndex(instrument, nodeIndex, index);
                                    }
                                }
                            }
                        }
                        // Clears the drop marker after a completed reorder.
                        if(_prevTextBlock != null)
                        {
                            _prevTextBlock.TextDecorations = null;
                            _prevTextBlock = null;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions from the reorder phase are caught here and only their message is
                // read, so no error is shown for them.
                string err = ex.Message;
            }
            // Clears the marker on every path that reaches the end of the method, file drops
            // included.
            if (_prevTextBlock != null)
            {
                _prevTextBlock.TextDecorations = null;
                _prevTextBlock = null;
            }
        }
        #endregion
    }
    #endregion
}
