/*
 * Ends the background job that adds IDB files to the open project, and checks whether one loaded
 * IDB file fits a demo setting. The worker's progress is passed on as ProcessValueChanged. On
 * completion the process-end event comes first. Then a cancelled run returns silently, a thrown
 * error becomes one IDB00058 message, and a result that already carries messages is passed on
 * unchanged. Otherwise every file goes through CanAddIdb. Only when no file yields a message are
 * all of them appended to the project, the project marked dirty and IdbFileAdded raised.
 */
using Nyquest.MIDIConverter;
using Q_Midi.Service;
using Q_Midi.Utility;
using QMelody.Ui.Model;
using QMelody.Ui.Service;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Wraps the percentage the worker reported in a ProcessEventArgs and hands it to
        /// ProcessValueChanged subscribers. With no subscriber the report is dropped.
        /// </summary>
        private void AddIdbFilesBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProcessEventArgs eventArgs = new ProcessEventArgs()
            {
                Value = e.ProgressPercentage
            };
            if (ProcessValueChanged != null)
            {
                ProcessValueChanged(this, eventArgs);
            }
        }

        private void AddIdbFilesBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Raised before any outcome is looked at, so listeners hear about the end of the
            // process on cancellation and on failure as well as on success.
            RaiseProcessEndEvent();
            if (e.Cancelled)
            {
                return;
            }
            // An exception thrown inside DoWork lands here. Its text is not shown: listeners get
            // one generic IDB00058 error with Result set to false, and nothing is added.
            if (e.Error != null)
            {
                Exception ex = e.Error;
                IdbFileEventArgs eventArgs = new IdbFileEventArgs();
                global::Q_Midi.Message message = new global::Q_Midi.Message()
                {
                    // MessageService looks the text up by its number in the message dictionaries,
                    // so the description follows the current language.
                    Description = MessageService.GetMessage((short)MessageId.IDB00058),
                    Type = MessageType.Error
                };
                eventArgs.Messages.Add(message);
                eventArgs.Result = false;
                IdbFileAdded?.Invoke(this, eventArgs);
            }
            else
            {
                IdbFileEventArgs eventArgs = null;
                // DoWork puts back the same IdbFileEventArgs it received as its argument, now
                // holding the files read and any per-file errors.
                eventArgs = e.Result as IdbFileEventArgs;
                // Any message from DoWork, such as a file that failed to convert or to extract,
                // stops the whole batch: none of the files that were read fine is added to the
                // project.
                if (eventArgs.Messages.Count > 0)
                {
                    IdbFileAdded?.Invoke(this, eventArgs);
                    return;
                }

                List<IdbFile> idbFiles = eventArgs.IdbFiles;
                // With no project open, nothing is added and no event is raised.
                if (_currentProject != null)
                {
                    List<global::Q_Midi.Message> messages = new List<global::Q_Midi.Message>();
                    // Every file is checked before deciding, so all reasons reach the user
                    // together. A single file that fails blocks the whole batch.
                    foreach (IdbFile idbFile in idbFiles)
                    {
                        // CanAddIdb returns null only when an argument is null, which the null
                        // test below handles.
                        List<global::Q_Midi.Message> ms = CanAddIdb(_currentProject.DemoSettings.Current, idbFile);
                        if (ms != null && ms.Count > 0)
                        {
                            messages.AddRange(ms);
                        }
                    }
                    if (messages.Count > 0)
                    {
                        // The worker's argument is reused, so its IdbFiles still lists every file
                        // that was read, next to the new error messages.
                        eventArgs.Result = false;
                        eventArgs.Messages = messages;
                        IdbFileAdded?.Invoke(this, eventArgs);
                        return;
                    }

                    // コレクションに、idbファイルを追加
                    _currentProject.IdbFiles.AddRange(idbFiles);
                    // Marks the project as changed, since its IDB list has just grown.
                    _currentProject.IsDirty = true;

                    // A fresh argument is sent, so listeners on success see only the newly added
                    // files and an empty message list.
                    IdbFileEventArgs args = new IdbFileEventArgs();
                    args.IdbFiles.AddRange(idbFiles);

                    // イベント発行
                    IdbFileAdded?.Invoke(this, args);
                }
            }
        }

        /// <summary>
        /// Returns the reasons why idbFile cannot be added under demoSetting, as error messages. An
        /// empty list means it may be added, and null means an argument was null. A file with an
        /// empty IcSeries is judged by its content: type, pitch sections and sample rates. A file
        /// with an IcSeries is judged by the series and type it was saved for. Both kinds are then
        /// checked for a format version newer than the one this service writes.
        /// </summary>
        public List<global::Q_Midi.Message> CanAddIdb(IDemoSetting demoSetting, IdbFile idbFile)
        {
            List<global::Q_Midi.Message> messages = null;
            if (demoSetting == null || idbFile == null)
            {
                return messages;
            }

            messages = new List<global::Q_Midi.Message>();
            // On this path at most one IDB00080 error is added, however many rules fail, plus the
            // version message at the end.
            if (idbFile.IcSeries == string.Empty)
            {
                // レガシーのフォーマット
                bool isOk = true;

                // For a Ny5PlusDemoSetting the project Type decides. A MIDI project rejects
                // ReducedMidi files. A Lite project rejects Midi files and checks the tone layout.
                // Any other Type lets the file through this block.
                if (demoSetting is Ny5PlusDemoSetting)
                {
                    Ny5PlusDemoSetting ny5PlusDemoSetting = demoSetting as Ny5PlusDemoSetting;
                    // A MIDI project takes Midi files without looking at their sections or sample
                    // rates.
                    if (ny5PlusDemoSetting.Type == ProjectType.MIDI)
                    {
                        if (idbFile.Type == IdbType.ReducedMidi)
                        {
                            isOk = false;
                        }
                    }
                    else if (ny5PlusDemoSetting.Type == ProjectType.Lite)
                    {
                        if (idbFile.Type == IdbType.Midi)
                        {
                            isOk = false;
                        }
                        else
                        {
                            // Liteの場合は、楽器セクションが２つまで（4Subpatchにも対応）
                            foreach (Instrument instrument in idbFile.Instruments)
                            {
                                // ToneSubpatchMaximum caps the pitch sections of each instrument.
                                // With a maximum of 2, an instrument with 3 sections fails.
                                if (instrument.PitchSections.Count > ny5PlusDemoSetting.ToneSubpatchMaximum)
                                {
                                    isOk = false;
                                    break;
                                }
                            }

                            // 1か2 (4 Subpatch時は、1なら4固定、2なら8固定)
                            List<int> toneBasePitchs = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum);
                            // With a maximum of 2, every section must use one of the allowed base
                            // pitches. All sections sharing a base pitch must share its min and
                            // max pitch. The whole file may use at most two distinct base pitches
                            // and at most two distinct sample rates.
                            if (ny5PlusDemoSetting.ToneSubpatchMaximum == 2)
                            {
                                List<double> sampleRates = new List<double>();
                                // Holds, per base pitch, the min and max pitch of the first
                                // section seen with it. The dictionary spans all instruments, so
                                // the rule holds across the whole file, not per instrument.
                                Dictionary<int, IndexPair> dicMinMax = new Dictionary<int, IndexPair>();
                                foreach (Instrument instrument in idbFile.Instruments)
                                {
                                    foreach (PitchSection pitchSection in instrument.PitchSections)
                                    {
                                        if (!toneBasePitchs.Contains(pitchSection.BasePitch))
                                        {
                                            isOk = false;
                                            break;
                                        }

                                        // Example: a first section with base pitch 60 and range 40
                                        // to 70 makes a later section with base pitch 60 and range
                                        // 40 to 72 fail.
                                        if (dicMinMax.ContainsKey(pitchSection.BasePitch))
                                        {
                                            IndexPair indexPair1 = dicMinMax[pitchSection.BasePitch];
                                            if (pitchSection.MinPitch != indexPair1.Start || pitchSection.MaxPitch != indexPair1.End)
                                            {
                                                isOk = false;
                                                break;
                                            }
                                            // Sample rates are compared as doubles and gathered
                                            // over the whole file. A third distinct rate fails
                                            // even when every base pitch is consistent.
                                            if (!sampleRates.Contains((double)pitchSection.SourceFile.SampleRate))
                                            {
                                                sampleRates.Add((double)pitchSection.SourceFile.SampleRate);
                                            }
                                            if (sampleRates.Count > 2)
                                            {
                                                isOk = false;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            dicMinMax.Add(pitchSection.BasePitch, new IndexPair(pitchSection.MinPitch, pitchSection.MaxPitch));
                                            if (!sampleRates.Contains((double)pitchSection.SourceFile.SampleRate))
                                            {
                                                sampleRates.Add((double)pitchSection.SourceFile.SampleRate);
                                            }

                                            // A third distinct base pitch fails at once, before
                                            // the rate check.
                                            if (dicMinMax.Count > 2)
                                            {
                                                isOk = false;
                                                break;
                                            }
                                            if (sampleRates.Count > 2)
                                            {
                                                isOk = false;
                                                break;
                                            }
                                        }
                                    }
                                    // The inner break only leaves the section loop. This one stops
                                    // the scan of the remaining instruments.
                                    if (!isOk)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // 4Subpatch の場合
                                List<int> sampleRates = PitchUtility.GetNy5PlusTone4SubpatchSampleRates();
                                // For any other maximum, the allowed rates come from a fixed list.
                                // Sections whose base pitch sits at index 0 or 1 of the allowed
                                // list must use the first rate, and later indexes the second. Min
                                // and max pitch must equal exactly what PitchUtility derives from
                                // the maximum and the base pitch.
                                foreach (Instrument instrument in idbFile.Instruments)
                                {
                                    foreach (PitchSection pitchSection in instrument.PitchSections)
                                    {
                                        if (!toneBasePitchs.Contains(pitchSection.BasePitch))
                                        {
                                            isOk = false;
                                            break;
                                        }
                                        int index = toneBasePitchs.IndexOf(pitchSection.BasePitch);
                                        // IndexOf cannot return -1 here, because the Contains test
                                        // above has just passed.
                                        if (index <= 1)
                                        {
                                            if (pitchSection.SourceFile.SampleRate != sampleRates[0])
                                            {
                                                isOk = false;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            if (pitchSection.SourceFile.SampleRate != sampleRates[1])
                                            {
                                                isOk = false;
                                                break;
                                            }
                                        }
                                        int basePitchMax = PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum, pitchSection.BasePitch);
                                        int basePitchMin = PitchUtility.GetNy5PlusToneMinPitchByBasePitch(ny5PlusDemoSetting.ToneSubpatchMaximum, pitchSection.BasePitch);
                                        if (pitchSection.MaxPitch != basePitchMax || pitchSection.MinPitch != basePitchMin)
                                        {
                                            isOk = false;
                                            break;
                                        }
                                    }
                                    if (!isOk)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (idbFile.Type == IdbType.ReducedMidi)
                {
                    // Under any setting other than Ny5PlusDemoSetting, a legacy ReducedMidi file
                    // is rejected outright.
                    isOk = false;
                }
                else
                {
                    // Otherwise a legacy file passes unless a rate above 44100 Hz appears in a
                    // pitch section's source, a percussion timbre's source or the file's
                    // SourceFiles. For example, 48000 fails and 44100 passes. Sections and timbres
                    // with no source file are skipped.
                    const int maxSampleRate = 44100;
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        foreach (PitchSection ps in instrument.PitchSections)
                        {
                            if (ps.SourceFile == null)
                            {
                                continue;
                            }

                            if (ps.SourceFile.SampleRate > maxSampleRate)
                            {
                                isOk = false;
                                break;
                            }
                        }
                        if (!isOk)
                        {
                            break;
                        }
                    }
                    // This scan, and the one over SourceFiles, runs even after a failure above.
                    // They can only set isOk to false again, so the outcome is unchanged.
                    foreach (Percussion percussion in idbFile.Percussions)
                    {
                        foreach (Timbre timbre in percussion.Timbres)
                        {
                            if (timbre.SourceFile == null)
                            {
                                continue;
                            }

                            if (timbre.SourceFile.SampleRate > maxSampleRate)
                            {
                                isOk = false;
                                break;
                            }
                        }
                        if (!isOk)
                        {
                            break;
                        }
                    }
                    foreach (WavFile sourceFile in idbFile.SourceFiles)
                    {
                        if (sourceFile.SampleRate > maxSampleRate)
                        {
                            isOk = false;
                            break;
                        }
                    }
                }
                if (!isOk)
                {
                    // Every legacy failure collapses into this one message, which does not say
                    // which rule failed.
                    string text = MessageService.GetMessage((short)MessageId.IDB00080);
                    global::Q_Midi.Message message = new global::Q_Midi.Message()
                    {
                        Type = MessageType.Error,
                        Description = text
                    };
                    messages.Add(message);
                }
            }
            else
            {
                // IC種別がある場合（3009で導入）
                string rhythmName = Path.GetFileName(idbFile.FilePath);
                /// メッセージ： "{0}" は {1} 用に保存されているので追加できない。
                if (demoSetting is Ny5PlusDemoSetting)
                {
                    // The file's name and a series label are the two arguments of message 2016.
                    // Each series error here also carries Number 154.
                    Ny5PlusDemoSetting demoSetting2 = demoSetting as Ny5PlusDemoSetting;
                    if (demoSetting2.Type == ProjectType.MIDI)
                    {
                        // NY5+のコンパクトは、Renobuの場合、NY5+のMDB/SUBで作成されているかチェックする
                        if (idbFile.IcSeries == "NY5Plus" && idbFile.Type == IdbType.ReducedMidi)
                        {
                            // The label is built from localized words looked up by key. With a
                            // subpatch count of 2 it reads "NY5+ <Compact> 2-<Subpatch>". In a
                            // MIDI project only a NY5Plus ReducedMidi file is rejected; any other
                            // series passes this block.
                            string compact = UiService.GetValueByKey("Compact");
                            string subpatch = UiService.GetValueByKey("Subpatch");
                            string icSeriesName = "NY5+ " + compact + " " + idbFile.Ny5PlusSubpatchCount.ToString() + "-" + subpatch;
                            string[] sentences2 = new string[] { rhythmName, icSeriesName };
                            string text = MessageService.GetMessage((short)2016, sentences2);

                            global::Q_Midi.Message message = new global::Q_Midi.Message()
                            {
                                Type = MessageType.Error,
                                Number = (short)154,
                                Description = text
                            };
                            messages.Add(message);
                        }
                    }
                    else if (demoSetting2.Type == ProjectType.Lite)
                    {
                        // NY5+のLiteは、Renobuの場合、NY5+でかつsubpatch数が一致で作成されているかチェックする
                        string icSeriesName = idbFile.IcSeries;
                        // icSeriesName only feeds the message. It starts as the raw series string,
                        // so a file of another series shows that string unchanged.
                        if (idbFile.IcSeries == "NY5Plus")
                        {
                            icSeriesName = "NY5+";
                            if (idbFile.Type == IdbType.ReducedMidi)
                            {
                                string compact = UiService.GetValueByKey("Compact");
                                string subpatch = UiService.GetValueByKey("Subpatch");
                                icSeriesName += " " + compact + " ";
                                icSeriesName += idbFile.Ny5PlusSubpatchCount.ToString() + "-" + subpatch;
                            }
                            else
                            {
                                // A NY5Plus file that is not ReducedMidi gets the localized
                                // "Normal" word in its label.
                                string normal = UiService.GetValueByKey("Normal");
                                icSeriesName += " " + normal;
                            }
                        }
                        // A Lite project accepts only a NY5Plus ReducedMidi file whose
                        // Ny5PlusSubpatchCount equals the setting's ToneSubpatchMaximum. A count
                        // of 4 against a maximum of 2 is rejected, and so is a normal NY5Plus file
                        // or a file of any other series.
                        if (!(idbFile.IcSeries == "NY5Plus" && idbFile.Type == IdbType.ReducedMidi
                            && idbFile.Ny5PlusSubpatchCount == demoSetting2.ToneSubpatchMaximum))
                        {
                            string[] sentences2 = new string[] { rhythmName, icSeriesName };
                            string text = MessageService.GetMessage((short)2016, sentences2);

                            global::Q_Midi.Message message = new global::Q_Midi.Message()
                            {
                                Type = MessageType.Error,
                                Number = (short)154,
                                Description = text
                            };
                            messages.Add(message);
                        }
                    }
                }
                else if (demoSetting is Nx1DemoSetting || demoSetting is Ny6DemoSetting
                    || demoSetting is Ny7aDemoSetting || demoSetting is Ny7bcDemoSetting)
                {
                    // NY5+
                    if (idbFile.IcSeries == "NY5Plus")
                    {
                        // Under the Nx1, Ny6, Ny7a and Ny7bc settings only NY5Plus files are
                        // checked. A ReducedMidi one is always rejected; a normal one is rejected
                        // only when a source file exceeds 44100 Hz. Other series, and setting
                        // types not named here, get no series message.
                        if (idbFile.Type == IdbType.ReducedMidi)
                        {
                            string compact = UiService.GetValueByKey("Compact");
                            string subpatch = UiService.GetValueByKey("Subpatch");
                            string icSeriesName = "NY5+ " + compact + " " + idbFile.Ny5PlusSubpatchCount.ToString() + "-" + subpatch;
                            string[] sentences2 = new string[] { rhythmName, icSeriesName };
                            string text = MessageService.GetMessage((short)2016, sentences2);

                            global::Q_Midi.Message message = new global::Q_Midi.Message()
                            {
                                Type = MessageType.Error,
                                Number = (short)154,
                                Description = text
                            };
                            messages.Add(message);
                        }
                        else
                        {
                            foreach (WavFile sourceFile in idbFile.SourceFiles)
                            {
                                if (sourceFile.SampleRate > 44100)
                                {
                                    string normal = UiService.GetValueByKey("Normal");
                                    string icSeriesName = "NY5+ " + normal;
                                    string[] sentences2 = new string[] { rhythmName, icSeriesName };
                                    string text = MessageService.GetMessage((short)2016, sentences2);

                                    global::Q_Midi.Message message = new global::Q_Midi.Message()
                                    {
                                        Type = MessageType.Error,
                                        Number = (short)154,
                                        Description = text
                                    };
                                    messages.Add(message);
                                    // One message per file is enough, so the scan stops at the
                                    // first source over the limit.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // 現在のQ-MIDIのバージョンより後でセーブされた場合は追加できないようにする。
            double actualFirmVer = ConvertVersion(idbFile.FormatVersion);
            // Both versions pass through ConvertVersion and are compared as numbers. The check
            // runs for legacy and series files alike, and its message is added on top of any
            // earlier one.
            double allowableVer = ConvertVersion(QMidiProjectService.IdbFileFormatVersion);
            if (actualFirmVer > allowableVer)
            {
                string[] sentences = new string[] { "Q-MIDI" };
                // The program name fills the message's single placeholder.
                global::Q_Midi.Message message = MessageService.GetMessage((short)MessageId.IDB01047, MessageType.Error, sentences);
                messages.Add(message);
            }
            return messages;
        }

    }
}
