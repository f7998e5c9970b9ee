/*
 * Handles drag-and-drop of envelope files onto the instrument editor's wave edit area, and presses
 * on the envelope marks drawn over it. On a drop, an NY5Plus Lite project accepts a .ent5
 * envelope: its nodes replace the amplitude nodes, the attack/decay, sustain and release ranges
 * are cleared, and the sample count and stored time may grow. Otherwise a .ev2 envelope is opened,
 * registered with the project service and imported. DragEnter and DragOver repeat the drop's
 * editability and playing checks to choose the copy or none effect. A mouse press selects the mark
 * polygon under the pointer, records how far it may move in _nodeAbscissaMin and _nodeAbscissaMax,
 * and captures the mouse.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Nyquest.Audio;
using Nyquest.SpiEncoder.Domain;
using Nyquest.Tools;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.View;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Drop handler for the edit area. It runs the same gates as drag-enter, then checks the
        /// file names, then tries the .ent5 path before the .ev2 path. Each failure ends the drop
        /// with a message and leaves the nodes unchanged.
        /// </summary>
        private void ExecuteEditWavAreaDrop(DragEventArgs e)
        {
            // A project that cannot be edited refuses the drop outright, marking the event handled
            // so no other handler acts on it.
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // With neither a pitch section nor a timbre loaded there is nothing to attach an
            // envelope to, so the drop is ignored silently.
            if (_pitchSection == null && _timbre == null)
            {
                return;
            }

            // 编辑器正在播放时合成音不可改变。
            if (_synthesizeEditorIsPlaying)
            {
                return;
            }

            // Only file-list drops are name-checked here, and an empty list skips the check.
            // Object payloads such as an AdsrEnvFile or EnvFile pass straight on.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] strs && strs.Length > 0)
            {
                var fileValidaity = true;
                // The flag is overwritten for each name and the loop stops at the first bad one.
                // One invalid name among several files therefore rejects the whole drop.
                foreach (var item in strs)
                {
                    fileValidaity = AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(item));
                    if (!fileValidaity)
                    {
                        break;
                    }
                }
                if (!fileValidaity)
                {
                    MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI 4.60", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // EditWavAreaCanDragDrop is the same test drag-enter and drag-over use for the cursor
            // effect, so a drop the cursor refused is also ignored here.
            if (EditWavAreaCanDragDrop(e))
            {
                // 导入 adsrenv 文件
                if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    // The envelope may arrive as an AdsrEnvFile object in the drag data. Only when
                    // it does not is a single dropped file path considered instead.
                    var adsrEnvFile = (AdsrEnvFile)e.Data.GetData(typeof(AdsrEnvFile));
                    if (adsrEnvFile == null && e.Data.GetData(DataFormats.FileDrop) is string[] fileNames && fileNames.Length == 1)
                    {
                        var filePath = fileNames[0];
                        // The extension test is case-insensitive because the path is lower-cased
                        // first, so ".ENT5" is accepted as well.
                        if (filePath.ToLower().EndsWith(".ent5"))
                        {
                            IdbFile idbFile = _projectService.GetCurrentIdbFile();
                            var fileName = Path.GetFileName(filePath).ToLower();
                            var existed = false;
                            // Duplicate check against the envelopes already in the current IDB
                            // file, comparing file names only and ignoring case. A file from
                            // another folder with the same name is still refused.
                            foreach (var item in idbFile.EnvFiles)
                            {
                                if (Path.GetFileName(item.FilePath).ToLower() == fileName)
                                {
                                    existed = true;
                                    break;
                                }
                            }
                            if (existed)
                            {
                                var parameters = new string[] { Path.GetFileName(filePath) };
                                // Unlike the .ev2 duplicate, this error goes to the communicating
                                // service's message list instead of a modal dialog.
                                var messageItem = MessageService.GetMessage(1002, MessageType.Error, parameters);
                                var messageItems = new List<Message> { messageItem };
                                _communicatingService.ReportMessages(messageItems);
                                return;
                            }

                            // If opening fails, adsrEnvFile stays null. The .ent5 branch below is
                            // then skipped and control falls through to the .ev2 checks, which
                            // ignore a .ent5 path.
                            adsrEnvFile = _projectService.OpenAdsrEnvFile(filePath);
                            if (adsrEnvFile != null)
                            {
                                var list = new List<AdsrEnvFile> { adsrEnvFile };
                                _projectService.AddAdsrEnvFiles(list);
                            }
                        }
                    }

                    // Applies both a freshly opened file and an AdsrEnvFile object taken from the
                    // drag data. A dragged object whose path does not end in .ent5 falls through
                    // to the .ev2 handling.
                    if (adsrEnvFile != null && adsrEnvFile.FilePath.ToLower().EndsWith(".ent5"))
                    {
                        // The ranges are cleared in the fields and through their setters, because
                        // they were defined over the old node abscissas, which the loaded envelope
                        // replaces.
                        _synthesizeEditorAttackDecayRange = null;
                        _synthesizeEditorSustainRange = null;
                        _synthesizeEditorReleaseRange = null;
                        SetAttackDecayRange(null);
                        SetSustainRange(null);
                        SetReleaseRange(null);

                        _synthesizeEditorAmplitudeNodes.Clear();
                        foreach (var node in adsrEnvFile.EnvNodes)
                        {
                            // Envelope nodes hold milliseconds and percentages. They are converted
                            // to sample indices at the loaded wave's sample rate and to sample
                            // values so they share units with the other amplitude nodes.
                            var abscissa = WavUtility.MsToSampleIndex(node.Abscissa, _wavFile.SampleRate);
                            var ordinate = WavUtility.PercentageToSampleValue(node.Ordinate);
                            var lineNode = new LineNode(abscissa, ordinate);
                            _synthesizeEditorAmplitudeNodes.Add(lineNode);
                        }
                        // The last converted node decides whether the synthesized length must grow
                        // to reach it. A shorter envelope leaves the sample count as it is.
                        var lastNode = _synthesizeEditorAmplitudeNodes[_synthesizeEditorAmplitudeNodes.Count - 1];
                        if (lastNode.Abscissa >= _synthesizeSampleCount)
                        {
                            // Example: a last node at sample 8008 with a sample rate of 16000
                            // gives 500.5 ms, which rounds to 501. A last node at 8001 gives
                            // 500.0625 ms, which becomes 500.
                            _synthesizeSampleCount = (int)lastNode.Abscissa;
                            var totalMS = (double)_synthesizeSampleCount / _wavFile.SampleRate * 1000;
                            // A whole number of milliseconds is kept as is; otherwise adding 0.5
                            // and truncating rounds halves upward.
                            if (totalMS % 1 == 0) { totalMS = (int)totalMS; }
                            else { totalMS = (int)(totalMS + 0.5); }
                            // The new duration goes to the pitch section when there is one, and
                            // only otherwise to the timbre.
                            if (_pitchSection != null) { _pitchSection.SynthesizeWavTime = totalMS; }
                            else if (_timbre != null) { _timbre.SynthesizeWavTime = totalMS; }
                        }

                        // Rebuilds the edit area from the new nodes and sample count: first the
                        // pencil canvas, then the synthesized samples, then the waveform polylines
                        // and the range rectangles.
                        GenerateEditWavAreaPencilModeCanvas();
                        GenerateSynthesizeEditorSynthesizeSamples();
                        GenerateEditWavAreaWavPolylines();
                        GenerateEditWavAreaHeadTailReleaseRectangles();

                        // Only a pitch section records the envelope file. A timbre gets the new
                        // nodes and time but no EnvFile reference.
                        if (_pitchSection != null) _pitchSection.EnvFile = adsrEnvFile;
                        _communicatingService.ReportContentChanged();
                        // Returning here keeps an applied .ent5 envelope from also going through
                        // the .ev2 path below.
                        return;
                    }
                }

                // Reached for every project other than NY5Plus Lite, and for Lite projects when no
                // .ent5 envelope was applied. As above, a dragged EnvFile object takes precedence
                // over a single dropped path.
                var ev2File = (EnvFile)e.Data.GetData(typeof(EnvFile));
                if (ev2File == null && e.Data.GetData(DataFormats.FileDrop) is string[] fileNames2 && fileNames2.Length == 1)
                {
                    var filePath = fileNames2[0];
                    if (filePath.ToLower().EndsWith(".ev2"))
                    {
                        var fileName = Path.GetFileName(filePath);
                        // The duplicate check is by exact file name as given. Unlike the .ent5
                        // check, the name is not lower-cased here.
                        if (_projectService.ContainsEv2(fileName))
                        {
                            var parameters = new string[] { fileName };
                            var messageItem = MessageService.GetMessage(1002, parameters);
                            _dialogService.ShowMessageBox(messageItem, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // A file that cannot be opened stops the drop with an error naming the
                        // file and the application.
                        ev2File = _projectService.OpenEnvFileEx(filePath);
                        if (ev2File == null)
                        {
                            var parameters = new string[] { Path.GetFileName(filePath), "Q-MIDI" };
                            var messageItem = MessageService.GetMessage(2018, parameters);
                            _dialogService.ShowMessageBox(messageItem, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                }

                // Every .ev2 envelope is registered with the project before import, including one
                // that came as an EnvFile object in the drag data. A registration failure stops
                // the drop before the editor changes.
                if (ev2File != null && ev2File.FilePath.ToLower().EndsWith(".ev2"))
                {
                    var list2 = new string[] { ev2File.FilePath };
                    if (!_projectService.AddEv2(list2, out List<string> list3))
                    {
                        var parameters = new string[] { Path.GetFileName(ev2File.FilePath), "Q-MIDI" };
                        var messageItem = MessageService.GetMessage(2018, parameters);
                        _dialogService.ShowMessageBox(messageItem, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The editor nodes change only after registration succeeds, and the change is
                    // then reported so the project is marked as changed.
                    SynthesizeEditorImportAdsrEnvFile(ev2File);
                    _communicatingService.ReportContentChanged();
                }
            }
        }

        /// <summary>
        /// Sets the cursor effect when a drag enters the edit area. It skips the pitch-section and
        /// timbre test and the file-name checks, so a drop shown as Copy can still be refused on
        /// release.
        /// </summary>
        private void ExecuteEditWavAreaDragEnter(DragEventArgs e)
        {
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // 编辑器正在播放时合成音不可改变。
            if (_synthesizeEditorIsPlaying)
            {
                // While playing, the handler returns without touching e.Effects, leaving the
                // effect the event arrived with.
                return;
            }

            if (EditWavAreaCanDragDrop(e))
            {
                // Copy is the only positive effect offered, so the drag source never sees a move.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// WPF raises DragOver repeatedly while the pointer moves over the area, so these checks
        /// run again each time. A change in editability or playback state during the drag updates
        /// the effect.
        /// </summary>
        private void ExecuteEditWavAreaDragOver(DragEventArgs e)
        {
            if (!_projectService.CanEditProject())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // 编辑器正在播放时合成音不可改变。
            if (_synthesizeEditorIsPlaying)
            {
                return;
            }

            if (EditWavAreaCanDragDrop(e))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Variant drop handler limited to .ev2 envelopes. It has no editability gate, no
        /// pitch-section or timbre check and no .ent5 handling. Any exception is caught and shown
        /// with its message.
        /// </summary>
        private void ExecuteEditWavAreaDrop3(DragEventArgs e)
        {
            // 编辑器正在播放时合成音不可改变。
            if (_synthesizeEditorIsPlaying)
            {
                return;
            }

            try
            {
                // bl records whether the EnvFile came as an object in the drag data (true) or was
                // opened from a dropped path (false). It decides below whether registration is
                // needed.
                var bl = true;
                var ev2File = (EnvFile)e.Data.GetData(typeof(EnvFile));
                if (ev2File == null)
                {
                    bl = false;
                    if (e.Data.GetData(DataFormats.FileDrop) is string[] fileNames2 && fileNames2.Length == 1)
                    {
                        var filePath = fileNames2[0];
                        if (filePath.ToLower().EndsWith(".ev2"))
                        {
                            // Only the single dropped .ev2 path is name-checked, before the
                            // duplicate test and before the file is opened.
                            var validality = AppUtility.CheckSubpatchWavFileName(Path.GetFileNameWithoutExtension(filePath));
                            if (!validality)
                            {
                                MessageBox.Show(MessageService.GetMessage(79), "Q-MIDI 4.60", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }

                            var fileName = Path.GetFileName(filePath);
                            if (_projectService.ContainsEv2(fileName))
                            {
                                var parameters = new string[] { fileName };
                                var messageItem = MessageService.GetMessage(1002, parameters);
                                _dialogService.ShowMessageBox(messageItem, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }

                            ev2File = _projectService.OpenEnvFileEx(filePath);
                            if (ev2File == null)
                            {
                                var parameters = new string[] { Path.GetFileName(filePath), "Q-MIDI" };
                                var messageItem = MessageService.GetMessage(2018, parameters);
                                _dialogService.ShowMessageBox(messageItem, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                        }
                    }
                }

                if (ev2File != null)
                {
                    // A dragged EnvFile object whose path is not .ev2 is ignored without a
                    // message.
                    if (!ev2File.FilePath.ToLower().EndsWith(".ev2"))
                    {
                        return;
                    }

                    // Only an envelope opened from a dropped path is registered through AddEv2. An
                    // EnvFile object from the drag data is imported without calling it.
                    if (!bl)
                    {
                        var list2 = new string[] { ev2File.FilePath };
                        if (!_projectService.AddEv2(list2, out List<string> list3))
                        {
                            var parameters = new string[] { Path.GetFileName(ev2File.FilePath), "Q-MIDI" };
                            var messageItem = MessageService.GetMessage(2018, parameters);
                            _dialogService.ShowMessageBox(messageItem, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    SynthesizeEditorImportAdsrEnvFile(ev2File);
                    _communicatingService.ReportContentChanged();
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening, registering or importing ends up here, so the drop
                // reports it instead of letting it escape the handler.
                MessageBox.Show(ex.Message, "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Selects the envelope mark under the pointer on a left press and works out the abscissa
        /// limits for moving it from the neighbouring amplitude nodes. It then captures the mouse
        /// on the mark area.
        /// </summary>
        private void ExecuteSynthesizeEditorEditMarkAreaMouseDown(MouseButtonEventArgs e)
        {
            // 编辑器正在播放时合成音不可改变。
            _editMarkArea = e.Source as UserControl;
            // _editMarkArea is recorded before this check, so it is set even when playback blocks
            // the selection.
            if (_synthesizeEditorIsPlaying)
            {
                return;
            }

            // In an NY5Plus Lite project the marks of a timbre cannot be selected at all.
            if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite && _timbre != null) return;

            // Only a plain left press counts; a press while the middle or right button is still
            // held is ignored.
            if (e.ChangedButton == MouseButton.Left && e.MiddleButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
            {
                // Walks the mark canvas children and acts on the first polygon under the mouse.
                // The mark it is is known only from its Name, compared with the four mark names.
                foreach (UIElement ele in _synthesizeEditorEditMarkCanvas.Children)
                {
                    if (ele is Polygon && ele.IsMouseOver)
                    {
                        var polygon = ele as Polygon;
                        var polygonName = polygon.Name;
                        switch (_synthesizeEditorSynthesizeMode)
                        {
                            // Head-and-tail and tail-only modes allow all four marks. A polygon
                            // with any other name clears the selection, but the mouse is still
                            // captured below.
                            case SynthesizeMode.HeadAndTail:
                            case SynthesizeMode.TailOnly:
                                {
                                    if (polygonName == _sustainStartMarkName || polygonName == _sustainEndMarkName || polygonName == _releaseStartMarkName || polygonName == _releaseEndMarkName)
                                    {
                                        _synthesizeEditorSelectedPolygon = polygon;
                                    }
                                    else
                                    {
                                        _synthesizeEditorSelectedPolygon = null;
                                    }

                                    if (_synthesizeEditorSelectedPolygon != null)
                                    {
                                        // For the sustain end mark the limits come from the node
                                        // whose abscissa equals the release start. The lower limit
                                        // is the node before it and the upper limit that node
                                        // itself. If no node matches, the limits keep their
                                        // previous values.
                                        if (polygonName == _sustainEndMarkName)
                                        {
                                            if (_synthesizeEditorSustainRange == null)
                                            {
                                                for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                                                {
                                                    var node1 = _synthesizeEditorAmplitudeNodes[i];
                                                    if (node1.Abscissa == _synthesizeEditorReleaseRange.Start)
                                                    {
                                                        // A release-start node at index 0 has no predecessor
                                                        // to bound the move, so the press ends here. The
                                                        // polygon stays selected but the mouse is not
                                                        // captured.
                                                        if (i - 1 < 0)
                                                        {
                                                            return;
                                                        }

                                                        var offset = 1;
                                                        var comparisonValue = offset;
                                                        _nodeAbscissaMin = (long)_synthesizeEditorAmplitudeNodes[i - 1].Abscissa;
                                                        _nodeAbscissaMax = (long)node1.Abscissa;
                                                        // With no sustain range, the mark is dropped from
                                                        // the selection when the two bounding nodes are less
                                                        // than two samples apart. Nodes at 100 and 101 (gap
                                                        // 1) cancel it; 100 and 102 (gap 2) keep it.
                                                        if (Math.Abs(_nodeAbscissaMax - _nodeAbscissaMin) < 2 * comparisonValue)
                                                        {
                                                            _synthesizeEditorSelectedPolygon = null;
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                                                {
                                                    var node1 = _synthesizeEditorAmplitudeNodes[i];
                                                    if (node1.Abscissa == _synthesizeEditorReleaseRange.Start)
                                                    {
                                                        if (i - 1 < 0)
                                                        {
                                                            return;
                                                        }

                                                        _nodeAbscissaMin = (long)_synthesizeEditorAmplitudeNodes[i - 1].Abscissa;
                                                        _nodeAbscissaMax = (long)node1.Abscissa;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else if (polygonName == _sustainStartMarkName)
                                        {
                                            // The sustain start mark moves between the nodes on
                                            // either side of the sustain-start node. Without a
                                            // node on both sides the press ends without capture,
                                            // and with no sustain range no limits are computed.
                                            if (_synthesizeEditorSustainRange != null)
                                            {
                                                for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                                                {
                                                    var node1 = _synthesizeEditorAmplitudeNodes[i];
                                                    if (node1.Abscissa == _synthesizeEditorSustainRange.Start)
                                                    {
                                                        if (i - 1 < 0 || i + 1 >= _synthesizeEditorAmplitudeNodes.Count)
                                                        {
                                                            return;
                                                        }

                                                        _nodeAbscissaMin = (long)_synthesizeEditorAmplitudeNodes[i - 1].Abscissa;
                                                        _nodeAbscissaMax = (long)_synthesizeEditorAmplitudeNodes[i + 1].Abscissa;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else if (polygonName == _releaseStartMarkName)
                                        {
                                            if (_synthesizeEditorReleaseRange != null)
                                            {
                                                for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                                                {
                                                    var node1 = _synthesizeEditorAmplitudeNodes[i];
                                                    if (node1.Abscissa == _synthesizeEditorReleaseRange.Start)
                                                    {
                                                        // A release-start node needs a neighbour on each
                                                        // side to give both limits; otherwise the press ends
                                                        // without capture.
                                                        if (i - 1 < 0 || i + 1 >= _synthesizeEditorAmplitudeNodes.Count)
                                                        {
                                                            return;
                                                        }

                                                        _nodeAbscissaMin = (long)_synthesizeEditorAmplitudeNodes[i - 1].Abscissa;
                                                        _nodeAbscissaMax = (long)_synthesizeEditorAmplitudeNodes[i + 1].Abscissa;

                                                        // When attack/decay ends exactly where release
                                                        // starts, the lower limit becomes one sample past
                                                        // that end. For example, an end of 400 gives 401. A
                                                        // node with ordinate 32767 is inserted at the same
                                                        // abscissa just before the release-start node, which
                                                        // moves to i + 1.
                                                        if (_synthesizeEditorAttackDecayRange != null && _synthesizeEditorAttackDecayRange.End == _synthesizeEditorReleaseRange.Start)
                                                        {
                                                            var offset = 1;
                                                            _nodeAbscissaMin = _synthesizeEditorAttackDecayRange.End + offset;
                                                            var lineNode = new LineNode(node1.Abscissa, 32767);
                                                            _synthesizeEditorAmplitudeNodes.Insert(i, lineNode);
                                                        }
                                                        // The upper limit stays at the node that followed
                                                        // the release start before the insertion.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else if (polygonName == _releaseEndMarkName)
                                        {
                                            // The release end mark ranges from the node before the
                                            // release-end node to the last sample index. With 8000
                                            // synthesized samples the upper limit is 7999.
                                            if (_synthesizeEditorReleaseRange != null)
                                            {
                                                for (int i = 0; i < _synthesizeEditorAmplitudeNodes.Count; i++)
                                                {
                                                    var node1 = _synthesizeEditorAmplitudeNodes[i];
                                                    if (node1.Abscissa == _synthesizeEditorReleaseRange.End)
                                                    {
                                                        if (i - 1 < 0)
                                                        {
                                                            return;
                                                        }
                                                        _nodeAbscissaMin = (long)_synthesizeEditorAmplitudeNodes[i - 1].Abscissa;
                                                        _nodeAbscissaMax = _synthesizeSampleCount - 1;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            // Head-only mode allows only the two release marks and computes no
                            // limits. _nodeAbscissaMin and _nodeAbscissaMax keep whatever earlier
                            // presses left in them.
                            case SynthesizeMode.HeadOnly:
                                {
                                    if (polygonName == _releaseStartMarkName || polygonName == _releaseEndMarkName)
                                    {
                                        _synthesizeEditorSelectedPolygon = polygon;
                                    }
                                    else
                                    {
                                        _synthesizeEditorSelectedPolygon = null;
                                    }
                                }
                                break;
                        }
                        (e.Source as UserControl).CaptureMouse();
                        // Only the first polygon under the pointer is handled. The capture just
                        // above sends later mouse events to the mark area even after the pointer
                        // leaves it, and it happens even when no polygon ended up selected.
                        break;
                    }
                }
            }
        }
    }
}
