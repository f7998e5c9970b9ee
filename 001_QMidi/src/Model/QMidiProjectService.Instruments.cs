/*
 * Manages the instruments and pitch sections of the current project's idb file. It adds
 * instruments and pitch sections, copies their wav and envelope files into the idb file's temp
 * directory, and adjusts pitch ranges so the sections of one instrument do not overlap. It also
 * checks instruments against the Lite tone limits of the Ny5Plus setting and picks conversion
 * settings from the type of demo setting. Everything works on the shared _currentProject, its
 * CurrentIdbFile and DemoSettings.Current, so a project with a loaded idb file must exist first.
 * Changes are reported through events such as InstrumentAdded, InstrumentReplaced,
 * PitchSectionAdded, InstrumentChanged, WavFileAdded and AdsrEnvFileAdded rather than through
 * return values.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Nyquest.Audio.Idb3;
using Nyquest.Core;
using Nyquest.Gui;
using Nyquest.Md2FileConverter;
using Q_Midi.Converters;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.View;
using Q_Midi.ViewModel;
using QMelody.Ui.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        #region Private Members

        /// <summary>
        /// Builds the conversion settings for an output directory and file name and chooses
        /// ChipFamily from the runtime type of the demo setting. Returns null when the setting is
        /// null or of a type not listed here, so callers must handle null.
        /// </summary>
        private ConvertIdbSettings GetConvertIdbSettings(string directory, string fileName, IDemoSetting currentDemoSetting)
        {
            ConvertIdbSettings convertIdbSettings = null;
            // A null demo setting yields null before any settings object is created.
            if (currentDemoSetting == null)
            {
                return convertIdbSettings;
            }
            convertIdbSettings = new ConvertIdbSettings
            {
                OutputDirectory = directory,
                OutputFileName = fileName
            };
            // The type tests run in order and the first match wins, so an object matching more
            // than one of these types takes the earlier branch.
            if (currentDemoSetting is Nx1DemoSetting)
            {
                Nx1DemoSetting x1DemoSetting = (Nx1DemoSetting)currentDemoSetting;
                // Within Nx1DemoSetting only the NX11FS23A body selects Nx1_FS23A; every other
                // Nx1IcBody value falls through to Nx1_FS23N.
                if (x1DemoSetting.Nx1IcBody == Nx1IcBody.NX11FS23A)
                {
                    convertIdbSettings.ChipFamily = ChipFamily.Nx1_FS23A;
                }
                else
                {
                    convertIdbSettings.ChipFamily = ChipFamily.Nx1_FS23N;
                }
            }
            else if (currentDemoSetting is Ny5PlusDemoSetting)
            {
                convertIdbSettings.ChipFamily = ChipFamily.NY5Plus;
            }
            else if (currentDemoSetting is Ny6DemoSetting)
            {
                convertIdbSettings.ChipFamily = ChipFamily.Ny6_FS24A;
            }
            else if (currentDemoSetting is Ny7aDemoSetting || currentDemoSetting is Ny7bcDemoSetting)
            {
                // Both the Ny7a and the Ny7bc demo settings map to the single Ny7 family.
                convertIdbSettings.ChipFamily = ChipFamily.Ny7;
            }
            else
            {
                // For any other demo setting type the settings built above are dropped and null is
                // returned, the same result as for a null setting.
                return null;
            }
            return convertIdbSettings;
        }
        #endregion
        /// <summary>
        /// Starts converting an idb file into an idb3 file on a background worker and raises the
        /// process-begin event on the main window. The result and the messages are read back from
        /// the same config object that was handed to the worker.
        /// </summary>
        public bool ConvertNy5IdbToIdb3(string filePath, out List<Message> msgs)
        {
            msgs = new List<Message>();

            // The output goes next to the input under the same base name, so "demo.idb" in some
            // folder becomes "demo.idb3" in that folder.
            var config = new ConvertIdbConfig()
            {
                IdbFilePath = filePath,
                OutputDirectory = Path.GetDirectoryName(filePath),
                OutputFileName = Path.GetFileNameWithoutExtension(filePath) + ".idb3"
            };

            // The config object is the worker's argument; BackgroundWorker.RunWorkerAsync throws
            // InvalidOperationException if the worker is already busy.
            _convertIdbToIdb3BackgroundWorker.RunWorkerAsync(config);
            RaiseProcessBeginEvent(Application.Current.MainWindow);

            var result = config.ConvertResult;
            msgs = config.Messages;

            return result;
        }

        /// <summary>
        /// Pins each given pitch section to its base pitch by collapsing its range to one note,
        /// then trims the other sections of the same instrument so none of them covers that note
        /// any more. Example: S with base 62 is applied; P (base 58, range 50-66) becomes 50-61,
        /// and Q (base 65, range 60-70) becomes 63-70. Raises InstrumentChanged once for each
        /// affected instrument. Reads _currentProject.DemoSettings without a null check, so a
        /// current project is required.
        /// </summary>
        public void ApplyToRootKey(List<PitchSection> pitchSections)
        {
            // A null or empty list does nothing and raises no events.
            if (pitchSections != null && pitchSections.Count > 0)
            {
                var instruments = new List<Instrument>();
                foreach (var pitchSection in pitchSections)
                {
                    // Collapsing Min and Max onto BasePitch first is what the later overlap test
                    // relies on: the applied section now covers exactly one note.
                    var basePitch = pitchSection.BasePitch;
                    pitchSection.MaxPitch = basePitch;
                    pitchSection.MinPitch = basePitch;

                    // Each owning instrument is collected once; instruments with no match (null)
                    // are skipped.
                    var instrument = GetInstrumentByPitchSection(pitchSection);
                    if (instrument != null && !instruments.Contains(instrument))
                    {
                        instruments.Add(instrument);
                    }
                }

                foreach (var instrument in instruments)
                {
                    // Replaces each instrument's PitchSections with a new collection sorted by
                    // ascending BasePitch; the section objects themselves stay the same.
                    instrument.PitchSections = new ObservableCollection<PitchSection>(instrument.PitchSections.OrderBy(i => i.BasePitch));
                }

                //check min and max pitch
                var minSupportedPitchNumber = PitchUtility.SupportedMinPitchNumber;
                var maxSupportedPitchNumber = PitchUtility.SupportedMaxPitchNumber;
                // Picks the allowed pitch range: the NX1 limits for NX1, the tone limits for a
                // Lite Ny5Plus project, otherwise the general limits. The NY5Plus branch casts the
                // current demo setting to Ny5PlusDemoSetting, so that series must come with that
                // setting type.
                var icSeries = GetIcSeries(_currentProject.DemoSettings.Current);
                if (icSeries == IcSeries.NX1)
                {
                    minSupportedPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                    maxSupportedPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
                }
                else if (icSeries == IcSeries.NY5Plus && ((Ny5PlusDemoSetting)GetCurrentDemoSetting()).Type == ProjectType.Lite)
                {
                    minSupportedPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxSupportedPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }

                foreach (var pitchSection in pitchSections)
                {
                    var instrument = GetInstrumentByPitchSection(pitchSection);
                    if (instrument != null)
                    {
                        // The applied section's own index is skipped so it is never trimmed
                        // against itself.
                        var pitchSectionIndex = instrument.PitchSections.IndexOf(pitchSection);
                        for (var i = 0; i < instrument.PitchSections.Count; i++)
                        {
                            if (pitchSectionIndex != i)
                            {
                                var ps = instrument.PitchSections[i];
                                // Only sections whose current range contains the applied base
                                // pitch are changed. The checks go in order: a range starting at
                                // that note moves its Min up by one, a range ending at it moves
                                // its Max down by one, and otherwise the side is chosen by
                                // comparing base pitches.
                                if (ps.MinPitch <= pitchSection.BasePitch && pitchSection.BasePitch <= ps.MaxPitch)
                                {
                                    //check min pitch
                                    if (ps.MinPitch == pitchSection.BasePitch)
                                    {
                                        ps.MinPitch += 1;
                                    }
                                    else if (ps.MaxPitch == pitchSection.BasePitch)
                                    {
                                        //check max pitch
                                        ps.MaxPitch -= 1;
                                    }
                                    else if (ps.BasePitch <= pitchSection.BasePitch)
                                    {
                                        // The other section lies below, so it ends just under the
                                        // applied note; for example, with base 58 and range 50-66
                                        // against 62, Max becomes 61.
                                        ps.MaxPitch = pitchSection.BasePitch - 1;
                                    }
                                    else
                                    {
                                        // The other section lies above, so it starts just over the
                                        // applied note; for example, with base 65 and range 60-70
                                        // against 62, Min becomes 63.
                                        ps.MinPitch = pitchSection.BasePitch + 1;
                                    }

                                    //min pitch defent value is supported min pitch.
                                    if (ps.MinPitch < minSupportedPitchNumber)
                                    {
                                        // Both ends are clamped into the supported range after
                                        // trimming, so a trim can never push a bound outside the
                                        // limits chosen above.
                                        ps.MinPitch = minSupportedPitchNumber;
                                    }
                                    else if (ps.MinPitch > maxSupportedPitchNumber)
                                    {
                                        ps.MinPitch = maxSupportedPitchNumber;
                                    }

                                    //max pitch defent value is supported max pitch.
                                    if (ps.MaxPitch < minSupportedPitchNumber)
                                    {
                                        ps.MaxPitch = minSupportedPitchNumber;
                                    }
                                    else if (ps.MaxPitch > maxSupportedPitchNumber)
                                    {
                                        ps.MaxPitch = maxSupportedPitchNumber;
                                    }
                                }
                            }
                        }
                    }
                }

                // Events are raised only after every section has been processed, so listeners see
                // the final ranges.
                foreach (var instrument in instruments)
                {
                    var instrumentArgs = new IdbFileEventArgs()
                    {
                        ChangedInstrument = instrument
                    };
                    this.InstrumentChanged?.Invoke(this, instrumentArgs);
                }
            }
        }

        /// <summary>
        /// Returns error messages that block adding the given wav files as pitch sections to the
        /// instrument in a Lite Ny5Plus project. An empty list means no problem was found, and that
        /// includes the cases with no project, no idb file or a setting that is not a Lite Ny5Plus
        /// one.
        /// </summary>
        public List<Message> Ny5PlusReducedMidiCanAddPitchSection(Instrument instrument, List<WavFile> wavFiles)
        {
            var msgs = new List<Message>();
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                // The as-cast gives null for non-Ny5Plus settings, which skips every check.
                var ny5PlusSettings = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
                if (ny5PlusSettings != null && ny5PlusSettings.Type == ProjectType.Lite)
                {
                    // Collects the distinct sample rates already used by any section of any
                    // instrument in the idb file; sections without a source file are ignored.
                    var sampleRates = new List<int>();
                    //get sample rates that are included in midi reduced.
                    foreach (Instrument i in _currentProject.CurrentIdbFile.Instruments)
                    {
                        foreach (var section in i.PitchSections)
                        {
                            if (section.SourceFile != null && !sampleRates.Contains(section.SourceFile.SampleRate))
                            {
                                sampleRates.Add(section.SourceFile.SampleRate);
                            }
                        }
                    }

                    #region 6 subpatch

                    // With a maximum of two subpatches, the existing rates and the new files'
                    // rates together may hold at most two distinct values.
                    if (ny5PlusSettings.ToneSubpatchMaximum == 2)
                    {
                        foreach (var file in wavFiles)
                        {
                            if (!sampleRates.Contains(file.SampleRate))
                            {
                                sampleRates.Add(file.SampleRate);
                            }
                        }

                        #region check max length of sample rates

                        // For example, if 16000 is already used and the new files bring 8000 and
                        // 22050, the set has three values and message 78 is added.
                        if (sampleRates.Count > 2)
                        {
                            var msg = MessageService.GetMessage(78);
                            var msg1 = new Message()
                            {
                                Type = MessageType.Error,
                                Description = msg
                            };
                            msgs.Add(msg1);
                        }

                        #endregion

                        #region check base pitch

                        // The allowed base pitches depend on the subpatch maximum; any file with
                        // another base pitch is rejected.
                        var basePitches = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusSettings.ToneSubpatchMaximum);
                        foreach (var file in wavFiles)
                        {
                            // The base pitch here is read from the file at its path, while the
                            // collision check below uses the WavFile.BasePitch property.
                            var basePitch = GetWavFileBasePitch(file.FilePath);
                            if (!basePitches.Contains(basePitch))
                            {
                                // Joins the allowed notes as a readable list: with three pitches
                                // a, b and c the result is "a, b or c"; with two it is "a or b".
                                // Position is found with IndexOf.
                                var region = string.Empty;
                                foreach (var i in basePitches)
                                {
                                    var note = PitchTable.GetPitchStringByIntFromExtendPitchTable(i);
                                    region += note;
                                    if (basePitches.IndexOf(i) < basePitches.Count - 2)
                                    {
                                        region += ", ";
                                    }
                                    else if (basePitches.IndexOf(i) == basePitches.Count - 2)
                                    {
                                        region += " or ";
                                    }
                                }
                                var msg1 = MessageService.GetMessage(1049, MessageType.Error, region);
                                MessageService.AddMessage(msgs, msg1);
                                // Stops after the first bad file, so at most one message 1049 is
                                // reported however many files fail.
                                break;
                            }
                        }

                        // Lists the new files whose BasePitch the instrument already uses; each
                        // collision is named in one message 2014.
                        var usedBasePitches = GetInstrumentUsedBasePitch(instrument);
                        var usedBasePitchesInWavs = new List<int>();
                        foreach (var file in wavFiles)
                        {
                            if (usedBasePitches.Contains(file.BasePitch))
                            {
                                usedBasePitchesInWavs.Add(file.BasePitch);
                            }
                        }
                        if (usedBasePitchesInWavs.Count > 0)
                        {
                            var note1 = string.Empty;
                            for (var i = 0; i < usedBasePitchesInWavs.Count; i++)
                            {
                                var note = PitchTable.GetPitchStringByIntFromExtendPitchTable(usedBasePitchesInWavs[i]);
                                note1 += note;
                                if (i != usedBasePitchesInWavs.Count - 1)
                                {
                                    note1 += ", ";
                                }
                            }
                            // The instrument id is its index in the idb file's Instruments padded
                            // to three digits, so index 7 becomes "007"; an instrument not in the
                            // list gives -1, shown as "-001".
                            var instrId = _currentProject.CurrentIdbFile.Instruments.IndexOf(instrument).ToString("D3");
                            var msg2 = MessageService.GetMessage(2014, MessageType.Error, note1, instrId);
                            msgs.Add(msg2);
                        }

                        #endregion
                    }

                    #endregion

                    #region 4 subpatch

                    else
                    {
                        // With any other subpatch maximum, the existing rates are ignored and
                        // every new file must use one of the fixed rates for four subpatches.
                        sampleRates = PitchUtility.GetNy5PlusTone4SubpatchSampleRates();
                        var sampleRateException = false;
                        foreach (var file in wavFiles)
                        {
                            if (!sampleRates.Contains(file.SampleRate))
                            {
                                sampleRateException = true;
                                break;
                            }
                        }
                        if (sampleRateException)
                        {
                            // The message names the first two fixed rates, so that list must hold
                            // at least two entries.
                            var msg2 = sampleRates[0].ToString() + " or " + sampleRates[1].ToString();
                            var msg = MessageService.GetMessage(1050, msg2);
                            var msg1 = new Message()
                            {
                                Type = MessageType.Error,
                                Description = msg
                            };
                            msgs.Add(msg1);
                        }
                    }
                    #endregion

                    // The collected rates are cleared before returning.
                    sampleRates.Clear();
                }
            }

            return msgs;
        }


        /// <summary>
        /// Reports whether an idb file satisfies the Lite tone rules for the given Ny5Plus setting.
        /// Returns false for a non-Lite setting. Otherwise it checks that no instrument has more
        /// sections than the subpatch maximum, that every base pitch is an allowed one, that ranges
        /// and sample rates follow the per-mode rules, and that at most 16 percussions have an
        /// ApplyTimbre.
        /// </summary>
        public bool CheckNy5PlusLiteIdbFile(IdbFile idbFile, Ny5PlusDemoSetting ny5PlusSettings)
        {
            var result = true;
            // Non-Lite projects fail at once; ny5PlusSettings must not be null.
            if (ny5PlusSettings.Type != ProjectType.Lite)
            {
                return false;
            }
            // The first instrument with too many pitch sections fails the file and skips the
            // detailed checks.
            foreach (var instrument in idbFile.Instruments)
            {
                if (instrument.PitchSections.Count > ny5PlusSettings.ToneSubpatchMaximum)
                {
                    result = false;
                    break;
                }
            }
            if (result)
            {
                // These maps remember, for each base pitch, the range and sample rate first seen,
                // so later sections with the same base pitch can be compared with them.
                var basePitches = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusSettings.ToneSubpatchMaximum);
                var basePitchRanges = new Dictionary<int, Range>();
                var basePitchSampleRates = new Dictionary<int, int>();

                foreach (var instrument in idbFile.Instruments)
                {
                    foreach (var section in instrument.PitchSections)
                    {
                        if (!basePitches.Contains(section.BasePitch))
                        {
                            result = false;
                            // break leaves only the section loop; the instrument loop keeps going,
                            // but result never turns back to true.
                            break;
                        }
                        // In four-subpatch mode each section's range must equal the fixed range
                        // for its base pitch, and its source file's sample rate must match the
                        // rate for that base pitch.
                        if (ny5PlusSettings.ToneSubpatchMaximum == 4)
                        {
                            var maxNote = PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(ny5PlusSettings.ToneSubpatchMaximum, section.BasePitch);
                            var minNote = PitchUtility.GetNy5PlusToneMinPitchByBasePitch(ny5PlusSettings.ToneSubpatchMaximum, section.BasePitch);
                            if (section.MaxPitch != maxNote || section.MinPitch != minNote)
                            {
                                result = false;
                                break;
                            }
                            var sampleRates = PitchUtility.GetNy5PlusTone4SubpatchSampleRates();
                            // The first two allowed base pitches must use the first fixed rate and
                            // the last two the second; this indexing needs at least four allowed
                            // base pitches.
                            if (section.BasePitch == basePitches[0] || section.BasePitch == basePitches[1])
                            {
                                if (section.SourceFile.SampleRate != sampleRates[0])
                                {
                                    result = false;
                                    break;
                                }
                            }
                            else if (section.BasePitch == basePitches[2] || section.BasePitch == basePitches[3])
                            {
                                if (section.SourceFile.SampleRate != sampleRates[1])
                                {
                                    result = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // In other modes a base pitch seen before must repeat exactly the same
                            // range and sample rate in every instrument that uses it.
                            if (basePitchRanges.ContainsKey(section.BasePitch))
                            {
                                var range = basePitchRanges[section.BasePitch];
                                if (range.Start != section.MinPitch || range.End != section.MaxPitch)
                                {
                                    result = false;
                                    break;
                                }
                                if (basePitchSampleRates[section.BasePitch] != section.SourceFile.SampleRate)
                                {
                                    result = false;
                                    break;
                                }
                            }
                            else
                            {
                                // At most two distinct base pitches are allowed across the whole
                                // file; a third new one fails it.
                                if (basePitchRanges.Count >= 2)
                                {
                                    result = false;
                                    break;
                                }
                                basePitchRanges.Add(section.BasePitch, new Range(section.MinPitch, section.MaxPitch));
                                basePitchSampleRates.Add(section.BasePitch, section.SourceFile.SampleRate);
                            }
                        }
                    }
                }
                {
                    // This block runs whenever the section count check passed, even if a later
                    // section check failed; it can only set result to false.
                    var count = 0;
                    foreach (var percussion in idbFile.Percussions)
                    {
                        if (percussion.ApplyTimbre != null)
                        {
                            count++;
                        }
                    }
                    if (count > 16)
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Comparison for sorting percussions by ascending Number. It returns -1, 0 or 1, and
        /// treats a null on either side as equal.
        /// </summary>
        private static int ComparePercussionByNumber(Percussion percussion1, Percussion percussion2)
        {
            var result = 0;
            if(percussion1 != null && percussion2 != null)
            {
                if(percussion1.Number != percussion2.Number)
                {
                    if (percussion1.Number< percussion2.Number)
                    {
                        result = -1;
                    }
                    else
                    {
                        result = 1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Comparison for sorting instruments by ascending Number, used by the Sort call in
        /// AddInstrument. A null on either side counts as equal.
        /// </summary>
        private static int CompareInstrumentByNumber(Instrument instrument1, Instrument instrument2)
        {
            var result = 0;
            if (instrument1 != null && instrument2 != null)
            {
                if (instrument1.Number != instrument2.Number)
                {
                    if (instrument1.Number < instrument2.Number)
                    {
                        result = -1;
                    }
                    else
                    {
                        result = 1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds an instrument to the current idb file, or replaces the one with the same Number.
        /// First it copies any new wav files, and in Lite Ny5Plus projects any new envelope files,
        /// into the idb file's temp directory and registers them. Then it raises InstrumentReplaced
        /// or InstrumentAdded.
        /// </summary>
        public void AddInstrument(Instrument instrument)
        {
            // Without a current project and idb file the call does nothing.
            if(_currentProject == null || _currentProject.CurrentIdbFile == null)
            {
                return;
            }
            var args = new IdbFileEventArgs();

            //Process wave file.
            foreach (var pitchSection in instrument.PitchSections)
            {
                if (pitchSection.SourceFile != null)
                {
                    var exist = false;
                    foreach(var file in _currentProject.CurrentIdbFile.SourceFiles)
                    {
                        // Paths are compared case-insensitively, so a source file already
                        // registered under a differently cased path is not copied again.
                        if(file.FilePath.ToLower() == pitchSection.SourceFile.FilePath.ToLower())
                        {
                            exist = true;
                            break;
                        }
                    }

                    if (!exist)
                    {
                        var fileName = Path.GetFileName(pitchSection.SourceFile.FilePath);
                        var destFilePath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, fileName);
                        // A source file that no longer exists on disk is skipped silently; its
                        // path stays unchanged and it is not registered.
                        if (File.Exists(pitchSection.SourceFile.FilePath))
                        {
                            // Copying overwrites a file of the same name in the temp directory, so
                            // two sources with the same file name from different folders end up as
                            // one file.
                            File.Copy(pitchSection.SourceFile.FilePath, destFilePath, true);
                            // The path is switched to the copy only after the copy succeeds, so
                            // the registered wav file points into the temp directory.
                            pitchSection.SourceFile.FilePath = destFilePath;
                            _currentProject.CurrentIdbFile.SourceFiles.Add(pitchSection.SourceFile);
                            args.WavFiles.Add(pitchSection.SourceFile);
                        }
                    }
                }
            }

            // WavFileAdded fires only when at least one file was copied.
            if (args.WavFiles.Count > 0)
            {
                WavFileAdded?.Invoke(this, args);
            }

            // Envelope files are handled only in Lite Ny5Plus projects.
            var ny5PlusSettings = _currentProject.DemoSettings.Current as Ny5PlusDemoSetting;
            if (ny5PlusSettings != null && ny5PlusSettings.Type == ProjectType.Lite)
            {
                var adsrEnvFileArgs = new AdsrEnvFileEventArgs();
                foreach (var pitchSection in instrument.PitchSections)
                {
                    if (pitchSection.EnvFile != null)
                    {
                        var exist = false;
                        foreach (var file in _currentProject.CurrentIdbFile.EnvFiles)
                        {
                            if (file.FilePath.ToLower() == pitchSection.EnvFile.FilePath.ToLower())
                            {
                                exist = true;
                                break;
                            }
                        }

                        if (!exist)
                        {
                            var fileName = Path.GetFileName(pitchSection.EnvFile.FilePath);
                            var destFilePath = Path.Combine(_currentProject.CurrentIdbFile.TempDirectory, fileName);
                            // Unlike wav files, the copy is made and registered only when no file
                            // of that name already sits in the temp directory.
                            if (!File.Exists(destFilePath))
                            {
                                File.Copy(pitchSection.EnvFile.FilePath, destFilePath, true);
                                _currentProject.CurrentIdbFile.EnvFiles.Add(pitchSection.EnvFile);
                                adsrEnvFileArgs.AdsrEnvFiles.Add(pitchSection.EnvFile);
                            }
                            // The path is pointed at the temp directory even when no copy was made
                            // because the file already existed there.
                            pitchSection.EnvFile.FilePath = destFilePath;
                        }
                    }
                }
                // AdsrEnvFileAdded fires here even when its list is empty.
                AdsrEnvFileAdded?.Invoke(this, adsrEnvFileArgs);
            }

            //Process instrument.
            var replaced = false;
            // An instrument already in the file with the same Number is updated in place: name and
            // sections are taken over and the existing object is kept.
            foreach (var progInstr in _currentProject.CurrentIdbFile.Instruments)
            {
                if (progInstr.Number == instrument.Number)
                {
                    replaced = true;
                    progInstr.Name = instrument.Name;
                    // The existing collection is cleared and refilled rather than replaced, so the
                    // caller's section objects become shared with the project instrument.
                    progInstr.PitchSections.Clear();
                    foreach (var section in instrument.PitchSections)
                    {
                        progInstr.PitchSections.Add(section);
                    }
                    if (this.InstrumentReplaced != null)
                    {
                        var idbArgs = new IdbFileEventArgs()
                        {
                            ChangedInstrument = progInstr
                        };
                        this.InstrumentReplaced(this, idbArgs);
                    }
                    break;
                }
            }
            if (!replaced)
            {
                // A new instrument is appended and the list is re-sorted by Number, so Instruments
                // stays in ascending order.
                _currentProject.CurrentIdbFile.Instruments.Add(instrument);
                if (_currentProject.CurrentIdbFile.Instruments.Count > 1)
                {
                    _currentProject.CurrentIdbFile.Instruments.Sort(CompareInstrumentByNumber);
                }

                var idbArgs = new IdbFileEventArgs()
                {
                    ChangedInstrument = instrument
                };
                InstrumentAdded?.Invoke(this, idbArgs);
            }
        }

        /// <summary>
        /// Adds a pitch section to the project instrument with the same Number and sorts the
        /// sections by BasePitch. It then trims the neighbors so ranges do not overlap, pushing
        /// changes further when a neighbor collapses. Example: A (base 48, range 40-59) and C (base
        /// 64, range 60-72) exist and B (base 55, range 50-70) is added. A becomes 40-54, B becomes
        /// 55-59 and C stays 60-72.
        /// </summary>
        public void AddPitchSection(Instrument instrument, PitchSection pitchSection)
        {
            if (_currentProject != null && _currentProject.CurrentIdbFile != null)
            {
                //check min and max pitch
                var minSupportedPitchNumber = PitchUtility.SupportedMinPitchNumber;
                var maxSupportedPitchNumber = PitchUtility.SupportedMaxPitchNumber;
                // The supported range is chosen as in ApplyToRootKey; here it only clamps the
                // ripple passes over farther sections.
                var icSeries = GetIcSeries(_currentProject.DemoSettings.Current);
                if (icSeries == IcSeries.NX1)
                {
                    minSupportedPitchNumber = PitchUtility.Nx1SupportedMinPitchNumber;
                    maxSupportedPitchNumber = PitchUtility.Nx1SupportedMaxPitchNumber;
                }
                else if (icSeries == IcSeries.NY5Plus && ((Ny5PlusDemoSetting)_currentProject.DemoSettings.Current).Type == ProjectType.Lite)
                {
                    minSupportedPitchNumber = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxSupportedPitchNumber = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }

                foreach (var progInstr in _currentProject.CurrentIdbFile.Instruments)
                {
                    // The target instrument is found by Number, not by reference.
                    if (progInstr.Number == instrument.Number)
                    {
                        // Names the section after the instrument and its base pitch, for example
                        // "Piano_60".
                        pitchSection.Name = progInstr.Name + "_" + pitchSection.BasePitch.ToString();
                        progInstr.PitchSections.Add(pitchSection);
                        
                        if (progInstr.PitchSections.Count > 1) 
                        {
                            // Re-sorting builds a new collection ordered by BasePitch; the new
                            // section's index in it decides which neighbors to adjust.
                            progInstr.PitchSections = new ObservableCollection<PitchSection>(progInstr.PitchSections.OrderBy(i => i.BasePitch));
                            var index = progInstr.PitchSections.IndexOf(pitchSection);

                            //auto configure min pitch and max pitch of pitchsection
                            if (index != -1)
                            {
                                // Handles the lower neighbor when one exists.
                                if(index - 1 >= 0)
                                {
                                    var previousSection = progInstr.PitchSections[index - 1];
                                    if(previousSection.MaxPitch >= pitchSection.BasePitch)
                                    {
                                        // The lower neighbor overlaps the new base pitch, so it
                                        // now ends one note below it.
                                        previousSection.MaxPitch = pitchSection.BasePitch - 1;
                                        if(pitchSection.MinPitch <= previousSection.MaxPitch)
                                        {
                                            // If the new section still reaches into the lower
                                            // neighbor, it starts at its own base pitch.
                                            pitchSection.MinPitch = pitchSection.BasePitch;
                                        }
                                        if(previousSection.MaxPitch < previousSection.MinPitch)
                                        {
                                            // A lower neighbor squeezed to Max below Min collapses
                                            // onto one note, and the change ripples down through
                                            // the earlier sections.
                                            previousSection.MinPitch = previousSection.MaxPitch;

                                            //Process all 'PitchSection's before the previous 'PitchSection'
                                            for (var i = index - 1; i >= 0; i--)
                                            {
                                                var currentSection = progInstr.PitchSections[i];
                                                if (i - 1 >= 0)
                                                {
                                                    var prevSection = progInstr.PitchSections[i - 1];
                                                    if (currentSection.MinPitch <= prevSection.MaxPitch)
                                                    {
                                                        // Each earlier section ends one note below the start
                                                        // of the one above it, clamped at the supported
                                                        // minimum; a section squeezed this way collapses
                                                        // onto one note.
                                                        prevSection.MaxPitch = currentSection.MinPitch - 1;
                                                        if (prevSection.MaxPitch < minSupportedPitchNumber)
                                                        {
                                                            prevSection.MaxPitch = minSupportedPitchNumber;
                                                        }
                                                        if (prevSection.MaxPitch < prevSection.MinPitch)
                                                        {
                                                            prevSection.MinPitch = prevSection.MaxPitch;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else if(pitchSection.MinPitch <= previousSection.MaxPitch)
                                    {
                                        // If the lower neighbor does not reach the base pitch but
                                        // does reach the new section's Min, the new section starts
                                        // just above it.
                                        pitchSection.MinPitch = previousSection.MaxPitch + 1;
                                    }
                                }
                                // Handles the upper neighbor the same way, mirrored.
                                if(index + 1 < progInstr.PitchSections.Count)
                                {
                                    var nextSection = progInstr.PitchSections[index + 1];
                                    if(nextSection.MinPitch <= pitchSection.BasePitch)
                                    {
                                        // The upper neighbor starts one note above the new base
                                        // pitch.
                                        nextSection.MinPitch = pitchSection.BasePitch + 1;
                                        if (pitchSection.MaxPitch >= nextSection.MinPitch)
                                        {
                                            // If the new section still reaches into the upper
                                            // neighbor, it ends at its own base pitch.
                                            pitchSection.MaxPitch = pitchSection.BasePitch;
                                        }
                                        if(nextSection.MinPitch > nextSection.MaxPitch)
                                        {
                                            // An upper neighbor squeezed past its Max collapses
                                            // onto one note, and the change ripples up through the
                                            // later sections.
                                            nextSection.MaxPitch = nextSection.MinPitch;

                                            //Process all 'PitchSection's after the next 'PitchSection'
                                            for (var i = index + 1; i < progInstr.PitchSections.Count; i++)
                                            {
                                                var currentSection = progInstr.PitchSections[i];
                                                if (i + 1 < progInstr.PitchSections.Count)
                                                {
                                                    var next = progInstr.PitchSections[i + 1];
                                                    if (currentSection.MaxPitch >= next.MinPitch)
                                                    {
                                                        // Each later section starts one note above the end
                                                        // of the one below it, clamped at the supported
                                                        // maximum.
                                                        next.MinPitch = currentSection.MaxPitch + 1;
                                                        if (next.MinPitch > maxSupportedPitchNumber)
                                                        {
                                                            next.MinPitch = maxSupportedPitchNumber;
                                                        }
                                                        if (next.MinPitch > next.MaxPitch)
                                                        {
                                                            next.MaxPitch = next.MinPitch;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else if(pitchSection.MaxPitch >= nextSection.MinPitch)
                                    {
                                        // If the upper neighbor starts above the base pitch but at
                                        // or below the new section's Max, the new section ends
                                        // just below it.
                                        pitchSection.MaxPitch = nextSection.MinPitch - 1;
                                    }
                                }

                                // If the trims left the new section with Max below Min, it
                                // collapses onto its Min and every later section is pushed up as
                                // in the ripple above.
                                if(pitchSection.MaxPitch < pitchSection.MinPitch)
                                {
                                    pitchSection.MaxPitch = pitchSection.MinPitch;

                                    //Process all 'PitchSection's after the current 'PitchSection'
                                    for (var i = index + 1; i < progInstr.PitchSections.Count; i++)
                                    {
                                        var currentSection = progInstr.PitchSections[i];
                                        if (i + 1 < progInstr.PitchSections.Count)
                                        {
                                            var next = progInstr.PitchSections[i + 1];
                                            if (currentSection.MaxPitch >= next.MinPitch)
                                            {
                                                next.MinPitch = currentSection.MaxPitch + 1;
                                                if (next.MinPitch > maxSupportedPitchNumber)
                                                {
                                                    next.MinPitch = maxSupportedPitchNumber;
                                                }
                                                if (next.MinPitch > next.MaxPitch)
                                                {
                                                    next.MaxPitch = next.MinPitch;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // The event carries the caller's instrument object, which can differ from
                        // the matching project instrument, along with the added section.
                        var args = new IdbFileEventArgs()
                        {
                            ChangedInstrument = instrument
                        };
                        args.PitchSections.Add(pitchSection);
                        PitchSectionAdded?.Invoke(this, args);
                        break;
                    }
                }
                // The project is marked dirty even when no instrument with that Number was found.
                _currentProject.IsDirty = true;
            }
        }


        /// <summary>
        /// Returns the range of a section with the given base pitch in any instrument other than
        /// the given one, or null when none has it.
        /// </summary>
        private Range GetPitchRangeByBasePitch(Instrument instrument, int basePitch)
        {
            Range range = null;

            foreach (var i in _currentProject.CurrentIdbFile.Instruments)
            {
                // Instruments are excluded by reference, so a different object with the same
                // Number is still searched.
                if (i != instrument)
                {
                    foreach (var section in i.PitchSections)
                    {
                        if (section.BasePitch == basePitch)
                        {
                            range = new Range(section.MinPitch, section.MaxPitch);
                            // break ends only the search within one instrument, so when several
                            // instruments match, the one furthest down the list decides the
                            // result.
                            break;
                        }
                    }
                }
            }

            // Needs a current project and idb file; null means no other instrument uses that base
            // pitch.
            return range;
        }
    }
}
