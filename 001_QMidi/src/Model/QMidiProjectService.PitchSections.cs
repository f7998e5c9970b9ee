/*
 * Maintains the pitch sections of instruments and the percussions in the current project's IDB
 * file: it builds sections from WAV files, removes, reorders and pastes them, and adds or replaces
 * percussions. Changes go into the collections on _currentProject.CurrentIdbFile, set
 * _currentProject.IsDirty and raise one of the class's events so listeners can refresh. Pasting
 * and adding percussions copy the WAV and envelope files they reference into that file's
 * TempDirectory. The chip series, read from the current demo setting, sets the allowed pitch range
 * and the encode algorithm objects. For NY5Plus Lite projects it also forces TailOnly mode and
 * adds envelope files and fixed base pitches.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Q_Midi.Properties;
using Q_Midi.Utility;
using Q_Midi.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Builds one pitch section per WAV file and inserts it into the instrument in
        /// CurrentIdbFile whose Number matches instrument.Number, keeping that list sorted by
        /// BasePitch. For each file it loads samples if needed, clamps the loop range, creates the
        /// amplitude nodes, sets pitches and encode algorithms for the chip series, resolves
        /// overlaps with neighbours and raises PitchSectionAdded. Files are handled in list order,
        /// so each later section sees the earlier ones already inserted. If no instrument matches,
        /// nothing changes and IsDirty is left as it was.
        /// </summary>
        public void AddPitchSection2(Instrument instrument, List<WavFile> wavFiles)
        {

            #region check

            // check
            GetSafeMaxPhValue();

            #endregion check


            #region calc

            // NY7 is the fallback series when there is no current demo setting or its type is none
            // of the three checked below. The chosen series drives the pitch range, the NY5Plus
            // Lite handling and, when the IDB file lists no algorithms, which encode algorithm
            // object is created.
            IcSeries icSeries = IcSeries.NY7;
            if (_currentProject.DemoSettings.Current != null)
            {
                IDemoSetting demoSetting_current = _currentProject.DemoSettings.Current;
                if (demoSetting_current is Ny5PlusDemoSetting)
                {
                    icSeries = IcSeries.NY5Plus;
                }
                else if (demoSetting_current is Ny6DemoSetting)
                {
                    icSeries = IcSeries.NY6;
                }
                else if (demoSetting_current is Nx1DemoSetting)
                {
                    icSeries = IcSeries.NX1;
                }
            }

            // Combines the series the IDB file already encodes for with the current series,
            // appending the current one only if absent. It stays null when there is no IDB file.
            // If GetEncodeAlgorithms returns null, the encode step falls back to the single
            // current series.
            List<IcSeries> icSeries_list = null;
            if (_currentProject.CurrentIdbFile != null)
            {
                icSeries_list = GetEncodeAlgorithms(_currentProject.CurrentIdbFile);
                if (icSeries_list != null && !icSeries_list.Contains(icSeries))
                {
                    icSeries_list.Add(icSeries);
                }
            }

            // These bounds are used only by the overlap cascades further down, as the floor for a
            // shrunk MaxPitch and the ceiling for a raised MinPitch. NX1 has its own pair, and
            // NY5Plus narrows them only for Lite projects.
            int pitch_min = PitchUtility.SupportedMinPitchNumber;
            int pitch_max = PitchUtility.SupportedMaxPitchNumber;



            if (icSeries == IcSeries.NX1)
            {
                pitch_min = PitchUtility.Nx1SupportedMinPitchNumber;
                pitch_max = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (icSeries == IcSeries.NY5Plus)
            {
                if ((_currentProject.DemoSettings.Current as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                {
                    pitch_min = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    pitch_max = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }
            }

            // Only the first instrument with a matching Number is used, and the method returns
            // after it. The passed instrument object still supplies the name prefix, the event's
            // ChangedInstrument and, for NY5Plus Lite, the existing section count.
            foreach (Instrument ins in _currentProject.CurrentIdbFile.Instruments)
            {
                if (ins.Number == instrument.Number)
                {
                    foreach (WavFile wavFile in wavFiles)
                    {
                        PitchSection pitchSection = new PitchSection();

                        // Number and the initial BasePitch, MinPitch and MaxPitch all start from
                        // the WAV's base pitch, so before any NY5Plus remapping the section covers
                        // exactly one pitch.
                        pitchSection.Number = wavFile.BasePitch;


                        // The name uses the WAV's base pitch: an instrument named Piano with a
                        // file at pitch 60 gives Piano_60. A later NY5Plus remap of BasePitch does
                        // not rename it.
                        pitchSection.Name = instrument.Name + "_" + pitchSection.Number.ToString();


                        // 加载wav到内存
                        if (wavFile.Samples.Count <= 0)
                        {
                            // Samples are loaded only when the WAV object has none yet. The loaded
                            // data is copied into the existing object rather than replacing it, so
                            // the pitch section and any other holder of this WavFile see the same
                            // samples.
                            WavFile sampleWavFile = OpenWavFile(wavFile.FilePath);
                            wavFile.SampleData = sampleWavFile.SampleData;
                            wavFile.Samples = sampleWavFile.Samples;
                        }

                        pitchSection.SourceFile = wavFile;

                        // origin
                        long sampleCount = wavFile.SampleDataLength / 2;
                        // sampleCount treats SampleDataLength as bytes, at two bytes per sample. A
                        // loop range is clamped to the loaded samples. With 1000 samples, (1200,
                        // 1500) becomes (0, 999) and (100, 1500) becomes (100, 999). (999, 1200)
                        // clamps to (999, 999), which collapses to the whole file (0, 999) because
                        // a loop whose start equals its end is not kept.
                        if (wavFile.LoopRange != null)
                        {
                            long start = wavFile.LoopRange.Start;
                            long end = wavFile.LoopRange.End;
                            if (start >= wavFile.Samples.Count)
                            {
                                start = 0;
                                end = wavFile.Samples.Count - 1;
                            }
                            else
                            {
                                if (end >= wavFile.Samples.Count)
                                {
                                    end = wavFile.Samples.Count - 1;
                                }
                                if (start == end)
                                {
                                    start = 0;
                                    end = wavFile.Samples.Count - 1;
                                }
                            }
                            pitchSection.LoopRange = new Range(start, end);
                        }
                        // Both original node lists get a flat two-point line at 32767, from sample
                        // 0 to the last sample. Separate node objects are built for the default
                        // list and the editable list, so changing a node in one list does not move
                        // the other's.
                        LineNode originStartNode = new LineNode(0, 32767);
                        LineNode originEndNode = new LineNode(sampleCount - 1, 32767);
                        pitchSection.OriginalDefaultAmplitudeNodes.Add(originStartNode);
                        pitchSection.OriginalDefaultAmplitudeNodes.Add(originEndNode);

                        LineNode originStartNode2 = new LineNode(0, 32767);
                        LineNode originEndNode2 = new LineNode(sampleCount - 1, 32767);
                        pitchSection.OriginalAmplitudeNodes.Add(originStartNode2);
                        pitchSection.OriginalAmplitudeNodes.Add(originEndNode2);


                        // synthesize
                        double synthesizeWavTime = (double)wavFile.Samples.Count / (double)wavFile.SampleRate * 1000;
                        // The WAV duration in milliseconds replaces the section's
                        // SynthesizeWavTime only when it is longer, and it is rounded up to a
                        // whole millisecond. 1000 samples at 44100 Hz is about 22.68 ms and
                        // becomes 23, while 44100 samples at 22050 Hz is exactly 2000 and stays
                        // 2000.
                        if (synthesizeWavTime > pitchSection.SynthesizeWavTime)
                        {
                            if (synthesizeWavTime % 1 != 0)
                            {
                                synthesizeWavTime = (int)synthesizeWavTime + 1;
                            }
                            pitchSection.SynthesizeWavTime = synthesizeWavTime;
                        }

                        // The synthesize node pair spans from sample 0 to the sample index of
                        // SynthesizeWavTime at the WAV's rate. It is again built twice so the
                        // default list and the editable list do not share nodes.
                        long endIndex = WavUtility.MsToSampleIndex(pitchSection.SynthesizeWavTime, wavFile.SampleRate);
                        LineNode synStartNode = new LineNode(0, 32767);
                        LineNode synEndNode = new LineNode(endIndex, 32767);
                        pitchSection.SynthesizeDefaultAmplitudeNodes.Add(synStartNode);
                        pitchSection.SynthesizeDefaultAmplitudeNodes.Add(synEndNode);

                        LineNode synStartNode2 = new LineNode(0, 32767);
                        LineNode synEndNode2 = new LineNode(endIndex, 32767);
                        pitchSection.SynthesizeAmplitudeNodes.Add(synStartNode2);
                        pitchSection.SynthesizeAmplitudeNodes.Add(synEndNode2);

                        // Ny5Plus单音节，自动加入包络
                        if (icSeries == IcSeries.NY5Plus && (GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite)
                        {
                            // NY5Plus Lite replaces the flat synthesize line with the points of an
                            // envelope file, so this list is emptied first. The default synthesize
                            // list keeps its two nodes.
                            pitchSection.SynthesizeAmplitudeNodes.Clear();

                            // Once the IDB file holds at least one fewer than
                            // Ny5PlusToneEnvFileMaxCount envelope files, the first existing one is
                            // shared instead of creating another. Below that count, a new default
                            // envelope is created, written to TempDirectory and announced through
                            // AdsrEnvFileAdded.
                            if (_currentProject.CurrentIdbFile.EnvFiles.Count >= Ny5PlusToneEnvFileMaxCount - 1)
                            {
                                pitchSection.EnvFile = _currentProject.CurrentIdbFile.EnvFiles[0];
                            }
                            else
                            {
                                int envIndex = 1;
                                // The first candidate name is Env_ followed by envIndex
                                // zero-padded to the digit count of Ny5PlusToneEnvFileMaxCount,
                                // e.g. Env_01 when that maximum has two digits. Each
                                // case-insensitive match against an existing envelope file name
                                // bumps the index, pads it to two digits and restarts the scan, so
                                // the first free number wins.
                                string fileName = "Env_" + envIndex.ToString("D" + Ny5PlusToneEnvFileMaxCount.ToString().Length);
                                bool isExists = true;

                                while (isExists)
                                {
                                    isExists = false;
                                    foreach (AdsrEnvFile file in _currentProject.CurrentIdbFile.EnvFiles)
                                    {
                                        if (Path.GetFileNameWithoutExtension(file.FilePath).ToLower() == fileName.ToLower())
                                        {
                                            isExists = true;
                                            envIndex++;
                                            fileName = "Env_" + envIndex.ToString("D2");
                                            break;
                                        }
                                    }
                                }
                                fileName += ".ent5";
                                string filePath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, fileName);
                                AdsrEnvFile adsrEnvFile = NewDefaultAdsrEnvFile(filePath);
                                _currentProject.CurrentIdbFile.EnvFiles.Add(adsrEnvFile);
                                pitchSection.EnvFile = adsrEnvFile;
                                if (File.Exists(adsrEnvFile.FilePath))
                                {
                                    File.Delete(adsrEnvFile.FilePath);
                                }
                                AdsrEnvFileWriter am5EnvFileWriter = new AdsrEnvFileWriter();
                                am5EnvFileWriter.Write(adsrEnvFile, adsrEnvFile.FilePath);

                                AdsrEnvFileEventArgs args = new AdsrEnvFileEventArgs();
                                args.AdsrEnvFiles.Add(adsrEnvFile);
                                AdsrEnvFileAdded?.Invoke(this, args);
                            }

                            // Each envelope node becomes one synthesize amplitude node. Its
                            // Abscissa, in milliseconds, becomes a sample index at the source
                            // WAV's rate, and its Ordinate, a percentage, becomes a sample value
                            // through WavUtility.
                            foreach (EnvNode node in pitchSection.EnvFile.EnvNodes)
                            {
                                int value = WavUtility.PercentageToSampleValue(node.Ordinate);
                                LineNode endNode = new LineNode(WavUtility.MsToSampleIndex(node.Abscissa, pitchSection.SourceFile.SampleRate), value);
                                pitchSection.SynthesizeAmplitudeNodes.Add(endNode);
                            }
                        }

                        // A loop that starts after sample 0 adds a 32767 node at the loop start,
                        // inserted at position 1 so it follows the first node. In HeadAndTail mode
                        // the part before the loop also becomes the attack-decay range. This check
                        // runs before NY5Plus Lite forces TailOnly below, so it sees the section's
                        // initial Mode.
                        if (pitchSection.LoopRange != null)
                        {
                            LineNode loopStartNode = new LineNode(pitchSection.LoopRange.Start, 32767);
                            if (pitchSection.LoopRange.Start > 0)
                            {
                                pitchSection.SynthesizeAmplitudeNodes.Insert(1, loopStartNode);
                                if (pitchSection.Mode == SynthesizeMode.HeadAndTail)
                                {
                                    pitchSection.AttackDecayRange = new Range(0, pitchSection.LoopRange.Start);
                                }
                            }
                        }

                        pitchSection.BasePitch = wavFile.BasePitch;
                        pitchSection.MinPitch = wavFile.BasePitch;
                        pitchSection.MaxPitch = wavFile.BasePitch;

                        // Set for every NY5Plus Lite section, whatever its subpatch maximum. It
                        // skips the neighbour overlap adjustment later, because those sections get
                        // their pitch range from the NY5Plus tables or from
                        // GetPitchRangeByBasePitch instead.
                        bool isNy5PlusTone_2Subpatch = false;
                        if (icSeries == IcSeries.NY5Plus)
                        {
                            Ny5PlusDemoSetting ny5PlusDemoSetting = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                            if (ny5PlusDemoSetting.Type == ProjectType.Lite)
                            {
                                isNy5PlusTone_2Subpatch = true;
                                pitchSection.Mode = SynthesizeMode.TailOnly;
                                // With four subpatches the base pitch is picked by position: the
                                // section takes the table entry whose index equals the
                                // instrument's current section count, e.g. the third entry when
                                // two sections exist. Past the end of the table, a WAV whose pitch
                                // is in the table gets the last entry and any other WAV keeps its
                                // own pitch. MinPitch and MaxPitch then come from the table for
                                // the chosen base pitch.
                                if (ny5PlusDemoSetting.ToneSubpatchMaximum == 4)
                                {
                                    List<int> basePitches = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum);
                                    if (basePitches.Contains(pitchSection.BasePitch))
                                    {
                                        if (instrument.PitchSections.Count < basePitches.Count)
                                        {
                                            pitchSection.BasePitch = basePitches[instrument.PitchSections.Count];
                                        }
                                        else
                                        {
                                            pitchSection.BasePitch = basePitches[basePitches.Count - 1];
                                        }
                                    }
                                    else
                                    {
                                        if (instrument.PitchSections.Count < basePitches.Count)
                                        {
                                            pitchSection.BasePitch = basePitches[instrument.PitchSections.Count];
                                        }
                                    }
                                    pitchSection.MaxPitch = PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum, pitchSection.BasePitch);
                                    pitchSection.MinPitch = PitchUtility.GetNy5PlusToneMinPitchByBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum, pitchSection.BasePitch);
                                }
                                else
                                {
                                    // For other subpatch maximums the WAV pitch is kept only when
                                    // it is a table entry the instrument does not use yet. A pitch
                                    // outside the table is replaced by
                                    // Ny5PlusToneSupportedMinPitchNumber. Whenever the candidate
                                    // is already used, the first table entry no section uses takes
                                    // its place; if every entry is used, the candidate stays.
                                    List<int> actualBasePitches = GetInstrumentUsedBasePitch(instrument);
                                    List<int> defaultBasePitches = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum);

                                    int basePitch = wavFile.BasePitch;
                                    if (!defaultBasePitches.Contains(basePitch))
                                    {
                                        basePitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                                        if (actualBasePitches.Contains(basePitch))
                                        {
                                            foreach (int pitch in actualBasePitches)
                                            {
                                                if (defaultBasePitches.Contains(pitch))
                                                {
                                                    defaultBasePitches.Remove(pitch);
                                                }
                                            }
                                            if (defaultBasePitches.Count > 0)
                                            {
                                                basePitch = defaultBasePitches[0];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (actualBasePitches.Contains(basePitch))
                                        {
                                            foreach (int pitch in actualBasePitches)
                                            {
                                                if (defaultBasePitches.Contains(pitch))
                                                {
                                                    defaultBasePitches.Remove(pitch);
                                                }
                                            }
                                            if (defaultBasePitches.Count > 0)
                                            {
                                                basePitch = defaultBasePitches[0];
                                            }
                                        }
                                    }

                                    pitchSection.BasePitch = basePitch;

                                    // The range comes from the matched instrument through
                                    // GetPitchRangeByBasePitch. When it returns null, the section
                                    // covers only its base pitch.
                                    Range range = GetPitchRangeByBasePitch(ins, basePitch);

                                    if (range != null)
                                    {
                                        pitchSection.MinPitch = (int)range.Start;
                                        pitchSection.MaxPitch = (int)range.End;
                                    }
                                    else
                                    {
                                        pitchSection.MinPitch = basePitch;
                                        pitchSection.MaxPitch = basePitch;
                                    }
                                }
                            }
                        }

                        // When the IDB file lists series, the section gets an algorithm object
                        // with head and tail encodings for each of NX1, NY5Plus and NY6 that is
                        // listed. NY7 gets a default object if listed and null otherwise, and
                        // unlisted series keep what the new PitchSection already holds. Without a
                        // list, one object matching the current series is created and the other
                        // three are set to null.
                        if (icSeries_list != null && icSeries_list.Count > 0)
                        {
                            if (icSeries_list.Contains(IcSeries.NX1))
                            {
                                pitchSection.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                pitchSection.NxpEncodeAlgorithm.Head = EncodeAlgorithm.M_LAW;
                                pitchSection.NxpEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                            }
                            if (icSeries_list.Contains(IcSeries.NY5Plus))
                            {
                                pitchSection.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                pitchSection.Ny5PlusEncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                pitchSection.Ny5PlusEncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                            }
                            if (icSeries_list.Contains(IcSeries.NY6))
                            {
                                pitchSection.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                                pitchSection.Ny6EncodeAlgorithm.Head = EncodeAlgorithm.ADPCM5;
                                pitchSection.Ny6EncodeAlgorithm.Tail = EncodeAlgorithm.PCM;
                            }
                            if (icSeries_list.Contains(IcSeries.NY7))
                            {
                                pitchSection.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                            }
                            else
                            {
                                pitchSection.Ny7EncodeAlgorithm = null;
                            }
                        }
                        else
                        {
                            if (icSeries == IcSeries.NX1)
                            {
                                pitchSection.NxpEncodeAlgorithm = new NxpEncodeAlgorithm();
                                pitchSection.Ny5PlusEncodeAlgorithm = null;
                                pitchSection.Ny6EncodeAlgorithm = null;
                                pitchSection.Ny7EncodeAlgorithm = null;
                            }
                            else if (icSeries == IcSeries.NY5Plus)
                            {
                                pitchSection.NxpEncodeAlgorithm = null;
                                pitchSection.Ny5PlusEncodeAlgorithm = new Ny5PlusEncodeAlgorithm();
                                pitchSection.Ny6EncodeAlgorithm = null;
                                pitchSection.Ny7EncodeAlgorithm = null;
                            }
                            else if (icSeries == IcSeries.NY6)
                            {
                                pitchSection.NxpEncodeAlgorithm = null;
                                pitchSection.Ny5PlusEncodeAlgorithm = null;
                                pitchSection.Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm();
                                pitchSection.Ny7EncodeAlgorithm = null;
                            }
                            else
                            {
                                pitchSection.NxpEncodeAlgorithm = null;
                                pitchSection.Ny5PlusEncodeAlgorithm = null;
                                pitchSection.Ny6EncodeAlgorithm = null;
                                pitchSection.Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm();
                            }
                        }

                        // Finds the first section whose BasePitch is greater than the new one and
                        // inserts before it, or appends when there is none, so equal base pitches
                        // go after existing ones. With base pitches 40, 50 and 60, a new 50 lands
                        // at index 2 and a new 70 at index 3.
                        int index = -1;
                        foreach (PitchSection tempPitchSection in ins.PitchSections)
                        {
                            if (pitchSection.BasePitch < tempPitchSection.BasePitch)
                            {
                                index = ins.PitchSections.IndexOf(tempPitchSection);
                                break;
                            }
                        }
                        if (index == -1)
                        {
                            index = ins.PitchSections.Count;
                        }
                        ins.PitchSections.Insert(index, pitchSection);


                        // The neighbour adjustment keeps each section's pitch range between the
                        // ranges of the sections beside it. Existing sections already carry the
                        // PitchSection_PropertyChanged handler, so every MinPitch or MaxPitch
                        // change here also reaches it. The new section is hooked up only after
                        // this block.
                        if (!isNy5PlusTone_2Subpatch)
                        {
                            #region 调整pitch范围

                            // 检测前一个范围
                            if (index - 1 >= 0)
                            {
                                // When the new section's MinPitch reaches into the previous
                                // section's range, the previous MaxPitch is normally cut to one
                                // below the new BasePitch: a previous range of 40..55 and a new
                                // base of 50 leave the previous section at 40..49. If the new
                                // range also covers the previous MinPitch, the cascade below walks
                                // back instead.
                                PitchSection p = ins.PitchSections[index - 1];
                                if (pitchSection.MinPitch <= p.MaxPitch)
                                {
                                    if (pitchSection.MinPitch <= p.MinPitch)
                                    {
                                        // pitchSection与p的音域相互包含
                                        // 调整p（此时p必然是之前已经存在的PitchSection）
                                        // 设索引从0到index的PitchSection为P，P的范围为Rp
                                        // 当P.MaxPitch >= P下一个PitchSection的MinPitch时（调用P的PropertyChanged事件会自动调整）
                                        //    P.MaxPitch = P下一个PitchSection.MinPitch - 1
                                        // 如果调整后的最大值在支持音域外，则被强制调整为
                                        //    BasePitch
                                        for (int i = index - 1; i >= 0; i--)
                                        {
                                            // Walking from index-1 down to 0, each section's
                                            // MaxPitch drops below its right neighbour's MinPitch
                                            // and is floored at pitch_min; if it falls below
                                            // MinPitch, MinPitch is pulled down to match. Example
                                            // with pitch_min below 30: A 30..45 and B 46..55,
                                            // followed by a new section starting at 40. B becomes
                                            // 39..39 and A becomes 30..38.
                                            PitchSection PitchSection = ins.PitchSections[i];
                                            PitchSection nextPitchSection = ins.PitchSections[i + 1];
                                            if (PitchSection.MaxPitch >= nextPitchSection.MinPitch)
                                            {
                                                PitchSection.MaxPitch = nextPitchSection.MinPitch - 1;
                                            }
                                            if (PitchSection.MaxPitch < pitch_min)
                                            {
                                                PitchSection.MaxPitch = pitch_min;
                                            }
                                            if (PitchSection.MaxPitch < PitchSection.MinPitch)
                                            {
                                                PitchSection.MinPitch = PitchSection.MaxPitch;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // 调整p
                                        p.MaxPitch = pitchSection.BasePitch - 1;
                                    }
                                }
                            }

                            //检测后一个范围
                            if ((index + 1) < ins.PitchSections.Count)
                            {
                                // Mirror of the previous-side check. If the new MaxPitch reaches
                                // the next section, that section normally starts one above the new
                                // BasePitch: a next range of 55..70 with a new base of 60 gives
                                // 61..70. If the new range also covers its MaxPitch, the cascade
                                // moves forward.
                                PitchSection p = ins.PitchSections[index + 1];
                                if (pitchSection.MaxPitch >= p.MinPitch)
                                {
                                    if (pitchSection.MaxPitch >= p.MaxPitch)
                                    {
                                        // pitchSection与p的音域相互包含
                                        // 调整p（此时p必然是之前已经存在的PitchSection）
                                        // 设索引从index到PitchSections.count的PitchSection为P，P的范围为Rp
                                        // 当p.MinPitch <= P上一个PitchSection的MaxPitch时（调用P的PropertyChanged事件会自动调整）
                                        //    P.MinPitch = P上一个PitchSection.MaxPitch + 1
                                        // 如果调整后的最小值在支持音域外，则被强制调整为
                                        //    BasePitch
                                        for (int i = index + 1; i < ins.PitchSections.Count; i++)
                                        {
                                            // Walking from index+1 to the end, each MinPitch is
                                            // raised to one above the left neighbour's MaxPitch
                                            // and capped at pitch_max; if it passes MaxPitch,
                                            // MaxPitch is pushed up to match. Example with
                                            // pitch_max at least 90: a new section ending at 80
                                            // followed by D 60..70 and E 71..90. D becomes 81..81
                                            // and E becomes 82..90.
                                            PitchSection PitchSection = ins.PitchSections[i];
                                            PitchSection previousPitchSection = ins.PitchSections[i - 1];
                                            if (PitchSection.MinPitch <= previousPitchSection.MaxPitch)
                                            {
                                                PitchSection.MinPitch = previousPitchSection.MaxPitch + 1;
                                            }
                                            if (PitchSection.MinPitch > pitch_max)
                                            {
                                                PitchSection.MinPitch = pitch_max;
                                            }
                                            if (PitchSection.MinPitch > PitchSection.MaxPitch)
                                            {
                                                PitchSection.MaxPitch = PitchSection.MinPitch;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // 调整p
                                        p.MinPitch = pitchSection.BasePitch + 1;
                                    }
                                }
                            }

                            #endregion
                        }

                        // Subscribed after the neighbour adjustment and before the event, so later
                        // edits of this section reach PitchSection_PropertyChanged.
                        pitchSection.PropertyChanged += new PropertyChangedEventHandler(PitchSection_PropertyChanged);

                        // 事件通知
                        IdbFileEventArgs e = new IdbFileEventArgs();
                        e.ChangedInstrument = instrument;
                        e.PitchSections.Add(pitchSection);
                        // One PitchSectionAdded event is raised per WAV file, carrying the passed
                        // instrument rather than the matched one.
                        PitchSectionAdded?.Invoke(this, e);
                    }



                    #region 检查是否有无效音域调整

                    List<PitchSection> unsupportedPitchSections = new List<PitchSection>();
                    for (int i = 1; i < ins.PitchSections.Count - 1; i++)
                    {
                        PitchSection previousPitchSection = ins.PitchSections[i - 1];
                        PitchSection synthesizePitchSection = ins.PitchSections[i];
                        PitchSection nextPitchSection = ins.PitchSections[i + 1];
                        if (synthesizePitchSection.MinPitch > synthesizePitchSection.MaxPitch)
                        {
                            unsupportedPitchSections.Add(synthesizePitchSection);
                        }
                        else
                        {
                            if (previousPitchSection.MaxPitch >= synthesizePitchSection.MinPitch)
                            {
                                unsupportedPitchSections.Add(synthesizePitchSection);
                            }
                            else
                            {
                                if (nextPitchSection.MinPitch <= synthesizePitchSection.MaxPitch)
                                {
                                    unsupportedPitchSections.Add(synthesizePitchSection);
                                }
                            }
                        }
                    }
                    if (unsupportedPitchSections.Count <= 0)
                    {
                        unsupportedPitchSections = null;
                    }

                    #endregion

                    // IsDirty is set once, after all files are handled. The return stops the
                    // search at the first matching instrument.
                    _currentProject.IsDirty = true;

                    return;
                }
            }

            #endregion
        }


        /// <summary>
        /// Removes the section from the first instrument in CurrentIdbFile whose list contains it,
        /// raises PitchSectionRemoved for that instrument and marks the project dirty. A null
        /// section, a missing project or IDB file, or a section no instrument holds leaves
        /// everything unchanged and raises no event.
        /// </summary>
        public void RemovePitchSection(PitchSection pitchSection)
        {
            if (pitchSection == null)
            {
                return;
            }

            if (_currentProject != null)
            {
                // 判断音色存在
                if (_currentProject.CurrentIdbFile != null)
                {
                    foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                    {
                        if (instrument.PitchSections.Contains(pitchSection))
                        {
                            instrument.PitchSections.Remove(pitchSection);

                            // 事件通知
                            IdbFileEventArgs e = new IdbFileEventArgs();
                            e.ChangedInstrument = instrument;
                            e.PitchSections.Add(pitchSection);
                            PitchSectionRemoved?.Invoke(this, e);

                            _currentProject.IsDirty = true;

                            return;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Works like RemovePitchSection for each list entry in order. Each removed section gets
        /// its own PitchSectionRemoved event and is removed only from the first instrument holding
        /// it. Entries found nowhere are skipped without notice.
        /// </summary>
        public void RemovePitchSections(List<PitchSection> pitchSections)
        {
            if (pitchSections == null)
            {
                return;
            }

            if (_currentProject != null)
            {
                // 判断音色存在
                if (_currentProject.CurrentIdbFile != null)
                {
                    foreach (PitchSection pitchSection in pitchSections)
                    {
                        foreach (Instrument instrument in _currentProject.CurrentIdbFile.Instruments)
                        {
                            if (instrument.PitchSections.Contains(pitchSection))
                            {
                                instrument.PitchSections.Remove(pitchSection);

                                // 事件通知
                                IdbFileEventArgs e = new IdbFileEventArgs();
                                e.ChangedInstrument = instrument;
                                e.PitchSections.Add(pitchSection);
                                PitchSectionRemoved?.Invoke(this, e);

                                _currentProject.IsDirty = true;

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the instrument's section list in one step and raises a single
        /// PitchSectionRemoved event listing every removed section. The sections are copied into
        /// the event args before Clear because the event fires afterwards, when the list is already
        /// empty. An instrument with no sections still raises an event with an empty list, and the
        /// instrument is not checked against CurrentIdbFile.
        /// </summary>
        public void RemoveAllPitchSections(Instrument instrument)
        {
            if (instrument == null)
            {
                return;
            }

            if (_currentProject != null)
            {
                // 判断音色存在
                if (_currentProject.CurrentIdbFile != null)
                {
                    // 事件通知
                    IdbFileEventArgs e = new IdbFileEventArgs();
                    e.ChangedInstrument = instrument;
                    foreach (PitchSection pitchSection in instrument.PitchSections)
                    {
                        e.PitchSections.Add(pitchSection);
                    }
                    instrument.PitchSections.Clear();

                    _currentProject.IsDirty = true;

                    PitchSectionRemoved?.Invoke(this, e);
                }
            }
        }

        /// <summary>
        /// Moves the section at oldIndex to newIndex and reports both indices in
        /// PitchSectionIndexChanged. Only negative indices are rejected here; the upper bound is
        /// left to Move. The event is raised even when there is no current project, in which case
        /// only IsDirty is skipped.
        /// </summary>
        public void ExchangePitchSectionIndex(Instrument instrument, int oldIndex, int newIndex)
        {
            if (instrument == null || oldIndex < 0 || newIndex < 0)
            {
                return;
            }

            instrument.PitchSections.Move(oldIndex, newIndex);
            if (_currentProject != null)
            {
                _currentProject.IsDirty = true;
            }

            IdbFileEventArgs e = new IdbFileEventArgs();
            e.ChangedInstrument = instrument;
            e.OldIndex = oldIndex;
            e.NewIndex = newIndex;
            PitchSectionIndexChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Adds pasted sections to the matching instrument after fitting them to the current
        /// series. For NY5Plus Lite it forces TailOnly, brings envelope files into TempDirectory
        /// and snaps base pitches to the subpatch table. It then clamps all pitches into the series
        /// range, copies source WAVs into TempDirectory and appends the sections. The passed
        /// PitchSection objects themselves are changed, and they are appended without the sorting
        /// and overlap adjustment that AddPitchSection2 performs.
        /// </summary>
        public void PastePitchSections(Instrument instrument, List<PitchSection> pitchSections)
        {
            if (instrument == null || pitchSections == null || pitchSections.Count <= 0)
            {
                return;
            }
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
            {
                return;
            }
            int pitch_min = PitchUtility.SupportedMinPitchNumber;
            int pitch_max = PitchUtility.SupportedMaxPitchNumber;
            // The series comes from GetIcSeries here rather than from the inline type checks of
            // AddPitchSection2. The default pitch range applies unless the series is NX1 or
            // NY5Plus Lite.
            IcSeries icSeries = GetIcSeries(_currentProject.DemoSettings.Current);

            if (icSeries == IcSeries.NX1)
            {
                pitch_min = PitchUtility.Nx1SupportedMinPitchNumber;
                pitch_max = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (icSeries == IcSeries.NY5Plus)
            {
                Ny5PlusDemoSetting ny5PlusDemoSetting = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                if (ny5PlusDemoSetting.Type == ProjectType.Lite)
                {
                    // env
                    AdsrEnvFileEventArgs evn_e = new AdsrEnvFileEventArgs();
                    List<string> envFilePaths = new List<string>();
                    foreach (PitchSection pitchSection in pitchSections)
                    {
                        // NY5Plus Lite sections always use TailOnly mode, the same mode
                        // AddPitchSection2 gives new ones.
                        if (pitchSection.Mode != SynthesizeMode.TailOnly)
                        {
                            pitchSection.Mode = SynthesizeMode.TailOnly;
                        }
                        // An envelope counts as present when a project envelope has the same path
                        // ignoring case, or when this paste already handled that exact path. So
                        // each exact path is copied at most once per paste.
                        if (pitchSection.EnvFile != null)
                        {
                            // 是否已存在包络文件
                            bool isExists = false;
                            foreach (AdsrEnvFile file in _currentProject.CurrentIdbFile.EnvFiles)
                            {
                                if (file.FilePath.ToLower() == pitchSection.EnvFile.FilePath.ToLower())
                                {
                                    isExists = true;
                                    break;
                                }
                            }
                            foreach (string filePath in envFilePaths)
                            {
                                if (filePath == pitchSection.EnvFile.FilePath)
                                {
                                    isExists = true;
                                    break;
                                }
                            }

                            if (!isExists)
                            {
                                if (!envFilePaths.Contains(pitchSection.EnvFile.FilePath))
                                {
                                    envFilePaths.Add(pitchSection.EnvFile.FilePath);
                                }
                                // The target keeps the envelope's file name inside TempDirectory
                                // and gains _1, _2 and so on while a project envelope already uses
                                // that path, e.g. Env_01.ent5 then Env_01_1.ent5. An envelope
                                // already at the target path is neither copied nor registered.
                                // Otherwise the file is copied over any file at the target, the
                                // EnvFile is repointed there, added to EnvFiles and collected for
                                // the event.
                                string name = Path.GetFileName(pitchSection.EnvFile.FilePath);
                                string path = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, name);
                                int envSuffix = 1;
                                while (_currentProject.CurrentIdbFile.EnvFiles.Any(f => f.FilePath.ToLower() == path.ToLower()))
                                {
                                    path = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, Path.GetFileNameWithoutExtension(name) + "_" + envSuffix++ + Path.GetExtension(name));
                                }
                                if (pitchSection.EnvFile.FilePath.ToLower() != path.ToLower())
                                {
                                    File.Copy(pitchSection.EnvFile.FilePath, path, true);
                                    pitchSection.EnvFile.FilePath = path;
                                    _currentProject.CurrentIdbFile.EnvFiles.Add(pitchSection.EnvFile);
                                    evn_e.AdsrEnvFiles.Add(pitchSection.EnvFile);
                                }
                            }
                        }
                    }
                    // AdsrEnvFileAdded fires once for the whole paste, and only if at least one
                    // envelope was copied.
                    if (evn_e.AdsrEnvFiles.Count > 0)
                    {
                        AdsrEnvFileAdded?.Invoke(this, evn_e);
                    }
                    else
                    {
                        evn_e = null;
                    }

                    // base pitch
                    pitch_min = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    pitch_max = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                    // NY5Plus Lite uses the narrower tone range for the clamp below. Any base
                    // pitch not in the subpatch table snaps to the nearest entry by absolute
                    // distance, with ties going to the earlier entry, and MinPitch and MaxPitch
                    // are not recomputed here. A pitch 7 above the first entry and 17 below the
                    // second snaps to the first.
                    List<int> basePitches = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum);
                    if (ny5PlusDemoSetting.ToneSubpatchMaximum == 2)
                    {
                        foreach (PitchSection pitchSection in pitchSections)
                        {
                            if (!basePitches.Contains(pitchSection.BasePitch))
                            {
                                List<int> mvs = new List<int>();
                                foreach (int basePitch in basePitches)
                                {
                                    int mv = Math.Abs(pitchSection.BasePitch - basePitch);
                                    mvs.Add(mv);
                                }
                                mvs.Sort();
                                if (mvs.Count > 0)
                                {
                                    for (int j = 0; j < basePitches.Count; j++)
                                    {
                                        if (mvs[0] == Math.Abs(pitchSection.BasePitch - basePitches[j]))
                                        {
                                            pitchSection.BasePitch = basePitches[j];
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any other subpatch maximum reads four table entries by index, so this
                        // branch needs GetNy5PlusToneBasePitch to return at least four pitches.
                        foreach (PitchSection pitchSection in pitchSections)
                        {
                            if (!basePitches.Contains(pitchSection.BasePitch))
                            {
                                int mv1 = Math.Abs(pitchSection.BasePitch - basePitches[0]);
                                int mv2 = Math.Abs(pitchSection.BasePitch - basePitches[1]);
                                int mv3 = Math.Abs(pitchSection.BasePitch - basePitches[2]);
                                int mv4 = Math.Abs(pitchSection.BasePitch - basePitches[3]);
                                List<int> mvs = new List<int>() { mv1, mv2, mv3, mv4 };
                                mvs.Sort();
                                if (mvs[0] == mv1)
                                {
                                    pitchSection.BasePitch = basePitches[0];
                                }
                                else if (mvs[0] == mv2)
                                {
                                    pitchSection.BasePitch = basePitches[1];
                                }
                                else if (mvs[0] == mv3)
                                {
                                    pitchSection.BasePitch = basePitches[2];
                                }
                                else if (mvs[0] == mv4)
                                {
                                    pitchSection.BasePitch = basePitches[3];
                                }
                            }
                        }
                    }
                }
            }

            // For every series, each pasted section has BasePitch, MinPitch and MaxPitch clamped
            // independently into pitch_min..pitch_max. The order of MinPitch and MaxPitch is not
            // checked afterwards.
            foreach (PitchSection pitchSection in pitchSections)
            {
                if (pitchSection.BasePitch < pitch_min)
                {
                    pitchSection.BasePitch = pitch_min;
                }
                else if (pitchSection.BasePitch > pitch_max)
                {
                    pitchSection.BasePitch = pitch_max;
                }

                if (pitchSection.MinPitch < pitch_min)
                {
                    pitchSection.MinPitch = pitch_min;
                }
                else if (pitchSection.MinPitch > pitch_max)
                {
                    pitchSection.MinPitch = pitch_max;
                }

                if (pitchSection.MaxPitch < pitch_min)
                {
                    pitchSection.MaxPitch = pitch_min;
                }
                else if (pitchSection.MaxPitch > pitch_max)
                {
                    pitchSection.MaxPitch = pitch_max;
                }
            }

            // sourcefile
            List<WavFile> wavFiles = new List<WavFile>();
            foreach (PitchSection pitchSection in pitchSections)
            {
                // Each source WAV targets its own file name in TempDirectory. When
                // DuplicateWavFileName reports that name and WavExisted is false for the source
                // path, GetValidWavFileName supplies a replacement name.
                string name = Path.GetFileName(pitchSection.SourceFile.FilePath);
                string tempDirectory = _currentProject.CurrentIdbFile.TempDirectory;
                string path = Path.Combine(tempDirectory, name);
                if (DuplicateWavFileName(name) && !WavExisted(pitchSection.SourceFile.FilePath))
                {
                    string newWavFileName = GetValidWavFileName(name);
                    path = Path.Combine(tempDirectory, newWavFileName);
                }

                // 判断是否已存在源波形
                bool isExists = false;
                // Unlike the envelope and percussion checks, this match against SourceFiles is
                // case-sensitive. A source not yet listed is copied over any file at the target
                // unless it is already there. The WavFile is then repointed and renamed, added to
                // _sourceWavFiles and collected for one WavFileAdded event.
                foreach (WavFile wavFile in _currentProject.CurrentIdbFile.SourceFiles)
                {
                    if (wavFile.FilePath == pitchSection.SourceFile.FilePath)
                    {
                        isExists = true;
                        break;
                    }
                }

                if (!isExists)
                {
                    if (pitchSection.SourceFile.FilePath.ToLower() != path.ToLower())
                    {
                        File.Copy(pitchSection.SourceFile.FilePath, path, true);
                        pitchSection.SourceFile.FilePath = path;
                        pitchSection.SourceFile.Name = Path.GetFileName(path);
                        _sourceWavFiles.Add(pitchSection.SourceFile);
                        wavFiles.Add(pitchSection.SourceFile);
                    }
                }
            }
            if (wavFiles.Count > 0)
            {
                IdbFileEventArgs e_wav = new IdbFileEventArgs();
                e_wav.WavFiles = wavFiles;
                WavFileAdded?.Invoke(this, e_wav);
            }

            // Instrument
            Instrument curIns = null;
            // Sections are renamed from their final base pitch, e.g. Piano_48, and appended in
            // paste order. Removing the handler before adding it keeps a section that already
            // carried PitchSection_PropertyChanged from being subscribed twice, since removing an
            // absent handler does nothing. One InstrumentChanged event follows for the matched
            // instrument.
            foreach (Instrument ins in _currentProject.CurrentIdbFile.Instruments)
            {
                if (ins.Number == instrument.Number)
                {
                    curIns = ins;
                    foreach (PitchSection pitchSection in pitchSections)
                    {
                        pitchSection.Name = ins.Name + "_" + pitchSection.BasePitch.ToString();
                        pitchSection.PropertyChanged -= new PropertyChangedEventHandler(PitchSection_PropertyChanged);
                        pitchSection.PropertyChanged += new PropertyChangedEventHandler(PitchSection_PropertyChanged);
                        ins.PitchSections.Add(pitchSection);
                    }
                    break;
                }
            }
            if (curIns != null)
            {
                if (pitchSections.Count > 0)
                {
                    // 刷新频率表
                    IdbFileEventArgs e_instrument = new IdbFileEventArgs();
                    e_instrument.ChangedInstrument = curIns;
                    InstrumentChanged?.Invoke(this, e_instrument);
                }
            }

            // IsDirty is set whether or not an instrument matched. By this point copied WAV and
            // envelope files may already be registered.
            _currentProject.IsDirty = true;
        }


        /// <summary>
        /// Adds a percussion to CurrentIdbFile or, when one with the same Number exists, replaces
        /// that one's contents. Timbre source WAVs are first copied into TempDirectory and
        /// registered, and then the add path or the replace path raises its own event.
        /// </summary>
        public void AddPercussion(Percussion percussion)
        {
            if (_currentProject == null || _currentProject.CurrentIdbFile == null)
            {
                return;
            }

            IdbFileEventArgs e_wav = new IdbFileEventArgs();
            foreach (Timbre timbre in percussion.Timbres)
            {
                // A timbre's WAV is copied only when no SourceFiles entry has its path, ignoring
                // case. The target gets _1, _2 and so on appended while another source file holds
                // it, e.g. kick.wav then kick_1.wav. If the original file does not exist, the
                // timbre keeps its old path and is not registered.
                if (timbre.SourceFile != null)
                {
                    bool isExist = false;
                    foreach (WavFile file in _currentProject.CurrentIdbFile.SourceFiles)
                    {
                        if (file.FilePath.ToLower() == timbre.SourceFile.FilePath.ToLower())
                        {
                            isExist = true;
                            break;
                        }
                    }

                    if (!isExist)
                    {
                        string fileName = Path.GetFileName(timbre.SourceFile.FilePath);
                        string destFilePath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, fileName);
                        int wavSuffix = 1;
                        while (_currentProject.CurrentIdbFile.SourceFiles.Any(f => f.FilePath.ToLower() == destFilePath.ToLower()))
                        {
                            destFilePath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, Path.GetFileNameWithoutExtension(fileName) + "_" + wavSuffix++ + Path.GetExtension(fileName));
                        }
                        if (File.Exists(timbre.SourceFile.FilePath))
                        {
                            File.Copy(timbre.SourceFile.FilePath, destFilePath, true);
                            timbre.SourceFile.FilePath = destFilePath;
                            _currentProject.CurrentIdbFile.SourceFiles.Add(timbre.SourceFile);
                            e_wav.WavFiles.Add(timbre.SourceFile);
                        }
                    }
                }
            }
            // WavFileAdded fires once for all copied timbre WAVs, before the percussion itself is
            // added or replaced.
            if (e_wav.WavFiles.Count > 0)
            {
                WavFileAdded?.Invoke(this, e_wav);
            }

            // On a Number match the existing object is kept and refilled with the new name and
            // timbres, so references to it stay valid; the incoming percussion object itself is
            // not stored. ApplyTimbre becomes the first timbre, or is left unchanged when there
            // are none.
            bool isExists = false;
            foreach (Percussion p in _currentProject.CurrentIdbFile.Percussions)
            {
                if (p.Number == percussion.Number)
                {
                    isExists = true;

                    p.Name = percussion.Name;
                    p.Timbres.Clear();
                    foreach (Timbre timbre in percussion.Timbres)
                    {
                        p.Timbres.Add(timbre);
                    }
                    if (p.Timbres.Count > 0)
                    {
                        p.ApplyTimbre = p.Timbres[0];
                    }

                    IdbFileEventArgs e = new IdbFileEventArgs();
                    e.ChangedPercussion = p;
                    PercussionReplaced?.Invoke(this, e);

                    break;
                }
            }
            // A new percussion is appended. When the list then has more than one entry, it is
            // re-sorted with ComparePercussionByNumber before PercussionAdded is raised.
            if (!isExists)
            {
                _currentProject.CurrentIdbFile.Percussions.Add(percussion);
                // sort
                if (_currentProject.CurrentIdbFile.Percussions.Count > 1)
                {
                    _currentProject.CurrentIdbFile.Percussions.Sort(ComparePercussionByNumber);
                }

                IdbFileEventArgs e = new IdbFileEventArgs();
                e.ChangedPercussion = percussion;
                PercussionAdded?.Invoke(this, e);
            }
        }
    }
}
