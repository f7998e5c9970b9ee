/*
 * Handles the mouse, drag-and-drop, playback, import/export and horizontal zoom commands of the
 * tail editor, which shapes an amplitude envelope over a loaded wave. Envelope nodes live in
 * _tailEditorAmplitudeNodes as sample index (abscissa) and sample value (ordinate), while
 * _editTailAreaAmplitudePoints and _editTailAreaAmplitudeEllipses hold their on-canvas points and
 * markers at matching indices. After any node change the code rebuilds the synthesized samples
 * first, then the polylines that draw them, and then calls ExecuteSynchroize. Envelope files come
 * in by drop or by dialog, are converted from milliseconds and percent into samples and sample
 * values, and are fitted to the wave's last sample. Playback copies part or all of the synthesized
 * samples and plays them through NAudio or, for sample rates outside 4000..44100, through a
 * temporary WAV file opened in a MediaPlayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Input;
using Nyquest.QFile;
using Nyquest.Tools;
using Nyquest.MIDIConverter;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using Nyquest.Audio.Core;
using Q_Midi.SharedComponent.Utility;
using System.Windows.Controls;
using NAudio.Wave;
using Path = System.IO.Path;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// 左击区域
        /// </summary>
        private void ExecuteEditTailAreaMouseDoubleClick(MouseButtonEventArgs e)
        {
            // No node or range may change while the tail editor is playing, and every step below
            // reads _wavFile, so both cases leave the event unhandled.
            if (_tailEditorIsPlaying == true)
            {
                return;
            }
            if (_wavFile == null)
            {
                return;
            }
            // Only the left button acts; e.Handled is set at the end of this branch, so other
            // buttons pass on to other handlers.
            if (e.ChangedButton == MouseButton.Left)
            {
                switch (_tailEditorMode)
                {
                    case EditMode.Pencil:
                        // An NY5Plus project of Lite type with a timbre assigned blocks envelope
                        // editing; the same three-part check guards most commands in this file.
                        if (_icSeries is IcSeries.NY5Plus)
                        {
                            Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                            if (demoSetting.Type == ProjectType.Lite)
                            {
                                if (_timbre is not null)
                                {
                                    return;
                                }
                            }
                        }

                        // The cursor is put back to an arrow before the node dialog is shown.
                        UserControl userControl3 = e.Source as UserControl;
                        if (userControl3.Cursor != Cursors.Arrow)
                        {
                            userControl3.Cursor = Cursors.Arrow;
                        }

                        if (_editTailAreaIsShowCoordinate == true)
                        {
                            EditTailAreaIsShowCoordinate = false;
                        }

                        // Only the ellipse under the mouse is edited, and the break after handling
                        // it means at most one node changes per double-click.
                        if (_editTailAreaAmplitudeEllipses.Count > 0)
                        {
                            foreach (Ellipse tmpEllipse in _editTailAreaAmplitudeEllipses)
                            {
                                if (tmpEllipse.IsMouseOver)
                                {
                                    // The ellipse's Tag must carry its INode; without one the loop
                                    // stops and nothing changes.
                                    if (tmpEllipse.Tag == null)
                                    {
                                        break;
                                    }
                                    if (tmpEllipse.Tag is INode == false)
                                    {
                                        break;
                                    }

                                    INode curNode = tmpEllipse.Tag as INode;
                                    bool dummyIsModifyTailOrHead = false;
                                    // The first and last nodes are the envelope's head and tail:
                                    // they keep their sample position and only their amplitude may
                                    // change. With five nodes, indexes 0 and 4 are pinned.
                                    int curNodeIndex = _tailEditorAmplitudeNodes.IndexOf(curNode);
                                    if (curNodeIndex == 0 || curNodeIndex == _tailEditorAmplitudeNodes.Count - 1)
                                    {
                                        dummyIsModifyTailOrHead = true;
                                    }
                                    // The dialog gets the wave's sample rate and sample count plus
                                    // both ruler units; a null result means it was cancelled and
                                    // the loop stops with no change.
                                    INode newNode = _dialogService.EditWavEditorAmplitudeNodeProperties(curNode, _wavFile.SampleRate, _wavFile.Samples.Count, !dummyIsModifyTailOrHead,
                                        true, _tailEditorHRulerProperties.Unit, _tailEditorVRulerProperties.Unit);
                                    if (newNode == null)
                                    {
                                        break;
                                    }
                                    // In dB display mode an amplitude under -96 dB is raised to
                                    // the sample value of -96 dB, keeping a floor on the envelope.
                                    if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
                                    {
                                        // 限制下界，不能小于 -96dB 
                                        double minDb = -96;
                                        if (WavUtility.SampleValueToDb(newNode.Ordinate) < minDb)
                                        {
                                            newNode.Ordinate = WavUtility.DbToSampleValue(minDb);
                                        }
                                    }

                                    // 在采样幅度列表中进行替换
                                    if (!dummyIsModifyTailOrHead)
                                    {
                                        // The new abscissa is kept strictly between the
                                        // neighbours, at least one sample from each.
                                        int nodeIndex = _tailEditorAmplitudeNodes.IndexOf(curNode);
                                        bool isSetAbscissa = true;
                                        if (nodeIndex != -1)
                                        {
                                            INode preNode = null;
                                            INode nextNode = null;
                                            // 修改横坐标前，先检查横坐标是否超出前后两个点的范围
                                            if (nodeIndex - 1 >= 0)
                                            {
                                                preNode = _tailEditorAmplitudeNodes[nodeIndex - 1];
                                                // Example: previous node at 100 and a requested
                                                // abscissa of 90 gives 101.
                                                if (newNode.Abscissa <= preNode.Abscissa + 1.0)
                                                {
                                                    newNode.Abscissa = preNode.Abscissa + 1.0;
                                                }
                                            }
                                            if (nodeIndex + 1 < _tailEditorAmplitudeNodes.Count)
                                            {
                                                nextNode = _tailEditorAmplitudeNodes[nodeIndex + 1];
                                                // Example: next node at 200 and a requested abscissa
                                                // of 250 gives 199.
                                                if (newNode.Abscissa >= nextNode.Abscissa - 1.0)
                                                {
                                                    newNode.Abscissa = nextNode.Abscissa - 1.0;
                                                }
                                            }
                                            // When the neighbours are less than two samples apart
                                            // there is no position strictly between them, so the
                                            // old abscissa is kept; e.g. neighbours at 100 and
                                            // 101.
                                            if (preNode != null && nextNode != null)
                                            {
                                                if ((nextNode.Abscissa - preNode.Abscissa) < 2.0)
                                                {
                                                    isSetAbscissa = false;
                                                }
                                            }
                                        }
                                        if (isSetAbscissa == true)
                                        {
                                            curNode.Abscissa = newNode.Abscissa;
                                        }
                                    }
                                    // The amplitude is applied in every case, including head and
                                    // tail nodes.
                                    curNode.Ordinate = newNode.Ordinate;

                                    // 在采样幅度点集中进行替换
                                    int pointIndexInPointSet = _editTailAreaAmplitudeEllipses.IndexOf(tmpEllipse);
                                    // Points are kept in canvas pixels, converted from the node's
                                    // sample index and sample value.
                                    double curX = TailEditorSampleIndexToPosX(curNode.Abscissa);
                                    double curY = TailEditorSampleValueToPosY(curNode.Ordinate);
                                    _editTailAreaAmplitudePoints[pointIndexInPointSet] = new Point(curX, curY);

                                    // 在采样幅度椭圆中进行替换
                                    Canvas.SetLeft(tmpEllipse, curX - tmpEllipse.Width / 2.0);
                                    Canvas.SetTop(tmpEllipse, curY - tmpEllipse.Height / 2.0);
                                    // Both collections are raised by name so bindings redraw the
                                    // changed point and marker.
                                    RaisePropertyChanged("EditTailAreaAmplitudePoints");
                                    RaisePropertyChanged("EditTailAreaAmplitudeEllipses");
                                    EditTailAreaIsShowCoordinate = false;

                                    // Samples must be regenerated before the polylines, which draw
                                    // them; synchronization runs last on the finished samples.
                                    GenerateTailEditorSynthesizeSamples();
                                    GenerateEditTailAreaWavPolylines();
                                    ExecuteSynchroize();
                                    break;
                                }
                            }
                        }
                        break;
                    // In select mode a double-click selects the waveform segment under the mouse,
                    // bounded by the loop range if one exists.
                    case EditMode.Select:
                        long start1 = 0;
                        // SampleDataLength / 2 is used in this file as the sample count, so this
                        // is the last sample index; e.g. 20000 gives 0..9999 when there is no loop
                        // range.
                        long end1 = _wavFile.SampleDataLength / 2 - 1;
                        if (_tailEditorLoopRange is not null)
                        {
                            UserControl userControl2 = e.Source as UserControl;
                            Point ptCanvas = e.GetPosition(userControl2);
                            // The click's x pixel is mapped to a sample index through the current
                            // horizontal ruler.
                            int sampleIndex = TailEditorPosXToSampleIndex(ptCanvas.X);
                            // Three regions: before the loop start selects 0..Start, inside
                            // [Start, End) selects Start..End, and at or after End selects
                            // End..last. With loop 1000..3000, clicks at 500, 2000 and 3500 select
                            // 0..1000, 1000..3000 and 3000..last.
                            if (sampleIndex < _tailEditorLoopRange.Start)
                            {
                                end1 = _tailEditorLoopRange.Start;
                            }
                            else if (_tailEditorLoopRange.Start <= sampleIndex && sampleIndex < _tailEditorLoopRange.End)
                            {
                                start1 = _tailEditorLoopRange.Start;
                                end1 = _tailEditorLoopRange.End;
                            }
                            else
                            {
                                start1 = _tailEditorLoopRange.End;
                            }
                        }
                        // Range keeps the start and end inclusively; playback below normalizes
                        // their order.
                        _tailEditorSelectedSampleRange = new Range(start1, end1);
                        GenerateEditTailAreaSelectModeCanvas();
                        RefreshTailEditorSelectedRangeInformation();
                        break;
                }
                // Marked handled for any left double-click once both guards have passed, even when
                // no ellipse was hit.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 鼠标进入
        /// </summary>
        private void ExecuteEditTailAreaMouseEnter(MouseEventArgs e)
        {
            // Takes focus when the mouse enters, if it does not already hold it.
            UserControl userControl = e.Source as UserControl;
            if (userControl.IsFocused == false)
            {
                userControl.Focus();
            }
        }

        /// <summary>
        /// 拖拽进入
        /// </summary>
        private void ExecuteEditTailAreaDragEnter(DragEventArgs e)
        {
            // DragEnter only sets the cursor effect; it never changes the envelope. A project that
            // cannot be edited refuses the drop.
            if (_projectService.CanEditProject() == false)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // An envelope needs a pitch section or a timbre to belong to; without either the drop
            // is refused.
            if (_pitchSection == null && _timbre == null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // While playing, and in the NY5Plus Lite case below, the handler returns without
            // setting Effects or Handled.
            if (_tailEditorIsPlaying == true)
            {
                return;
            }
            if (_icSeries is IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (demoSetting.Type == ProjectType.Lite)
                {
                    if (_timbre is not null)
                    {
                        return;
                    }
                }
            }
            try
            {
                // Two sources are accepted: an EnvFile object put into the drag data inside the
                // application, or a shell file-drop list.
                EnvFile envFile = e.Data.GetData(typeof(EnvFile)) as EnvFile;
                if (envFile == null)
                {
                    // A file-drop list with zero or several entries is refused; a single file that
                    // is not .ev1 leaves envFile null and is refused below.
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // 只允许拖动一个文件的情况
                    if (files != null && files.Length == 1)
                    {
                        string tmpFilePath = files[0];
                        // The extension test is case-insensitive because the path is lowered
                        // first.
                        if (tmpFilePath.ToLower().EndsWith(".ev1") == true)
                        {
                            // The file name must pass CheckSubpatchWavFileName before the file is
                            // opened.
                            if (AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(tmpFilePath)) == false)
                            {
                                e.Effects = DragDropEffects.None;
                                e.Handled = true;
                                return;
                            }
                            // The file is opened here only to learn whether it can be read; a null
                            // result falls to the refusing branch below.
                            envFile = _projectService.OpenEnvFileEx(tmpFilePath);
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;
                        return;
                    }
                }
                if (envFile != null)
                {
                    // An EnvFile dragged from inside the application must still have an .ev1 path.
                    if (envFile.FilePath.ToLower().EndsWith(".ev1"))
                    {
                        // Copy is the one accepted effect, and Handled is left unset in this
                        // branch.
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
            catch (Exception ex)
            {
                // An exception ends the handler, keeping whatever Effects was already set.
                string trace = ex.Message;
            }
        }

        /// <summary>
        /// 拖拽悬停
        /// </summary>
        private void ExecuteEditTailAreaDragOver(DragEventArgs e)
        {
            // DragOver repeats every DragEnter check on each move, so the shown effect follows the
            // same rules; file drops are opened again on each event.
            if (_projectService.CanEditProject() == false)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (_pitchSection == null && _timbre == null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (_tailEditorIsPlaying == true)
            {
                return;
            }
            if (_icSeries is IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (demoSetting.Type == ProjectType.Lite)
                {
                    if (_timbre is not null)
                    {
                        return;
                    }
                }
            }
            try
            {
                EnvFile envFile = e.Data.GetData(typeof(EnvFile)) as EnvFile;
                if (envFile == null)
                {
                    // Same source handling as DragEnter: an in-app EnvFile first, else a single
                    // dropped path.
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // 只允许拖动一个文件的情况
                    if (files != null && files.Length == 1)
                    {
                        string tmpFilePath = files[0];
                        // Only .ev1 paths are opened; any other single file leaves envFile null
                        // and is refused below.
                        if (tmpFilePath.ToLower().EndsWith(".ev1") == true)
                        {
                            if (AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(tmpFilePath)) == false)
                            {
                                e.Effects = DragDropEffects.None;
                                e.Handled = true;
                                return;
                            }
                            // A null result from opening the file leads to the None effect below.
                            envFile = _projectService.OpenEnvFileEx(tmpFilePath);
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;
                        return;
                    }
                }
                if (envFile != null)
                {
                    if (envFile.FilePath.ToLower().EndsWith(".ev1"))
                    {
                        // Accepted drags show the Copy effect.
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
            catch (Exception ex)
            {
                // An exception ends the handler, keeping whatever Effects was already set.
                string trace = ex.Message;
            }
        }

        /// <summary>
        /// 拖拽释放
        /// </summary>
        private void ExecuteEditTailAreaDrop(DragEventArgs e)
        {
            // Drop repeats the enter/over checks but, unlike them, reports each file failure to
            // the user with a message box.
            if (_projectService.CanEditProject() == false)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Without a pitch section or timbre the drop returns silently, without setting
            // Effects.
            if (_pitchSection == null && _timbre == null)
            {
                return;
            }
            if (_tailEditorIsPlaying == true)
            {
                return;
            }

            if (_icSeries is IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (demoSetting.Type == ProjectType.Lite)
                {
                    if (_timbre is not null)
                    {
                        return;
                    }
                }
            }
            try
            {
                // fromResourceExp records where the envelope came from: true for an EnvFile in the
                // drag data, false for a dropped path, which decides whether the file must first
                // be added to the project.
                bool fromResourceExp = true;
                EnvFile envFile = e.Data.GetData(typeof(EnvFile)) as EnvFile;
                if (envFile == null)
                {
                    fromResourceExp = false;
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // 只允许拖动一个文件的情况
                    if (files != null && files.Length == 1)
                    {
                        string tmpFilePath = files[0];
                        if (tmpFilePath.ToLower().EndsWith(".ev1") == true)
                        {
                            // A name failing CheckSubpatchWavFileName is reported and nothing is
                            // imported.
                            if (AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(tmpFilePath)) == false)
                            {
                                MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI 4.60", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return;
                            }

                            string tmpFileName = Path.GetFileName(tmpFilePath);
                            // A file whose name the project already holds is refused, and the
                            // message names the file.
                            if (_projectService.ContainsEv1(tmpFileName) == true)
                            {
                                string[] tmpArgs = { tmpFileName };
                                string message = MessageService.GetMessage(1002, tmpArgs);
                                _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return;
                            }

                            // An unreadable file is reported with its name and nothing is
                            // imported.
                            envFile = _projectService.OpenEnvFileEx(tmpFilePath);
                            if (envFile == null)
                            {
                                string[] tmpArgs = { tmpFileName, "Q-MIDI" };
                                string message = MessageService.GetMessage(2018, tmpArgs);
                                _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return;
                            }
                        }
                    }
                    else
                    {
                        // A file-drop list with zero or several entries is ignored without a
                        // message.
                        return;
                    }
                }
                if (envFile != null)
                {
                    // A non-.ev1 path, from either source, ends the drop silently.
                    if (envFile.FilePath.ToLower().EndsWith(".ev1") == false)
                    {
                        return;
                    }

                    // 这种情况需要把它先添加到 SubpatchWav 文件夹下，然后再进行处理
                    if (fromResourceExp == false)
                    {
                        // A dropped path is first added to the project with AddEv1; a failure
                        // aborts before any node is touched.
                        if (_projectService.AddEv1(new string[] { envFile.FilePath }, out List<string> dummyFinalResults3) == false)
                        {
                            string[] tmpArgs = { Path.GetFileName(envFile.FilePath), "Q-MIDI" };
                            string message = MessageService.GetMessage(2018, tmpArgs);
                            _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return;
                        }
                    }

                    // 导入 ev1 文件
                    TailEditorImportEnvFile(envFile);
                    // The import is reported as a content change only after the nodes have been
                    // rebuilt.
                    _communicatingService.ReportContentChanged();
                }
            }
            catch (Exception ex)
            {
                string trace = ex.Message;
                // Any exception during the drop shows a single general message, whatever step
                // threw.
                MessageBox.Show(MessageService.GetMessage(50), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }

        /// <summary>
        /// 清除所有采样幅度点命令
        /// </summary>
        private void ExecuteTailEditorClearAllAmplitudeNodes()
        {
            // Resets the envelope to a flat line at 100% from the first to the last sample;
            // playing or a blocked NY5Plus Lite project prevents it.
            if (_tailEditorIsPlaying == true)
            {
                return;
            }
            if (_icSeries is IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (demoSetting.Type == ProjectType.Lite)
                {
                    if (_timbre is not null)
                    {
                        return;
                    }
                }
            }

            // Nothing happens unless both the node list and a wave exist.
            if (_tailEditorAmplitudeNodes != null && _wavFile != null)
            {
                _tailEditorAmplitudeNodes.Clear();
                // Both nodes share the sample value for 100%, so the envelope leaves the wave's
                // amplitude as it is.
                int value1 = WavUtility.PercentageToSampleValue(100.0);
                INode node1 = new LineNode(0, value1);
                // The tail node sits on the last sample index, SampleDataLength / 2 - 1.
                INode node2 = new LineNode(_wavFile.SampleDataLength / 2 - 1, value1);
                _tailEditorAmplitudeNodes.Add(node1);
                _tailEditorAmplitudeNodes.Add(node2);
                // The pencil canvas is rebuilt because the set of node ellipses changed, then
                // samples before polylines.
                GenerateEditTailAreaPencilModeCanvas();
                GenerateTailEditorSynthesizeSamples();
                GenerateEditTailAreaWavPolylines();

                // IsSync is set to false before ExecuteSynchroize is called.
                IsSync = false;
                ExecuteSynchroize();

                // The reset is reported as a content change last, after the views and
                // synchronization are done.
                _communicatingService.ReportContentChanged();
            }
        }

        /// <summary>
        /// 显示采样幅度点列表
        /// </summary>
        private void ExecuteTailEditorNodeList()
        {
            // Opens the node list dialog; this command has the NY5Plus Lite guard but not the
            // playing guard the other edit commands have.
            if (_icSeries is IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (demoSetting.Type == ProjectType.Lite)
                {
                    if (_timbre is not null)
                    {
                        return;
                    }
                }
            }
            // A null result means the dialog was cancelled and the envelope stays as it was.
            List<INode> value1 = _dialogService.EditAmplitudeNodeList(_tailEditorAmplitudeNodes, _wavFile.SampleRate, _wavFile.Samples.Count, 200);
            if (value1 != null)
            {
                _tailEditorAmplitudeNodes.Clear();
                foreach (INode tmpNode in value1)
                {
                    // Each returned node is converted from milliseconds to a sample index and from
                    // percent to a sample value.
                    long x = WavUtility.MsToSampleIndex(tmpNode.Abscissa, _wavFile.SampleRate);
                    int y = WavUtility.PercentageToSampleValue(tmpNode.Ordinate);
                    // The sample index is clamped into 0..Count-1, so a node past the end lands on
                    // the last sample.
                    if (x < 0)
                    {
                        x = 0;
                    }
                    else if (x >= _wavFile.Samples.Count)
                    {
                        x = _wavFile.Samples.Count - 1;
                    }

                    // The sample value is clamped into 0..65534.
                    if (y < 0)
                    {
                        y = 0;
                    }
                    else if (y > 65534)
                    {
                        y = 65534;
                    }

                    // Every node is rebuilt as a LineNode, whatever type the dialog returned.
                    var tmpLineNode = new LineNode { Abscissa = x, Ordinate = y };
                    _tailEditorAmplitudeNodes.Add(tmpLineNode);
                }

                // Both the tail editor and the synthesize editor views are regenerated, samples
                // before their drawing.
                GenerateTailEditorSynthesizeSamples();
                GenerateEditTailAreaContent();
                GenerateSynthesizeEditorOriginalSamples();
                GenerateSynthesizeEditorSynthesizeSamples();
                GenerateEditWavAreaContent();
            }
        }

        /// <summary>
        /// 播放命令执行方法
        /// </summary>
        private void ExecuteTailEditorPlay(Line progressLine)
        {
            // Any earlier playback is stopped first, so only one player runs at a time.
            ExecuteTailEditorStop();

            // 采样幅度包络线
            if (Mouse.LeftButton == MouseButtonState.Pressed && _tailEditorMode == EditMode.Pencil)
            {
                // While the left button is down in pencil mode with an ellipse selected, playback
                // does not start.
                if (_editTailAreaSelectAmplitudeEllipse != null)
                {
                    return;
                }
            }

            // With no synthesized samples there is nothing to play.
            if (_tailEditorSynthesizeSamples == null)
            {
                return;
            }
            else
            {
                if (_tailEditorSynthesizeSamples.Count <= 0)
                {
                    return;
                }
            }
            if (_wavFile != null)
            {
                int[] targetSamples = null;
                // Pencil mode plays the whole synthesized buffer; select mode plays either the
                // selection or, without one, from the current sample index to the end.
                if (_tailEditorMode == EditMode.Pencil)
                {
                    targetSamples = new int[_tailEditorSynthesizeSamples.Count];
                    _tailEditorSynthesizeSamples.CopyTo(0, targetSamples, 0, _tailEditorSynthesizeSamples.Count);
                }
                else
                {
                    if (_tailEditorSelectedSampleRange == null)
                    {
                        // When the current index is at or past the end, targetSamples stays null
                        // and nothing plays.
                        if (_tailEditorSynthesizeSamples.Count - _tailEditorCurrentSampleIndex > 0)
                        {
                            long value1 = _tailEditorSynthesizeSamples.Count - _tailEditorCurrentSampleIndex;
                            targetSamples = new int[value1];
                            _tailEditorSynthesizeSamples.CopyTo((int)_tailEditorCurrentSampleIndex, targetSamples, 0, (int)value1);
                        }
                    }
                    else
                    {
                        // The selection is normalized and inclusive: Start 800 and End 200 give
                        // 200..800, 601 samples.
                        long selectedSampleRangeStart = Math.Min(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
                        long selectedSampleRangeEnd = Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
                        long selectedSampleNum = selectedSampleRangeEnd - selectedSampleRangeStart + 1;
                        targetSamples = new int[selectedSampleNum];
                        _tailEditorSynthesizeSamples.CopyTo((Int32)selectedSampleRangeStart, targetSamples, 0, (Int32)selectedSampleNum);
                    }
                }
                // The copied samples are wrapped in a list for the playback providers.
                if (targetSamples != null)
                {
                    var targetSampleList = new List<Int32>();
                    targetSampleList.AddRange(targetSamples);
                    try
                    {
                        // The progress line is shown before any audio starts.
                        TailEditorShowPlayLine(progressLine);
                        // Sample rates from 4000 to 44100 inclusive play through NAudio WaveOut;
                        // any other rate goes through a temporary WAV file.
                        if (4000 <= _wavFile.SampleRate && _wavFile.SampleRate <= 44100)
                        {
                            WaveProvider16 playWaveProvider16 = null;
                            // The loop flag chooses a provider that repeats the samples or one
                            // that plays them once.
                            if (_tailEditorIsLoop)
                            {
                                playWaveProvider16 = new LoopPlayWaveProvider(targetSampleList);
                            }
                            else
                            {
                                playWaveProvider16 = new SinglePlayWaveProvider(targetSampleList);
                            }
                            // Output is mono at the wave's own sample rate.
                            playWaveProvider16.SetWaveFormat(_wavFile.SampleRate, 1);
                            _tailEditorVoiceOutputDevice = new WaveOut();
                            // When WaveOut stops, by itself or otherwise, TailEditorStopPlayer
                            // runs.
                            _tailEditorVoiceOutputDevice.PlaybackStopped += new EventHandler<StoppedEventArgs>(delegate (Object o, StoppedEventArgs e) { TailEditorStopPlayer(); });
                            // Output volume is set to half.
                            _tailEditorVoiceOutputDevice.Volume = 0.5f;
                            _tailEditorVoiceOutputDevice.Init(playWaveProvider16);
                            _tailEditorVoiceOutputDevice.Play();
                        }
                        else
                        {
                            // 短波形播放
                            // 从 targetSampleList 中的数据生成WAV格式的数据
                            short[] data = new short[targetSampleList.Count];
                            // Each int is cast to short; in an unchecked context a value outside
                            // -32768..32767 keeps only its low 16 bits.
                            for (int i = 0; i < data.Length; i++)
                            {
                                data[i] = (short)targetSampleList[i];
                            }

                            Nyquest.Audio.Core.WavFile envWavFile = new Nyquest.Audio.Core.WavFile(_wavFile.SampleRate, data, null);
                            // The temporary file is named after the wave with "_Env.wav" appended,
                            // e.g. "voice.wav" gives "voice_Env.wav".
                            string fileName = Path.GetFileNameWithoutExtension(_wavFile.FilePath);
                            fileName += "_Env.wav";
                            // A new random directory under the temp path holds the file, so each
                            // playback writes to its own folder.
                            string tmpWavFileAsStream = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                            if (!Directory.Exists(tmpWavFileAsStream))
                            {
                                Directory.CreateDirectory(tmpWavFileAsStream);
                            }
                            // The path is kept in _tailPlayerTmpFile so that MediaEnded can delete
                            // the file and its folder.
                            _tailPlayerTmpFile = Path.Combine(tmpWavFileAsStream, fileName);
                            // A player is created only when the WAV file was written.
                            if (envWavFile.ToWaveFile(_tailPlayerTmpFile) == true)
                            {
                                _tailPlayer = new MediaPlayer();
                                _tailPlayer.MediaEnded += _tailPlayer_MediaEnded;
                                _tailPlayer.Open(new Uri(_tailPlayerTmpFile));
                                _tailPlayer.Play();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure stops playback, writes the message to the log and shows an
                        // error box.
                        ExecuteTailEditorStop();
                        AppUtility.CreateLogFile(ex.Message);
                        MessageBox.Show(MessageService.GetMessage(19), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
        }

        /// <summary>
        /// In loop mode the player is rewound and restarted; otherwise it is closed, unsubscribed,
        /// cleared and its temporary file and folder deleted.
        /// </summary>
        private void _tailPlayer_MediaEnded(object sender, EventArgs e)
        {
            // A player already cleared means there is nothing left to restart or clean up.
            if (_tailPlayer == null)
            {
                return;
            }
            if (_tailEditorIsLoop)
            {
                _tailPlayer.Stop();
                _tailPlayer.Play();
            }
            else
            {
                _tailPlayer.Stop();
                _tailPlayer.Close();
                _tailPlayer.MediaEnded -= _tailPlayer_MediaEnded;
                _tailPlayer = null;
                try
                {
                    // There is a 100 ms wait after closing the player before the file is deleted.
                    Thread.Sleep(100);

                    if (File.Exists(_tailPlayerTmpFile))
                    {
                        File.Delete(_tailPlayerTmpFile);
                    }

                    string fileDirectory = Path.GetDirectoryName(_tailPlayerTmpFile);
                    if (Directory.Exists(fileDirectory))
                    {
                        // Directory.Delete without the recursive flag throws if the folder is not
                        // empty; the catch below absorbs that.
                        Directory.Delete(fileDirectory);
                    }

                    // The path is emptied only after both deletes succeed.
                    _tailPlayerTmpFile = string.Empty;
                }
                catch (Exception ex)
                {
                    string trace = ex.Message;
                }
            }
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        private void ExecuteTailEditorStop()
        {
            // The player is stopped before the playing flag is cleared.
            TailEditorStopPlayer();
            _tailEditorIsPlaying = false;
        }

        /// <summary>
        /// 导入 Envx 文件
        /// </summary>
        private void TailEditorImportEnvFile(EnvFile envFile)
        {
            // 首先清除所有采样幅度点列表
            _tailEditorAmplitudeNodes.Clear();
            // Node abscissas convert from milliseconds to sample indexes and ordinates from
            // percent to sample values at the wave's sample rate.
            foreach (INode node in envFile.EnvNodes)
            {
                long x = WavUtility.MsToSampleIndex(node.Abscissa, _wavFile.SampleRate);
                int y = WavUtility.PercentageToSampleValue(node.Ordinate);
                _tailEditorAmplitudeNodes.Add(new LineNode(x, y));
            }
            // A node within one sample of a loop boundary is snapped onto it; e.g. loop start 5000
            // moves a node at 4999 or 5001 to 5000. The start boundary is tested first.
            if (_tailEditorLoopRange != null)
            {
                long loopRangeStart = _tailEditorLoopRange.Start;
                long loopRangeEnd = _tailEditorLoopRange.End;
                foreach (INode node in _tailEditorAmplitudeNodes)
                {
                    if ((loopRangeStart - 1) <= node.Abscissa && node.Abscissa <= (loopRangeStart + 1))
                    {
                        node.Abscissa = loopRangeStart;
                    }
                    else if ((loopRangeEnd - 1) <= node.Abscissa && node.Abscissa <= (loopRangeEnd + 1))
                    {
                        node.Abscissa = loopRangeEnd;
                    }
                }
            }
            // Relies on the envelope having at least one node, since the last one is read
            // directly.
            INode envTailNode = _tailEditorAmplitudeNodes[_tailEditorAmplitudeNodes.Count - 1];
            long waveSampleNum = _wavFile.SampleDataLength / 2;   // 获取波形长度
            // A tail past the wave is cut back and ended at the last sample; a tail before the
            // last sample gets a new end node; a tail exactly on the last sample is kept as it is.
            if (envTailNode.Abscissa >= _wavFile.Samples.Count)
            {
                // 删掉多余的采样幅度点
                for (int i = (_tailEditorAmplitudeNodes.Count - 1); i >= 0; i--)
                {
                    // Walking backwards, the first node at or before the last sample index is
                    // where the envelope is cut.
                    INode amplitudeNode = _tailEditorAmplitudeNodes[i];
                    if (amplitudeNode.Abscissa <= waveSampleNum - 1)
                    {
                        INode newAmplitudeNode = null;
                        // A node strictly before the end is followed by an interpolated node on
                        // the last sample. Example: node at 900 value 1000, next at 1100 value
                        // 3000, 1000 samples: 1000 + 2000 * 99 / 200 + 0.5 = 1990.5, giving 1990.
                        if (amplitudeNode.Abscissa < waveSampleNum - 1)
                        {
                            INode nextAmplitudeNode = _tailEditorAmplitudeNodes[i + 1];
                            int targetSampleValue = (int)(amplitudeNode.Ordinate + (nextAmplitudeNode.Ordinate - amplitudeNode.Ordinate) * (waveSampleNum - 1 - amplitudeNode.Abscissa) / (nextAmplitudeNode.Abscissa - amplitudeNode.Abscissa) + 0.5);
                            // The interpolated value is clamped between 0 and the sample value for
                            // 200%.
                            if (targetSampleValue > WavUtility.PercentageToSampleValue(200.0))
                            {
                                targetSampleValue = WavUtility.PercentageToSampleValue(200.0);
                            }
                            else if (targetSampleValue < 0)
                            {
                                targetSampleValue = 0;
                            }
                            newAmplitudeNode = new LineNode(waveSampleNum - 1, targetSampleValue);
                        }
                        // Every node after the cut is removed; the interpolated node, if any, then
                        // becomes the tail.
                        _tailEditorAmplitudeNodes.RemoveRange(i + 1, _tailEditorAmplitudeNodes.Count - i - 1);
                        if (newAmplitudeNode != null)
                        {
                            _tailEditorAmplitudeNodes.Add(newAmplitudeNode);
                        }
                        // Only the first node found from the end is used.
                        break;
                    }
                }
            }
            else if (envTailNode.Abscissa < waveSampleNum - 1)
            {
                // The tail is extended flat to the last sample, and an old tail within two samples
                // is replaced: with last index 999, a tail at 998 is replaced, while a tail at 500
                // stays and a node at 999 is added.
                INode tmpNode = new LineNode(waveSampleNum - 1, envTailNode.Ordinate);
                if (tmpNode.Abscissa - envTailNode.Abscissa <= 2)
                {
                    _tailEditorAmplitudeNodes.RemoveAt(_tailEditorAmplitudeNodes.Count - 1);
                }
                _tailEditorAmplitudeNodes.Add(tmpNode);
            }

            // The canvas, samples and polylines are rebuilt in that order, then synchronized.
            GenerateEditTailAreaPencilModeCanvas();
            GenerateTailEditorSynthesizeSamples();
            GenerateEditTailAreaWavPolylines();

            ExecuteSynchroize();
        }

        /// <summary>
        /// 导入 ev1 文件
        /// </summary>
        private void ExecuteTailEditorImport()
        {
            // Imports an .ev1 chosen in a dialog; playing or a blocked NY5Plus Lite project
            // prevents it.
            if (_tailEditorIsPlaying == true)
            {
                return;
            }
            if (_icSeries is IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (demoSetting.Type == ProjectType.Lite)
                {
                    if (_timbre is not null)
                    {
                        return;
                    }
                }
            }
            string initialDir = _projectService.GetProjectDirectory();
            string selectedFilePath = _dialogService.ImportEv1(initialDir);
            // An empty path means the dialog was cancelled.
            if (selectedFilePath != string.Empty)
            {
                // A name failing CheckSubpatchWavFileName is reported and nothing is opened.
                if (AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(selectedFilePath)) == false)
                {
                    MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI 4.60", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                try
                {
                    // An unreadable file is reported with its name; unlike the drop path, the
                    // chosen file is not added with AddEv1 first.
                    EnvFile envFile = _projectService.OpenEnvFileEx(selectedFilePath);
                    if (envFile == null)
                    {
                        string[] tmpArgs = { Path.GetFileName(selectedFilePath), "Q-MIDI" };
                        string message = MessageService.GetMessage(2018, tmpArgs);
                        _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    // The import is reported as a content change only after the nodes have been
                    // rebuilt.
                    TailEditorImportEnvFile(envFile);
                    _communicatingService.ReportContentChanged();
                }
                catch (Exception ex)
                {
                    string trace = ex.Message;
                    // Any exception during the import shows a single general message.
                    MessageBox.Show(MessageService.GetMessage(50), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// 导出 ev1 文件
        /// </summary>
        private void ExecuteTailEditorExport()
        {
            // Exports the envelope to an .ev1 file; playing or a blocked NY5Plus Lite project
            // prevents it.
            if (_tailEditorIsPlaying == true)
            {
                return;
            }
            if (_icSeries is IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting demoSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (demoSetting.Type == ProjectType.Lite)
                {
                    if (_timbre is not null)
                    {
                        return;
                    }
                }
            }
            string initialDir = _projectService.GetProjectDirectory();
            string selectedFilePath = _dialogService.ExportEv1(initialDir);
            if (selectedFilePath != string.Empty)
            {
                // A name failing CheckSubpatchWavFileName is reported and nothing is written.
                if (AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(selectedFilePath)) == false)
                {
                    MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI 4.60", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                try
                {
                    // Nodes are converted back to milliseconds and percent, the reverse of the
                    // import conversion.
                    List<INode> targetNodes = new List<INode>();
                    foreach (INode tmpNode in _tailEditorAmplitudeNodes)
                    {
                        double x = SampleIndexToMs(tmpNode.Abscissa);
                        double y = WavUtility.SampleValueToPercentage(tmpNode.Ordinate);
                        // Percentages are rounded half away from zero, e.g. 37.5 gives 38, then
                        // clamped into 0..200.
                        if (y % 1 != 0)
                        {
                            // 采样幅度的百分比数值是整数
                            y = Math.Round(y, MidpointRounding.AwayFromZero);
                        }
                        if (y < 0)
                        {
                            y = 0;
                        }
                        else if (y > 200)
                        {
                            y = 200;
                        }

                        INode targetNode = null;
                        // The node type is kept: curve nodes stay curves and every other node is
                        // written as a line.
                        if (tmpNode is CurveNode)
                        {
                            targetNode = new CurveNode(x, y);
                        }
                        else
                        {
                            targetNode = new LineNode(x, y);
                        }
                        if (targetNode != null)
                        {
                            targetNodes.Add(targetNode);
                        }
                    }
                    // The null last argument is passed as it stands.
                    _projectService.ExportAdsrEnvFile(selectedFilePath, _wavFile, targetNodes, null);
                }
                catch (Exception ex)
                {
                    // Any exception during the export shows a single failure message.
                    string trace = ex.Message;
                    string message = MessageService.GetMessage(30);
                    _dialogService.ShowMessageBox(message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        /// <summary>
        /// 全选
        /// </summary>
        private void ExecuteTailEditorSelectAll()
        {
            // Selects every sample from 0 to Count-1 and refreshes the editor information; without
            // a wave nothing happens.
            if (_wavFile != null)
            {
                _tailEditorSelectedSampleRange = new Range(0, _wavFile.Samples.Count - 1);
                GenerateEditTailAreaSelectModeCanvas();
                RefreshTailEditorInformation();
            }
        }

        /// <summary>
        /// 横向调整
        /// </summary>
        /// <param name="sampleIndex">参考点采样序号</param>
        /// <param name="zoomLevels">缩放级数</param>
        private void TailEditorZoomInOutHorizontally(long sampleIndex, int zoomLevels)
        {

            // 获取当前参考点的坐标像素值
            double curSampleIndexPosX = TailEditorSampleIndexToPosX(sampleIndex);

            // A ratio at or below 1 is forced to exactly 1 before zooming.
            if (_tailEditorHRulerProperties.Ratio <= 1.0)
            {
                // 比较异常的状态
                _tailEditorHRulerProperties.Ratio = 1.0;
            }

            // 获取指定缩放后的比例因子
            double newHRulerRatio = 1.0;
            // Zooming in stops when one sample already spans more than maximumSampleInterval
            // pixels at the ruler's start value.
            if (zoomLevels > 0)
            {
                int checkSampleIndex = (int)_tailEditorHRulerProperties.StartValue;
                double checkSampleIndexPosX = TailEditorSampleIndexToPosX(checkSampleIndex);
                if (TailEditorSampleIndexToPosX(checkSampleIndex + 1) - checkSampleIndexPosX > maximumSampleInterval)
                {
                    return;
                }

                if (_tailEditorHRulerProperties.Ratio != 1.0)
                {
                    // A ratio off the ZoomRatio grid is first rounded up to the next multiple,
                    // which uses one zoom level; e.g. ZoomRatio 2 and Ratio 5 give 6.
                    if (_tailEditorHRulerProperties.Ratio % _tailEditorHRulerProperties.ZoomRatio != 0.0)    // 精度处理
                    {
                        _tailEditorHRulerProperties.Ratio = ((int)(_tailEditorHRulerProperties.Ratio / _tailEditorHRulerProperties.ZoomRatio) + 1) * _tailEditorHRulerProperties.ZoomRatio;
                        zoomLevels--;
                    }
                }
                // Each remaining level multiplies by ZoomRatio: Ratio 4, ZoomRatio 2 and two
                // levels give 16.
                newHRulerRatio = _tailEditorHRulerProperties.Ratio * Math.Pow(_tailEditorHRulerProperties.ZoomRatio, zoomLevels);
            }
            else
            {
                // At ratio 1 the view cannot zoom out further.
                if (_tailEditorHRulerProperties.Ratio <= 1.0)
                {
                    return;
                }

                if (_tailEditorHRulerProperties.Ratio != 1.0)
                {
                    // A ratio off the grid is rounded down to a multiple of ZoomRatio, using one
                    // zoom-out level; e.g. Ratio 5 and ZoomRatio 2 give 4.
                    if (_tailEditorHRulerProperties.Ratio % _tailEditorHRulerProperties.ZoomRatio != 0.0)
                    {
                        _tailEditorHRulerProperties.Ratio = (int)(_tailEditorHRulerProperties.Ratio / _tailEditorHRulerProperties.ZoomRatio) * _tailEditorHRulerProperties.ZoomRatio;
                        zoomLevels++;
                    }
                }
                double tmpRatio = 1 / _tailEditorHRulerProperties.ZoomRatio;
                // With negative zoomLevels this divides by ZoomRatio once per level: Ratio 8,
                // ZoomRatio 2 and -2 levels give 2.
                newHRulerRatio = _tailEditorHRulerProperties.Ratio * Math.Pow(tmpRatio, -1 * zoomLevels);
            }

            // 计算新的起始偏移
            double newStartOffset = 0;
            // The start is chosen so the reference sample stays at the same pixel after zooming.
            double offsetDevIndex = 0;
            // At ratio 1 or less the whole wave shows from sample 0.
            if (newHRulerRatio <= 1.0)
            {
                newHRulerRatio = 1.0;
                offsetDevIndex = 0;
            }
            else
            {
                // 代调整的单位比例尺
                double unitScalePerRatio = _tailEditorHRulerProperties.PixelPerScale * newHRulerRatio;
                // 待调整的比例尺数量
                double offsetScaleNum = (curSampleIndexPosX - _tailEditorHRulerProperties.StartOffset) / unitScalePerRatio;
                // 转换为采样序号上的偏移
                offsetDevIndex = offsetScaleNum * _tailEditorHRulerProperties.ValuePerScale;
                // 调整后的采样序号
                newStartOffset = sampleIndex - offsetDevIndex;

            }

            // 计算新的可视采样序号范围
            double visibleAbscissaRange = (_editTailAreaSize.Width - 13) / (_tailEditorHRulerProperties.PixelPerScale * newHRulerRatio) * _tailEditorHRulerProperties.ValuePerScale;

            // 更新参数
            _tailEditorHRulerProperties.Ratio = newHRulerRatio;
            // The start is kept so the view does not run past the last sample; the lower bound is
            // applied last, so a view wider than the wave starts at 0.
            if (newStartOffset > (_wavFile.Samples.Count - visibleAbscissaRange))
            {
                newStartOffset = _wavFile.Samples.Count - visibleAbscissaRange;
            }
            if (newStartOffset < 0)
            {
                newStartOffset = 0;
            }
            // The new start is stored before the ruler and content are rebuilt from it.
            _tailEditorHRulerProperties.StartValue = newStartOffset;

            // 更新可视画布
            GenerateTailEditorHRulerContent();
            // The ruler is regenerated first, then the area content.
            GenerateEditTailAreaContent();

            // 调整横向水平滚动条
            _tailEditorHScrollbarValue = _tailEditorHRulerProperties.StartValue;
            // The scrollbar viewport spans the visible samples and its value follows the ruler
            // start.
            _tailEditorHScrollbarViewportSize = visibleAbscissaRange;
            // At ratio 1 the minimum is set to the ruler maximum, otherwise to 0; the maximum is
            // the ruler maximum less the visible span.
            if (_tailEditorHRulerProperties.Ratio == 1)
            {
                _tailEditorHScrollbarMinimum = _tailEditorHRulerProperties.Maximum;
            }
            else
            {
                _tailEditorHScrollbarMinimum = 0;
            }
            _tailEditorHScrollbarMaximum = _tailEditorHRulerProperties.Maximum - visibleAbscissaRange;
            GenerateTailEditorHScrollbarContent();

            // The two zoom-availability properties are raised so their bound commands update for
            // the new ratio.
            RaisePropertyChanged("TailEditorCanZoomInHorizontally");
            RaisePropertyChanged("TailEditorCanZoomOutHorizontally");
        }
    }
}
