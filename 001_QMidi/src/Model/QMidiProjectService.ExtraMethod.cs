/*
 * Provides helper steps of the project service for instrument databases, project saving and chip
 * limits. The patch listing walks the instruments and percussions of an IdbFile and encodes each
 * sample in two formats. It writes only the resulting sizes to a text file. Merging copies the
 * wave and envelope files of a second IdbFile into the current one's temp folder, under names made
 * unique by GetValidName. It then folds in the second file's instruments and percussions by
 * number, asking subscribers through ReplaceTimbre when both sides hold samples. Save-as moves
 * MIDI, package, database or envelope files under a new project folder, reapplies track volumes,
 * repoints the file watchers and returns error messages rather than throwing.
 */
using Nyquest.Audio.Core;
using Nyquest.Audio.Encode;
using Nyquest.Audio.Midi;
using Nyquest.Audio.Wave;
using Nyquest.Core;
using Q_Midi.Service;
using Q_Midi.Utility;
using QMelody.Ui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region Methods

        /// <summary>
        /// Writes a plain-text report of ROM sizes for an IdbFile to listFilePath, creating or
        /// truncating the file and writing UTF-8. Each sample goes through VoiceEncodeManager
        /// twice, once with NY6 settings and once with NY7 settings. Only the SizeInWord of each
        /// result is written, and no encoded data is kept. Instruments come first, then
        /// percussions. Each block is framed by '=' lines, with '-' lines between its samples.
        /// </summary>
        private void ConvertIdbPatchList(IdbFile idbFile, string listFilePath)
        {
            // The full-width '=' rule frames each instrument or percussion heading and closes its
            // block. The '-' rule only separates samples within one block.
            string unseperLineString = "==========================================================";
            string seperateLineString = "----------------------------------------------------------";

            // Declared outside the try so the finally block can close whatever was opened, even
            // when the FileStream constructor or an encode call throws.
            FileStream fileStream = null;
            StreamWriter writer = null;
            try
            {
                fileStream = new FileStream(listFilePath, FileMode.Create);
                writer = new StreamWriter(fileStream, Encoding.UTF8);
                foreach (Instrument instrument in idbFile.Instruments)
                {
                    // Instruments without pitch sections write nothing, not even a heading, so the
                    // report lists only entries that carry samples.
                    if (instrument.PitchSections.Count > 0)
                    {
                        writer.WriteLine(unseperLineString);
                        // D3 zero-pads to three digits, so instrument number 5 prints as "005 :
                        // Name". Numbers above 999 print in full.
                        string instrumentNumber = instrument.Number.ToString("D3");
                        writer.WriteLine(instrumentNumber + " : " + instrument.Name);
                        writer.WriteLine(unseperLineString);

                        for (int i = 0; i < instrument.PitchSections.Count; i++)
                        {
                            PitchSection pitchSection = instrument.PitchSections[i];
                            // NY6 encoding of the section's source wave at the single
                            // sampling-time factor. The result is read only for its size in words.
                            NY6EncodingConfigure ny6Configure = new NY6EncodingConfigure(
                                pitchSection.SourceFile.FilePath, VoiceEncodingFactor.SamplingTimeFactor, false, true, NoiseFilterEqOptimizerType.DirectFilter, true);
                            EncodingResult ny6EncodingResult = VoiceEncodeManager.Encode(ny6Configure) as EncodingResult;
                            writer.WriteLine(pitchSection.Name + "  NY6 Rom Size = " + ny6EncodingResult.SizeInWord.ToString() + " Words");

                            // NY7 encoding uses the double sampling-time factor, so the two size
                            // lines of one sample differ in rate as well as in format.
                            NY7EncodingConfigure ny7Configure = new NY7EncodingConfigure(
                                pitchSection.SourceFile.FilePath, VoiceEncodingFactor.DoubleSamplingTimeFactor, 1, true, false, true, NoiseFilterEqOptimizerType.DirectFilter);
                            EncodingResult ny7EncodingResult = VoiceEncodeManager.Encode(ny7Configure) as EncodingResult;
                            writer.WriteLine(pitchSection.Name + "  NY7 Rom Size = " + ny7EncodingResult.SizeInWord.ToString() + " Words");

                            // GetFileNameWithoutExtension drops the directory, so this path is
                            // relative to the process's current directory. A .v7x file with the
                            // source's base name in that directory is removed after the NY7
                            // encode.
                            string nxpFilePath = Path.GetFileNameWithoutExtension(pitchSection.SourceFile.FilePath) + ".v7x";
                            if (File.Exists(nxpFilePath))
                            {
                                File.Delete(nxpFilePath);
                            }

                            // The '-' rule goes only between sections. With three sections it
                            // follows the first and second but not the third, where the closing
                            // '=' rule comes instead.
                            if (i != instrument.PitchSections.Count - 1)
                            {
                                writer.WriteLine(seperateLineString);
                            }
                        }
                        writer.WriteLine(unseperLineString);
                    }
                }

                // Percussions repeat the instrument layout, with their timbres as the samples, and
                // are listed after all instruments in the same file.
                foreach (Percussion percussion in idbFile.Percussions)
                {
                    if (percussion.Timbres.Count > 0)
                    {
                        writer.WriteLine(unseperLineString);
                        string percussionNumber = percussion.Number.ToString("D3");
                        writer.WriteLine(percussionNumber + " : " + percussion.Name);
                        writer.WriteLine(unseperLineString);

                        for (int i = 0; i < percussion.Timbres.Count; i++)
                        {
                            Timbre timbre = percussion.Timbres[i];
                            NY6EncodingConfigure ny6Configure = new NY6EncodingConfigure(
                                timbre.SourceFile.FilePath, VoiceEncodingFactor.SamplingTimeFactor, false, true, NoiseFilterEqOptimizerType.DirectFilter, true);
                            EncodingResult ny6EncodingResult = VoiceEncodeManager.Encode(ny6Configure) as EncodingResult;
                            writer.WriteLine(timbre.Name + "  NY6 Rom Size = " + ny6EncodingResult.SizeInWord.ToString() + " Words");

                            NY7EncodingConfigure ny7Configure = new NY7EncodingConfigure(
                                timbre.SourceFile.FilePath, VoiceEncodingFactor.DoubleSamplingTimeFactor, 1, true, false, true, NoiseFilterEqOptimizerType.DirectFilter);
                            EncodingResult ny7EncodingResult = VoiceEncodeManager.Encode(ny7Configure) as EncodingResult;
                            writer.WriteLine(timbre.Name + "  NY7 Rom Size = " + ny7EncodingResult.SizeInWord.ToString() + " Words");

                            string nxpFilePath = Path.GetFileNameWithoutExtension(timbre.SourceFile.FilePath) + ".v7x";
                            if (File.Exists(nxpFilePath))
                            {
                                File.Delete(nxpFilePath);
                            }

                            if (i != percussion.Timbres.Count - 1)
                            {
                                writer.WriteLine(seperateLineString);
                            }
                        }
                        writer.WriteLine(unseperLineString);
                    }
                }

                // Closing here flushes the report on success. The finally block closes again, and
                // repeated Close calls on StreamWriter and FileStream have no further effect.
                writer.Close();
            }
            catch (Exception ex)
            {
                // Any failure ends the listing at that point. The message is only stored in a
                // local, nothing is rethrown or returned, and the file keeps what was written
                // before the failure.
                string errorMessage = ex.Message;
            }
            finally
            {
                // The null-conditional closes cover a failure that happened before the stream or
                // the writer was created.
                writer?.Close();
                fileStream?.Close();
            }
        }
        /// <summary>
        /// Returns name unchanged when no entry of names matches it ignoring case. Otherwise it
        /// returns the first free variant with an underscore and a counter, starting at 1 and
        /// rising until no entry matches. When name already ends in "_" plus digits, those digits
        /// are replaced rather than extended. Example: "kick_3" with names {"kick_3", "kick_1"}
        /// tries "kick_1", which is taken, then returns "kick_2". An empty list returns name as
        /// given.
        /// </summary>
        private string GetValidName(string name, List<string> names)
        {
            string returnName = string.Empty;
            bool exists = false;
            foreach (string n in names)
            {
                // Both sides are lowercased, so "Drum" and "drum" count as the same name.
                if (n.ToLower() == name.ToLower())
                {
                    exists = true; break;
                }
            }
            if (exists)
            {
                # region

                // The first candidate appends "_1", so "drum" becomes "drum_1".
                int count = 1;
                string validName = name + "_" + count.ToString();
                // Only the text after the last underscore is checked. "a_b_7" becomes "a_b_1",
                // while "a_7b" is not numeric and becomes "a_7b_1".
                if (name.Contains("_"))
                {
                    int pos = name.LastIndexOf("_");
                    string numString = name.Substring(pos + 1);
                    int num = 0;
                    if (int.TryParse(numString, out num))
                    {
                        validName = name.Substring(0, pos + 1) + count.ToString();
                    }
                }

                // Each pass rescans the whole list for the current candidate, so the loop ends on
                // the first counter value that no entry matches ignoring case.
                while (exists)
                {
                    exists = false;
                    foreach (string n in names)
                    {
                        # region

                        if (n.ToLower() == validName.ToLower())
                        {
                            exists = true; break;
                        } 

                        # endregion
                    }

                    if (exists)
                    {
                        // Strips as many trailing characters as the old counter has digits, then
                        // appends the new counter. So "x_9" becomes "x_" and then "x_10", and
                        // "x_10" later becomes "x_11".
                        validName = validName.Remove(validName.Length - count.ToString().Length);
                        count += 1;
                        validName += count.ToString();
                    }
                }
                returnName = validName;

                # endregion
            }
            else
            {
                returnName = name;
            }

            return returnName;

        }
        /// <summary>
        /// Folds the contents of mergeIdbFile into the current project's current IdbFile, and does
        /// nothing when either is null. Wave, Ev1, Ev2 and, for Lite Ny5Plus demos, ADSR envelope
        /// files are copied into the current file's TempDirectory under names unique among the
        /// files already present. The objects from mergeIdbFile are retargeted to the copies and
        /// added, so mergeIdbFile changes too. Instruments and percussions are then matched by
        /// Number: unmatched ones are inserted, and conflicts go through ReplaceTimbre.
        /// </summary>
        private void MergeIdb(IdbFile mergeIdbFile)
        {
            if (_currentProject != null &&
                _currentProject.CurrentIdbFile != null)
            {
                # region

                // Shared by the instrument and percussion passes. Once a ReplaceTimbre handler
                // sets ApplyAll, no further prompts are raised, and its last Replace answer is
                // reused for every later conflict, percussions included. With no handler attached,
                // replaceTimbre stays false and existing samples are kept.
                bool applyAll = false;
                bool replaceTimbre = false;

                #region Wav

                List<string> wavNames = new List<string>();
                foreach (WavFile wavFile in mergeIdbFile.SourceFiles)
                {
                    # region

                    // The name list is rebuilt from the current file for every incoming wave.
                    // Waves added earlier in this loop are therefore included, and two incoming
                    // files with the same name get distinct names.
                    foreach (WavFile sourceFile in _currentProject.CurrentIdbFile.SourceFiles)
                    {
                        string wavName1 = Path.GetFileNameWithoutExtension(sourceFile.FilePath);
                        wavNames.Add(wavName1);
                    }
                    string wavName = Path.GetFileNameWithoutExtension(wavFile.FilePath);
                    string  validWavName = this.GetValidName(wavName, wavNames);
                    wavNames.Clear();
                    validWavName += ".wav";
                    string validWavPath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, validWavName);
                    // Overwrites any file already at the target path. GetValidName has only
                    // excluded names of listed source files, compared without extension and
                    // ignoring case.
                    File.Copy(wavFile.FilePath, validWavPath, true);
                    // The incoming WavFile object itself is repointed to the copy and then added,
                    // so the same object belongs to both mergeIdbFile and the current file.
                    wavFile.FilePath = validWavPath;
                    wavFile.Name = Path.GetFileName(validWavPath);

                    _currentProject.CurrentIdbFile.SourceFiles.Add(wavFile);

                    IdbFileEventArgs args = new IdbFileEventArgs();
                    args.WavFiles.Add(wavFile);
                    // WavFileAdded is raised once per wave with a single-item list, unlike the
                    // envelope sections, which raise one event for the whole batch.
                    this.WavFileAdded?.Invoke(this, args); 

                    # endregion
                }

                #endregion
                #region Ev1

                // Ev1 files follow the wave steps with the .ev1 extension. They are collected into
                // one argument object, and Ev1FileAdded fires once after the loop, even when no
                // Ev1 files were merged.
                EnvFileEventArgs ev1EnvFileEventArgs = new EnvFileEventArgs();
                List<string> ev1Names = new List<string>();
                foreach (EnvFile evFile in mergeIdbFile.Ev1Files)
                {
                    # region

                    foreach (EnvFile sourceFile in _currentProject.CurrentIdbFile.Ev1Files)
                    {
                        string ev1Name1 = Path.GetFileNameWithoutExtension(sourceFile.FilePath);
                        ev1Names.Add(ev1Name1);
                    }
                    string ev1Name = Path.GetFileNameWithoutExtension(evFile.FilePath);
                    string  validWavName = this.GetValidName(ev1Name, ev1Names);
                    ev1Names.Clear();
                    validWavName += ".ev1";
                    string validWavPath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, validWavName);
                    File.Copy(evFile.FilePath, validWavPath, true);
                    evFile.FilePath = validWavPath;
                    evFile.FileName = Path.GetFileName(validWavPath);

                    _currentProject.CurrentIdbFile.Ev1Files.Add(evFile);
                    ev1EnvFileEventArgs.EnvFiles.Add(evFile); 

                    # endregion
                }
                this.Ev1FileAdded?.Invoke(this, ev1EnvFileEventArgs);

                #endregion
                #region Ev2

                // Same steps as Ev1 for Ev2 files, with the .ev2 extension and one Ev2FileAdded
                // event after the loop.
                EnvFileEventArgs ev2EnvFileEventArgs = new EnvFileEventArgs();
                List<string> ev2Names = new List<string>();
                foreach (EnvFile evFile in mergeIdbFile.Ev2Files)
                {
                    # region

                    foreach (EnvFile sourceFile in _currentProject.CurrentIdbFile.Ev2Files)
                    {
                        string ev2Name1 = Path.GetFileNameWithoutExtension(sourceFile.FilePath);
                        ev2Names.Add(ev2Name1);
                    }
                    string ev2Name = Path.GetFileNameWithoutExtension(evFile.FilePath);
                    string  validWavName = this.GetValidName(ev2Name, ev2Names);
                    ev2Names.Clear();
                    validWavName += ".ev2";
                    string validWavPath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, validWavName);
                    File.Copy(evFile.FilePath, validWavPath, true);
                    evFile.FilePath = validWavPath;
                    evFile.FileName = Path.GetFileName(validWavPath);

                    _currentProject.CurrentIdbFile.Ev2Files.Add(evFile);
                    ev2EnvFileEventArgs.EnvFiles.Add(evFile); 

                    # endregion
                }
                this.Ev2FileAdded?.Invoke(this, ev2EnvFileEventArgs);

                #endregion
                #region Ny5Plus Demo Ent

                // ADSR envelope files are merged only when the current demo setting is a
                // Ny5PlusDemoSetting of type Lite. For any other setting they stay in mergeIdbFile
                // and are not copied.
                if (_currentProject.DemoSettings.Current != null)
                {
                    Ny5PlusDemoSetting demoSet = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                    if (demoSet != null && 
                        demoSet.Type == ProjectType.Lite)
                    {
                        AdsrEnvFileEventArgs ny5PlusDemoEntFileEventArgs = new AdsrEnvFileEventArgs();
                        List<string> ny5PlusDemoEntNames = new List<string>();
                        foreach (AdsrEnvFile adsrEnvFile in mergeIdbFile.EnvFiles)
                        {
                            # region

                            foreach (AdsrEnvFile sourceFile in _currentProject.CurrentIdbFile.EnvFiles)
                            {
                                string ny5PlusDemoEntName1 = Path.GetFileNameWithoutExtension(sourceFile.FilePath);
                                ny5PlusDemoEntNames.Add(ny5PlusDemoEntName1);
                            }
                            string ny5PlusDemoEntName = Path.GetFileNameWithoutExtension(adsrEnvFile.FilePath);
                            string validEntName = this.GetValidName(ny5PlusDemoEntName, ny5PlusDemoEntNames);
                            ny5PlusDemoEntNames.Clear();
                            // Copies get the .ent5 extension whatever the source's extension was,
                            // just as waves always get .wav.
                            validEntName += ".ent5";
                            string validEntPath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, validEntName);
                            File.Copy(adsrEnvFile.FilePath, validEntPath, true);
                            adsrEnvFile.FilePath = validEntPath;
                            adsrEnvFile.Name = Path.GetFileName(validEntPath);

                            _currentProject.CurrentIdbFile.EnvFiles.Add(adsrEnvFile);
                            ny5PlusDemoEntFileEventArgs.AdsrEnvFiles.Add(adsrEnvFile); 

                            # endregion
                        }
                        this.AdsrEnvFileAdded?.Invoke(this, ny5PlusDemoEntFileEventArgs);
                    }
                }

                #endregion
                #region Instrument

                // Instruments are matched only by Number; names play no part.
                foreach (Instrument instrument in mergeIdbFile.Instruments)
                {
                    # region

                    bool isExisted = false;
                    foreach (Instrument sourceInstrument in _currentProject.CurrentIdbFile.Instruments)
                    {
                        # region

                        if (instrument.Number == sourceInstrument.Number)
                        {
                            isExisted = true;
                            // An incoming instrument with no pitch sections leaves the existing
                            // one untouched. It still counts as matched, so it is not added.
                            if (instrument.PitchSections.Count > 0)
                            {
                                if (sourceInstrument.PitchSections.Count > 0)
                                {
                                    MergeIdbEventArgs args = new MergeIdbEventArgs();
                                    // Raises ReplaceTimbre with the existing instrument, then
                                    // reads the handler's ApplyAll and Replace back from the same
                                    // args object. Once applyAll is true this block is skipped and
                                    // the earlier answer applies.
                                    if (applyAll == false && ReplaceTimbre != null)
                                    {
                                        args.ApplyAll = applyAll;
                                        args.ReplaceInstrument = sourceInstrument;
                                        ReplaceTimbre(this, args);
                                        applyAll = args.ApplyAll;
                                        replaceTimbre = args.Replace;
                                    }

                                    if (replaceTimbre == true)
                                    {
                                        // Replacing empties the existing instrument's sections and
                                        // adds the incoming PitchSection objects themselves, not
                                        // copies.
                                        sourceInstrument.PitchSections.Clear();
                                        foreach (PitchSection ps in instrument.PitchSections)
                                        {
                                            sourceInstrument.PitchSections.Add(ps);
                                        }
                                    }
                                }
                                else
                                {
                                    // When the existing instrument has no sections, the incoming
                                    // ones are added without asking.
                                    foreach (PitchSection ps in instrument.PitchSections)
                                    {
                                        sourceInstrument.PitchSections.Add(ps);
                                    }
                                    
                                }
                            }

                            break;
                        } 

                        # endregion
                    }

                    // An unmatched instrument goes before the first existing instrument with a
                    // higher Number, which keeps an ascending list ascending. Example: merging 20
                    // into [10, 30] gives [10, 20, 30].
                    if (isExisted == false)
                    {
                        foreach (Instrument sourceInstrument in _currentProject.CurrentIdbFile.Instruments)
                        {
                            if (sourceInstrument.Number > instrument.Number)
                            {
                                int instrumentNo = _currentProject.CurrentIdbFile.Instruments.IndexOf(sourceInstrument);
                                _currentProject.CurrentIdbFile.Instruments.Insert(instrumentNo, instrument);
                                break;
                            }
                        }
                        // The instrument is still absent here only when no existing Number is
                        // higher, so it is appended at the end.
                        if (!_currentProject.CurrentIdbFile.Instruments.Contains(instrument))
                        {
                            _currentProject.CurrentIdbFile.Instruments.Add(instrument);
                        }
                    } 

                    # endregion
                }

                #endregion
                #region Percussion

                // Percussions follow the instrument rules, but a conflict is judged by ApplyTimbre
                // rather than by the timbre count. ReplaceTimbre is consulted only when both sides
                // have an ApplyTimbre.
                foreach (Percussion percussion in mergeIdbFile.Percussions)
                {
                    # region

                    bool isExisted = false;
                    foreach (Percussion sourcePercussion in _currentProject.CurrentIdbFile.Percussions)
                    {
                        # region

                        if (percussion.Number == sourcePercussion.Number)
                        {
                            isExisted = true;
                            if (percussion.ApplyTimbre != null)
                            {
                                if (sourcePercussion.ApplyTimbre != null)
                                {
                                    MergeIdbEventArgs args = new MergeIdbEventArgs();
                                    if (applyAll == false && ReplaceTimbre != null)
                                    {
                                        args.ApplyAll = applyAll;
                                        args.ReplacePercussion = sourcePercussion;
                                        ReplaceTimbre(this, args);
                                        applyAll = args.ApplyAll;
                                        replaceTimbre = args.Replace;
                                    }

                                    if (replaceTimbre == true)
                                    {
                                        // After replacing, ApplyTimbre is reset to the first
                                        // incoming timbre, or left null when the incoming
                                        // percussion has no timbres.
                                        sourcePercussion.ApplyTimbre = null;
                                        sourcePercussion.Timbres.Clear();
                                        foreach (Timbre timbre in percussion.Timbres)
                                        {
                                            sourcePercussion.Timbres.Add(timbre);
                                        }
                                        if (sourcePercussion.Timbres.Count > 0)
                                        {
                                            sourcePercussion.ApplyTimbre = sourcePercussion.Timbres[0];
                                        }
                                    }
                                }
                                else
                                {
                                    // When the existing percussion has no ApplyTimbre, incoming
                                    // timbres are appended to whatever timbres it holds.
                                    // TimbreAdded fires once per timbre, and ApplyTimbre becomes
                                    // the first timbre of the combined list.
                                    foreach (Timbre timbre in percussion.Timbres)
                                    {
                                        sourcePercussion.Timbres.Add(timbre);

                                        IdbFileEventArgs timbreAddedArgs = new IdbFileEventArgs() { ChangedPercussion = sourcePercussion  };
                                        timbreAddedArgs.Timbres.Add(timbre);
                                        this.TimbreAdded?.Invoke(this, timbreAddedArgs);
                                    }
                                    if (sourcePercussion.Timbres.Count > 0)
                                    {
                                        sourcePercussion.ApplyTimbre = sourcePercussion.Timbres[0];
                                    }
                                }
                            }

                            break;
                        } 

                        # endregion
                    }

                    // Unmatched percussions are placed by Number the same way as instruments:
                    // before the first higher Number, or at the end.
                    if (isExisted == false)
                    {
                        foreach (Percussion sourcePercussion in _currentProject.CurrentIdbFile.Percussions)
                        {
                            if (sourcePercussion.Number > percussion.Number)
                            {
                                int percussionNo = _currentProject.CurrentIdbFile.Percussions.IndexOf(sourcePercussion);
                                _currentProject.CurrentIdbFile.Percussions.Insert(percussionNo, percussion);
                                break;
                            }
                        }
                        if (!_currentProject.CurrentIdbFile.Percussions.Contains(percussion))
                        {
                            _currentProject.CurrentIdbFile.Percussions.Add(percussion);
                        }
                    }

                    # endregion
                }

                #endregion

                # endregion
            }
        }

        /// <summary>
        /// Clears, on every pitch section and timbre of idbFile, the encode settings that do not
        /// belong to icSeries. NX1 keeps only Nxp, NY6 only Ny6 and NY7 only Ny7. Any other series
        /// leaves the file unchanged.
        /// </summary>
        private void ConvertPureIcIdbFile(IdbFile idbFile, IcSeries icSeries)
        {
            switch (icSeries)
            {
                case IcSeries.NX1:
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        foreach (PitchSection pitch in instrument.PitchSections)
                        {
                            pitch.Ny7EncodeAlgorithm = null;
                            pitch.Ny6EncodeAlgorithm = null;
                        }
                    }
                    foreach (Percussion percussion in idbFile.Percussions)
                    {
                        foreach (Timbre timbre in percussion.Timbres)
                        {
                            timbre.Ny7EncodeAlgorithm = null;
                            timbre.Ny6EncodeAlgorithm = null;
                        }

                        // ApplyTimbre is cleared separately from the Timbres loop, so it is
                        // covered whether or not it is one of those entries. Clearing an entry
                        // twice has no further effect.
                        if (percussion.ApplyTimbre != null)
                        {
                            percussion.ApplyTimbre.Ny7EncodeAlgorithm = null;
                            percussion.ApplyTimbre.Ny6EncodeAlgorithm = null;
                        }
                    }
                    break;
                case IcSeries.NY6:
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        foreach (PitchSection pitch in instrument.PitchSections)
                        {
                            pitch.Ny7EncodeAlgorithm = null;
                            pitch.NxpEncodeAlgorithm = null;
                        }
                    }
                    foreach (Percussion percussion in idbFile.Percussions)
                    {
                        foreach (Timbre timbre in percussion.Timbres)
                        {
                            timbre.Ny7EncodeAlgorithm = null;
                            timbre.NxpEncodeAlgorithm = null;
                        }

                        if (percussion.ApplyTimbre != null)
                        {
                            percussion.ApplyTimbre.Ny7EncodeAlgorithm = null;
                            percussion.ApplyTimbre.NxpEncodeAlgorithm = null;
                        }
                    }
                    break;
                case IcSeries.NY7:
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        foreach (PitchSection pitch in instrument.PitchSections)
                        {
                            pitch.Ny6EncodeAlgorithm = null;
                            pitch.NxpEncodeAlgorithm = null;
                        }
                    }
                    foreach (Percussion percussion in idbFile.Percussions)
                    {
                        foreach (Timbre timbre in percussion.Timbres)
                        {
                            timbre.Ny6EncodeAlgorithm = null;
                            timbre.NxpEncodeAlgorithm = null;
                        }

                        if (percussion.ApplyTimbre != null)
                        {
                            percussion.ApplyTimbre.Ny6EncodeAlgorithm = null;
                            percussion.ApplyTimbre.NxpEncodeAlgorithm = null;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Saves the current project under filePath and moves its files beneath that file's
        /// directory, returning the messages of any failures. An empty list means success; with no
        /// current project nothing happens and the list is empty. The project file is written
        /// first, then MIDI files are relocated and MIDI packages rebuilt. Last, either the
        /// IdbFiles are saved or, for NY8L, envelope and instrument files are copied. A MIDI
        /// failure returns before the later steps.
        /// </summary>
        private List<string> SaveCurrentProjectAs(string filePath)
        {
            List<string> errorMessages = new List<string>();

            if (_currentProject != null)
            {
                // FilePath changes before anything is copied, so it stays at the new path even
                // when a later step fails.
                _currentProject.FilePath = filePath;

                # region

                string projectDirectoryPath = Path.GetDirectoryName(_currentProject.FilePath);
                if (!Directory.Exists(projectDirectoryPath))
                {
                    Directory.CreateDirectory(projectDirectoryPath);
                }

                string projectName = Path.GetDirectoryName(filePath);

                string midiDirectoryPath = Path.Combine(projectDirectoryPath, _midDirectoryName);
                string idbDirectoryPath = Path.Combine(projectDirectoryPath, _idbDirectoryName);
                string envDirectoryPath = Path.Combine(projectDirectoryPath, _envDirectoryName);
                string insDirectoryPath = Path.Combine(projectDirectoryPath, _instrumentDirectoryName);
                string midPackFileDirectoryPath = Path.Combine(projectDirectoryPath, _midPackFileDirectoryName);

                // SaveNewMprFileAs runs before the MIDI files are moved, so it receives the
                // project while its MidFiles still point at their old locations.
                this.SaveNewMprFileAs(_currentProject, filePath);

                if (!Directory.Exists(midiDirectoryPath))
                {
                    Directory.CreateDirectory(midiDirectoryPath);
                }

                foreach (MidFile midFile in _currentProject.MidFiles)
                {
                    // Pauses the watcher whose directory and filter combine to the file's current
                    // path, so writing the file raises no change event. Exact string comparison is
                    // used here, unlike the case-insensitive checks below.
                    foreach (FileSystemWatcher midiFileWatcher in _midiFileWatchers)
                    {
                        if (Path.Combine(midiFileWatcher.Path, midiFileWatcher.Filter) == midFile.FilePath)
                        {
                            midiFileWatcher.EnableRaisingEvents = false;
                            break;
                        }
                    }

                    string destFileName = Path.GetFileName(midFile.FilePath);
                    string destFilePath = Path.Combine(midiDirectoryPath, destFileName);

                    try
                    {
                        // A loaded MIDI database is saved to the new place. Otherwise the file is
                        // copied, unless source and target are the same path ignoring case.
                        if (midFile.MidiDataBase != null)
                        {
                            midFile.MidiDataBase.SaveMidi(destFilePath);
                        }
                        else if (midFile.FilePath.ToLower() != destFilePath.ToLower())
                        {
                            File.Copy(midFile.FilePath, destFilePath, true);
                        }
                    }
                    catch (Exception)
                    {
                        // Message 1062 is built with the file's name as its argument.
                        string[] fileNames = new string[] { Path.GetFileName(midFile.FilePath) };
                        string message = MessageService.GetMessage(1062, fileNames);
                        errorMessages.Add(message);
                    }

                    // On the first failure the paused watcher is enabled again and the loop stops.
                    // Files already processed are at their new paths and the rest at their old
                    // ones. The method then returns before packages, databases and envelopes are
                    // saved.
                    if (errorMessages.Count > 0)
                    {
                        foreach (FileSystemWatcher midiFileWatcher in _midiFileWatchers)
                        {
                            if (Path.Combine(midiFileWatcher.Path, midiFileWatcher.Filter) == midFile.FilePath)
                            {
                                midiFileWatcher.EnableRaisingEvents = true;
                                break;
                            }
                        }
                        break;
                    }
                    
                    // Reloads the database from the file just written, so the volume pass below
                    // works on the saved copy.
                    midFile.MidiDataBase = new NormalMidiFile(destFilePath);

                    // Maps track Number to Volume only for tracks that have an entry in
                    // NoteOnEventsByTrack. Tracks without note-on events get no volume change.
                    Dictionary<int, int> tracks = new Dictionary<int, int>();
                    foreach (MidTrack midTrack in midFile.MidiTracks)
                    {
                        foreach (var kvPair in midFile.MidiDataBase.NoteOnEventsByTrack)
                        {
                            if (midTrack.Number == kvPair.Key)
                            {
                                tracks.Add(midTrack.Number, midTrack.Volume);
                                break;
                            }
                        }
                    }

                    List<IMidiModify> modifyList = new List<IMidiModify>();
                    if (tracks.Count > 0)
                    {
                        VolumeChange volumeChange = new VolumeChange(false, tracks);
                        modifyList.Add(volumeChange);
                    }

                    if (modifyList.Count > 0)
                    {
                        // MidiModify gives a new database, which is written over the destination
                        // file. A null result leaves the file as saved above. midFile.MidiDataBase
                        // keeps the version loaded before the change.
                        NormalMidiFile midDataBase = midFile.MidiDataBase.MidiModify(modifyList);
                        if (midDataBase != null)
                        {
                            midDataBase.SaveMidi(destFilePath);
                            midDataBase = null;
                        }
                    }
                    modifyList.Clear();
                    modifyList = null;
                    tracks.Clear();
                    tracks = null;

                    string midOrgiDirectoryPath = Path.GetDirectoryName(midFile.FilePath);
                    // The watcher that followed the old location, matched by directory and file
                    // name, moves to the new directory. Its events are off during the change and
                    // back on afterward.
                    foreach (FileSystemWatcher midiFileWatcher in _midiFileWatchers)
                    {
                        if (midiFileWatcher.Path == midOrgiDirectoryPath &&
                            midiFileWatcher.Filter == destFileName)
                        {
                            midiFileWatcher.EnableRaisingEvents = false;
                            midiFileWatcher.Path = midiDirectoryPath;
                            midiFileWatcher.Filter = destFileName;
                            midiFileWatcher.EnableRaisingEvents = true;
                            break;
                        }
                    }
                    // Updated last so that the watcher lookups above still see the old path.
                    midFile.FilePath = destFilePath;
                }

                if (errorMessages.Count > 0)
                {
                    return errorMessages;
                }

                if (!Directory.Exists(midPackFileDirectoryPath))
                {
                    Directory.CreateDirectory(midPackFileDirectoryPath);
                }
                // Package members are not moved: each member's volume changes are written back to
                // its own path. The package itself is exported into the package folder under its
                // old file name.
                foreach (MidPackFile midPackFile in _currentProject.MidPackFiles)
                {
                    string midPackFileName = Path.GetFileName(midPackFile.FilePath);
                    string midPackFilePath = Path.Combine(midPackFileDirectoryPath, midPackFileName);
                    List<string> filePaths = new List<string>();
                    foreach (MidFile midFile in midPackFile.MidFiles)
                    {
                        // Members with no database loaded are read from disk first, since the
                        // track scan below needs NoteOnEventsByTrack.
                        if (midFile.MidiDataBase == null)
                        {
                            midFile.MidiDataBase = new NormalMidiFile(midFile.FilePath);
                        }

                        Dictionary<int, int> tracks = new Dictionary<int, int>();
                        foreach (MidTrack midTrack in midFile.MidiTracks)
                        {
                            foreach (var kvPair in midFile.MidiDataBase.NoteOnEventsByTrack)
                            {
                                if (midTrack.Number == kvPair.Key)
                                {
                                    tracks.Add(midTrack.Number, midTrack.Volume);
                                    break;
                                }
                            }
                        }

                        List<IMidiModify> modifyList = new List<IMidiModify>();
                        if (tracks.Count > 0)
                        {
                            VolumeChange volumeChange = new VolumeChange(false, tracks);
                            modifyList.Add(volumeChange);
                        }

                        if (modifyList.Count > 0)
                        {
                            NormalMidiFile midDataBase = midFile.MidiDataBase.MidiModify(modifyList);
                            if (midDataBase != null)
                            {
                                midDataBase.SaveMidi(midFile.FilePath);
                                midDataBase = null;
                            }
                        }
                        modifyList.Clear();
                        modifyList = null;
                        tracks.Clear();
                        tracks = null;

                        filePaths.Add(midFile.FilePath);
                    }
                    // A package with no members is not exported and reports nothing. A failed
                    // export adds message 1062 with the package name, and the loop goes on with
                    // the next package.
                    if (filePaths.Count > 0 && !this.ExportMidiPackage(filePaths, midPackFilePath))
                    {
                        errorMessages.Add(MessageService.GetMessage(1062, new string[] { midPackFileName }));
                    }
                }

                // Series other than NY8L save the project's IdbFiles into the database folder.
                // NY8L copies the envelope and instrument files instead.
                if (this.GetIcSeries(_currentProject.DemoSettings.Current) != IcSeries.NY8L)
                {
                    if (!Directory.Exists(idbDirectoryPath))
                    {
                        Directory.CreateDirectory(idbDirectoryPath);
                    }
                    foreach (IdbFile idbFile in _currentProject.IdbFiles)
                    {
                        string idbFileName = Path.GetFileName(idbFile.FilePath);
                        string idbFilePath = Path.Combine(idbDirectoryPath, idbFileName);

                        // Files ending in .idb2 are saved under the same base name with .idb3, so
                        // "bank.idb2" becomes "bank.idb3". The check ignores case.
                        if (idbFilePath.ToLower().EndsWith(".idb2"))
                        {
                            idbFileName = Path.GetFileNameWithoutExtension(idbFile.FilePath);
                            idbFileName += ".idb3";
                            idbFilePath = Path.Combine(idbDirectoryPath, idbFileName);
                        }

                        // Every IdbFile goes through SaveNewIdbFile, even when its path does not
                        // change, and afterwards points at the saved copy.
                        this.SaveNewIdbFile(idbFile, idbFilePath);
                        idbFile.FilePath = idbFilePath;
                    }
                }
                else
                {
                    if (!Directory.Exists(envDirectoryPath))
                    {
                        Directory.CreateDirectory(envDirectoryPath);
                    }
                    foreach (EnvFile envFile in _currentProject.EnvFiles)
                    {
                        string envFileName = Path.GetFileName(envFile.FilePath);
                        string envFilePath = Path.Combine(envDirectoryPath, envFileName);

                        // Copies only when the file is not already at the target, compared
                        // ignoring case, and overwrites any file of that name.
                        if (envFile.FilePath.ToLower() != envFilePath.ToLower())
                        {
                            File.Copy(envFile.FilePath, envFilePath, true);
                        }
                        envFile.FilePath = envFilePath;
                    }
                    // Every envelope watcher is pointed at the new envelope folder with events
                    // paused during the change. Their filters stay as they were.
                    foreach (FileSystemWatcher envelopeFileWatcher in _envelopeFileWatchers)
                    {
                        envelopeFileWatcher.EnableRaisingEvents = false;
                        envelopeFileWatcher.Path = envDirectoryPath;
                        envelopeFileWatcher.EnableRaisingEvents = true;
                    }

                    if (!Directory.Exists(insDirectoryPath))
                    {
                        Directory.CreateDirectory(insDirectoryPath);
                    }
                    foreach (WavFile insFile in _currentProject.InsFiles)
                    {
                        string insFileName = Path.GetFileName(insFile.FilePath);
                        string insFilePath = Path.Combine(insDirectoryPath, insFileName);

                        if (insFile.FilePath.ToLower() != insFilePath.ToLower())
                        {
                            File.Copy(insFile.FilePath, insFilePath, true);
                        }
                        insFile.FilePath = insFilePath;
                    }
                    // As with envelopes, all instrument watchers move to the new instrument folder
                    // with events paused during the change.
                    foreach (FileSystemWatcher insFileWatcher in _insFileWatchers)
                    {
                        insFileWatcher.EnableRaisingEvents = false;
                        insFileWatcher.Path = insDirectoryPath;
                        insFileWatcher.EnableRaisingEvents = true;
                    }
                }

                # endregion
            }

            // Forces a full collection after the MIDI databases and temporary maps above have been
            // released.
            GC.Collect();

            return errorMessages;
        }

        /// <summary>
        /// Chooses the highest pitch value allowed for the current demo setting's chip by testing
        /// its type. A null setting, or any type not listed, falls back to the NY7 safe value, as
        /// do Ny7a and Ny7bc settings.
        /// </summary>
        private int GetSafeMaxPhValue()
        {
            int phValue = PitchUtility.Ny7SafeMaxPhValue;
            IDemoSetting demoSetting = GetCurrentDemoSetting();
            if (demoSetting != null)
            {
                if (demoSetting is Ny5PlusDemoSetting)
                {
                    phValue = PitchUtility.Ny5PlusSupportedMaxPhValue;
                }
                else if (demoSetting is Ny6DemoSetting)
                {
                    phValue = PitchUtility.Ny6SupportedMaxPhValue;
                }
                else if (demoSetting is Ny7aDemoSetting ||
                    demoSetting is Ny7bcDemoSetting)
                {
                    phValue = PitchUtility.Ny7SafeMaxPhValue;
                }
                else if (demoSetting is Nx1DemoSetting)
                {
                    phValue = PitchUtility.Nx1SupportedMaxPhValue;
                }
            }
            return phValue;
        }

        /// <summary>
        /// Writes 16-bit samples to filePath as a wave file through the library's WavFile, with no
        /// cue points. The rate is cast to int, so 22050.9 becomes 22050. The samples are copied
        /// into an array first.
        /// </summary>
        private void WriteWavFile(double sampleRate, List<short> samples, string filePath)
        {
            Nyquest.Audio.Core.WavFile wavFile = new Nyquest.Audio.Core.WavFile((int)sampleRate, samples.ToArray(), (WaveCuePoint[])null);
            wavFile.ToWaveFile(filePath);
        }

        #endregion
    }
}
