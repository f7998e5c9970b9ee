/*
 * Plays a preview of the edited sound when a piano key is pressed, and lets it fade when the key
 * is released. A press reads the key's pitch from its Tag and finds the sound source in the first
 * non-null edit target (percussion list, instrument, single percussion, pitch section, timbre). It
 * then loads the source samples on demand, derives a playback rate from the key's pitch against
 * the source's base pitch, and passes samples, loop, sustain and release ranges and envelope nodes
 * to PlayAdsr; the button-up sets ForceRelease on the running AdsrWaveProvider. PlayPianoKey runs
 * the same lookup for a pitch number with no key involved. PlayAdsr2 turns ranges and envelope
 * into an AdsrWaveProvider played through a WaveOutEvent, or, at very high rates, writes a
 * temporary wav for a MediaPlayer.
 */
using NAudio.Wave;
using Nyquest.Audio.Wave;
using Q_Midi.Converters;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.View;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.XPath;

namespace Q_Midi.ViewModel
{
    public partial class PianoPitchEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private void PianoKey_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is Rectangle rectangle)
            {
                // A key filled with the disable brush is inert. The fill brush itself serves as
                // the disabled flag and is compared by reference.
                if (rectangle.Fill == _disablePianoKeyBrush)
                    return;

                // Capturing the mouse makes the button-up arrive at this key even when the pointer
                // leaves it before release.
                rectangle.CaptureMouse();
                rectangle.Fill = _pressedPianoKeyBrush;

                if (rectangle.Tag != null)
                {
                    WavFile srcWavFile = null;
                    Range loopRange = null;
                    Range sustainRange = null;
                    Range releaseRange = null;
                    SynthesizeMode mode = SynthesizeMode.HeadAndTail;
                    List<INode> srcAmpNodes = null;
                    List<INode> synEnvNodes = null;

                    // The Tag holds the key's pitch number, as set in GeneratePianoKey.
                    int number = Convert.ToInt32(rectangle.Tag);
                    int sampleRate = 0;
                    // A sampleRate of 0 and a basePitch of -1 mean that no source was found. In
                    // that case the key shows as pressed but nothing plays.
                    int basePitch = -1;

                    // Only the first non-null target is used, in this order: percussion list,
                    // instrument, single percussion, pitch section, timbre.
                    if (_percussions != null)
                    {
                        foreach (Percussion percussion in _percussions)
                        {
                            // The first percussion whose number equals the key and that has a
                            // timbre supplies the sound. A null source file gives rate 0, which
                            // skips playback further down.
                            if (percussion.Number == number && percussion.ApplyTimbre != null)
                            {
                                sampleRate = percussion.ApplyTimbre.SourceFile?.SampleRate ?? 0;
                                basePitch = percussion.ApplyTimbre.BasePitch;

                                // Samples are loaded only when the source has none yet, and they
                                // are stored on the shared source file, so the next press of any
                                // key using that file skips the read. If OpenWavFile returns null,
                                // the samples stay empty.
                                if (percussion.ApplyTimbre.SourceFile != null && percussion.ApplyTimbre.SourceFile.Samples.Count == 0)
                                {
                                    WavFile wf = _projectService.OpenWavFile(percussion.ApplyTimbre.SourceFile.FilePath);
                                    if (wf != null)
                                    {
                                        percussion.ApplyTimbre.SourceFile.Samples = wf.Samples;
                                    }
                                }

                                srcAmpNodes = percussion.ApplyTimbre.OriginalAmplitudeNodes;

                                srcWavFile = percussion.ApplyTimbre.SourceFile;
                                loopRange = percussion.ApplyTimbre.LoopRange;
                                sustainRange = percussion.ApplyTimbre.SustainRange;
                                releaseRange = percussion.ApplyTimbre.ReleaseRange;
                                mode = percussion.ApplyTimbre.Mode;
                                synEnvNodes = percussion.ApplyTimbre.SynthesizeAmplitudeNodes;

                                break;
                            }
                        }
                    }
                    else if (_instrument != null)
                    {
                        // The instrument is searched in two passes. A section whose base pitch
                        // equals the key wins first; only if none does is the first section whose
                        // MinPitch..MaxPitch contains the key used. Example: with sections A
                        // (60..72, base 66) and B (70..80, base 71) in that order, key 71 plays B
                        // and key 70 plays A.
                        bool finded = false;

                        foreach (PitchSection section in _instrument.PitchSections)
                        {
                            if (number == section.BasePitch)
                            {
                                finded = true;

                                sampleRate = section.SourceFile.SampleRate;
                                basePitch = section.BasePitch;

                                if (section.SourceFile != null && section.SourceFile.Samples.Count == 0)
                                {
                                    WavFile wf = _projectService.OpenWavFile(section.SourceFile.FilePath);
                                    if (wf != null)
                                    {
                                        section.SourceFile.Samples = wf.Samples;
                                    }
                                }

                                srcAmpNodes = section.OriginalAmplitudeNodes;

                                srcWavFile = section.SourceFile;
                                loopRange = section.LoopRange;
                                sustainRange = section.SustainRange;
                                releaseRange = section.ReleaseRange;
                                mode = section.Mode;
                                synEnvNodes = section.SynthesizeAmplitudeNodes;

                                break;
                            }
                        }

                        if (!finded)
                        {
                            foreach (PitchSection section in _instrument.PitchSections)
                            {
                                if (section.MinPitch <= number && number <= section.MaxPitch)
                                {
                                    sampleRate = section.SourceFile.SampleRate;
                                    basePitch = section.BasePitch;

                                    if (section.SourceFile != null && section.SourceFile.Samples.Count == 0)
                                    {
                                        WavFile wf = _projectService.OpenWavFile(section.SourceFile.FilePath);
                                        if (wf != null)
                                        {
                                            section.SourceFile.Samples = wf.Samples;
                                        }
                                    }

                                    srcAmpNodes = section.OriginalAmplitudeNodes;

                                    srcWavFile = section.SourceFile;
                                    loopRange = section.LoopRange;
                                    sustainRange = section.SustainRange;
                                    releaseRange = section.ReleaseRange;
                                    mode = section.Mode;
                                    synEnvNodes = section.SynthesizeAmplitudeNodes;

                                    break;
                                }
                            }
                        }
                    }
                    else if (_percussion != null)
                    {
                        // A single percussion sounds only on its own base pitch; every other key
                        // finds no source and stays silent.
                        if (number == _percussion.ApplyTimbre.BasePitch)
                        {
                            sampleRate = _percussion.ApplyTimbre.SourceFile?.SampleRate ?? 0;
                            basePitch = _percussion.ApplyTimbre.BasePitch;

                            if (_percussion.ApplyTimbre.SourceFile != null && _percussion.ApplyTimbre.SourceFile.Samples.Count == 0)
                            {
                                WavFile wf = _projectService.OpenWavFile(_percussion.ApplyTimbre.SourceFile.FilePath);
                                if (wf != null)
                                {
                                    _percussion.ApplyTimbre.SourceFile.Samples = wf.Samples;
                                }
                            }

                            srcAmpNodes = _percussion.ApplyTimbre.OriginalAmplitudeNodes;

                            srcWavFile = _percussion.ApplyTimbre.SourceFile;
                            loopRange = _percussion.ApplyTimbre.LoopRange;
                            sustainRange = _percussion.ApplyTimbre.SustainRange;
                            releaseRange = _percussion.ApplyTimbre.ReleaseRange;
                            mode = _percussion.ApplyTimbre.Mode;
                            synEnvNodes = _percussion.ApplyTimbre.SynthesizeAmplitudeNodes;
                        }
                    }
                    else if (_pitchSection != null)
                    {
                        // A pitch section plays on every key, transposed from its base pitch by
                        // the rate conversion below.
                        sampleRate = _pitchSection.SourceFile.SampleRate;
                        basePitch = _pitchSection.BasePitch;

                        if (_pitchSection.SourceFile != null && _pitchSection.SourceFile.Samples.Count == 0)
                        {
                            WavFile wf = _projectService.OpenWavFile(_pitchSection.SourceFile.FilePath);
                            if (wf != null)
                            {
                                _pitchSection.SourceFile.Samples = wf.Samples;
                            }
                        }

                        srcAmpNodes = _pitchSection.OriginalAmplitudeNodes;

                        srcWavFile = _pitchSection.SourceFile;
                        loopRange = _pitchSection.LoopRange;
                        sustainRange = _pitchSection.SustainRange;
                        releaseRange = _pitchSection.ReleaseRange;
                        mode = _pitchSection.Mode;
                        synEnvNodes = _pitchSection.SynthesizeAmplitudeNodes;
                    }
                    else if (_timbre != null)
                    {
                        // A timbre, like a single percussion, sounds only on its base pitch.
                        if (number == _timbre.BasePitch)
                        {
                            sampleRate = _timbre.SourceFile.SampleRate;
                            basePitch = _timbre.BasePitch;

                            if (_timbre.SourceFile != null && _timbre.SourceFile.Samples.Count == 0)
                            {
                                WavFile wf = _projectService.OpenWavFile(_timbre.SourceFile.FilePath);
                                if (wf != null)
                                {
                                    _timbre.SourceFile.Samples = wf.Samples;
                                }
                            }

                            srcAmpNodes = _timbre.OriginalAmplitudeNodes;

                            srcWavFile = _timbre.SourceFile;
                            loopRange = _timbre.LoopRange;
                            sustainRange = _timbre.SustainRange;
                            releaseRange = _timbre.ReleaseRange;
                            mode = _timbre.Mode;
                            synEnvNodes = _timbre.SynthesizeAmplitudeNodes;
                        }
                    }
                    else
                    {
                        // With no edit target at all, the handler returns before the key is
                        // recorded as pressed.
                        return;
                    }

                    // Without a loop range, TailOnly treats the whole source as the loop, so 1000
                    // samples become Range(0, 999). Any other mode shows message M100, puts the
                    // key back to its released colour and releases capture, so the key does not
                    // stay down.
                    if (loopRange == null)
                    {
                        if (mode == SynthesizeMode.TailOnly)
                        {
                            loopRange = new Range(0, srcWavFile.Samples.Count - 1);
                        }
                        else
                        {
                            MessageBox.Show(MessageService.GetMessage((int)MessageId.M100), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);

                            // The key kind is not stored, so a rectangle with exactly the white
                            // key's size is taken as white and any other as black.
                            if (rectangle.Width == _whiteKeySize.Width && rectangle.Height == _whiteKeySize.Height)
                            {
                                rectangle.Fill = _releasedWhitePianoKeyBrush;
                            }
                            else
                            {
                                rectangle.Fill = _releaseBlackPianoKeyBrush;
                            }
                            rectangle.ReleaseMouseCapture();
                            return;
                        }
                    }

                    // Playback needs both a found base pitch and a non-zero source rate.
                    if (sampleRate != 0 && basePitch != -1)
                    {
                        // Transposition works by playing at a different sample rate derived from
                        // the key and the base pitch. Percussion, whether a list or a single one,
                        // always plays at the source rate.
                        int newSampleRate = FrequencyTable.SampleRateConvert(sampleRate, number, basePitch);

                        if (_percussions != null || _percussion != null)
                        {
                            newSampleRate = sampleRate;
                        }

                        // A failure anywhere in building or starting the sound goes to the catch
                        // below. It disposes and clears both output devices and the provider, so
                        // the next press starts with no player left over.
                        try
                        {
                            // The source's own amplitude nodes are applied to its samples first;
                            // this shaped list is what PlayAdsr receives.
                            List<int> srcSmps = WavUtility.GenerateSamplesWithAmplitudeNodes(srcWavFile.Samples, srcAmpNodes);

                            List<int> newSmps = new List<int>();
                            List<INode> newEnvNodes = new List<INode>();

                            int newFileSamples = (int)((synEnvNodes[synEnvNodes.Count - 1].Abscissa) + 1);

                            if (newSampleRate == sampleRate)
                            {
                                newSmps = WavUtility.GenerateSamplesBySynthesizeSettings(srcSmps, loopRange, mode, sustainRange, newFileSamples);
                                newEnvNodes = synEnvNodes;
                            }
                            else
                            {
                                int mediateNewFileSamples = (int)((double)newFileSamples / srcWavFile.SampleRate * newSampleRate);
                                newSmps = WavUtility.GenerateSamplesBySynthesizeSettings(srcSmps, loopRange, mode, sustainRange, mediateNewFileSamples);

                                double samplesMagnificationRatio = (double)newSampleRate / sampleRate;
                                foreach (INode node in synEnvNodes)
                                {
                                    int nodeAbscissa = (int)(node.Abscissa * samplesMagnificationRatio);

                                    if (nodeAbscissa >= newSmps.Count - 1)
                                    {
                                        nodeAbscissa = newSmps.Count - 1;
                                    }

                                    LineNode lineNode = new LineNode(nodeAbscissa, node.Ordinate);
                                    newEnvNodes.Add(lineNode);
                                }

                                if (newEnvNodes[newEnvNodes.Count - 1].Abscissa != (newSmps.Count - 1))
                                {
                                    newEnvNodes[newEnvNodes.Count - 1].Abscissa = newSmps.Count - 1;
                                }
                            }

                            newSmps = WavUtility.GenerateSamplesWithAmplitudeNodes(newSmps, newEnvNodes);

                            // Any sound still playing is stopped before the new one starts.
                            StopPlaySound();
                            PlayAdsr(srcSmps, loopRange, sustainRange, releaseRange, synEnvNodes, sampleRate, newSampleRate, mode);
                        }
                        catch (Exception ex)
                        {
                            (_voiceOutputDevice as IDisposable)?.Dispose();
                            _waveOutEvent?.Dispose();
                            _voiceOutputDevice = null;
                            _adsrWaveProvider = null;
                            _waveOutEvent = null;

                            string tmp = ex.Message;
                        }
                    }
                }

                // Recorded even when nothing played, so that the button-up handler can restore
                // this key's colour.
                _pressedPianoKeyRectangle = rectangle;
            }
        }

        private void PianoKey_MouseMove(object sender, MouseEventArgs e)
        {
            Rectangle rectangle = e.Source as Rectangle;

            // Hovering refreshes the tooltip. While a percussion list is edited, an enabled key
            // shows its pitch name and number; otherwise the tooltip is cleared.
            if (rectangle == null || rectangle.Tag == null) return;

            if (_percussions != null)
            {
                if (rectangle.Fill == _disablePianoKeyBrush)
                {
                    rectangle.ToolTip = null;
                    return;
                }

                int number = (int)rectangle.Tag;

                rectangle.ToolTip = ConvertPercussionPianoKeyInfo(number);
            }
            else
            {
                rectangle.ToolTip = null;
            }
        }

        private void PianoKey_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_pressedPianoKeyRectangle != null)
            {
                // The recorded key gets its released colour back unless it is disabled; white or
                // black is again decided by its size.
                if (_pressedPianoKeyRectangle.Fill != _disablePianoKeyBrush)
                {
                    if (_pressedPianoKeyRectangle.Width == _whiteKeySize.Width && _pressedPianoKeyRectangle.Height == _whiteKeySize.Height)
                    {
                        _pressedPianoKeyRectangle.Fill = _releasedWhitePianoKeyBrush;
                    }
                    else
                    {
                        _pressedPianoKeyRectangle.Fill = _releaseBlackPianoKeyBrush;
                    }

                    // While an instrument is edited, a pitch covered by more than one section gets
                    // the overlap colour instead. Example: key 70 lies inside both A 60..72 and B
                    // 70..80, counts 2 and turns overlap-coloured, while key 65 counts 1 and stays
                    // plain.
                    if (_instrument != null)
                    {
                        int findedCount = 0;
                        int number = (int)_pressedPianoKeyRectangle.Tag;

                        foreach (PitchSection section in _instrument.PitchSections)
                        {
                            if (section.MinPitch <= number && number <= section.MaxPitch)
                            {
                                findedCount++;
                            }
                        }

                        if (findedCount > 1)
                        {
                            _pressedPianoKeyRectangle.Fill = _overlapPianoBrush;
                        }
                    }

                    _pressedPianoKeyRectangle.ReleaseMouseCapture();
                }
            }

            // Every key still holding capture lets it go, which also covers a button-up that
            // arrives with no key recorded.
            foreach (Rectangle rectangle in _pianoKeyRectangles)
            {
                if (rectangle.IsMouseCaptured)
                {
                    rectangle.ReleaseMouseCapture();
                }
            }

            // The note is not cut off; ForceRelease asks the provider to move into its release
            // phase.
            if (_adsrWaveProvider != null)
            {
                _adsrWaveProvider.ForceRelease = true;
            }
        }

        private void PianoKey_MouseEnter(object sender, MouseEventArgs e)
        {
            Rectangle rectangle = e.Source as Rectangle;

            // Applies the same tooltip rule as the move handler when the pointer enters a key.
            if (rectangle == null || rectangle.Tag == null) return;

            if (_percussions != null)
            {
                if (rectangle.Fill == _disablePianoKeyBrush)
                {
                    rectangle.ToolTip = null;
                    return;
                }

                int number = (int)rectangle.Tag;

                rectangle.ToolTip = ConvertPercussionPianoKeyInfo(number);
            }
            else
            {
                rectangle.ToolTip = null;
            }
        }

        private void PianoKey_MouseLeave(object sender, MouseEventArgs e)
        {
            Rectangle rectangle = e.Source as Rectangle;

            if (rectangle == null || rectangle.Tag == null) return;

            // Leaving a key clears its tooltip only in percussion-list mode, the only mode that
            // sets one.
            if (_percussions != null)
            {
                rectangle.ToolTip = null;
            }
        }

        private string ConvertPercussionPianoKeyInfo(int number)
        {
            // The number is zero-padded to three digits and follows the pitch name from the
            // extended table; for example, 36 gives the name followed by " (036)".
            string tooltip = string.Empty;

            tooltip += number.ToString("D3");
            tooltip = PitchTable.GetPitchStringByIntFromExtendPitchTable(number) + " (" + tooltip + ")";

            return tooltip;
        }

        private void PlayPianoKey(int pitchNumber)
        {
            // The previous note is asked to release, and its output is stopped and disposed before
            // the new lookup. The provider reference is dropped whether or not the new pitch finds
            // a source.
            if (_adsrWaveProvider != null && _adsrWaveProvider.ForceRelease == false)
            {
                _adsrWaveProvider.ForceRelease = true;
            }

            if (_waveOutEvent != null)
            {
                _waveOutEvent.Stop();
                _waveOutEvent.Dispose();
                _waveOutEvent = null;
            }
            _adsrWaveProvider = null;

            WavFile srcWavFile = null;
            Range loopRange = null;
            Range sustainRange = null;
            Range releaseRange = null;
            SynthesizeMode mode = SynthesizeMode.HeadAndTail;
            List<INode> srcAmpNodes = null;
            List<INode> synEnvNodes = null;

            int sampleRate = 0;
            int basePitch = -1;

            // This is the same lookup as a key press, without the percussion-list branch. An
            // instrument is searched by base pitch and then by range, a single percussion and a
            // timbre sound only on their base pitch, and a pitch section plays on any pitch.
            if (_instrument != null)
            {
                bool finded = false;

                foreach (PitchSection section in _instrument.PitchSections)
                {
                    if (pitchNumber == section.BasePitch)
                    {
                        finded = true;

                        sampleRate = section.SourceFile.SampleRate;
                        basePitch = section.BasePitch;

                        if (section.SourceFile != null && section.SourceFile.Samples.Count == 0)
                        {
                            WavFile wf = _projectService.OpenWavFile(section.SourceFile.FilePath);
                            if (wf != null)
                            {
                                section.SourceFile.Samples = wf.Samples;
                            }
                        }

                        srcAmpNodes = section.OriginalAmplitudeNodes;

                        srcWavFile = section.SourceFile;
                        loopRange = section.LoopRange;
                        sustainRange = section.SustainRange;
                        releaseRange = section.ReleaseRange;
                        mode = section.Mode;
                        synEnvNodes = section.SynthesizeAmplitudeNodes;

                        break;
                    }
                }

                if (!finded)
                {
                    foreach (PitchSection section in _instrument.PitchSections)
                    {
                        if (section.MinPitch <= pitchNumber && pitchNumber <= section.MaxPitch)
                        {
                            sampleRate = section.SourceFile.SampleRate;
                            basePitch = section.BasePitch;

                            if (section.SourceFile != null && section.SourceFile.Samples.Count == 0)
                            {
                                WavFile wf = _projectService.OpenWavFile(section.SourceFile.FilePath);
                                if (wf != null)
                                {
                                    section.SourceFile.Samples = wf.Samples;
                                }
                            }

                            srcAmpNodes = section.OriginalAmplitudeNodes;

                            srcWavFile = section.SourceFile;
                            loopRange = section.LoopRange;
                            sustainRange = section.SustainRange;
                            releaseRange = section.ReleaseRange;
                            mode = section.Mode;
                            synEnvNodes = section.SynthesizeAmplitudeNodes;

                            break;
                        }
                    }
                }
            }
            else if (_percussion != null)
            {
                if (pitchNumber == _percussion.ApplyTimbre.BasePitch)
                {
                    sampleRate = _percussion.ApplyTimbre.SourceFile?.SampleRate ?? 0;
                    basePitch = _percussion.ApplyTimbre.BasePitch;

                    if (_percussion.ApplyTimbre.SourceFile != null && _percussion.ApplyTimbre.SourceFile.Samples.Count == 0)
                    {
                        WavFile wf = _projectService.OpenWavFile(_percussion.ApplyTimbre.SourceFile.FilePath);
                        if (wf != null)
                        {
                            _percussion.ApplyTimbre.SourceFile.Samples = wf.Samples;
                        }
                    }

                    srcAmpNodes = _percussion.ApplyTimbre.OriginalAmplitudeNodes;

                    srcWavFile = _percussion.ApplyTimbre.SourceFile;
                    loopRange = _percussion.ApplyTimbre.LoopRange;
                    sustainRange = _percussion.ApplyTimbre.SustainRange;
                    releaseRange = _percussion.ApplyTimbre.ReleaseRange;
                    mode = _percussion.ApplyTimbre.Mode;
                    synEnvNodes = _percussion.ApplyTimbre.SynthesizeAmplitudeNodes;
                }
            }
            else if (_pitchSection != null)
            {
                sampleRate = _pitchSection.SourceFile.SampleRate;
                basePitch = _pitchSection.BasePitch;

                if (_pitchSection.SourceFile != null && _pitchSection.SourceFile.Samples.Count == 0)
                {
                    WavFile wf = _projectService.OpenWavFile(_pitchSection.SourceFile.FilePath);
                    if (wf != null)
                    {
                        _pitchSection.SourceFile.Samples = wf.Samples;
                    }
                }

                srcAmpNodes = _pitchSection.OriginalAmplitudeNodes;

                srcWavFile = _pitchSection.SourceFile;
                loopRange = _pitchSection.LoopRange;
                sustainRange = _pitchSection.SustainRange;
                releaseRange = _pitchSection.ReleaseRange;
                mode = _pitchSection.Mode;
                synEnvNodes = _pitchSection.SynthesizeAmplitudeNodes;
            }
            else if (_timbre != null)
            {
                if (pitchNumber == _timbre.BasePitch)
                {
                    sampleRate = _timbre.SourceFile.SampleRate;
                    basePitch = _timbre.BasePitch;

                    if (_timbre.SourceFile != null && _timbre.SourceFile.Samples.Count == 0)
                    {
                        WavFile wf = _projectService.OpenWavFile(_timbre.SourceFile.FilePath);
                        if (wf != null)
                        {
                            _timbre.SourceFile.Samples = wf.Samples;
                        }
                    }

                    srcAmpNodes = _timbre.OriginalAmplitudeNodes;

                    srcWavFile = _timbre.SourceFile;
                    loopRange = _timbre.LoopRange;
                    sustainRange = _timbre.SustainRange;
                    releaseRange = _timbre.ReleaseRange;
                    mode = _timbre.Mode;
                    synEnvNodes = _timbre.SynthesizeAmplitudeNodes;
                }
            }
            else
            {
                return;
            }

            if (loopRange == null)
            {
                if (mode == SynthesizeMode.TailOnly)
                {
                    loopRange = new Range(0, srcWavFile.Samples.Count - 1);
                }
                else
                {
                    // No key is involved here, so after the message the method simply returns.
                    MessageBox.Show(MessageService.GetMessage((int)MessageId.M100), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            if (sampleRate != 0 && basePitch != -1)
            {
                // Unlike the key press, no percussion case resets the rate; it always comes from
                // SampleRateConvert.
                int newSampleRate = FrequencyTable.SampleRateConvert(sampleRate, pitchNumber, basePitch);

                // Uses the same catch-all reset of the output objects as the key press.
                try
                {
                    List<int> srcSmps = WavUtility.GenerateSamplesWithAmplitudeNodes(srcWavFile.Samples, srcAmpNodes);

                    List<int> newSmps = new List<int>();
                    List<INode> newEnvNodes = new List<INode>();

                    int newFileSamples = (int)((synEnvNodes[synEnvNodes.Count - 1].Abscissa) + 1);

                    if (newSampleRate == sampleRate)
                    {
                        newSmps = WavUtility.GenerateSamplesBySynthesizeSettings(srcSmps, loopRange, mode, sustainRange, newFileSamples);
                        newEnvNodes = synEnvNodes;
                    }
                    else
                    {
                        int mediateNewFileSamples = (int)((double)newFileSamples / srcWavFile.SampleRate * newSampleRate);
                        newSmps = WavUtility.GenerateSamplesBySynthesizeSettings(srcSmps, loopRange, mode, sustainRange, mediateNewFileSamples);

                        double samplesMagnificationRatio = (double)newSampleRate / sampleRate;
                        foreach (INode node in synEnvNodes)
                        {
                            int nodeAbscissa = (int)(node.Abscissa * samplesMagnificationRatio);

                            if (nodeAbscissa >= newSmps.Count - 1)
                            {
                                nodeAbscissa = newSmps.Count - 1;
                            }

                            LineNode lineNode = new LineNode(nodeAbscissa, node.Ordinate);
                            newEnvNodes.Add(lineNode);
                        }

                        if (newEnvNodes[newEnvNodes.Count - 1].Abscissa != (newSmps.Count - 1))
                        {
                            newEnvNodes[newEnvNodes.Count - 1].Abscissa = newSmps.Count - 1;
                        }
                    }

                    newSmps = WavUtility.GenerateSamplesWithAmplitudeNodes(newSmps, newEnvNodes);

                    StopPlaySound();
                    PlayAdsr(srcSmps, loopRange, sustainRange, releaseRange, synEnvNodes, sampleRate, newSampleRate, mode);
                }
                catch (Exception ex)
                {
                    (_voiceOutputDevice as IDisposable)?.Dispose();
                    _waveOutEvent?.Dispose();
                    _voiceOutputDevice = null;
                    _adsrWaveProvider = null;
                    _waveOutEvent = null;

                    string tmp = ex.Message;
                }
            }
        }

        /// <summary>
        /// ADS部はソースから、Rはサスティンとリリースを加算した尺に対してノードを打たれた長さで再生する
        /// </summary>
        private void PlayAdsr2(List<int> srcSmps, Range loopRange, Range sustainRange, Range releaseRange, List<INode> synEnvNodes, int sampleRate, int newSampleRate, SynthesizeMode mode)
        {
            // Tears down whatever is sounding. The provider gets a forced release, the
            // WaveOutEvent is stopped and disposed, and the MediaPlayer is stopped, unhooked from
            // MediaEnded and closed, so only the sound started below remains.
            if (_adsrWaveProvider != null && _adsrWaveProvider.ForceRelease == false)
            {
                _adsrWaveProvider.ForceRelease = true;
            }

            if (_waveOutEvent != null)
            {
                _waveOutEvent.Stop();
                _waveOutEvent.Dispose();
                _waveOutEvent = null;
            }
            _adsrWaveProvider = null;

            if (_pianoKeyPlayer != null)
            {
                _pianoKeyPlayer.Stop();
                _pianoKeyPlayer.MediaEnded -= PianoKeyPlayer_MediaEnded;
                _pianoKeyPlayer.Close();
                _pianoKeyPlayer = null;
            }


            // Holds the loop bounds as passed in; the TailOnly branch replaces them after trimming
            // the samples.
            Range loopRngWaveFile = new Range(loopRange.Start, loopRange.End);

            Range attackRange = null;
            Range decayRange = null;
            Range sustainNodeRange = null;
            Range releaseNodeRange = null;

            List<INode> newEnvNodes = new List<INode>();
            // Envelope positions are rescaled from the source rate to the playback rate. Example:
            // a node at 8000 with a 16000 Hz source played at 24000 Hz moves to 8000 * 24000 /
            // 16000 = 12000.
            foreach (INode node in synEnvNodes)
            {
                LineNode ln = new LineNode((int)(node.Abscissa * newSampleRate / sampleRate), node.Ordinate);
                newEnvNodes.Add(ln);
            }

            // This is the length of a synthetic release in playback samples: 0.1 s for NY7 and
            // 0.05 s otherwise. At 24000 Hz that is 2400 or 1200 samples.
            int forceReleaseTime = 0;
            if (_icSeries == IcSeries.NY7)
            {
                forceReleaseTime = (int)(0.1 * newSampleRate);
            }
            else
            {
                forceReleaseTime = (int)(0.05 * newSampleRate);
            }

            // At a playback rate of 250000 or more, the whole note is rendered into one short
            // array and played from a temporary wav file by a MediaPlayer. The ADSR provider is
            // not created in this path.
            if (newSampleRate >= 250000)
            {
                List<short> art = new List<short>();

                if (loopRange == null)
                {
                    return;
                }

                List<short> head = new List<short>();
                // head holds samples 0..Start and loop holds Start..End, both inclusive, so the
                // two share the sample at loopRange.Start.
                for (int i = 0; i <= loopRange.Start; i++)
                {
                    head.Add((short)srcSmps[i]);
                }

                List<short> loop = new List<short>();
                for (int i = (int)loopRange.Start; i <= loopRange.End; i++)
                {
                    loop.Add((short)srcSmps[i]);
                }

                // TailOnly copies the whole shaped source unchanged.
                if (mode == SynthesizeMode.TailOnly)
                {
                    for (int i = 0; i < srcSmps.Count; i++)
                    {
                        art.Add((short)srcSmps[i]);
                    }
                }
                else if (mode == SynthesizeMode.HeadAndTail)
                {
                    // HeadAndTail sizes the note by the last rescaled envelope position. If that
                    // is shorter than the head, the head is cut; if longer, whole loops and then a
                    // partial loop are appended. Example: with Start 100, End 149 and an envelope
                    // end of 300, the head has 101 samples and the loop 50. The shared last head
                    // sample is removed, repeatCount is 199 / 50 = 3 and remainder is 199 - 150 =
                    // 49, giving 100 + 150 + 49 = 299 samples.
                    int envTotalAbscissa = (int)newEnvNodes[newEnvNodes.Count - 1].Abscissa;
                    if (envTotalAbscissa < head.Count)
                    {
                        for (int i = 0; i < envTotalAbscissa; i++)
                        {
                            art.Add(head[i]);
                        }
                    }
                    else
                    {
                        art.AddRange(head);

                        if (envTotalAbscissa > head.Count)
                        {
                            art.RemoveAt(art.Count - 1);

                            int repeatCount = (envTotalAbscissa - head.Count) / loop.Count;
                            int remainder = envTotalAbscissa - head.Count - repeatCount * loop.Count;
                            for (int i = 0; i < repeatCount; i++)
                            {
                                art.AddRange(loop);
                            }
                            for (int i = 0; i < remainder; i++)
                            {
                                art.Add(loop[i]);
                            }
                        }
                    }
                }
                else if (mode == SynthesizeMode.TailOnly)
                {
                    head.Clear();
                    for (int i = (int)loopRange.Start; i <= loopRange.End; i++)
                    {
                        head.Add((short)srcSmps[i]);
                    }

                    int envTotalAbscissa = (int)newEnvNodes[newEnvNodes.Count - 1].Abscissa;
                    if (envTotalAbscissa < head.Count)
                    {
                        for (int i = 0; i < envTotalAbscissa; i++)
                        {
                            art.Add(head[i]);
                        }
                    }
                    else
                    {
                        art.AddRange(head);

                        if (envTotalAbscissa > head.Count)
                        {
                            int repeatCount = (envTotalAbscissa - head.Count) / loop.Count;
                            int remainder = envTotalAbscissa - head.Count - repeatCount * loop.Count;
                            for (int i = 0; i < repeatCount; i++)
                            {
                                art.AddRange(loop);
                            }
                            for (int i = 0; i < remainder; i++)
                            {
                                art.Add(loop[i]);
                            }
                        }
                    }
                }
                else
                {
                    // Any other mode plays nothing.
                    return;
                }

                short[] artArray = art.ToArray();

                // The temp directory is created if needed, and the same tmp.wav is overwritten for
                // every note. Playback starts only when ToWaveFile reports that the file was
                // written.
                string directory = AppUtility.GetTempDirectory();
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                string tmpWavePath = System.IO.Path.Combine(directory, @"tmp.wav");
                if (new Nyquest.Audio.Core.WavFile(newSampleRate, artArray, null).ToWaveFile(tmpWavePath))
                {
                    _pianoKeyPlayer = new MediaPlayer();
                    // MediaEnded is hooked here and unhooked at the start of the next call to this
                    // method.
                    _pianoKeyPlayer.MediaEnded += PianoKeyPlayer_MediaEnded;
                    _pianoKeyPlayer.Open(new Uri(tmpWavePath));
                    _pianoKeyPlayer.Play();
                }

                // The working lists are emptied and the method returns, skipping the ADSR path
                // below.
                head.Clear();
                head = null;
                loop.Clear();
                loop = null;
                art.Clear();
                art = null;
                return;
            }

            // HeadAndTail keeps everything up to the loop end and drops the rest, working on the
            // caller's list in place. Example: 1000 samples with a loop end of 149 keep 150.
            if (mode == SynthesizeMode.HeadAndTail)
            {
                if (loopRange == null)
                {
                    return;
                }

                if (loopRange.End <= srcSmps.Count - 1)
                {
                    srcSmps.RemoveRange((int)(loopRange.End + 1), (int)(srcSmps.Count - loopRange.End - 1));
                }

                //attack
                attackRange = new Range(0, (long)(newEnvNodes[1].Abscissa));

                // Attack runs from 0 to the second rescaled envelope node, so the envelope needs
                // at least two nodes. Without a sustain range, decay runs from the attack end
                // straight to the release start.
                if (sustainRange == null)
                {
                    //release
                    if (releaseRange == null)
                    {
                        // With no release range, a synthetic release starts at the last envelope
                        // node and lasts forceReleaseTime samples. For example, a last node at
                        // 12000 and 1200 samples give 12000..13200.
                        INode lastNode = newEnvNodes[newEnvNodes.Count - 1];
                        LineNode ln = new LineNode(lastNode.Abscissa + forceReleaseTime, 0.0);

                        releaseNodeRange = new Range((long)(lastNode.Abscissa), (long)(ln.Abscissa));
                    }
                    else
                    {
                        // The release range is in source-rate positions, so it is matched by exact
                        // equality against the unscaled nodes, and the matching indexes then pick
                        // the rescaled positions. If either end has no node at exactly its
                        // position, releaseNodeRange stays null.
                        int nodeFlgRelweaseStart = -1;
                        int nodeFlgRelweaseEnd = -1;
                        for (int i = 0; i < synEnvNodes.Count; i++)
                        {
                            INode node = synEnvNodes[i];

                            // A node equal to the start is never tested against the end. The loop
                            // stops at the first node that matches the end.
                            if (node.Abscissa == releaseRange.Start)
                            {
                                nodeFlgRelweaseStart = i;
                            }
                            else if (node.Abscissa == releaseRange.End)
                            {
                                nodeFlgRelweaseEnd = i;
                                break;
                            }
                        }

                        if (nodeFlgRelweaseStart != -1 && nodeFlgRelweaseEnd != -1)
                        {
                            releaseNodeRange = new Range((long)(newEnvNodes[nodeFlgRelweaseStart].Abscissa), (long)(newEnvNodes[nodeFlgRelweaseEnd].Abscissa));
                        }
                    }

                    //decay
                    decayRange = new Range(attackRange.End, releaseNodeRange.Start);
                }
                else
                {
                    // Sustain bounds are matched to nodes in the same way. Decay then ends at the
                    // sustain start, and the release is found as in the no-sustain case.
                    int nodeFlgSusStart = -1;
                    int nodeFlgSusEnd = -1;
                    for (int i = 0; i < synEnvNodes.Count; i++)
                    {
                        INode node = synEnvNodes[i];

                        if (node.Abscissa == sustainRange.Start)
                        {
                            nodeFlgSusStart = i;
                        }
                        else if (node.Abscissa == sustainRange.End)
                        {
                            nodeFlgSusEnd = i;
                            break;
                        }
                    }

                    if (nodeFlgSusStart != -1 && nodeFlgSusEnd != -1)
                    {
                        sustainNodeRange = new Range((long)(newEnvNodes[nodeFlgSusStart].Abscissa), (long)(newEnvNodes[nodeFlgSusEnd].Abscissa));
                    }

                    //decay
                    decayRange = new Range(attackRange.End, sustainNodeRange.Start);

                    //release
                    if (releaseRange == null)
                    {
                        INode lastNode = newEnvNodes[newEnvNodes.Count - 1];
                        LineNode ln = new LineNode(lastNode.Abscissa + forceReleaseTime, 0.0);

                        releaseNodeRange = new Range((long)(lastNode.Abscissa), (long)(ln.Abscissa));
                    }
                    else
                    {
                        int nodeFlgRelweaseStart = -1;
                        int nodeFlgRelweaseEnd = -1;
                        for (int i = 0; i < synEnvNodes.Count; i++)
                        {
                            INode node = synEnvNodes[i];

                            if (node.Abscissa == releaseRange.Start)
                            {
                                nodeFlgRelweaseStart = i;
                            }
                            else if (node.Abscissa == releaseRange.End)
                            {
                                nodeFlgRelweaseEnd = i;
                                break;
                            }
                        }

                        if (nodeFlgRelweaseStart != -1 && nodeFlgRelweaseEnd != -1)
                        {
                            releaseNodeRange = new Range((long)(newEnvNodes[nodeFlgRelweaseStart].Abscissa), (long)(newEnvNodes[nodeFlgRelweaseEnd].Abscissa));
                        }
                    }
                }
            }
            else if (mode == SynthesizeMode.TailOnly)
            {
                // TailOnly keeps only the loop region: samples after the loop end and before the
                // loop start are removed, the attack is empty, and the loop becomes the whole
                // remaining list. Example: 1000 samples with loop 100..149 leave 50 samples and a
                // loop of 0..49.
                if (loopRange == null)
                {
                    return;
                }

                if (loopRange.End <= srcSmps.Count - 1)
                {
                    srcSmps.RemoveRange((int)(loopRange.End + 1), (int)(srcSmps.Count - loopRange.End - 1));
                }

                if (loopRange.Start > 0)
                {
                    srcSmps.RemoveRange(0, (int)loopRange.Start);
                }

                //attack
                attackRange = new Range(0, 0);

                // The release is found as in HeadAndTail: a synthetic one from the last node when
                // none is set, otherwise matched by node index.
                if (releaseRange == null)
                {
                    //release
                    INode lastNode = newEnvNodes[newEnvNodes.Count - 1];
                    LineNode ln = new LineNode(lastNode.Abscissa + forceReleaseTime, 0.0);

                    releaseNodeRange = new Range((long)(lastNode.Abscissa), (long)(ln.Abscissa));
                }
                else
                {
                    int nodeFlgRelweaseStart = -1;
                    int nodeFlgRelweaseEnd = -1;
                    for (int i = 0; i < synEnvNodes.Count; i++)
                    {
                        INode node = synEnvNodes[i];

                        if (node.Abscissa == releaseRange.Start)
                        {
                            nodeFlgRelweaseStart = i;
                        }
                        else if (node.Abscissa == releaseRange.End)
                        {
                            nodeFlgRelweaseEnd = i;
                            break;
                        }
                    }

                    if (nodeFlgRelweaseStart != -1 && nodeFlgRelweaseEnd != -1)
                    {
                        releaseNodeRange = new Range((long)(newEnvNodes[nodeFlgRelweaseStart].Abscissa), (long)(newEnvNodes[nodeFlgRelweaseEnd].Abscissa));
                    }
                }

                // Decay ends at the sustain start when a sustain range is set and matched,
                // otherwise at the release start.
                if (sustainRange != null)
                {
                    int nodeFlgSusStart = -1;
                    int nodeFlgSusEnd = -1;
                    for (int i = 0; i < synEnvNodes.Count; i++)
                    {
                        INode node = synEnvNodes[i];

                        if (node.Abscissa == sustainRange.Start)
                        {
                            nodeFlgSusStart = i;
                        }
                        else if (node.Abscissa == sustainRange.End)
                        {
                            nodeFlgSusEnd = i;
                            break;
                        }
                    }

                    if (nodeFlgSusStart != -1 && nodeFlgSusEnd != -1)
                    {
                        sustainNodeRange = new Range((long)(newEnvNodes[nodeFlgSusStart].Abscissa), (long)(newEnvNodes[nodeFlgSusEnd].Abscissa));
                    }

                    //decay
                    decayRange = new Range(attackRange.End, sustainNodeRange.Start);
                }
                else
                {
                    //decay
                    decayRange = new Range(attackRange.End, releaseNodeRange.Start);
                }

                // The loop indexes now refer to the trimmed list, which starts at the old loop
                // start.
                loopRngWaveFile = new Range(0, srcSmps.Count - 1);
            }
            else if (mode == SynthesizeMode.TailOnly)
            {
                //release
                if (releaseRange == null)
                {
                    INode lastNode = newEnvNodes[newEnvNodes.Count - 1];
                    LineNode ln = new LineNode(lastNode.Abscissa + forceReleaseTime, 0.0);

                    releaseNodeRange = new Range((long)(lastNode.Abscissa), (long)(ln.Abscissa));
                }
                else
                {
                    int nodeFlgRelweaseStart = -1;
                    int nodeFlgRelweaseEnd = -1;
                    for (int i = 0; i < synEnvNodes.Count; i++)
                    {
                        INode node = synEnvNodes[i];

                        if (node.Abscissa == releaseRange.Start)
                        {
                            nodeFlgRelweaseStart = i;
                        }
                        else if (node.Abscissa == releaseRange.End)
                        {
                            nodeFlgRelweaseEnd = i;
                            break;
                        }
                    }

                    if (nodeFlgRelweaseStart != -1 && nodeFlgRelweaseEnd != -1)
                    {
                        releaseNodeRange = new Range((long)(newEnvNodes[nodeFlgRelweaseStart].Abscissa), (long)(newEnvNodes[nodeFlgRelweaseEnd].Abscissa));
                    }
                }

                if (srcSmps.Count < (releaseNodeRange.End + 1))
                {
                    int lastSmp = srcSmps[srcSmps.Count - 1];
                    double smpIncrement = (0 - lastSmp) / (double)forceReleaseTime;

                    int insertSmpCntMin = (int)(releaseNodeRange.End) + 1;
                    double insertSmpTmp = lastSmp + smpIncrement;
                    while (srcSmps.Count < insertSmpCntMin)
                    {
                        int insertSmp = (int)insertSmpTmp;
                        if (lastSmp > 0)
                        {
                            if (insertSmpTmp % 1 != 0)
                            {
                                insertSmp = (int)(insertSmpTmp + 0.5f);
                            }
                        }
                        else
                        {
                            if (insertSmpTmp % 1 != 0)
                            {
                                insertSmp = (int)(insertSmpTmp - 0.5f);
                            }
                        }

                        srcSmps.Add(insertSmp);

                        insertSmpTmp += smpIncrement;
                        if (lastSmp > 0)
                        {
                            if (insertSmpTmp < 0)
                            {
                                insertSmpTmp = 0;
                            }
                        }
                        else
                        {
                            if (insertSmpTmp > 0)
                            {
                                insertSmpTmp = 0;
                            }
                        }
                    }

                    if (srcSmps[srcSmps.Count - 1] != 0)
                    {
                        srcSmps[srcSmps.Count - 1] = 0;
                    }
                }
            }
            else
            {
                // Modes other than HeadAndTail and TailOnly play nothing.
                return;
            }

            // The provider gets the samples, the source rate, the loop and the rescaled ADSR
            // ranges and nodes. The output format set below carries the playback rate.
            _adsrWaveProvider = new AdsrWaveProvider()
            {
                Samples = srcSmps,
                SampleRate = sampleRate,
                Loop = loopRngWaveFile,
                Attack = attackRange,
                Decay = decayRange,
                Sustain = sustainNodeRange,
                Release = releaseNodeRange,
                Mode = mode,
                EnvNodes = newEnvNodes
            };

            // ForceReleaseDuration is set separately from forceReleaseTime, which only sizes a
            // synthetic release range above.
            if (_icSeries == IcSeries.NY7)
            {
                _adsrWaveProvider.ForceReleaseDuration = 20;
            }
            else
            {
                _adsrWaveProvider.ForceReleaseDuration = 50;
            }

            // The output is mono at the playback rate, at half volume, with the lowest requested
            // latency. The WaveOutEvent is kept in _waveOutEvent so the next note or a stop can
            // dispose it.
            _adsrWaveProvider.SetWaveFormat(newSampleRate, 1);
            _waveOutEvent = new WaveOutEvent();
            _waveOutEvent.Init(_adsrWaveProvider);
            _waveOutEvent.Volume = 0.5f;
            _waveOutEvent.DesiredLatency = 0;
            _waveOutEvent.Play();
        }
    }
}
