/*
 * Validates an instrument bank against the limits of the selected IC series, and produces reduced
 * copies of a bank that keep only the sub-patches a conversion or a set of MIDI files uses.
 * CheckIdbFileValid reads the source wav files, pitch sections, percussion timbres and the current
 * demo setting, and returns a list of error messages; identical descriptions are usually merged
 * into one entry. ReduceIdbFileSizeAfterConverted works on an Idb3File copy in a fresh temporary
 * folder and filters it by the used patches in a conversion result, also removing unreferenced
 * wave sources. ReduceIdbFileSize filters an opened bank by the note-on events of the given MIDI
 * files, with optional transposition, and saves the result in the application temp directory.
 * Neither reduce method edits the input bank file on disk; both return the path of the saved copy.
 */
using GalaSoft.MvvmLight.Messaging;
using Nyquest.Audio;
using Nyquest.Audio.Idb2;
using Nyquest.Audio.Idb3;
using Nyquest.Audio.Midi;
using Nyquest.Bin;
using Nyquest.Bin.Html;
using Nyquest.MIDIConverter.Core;
using Nyquest.QFile;
using Q_Midi.Converters;
using Q_Midi.Service;
using Q_Midi.Utility;
using Q_Midi.SharedComponent.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Q_Midi.Model
{
    public partial class QMidiProjectService
    {
        /// <summary>
        /// Runs every check in order and collects errors rather than stopping at the first one:
        /// missing source files, unsupported wav formats, pitch-section counts, overlapping pitch
        /// ranges, and then the NY5Plus-only rules. Most checks skip a message whose Description
        /// matches one already in the list, so each distinct text appears once. An empty list means
        /// the bank passed. For NY5Plus the current demo setting must be a Ny5PlusDemoSetting,
        /// because it is cast with as and then read with no null check.
        /// </summary>
        private List<Message> CheckIdbFileValid(IdbFile idbFile, IcSeries icSeries)
        {
            // Accumulates every error found; callers receive this list even when it is empty.
            List<Message> messages = new List<Message>();
            //檢查source檔存不存在
            List<string> notExistSourceFiles = CheckIdbSourceFileExist(idbFile);
            // One message for each missing source file, each naming both the missing file and the
            // bank file by file name only.
            if (notExistSourceFiles.Count > 0)
            {
                foreach (string filePath in notExistSourceFiles)
                {
                    Message message = MessageService.GetMessage(2001, MessageType.Error,
                        Path.GetFileName(filePath), Path.GetFileName(idbFile.FilePath));
                    messages.Add(message);
                }
            }
            //檢查wav的相關資訊
            foreach (WavFile wavFile in idbFile.SourceFiles)
            {
                // Missing files were already reported above, so only wav files that exist are
                // checked for format support.
                if (File.Exists(wavFile.FilePath))
                {
                    Message message = IsSupportWav(wavFile.FilePath, icSeries, false);
                    // IsSupportWav returns null when the file is acceptable, so only real problems
                    // are added.
                    if (message != null)
                    {
                        MessageService.AddMessage(messages, message);
                    }
                }
            }
            GC.Collect();
           
            // The demo setting is read once and reused by both NY5Plus blocks below.
            var p = GetCurrentDemoSetting();
            foreach (Instrument instrument in idbFile.Instruments)
            {
                //檢查pitch section的數量(Ny5 Plus沒有總數的限制),Ny5 Plus改為各自獨立音色計算
                if (icSeries == IcSeries.NY5Plus)
                {
                    // NY5Plus checks the count per instrument. Lite projects take their limit from
                    // the demo setting's ToneSubpatchMaximum; other NY5Plus projects use the fixed
                    // Ny5PlusPitchSectionMaxCount.
                    int ny5PlusMaxCount = Ny5PlusPitchSectionMaxCount;
                    var ny5plusDemo = p as Ny5PlusDemoSetting;
                    if (ny5plusDemo.Type == ProjectType.Lite)
                    {
                        ny5PlusMaxCount = ny5plusDemo.ToneSubpatchMaximum;
                    }
                    // Strictly greater than, so an instrument with exactly the maximum number of
                    // sections passes.
                    if (instrument.PitchSections.Count > ny5PlusMaxCount)
                    {
                        Message message = MessageService.GetMessage(1001, MessageType.Error, new string[1] { ny5PlusMaxCount.ToString() });
                        // The limit message has the same text for every instrument, so it is added
                        // at most once, however many instruments exceed it.
                        bool found = false;
                        foreach (Message msg in messages)
                        {
                            if (msg.Description == message.Description)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found == false)
                        {
                            messages.Add(message);
                        }
                    }
                }
                else
                {
                    // Here the comparison is >=, so the error is raised as soon as the count
                    // reaches PitchSectionMaxCount.
                    if (instrument.PitchSections.Count >= PitchSectionMaxCount)
                    {
                        Message message = MessageService.GetMessage(1001, MessageType.Error, PitchSectionMaxCount.ToString());
                        bool found = false;
                        foreach (Message msg in messages)
                        {
                            if (msg.Description == message.Description)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found == false)
                        {
                            messages.Add(message);
                        }
                    }
                }
                //檢查pitch section裡面的pitch有沒有overlap
                for (int i = 0; i < instrument.PitchSections.Count; i++)
                {
                    // Every ordered pair (i, j) with i != j is compared, so each pair of sections
                    // is tested twice, once from each side.
                    PitchSection section1 = instrument.PitchSections[i];
                    for (int j = 0; j < instrument.PitchSections.Count; j++)
                    {
                        if (j != i)
                        {
                            PitchSection section2 = instrument.PitchSections[j];
                            bool isOverlap = false;
                            //檢查pitch section 1的最低音及最高音是否有落在範圍2
                            if (section2.MinPitch <= section1.MinPitch && section1.MinPitch <= section2.MaxPitch)
                            {
                                isOverlap = true;
                            }
                            if (section2.MinPitch <= section1.MaxPitch && section1.MaxPitch <= section2.MaxPitch)
                            {
                                isOverlap = true;
                            }
                            if (section1.MinPitch <= section2.MinPitch && section1.MaxPitch >= section2.MaxPitch)
                            {
                                isOverlap = true;
                            }
                            if (isOverlap)
                            {
                                string fileName = Path.GetFileName(section1.SourceFile?.FilePath);
                                // The indexes are passed as min then max, so the (i, j) and (j, i)
                                // visits produce the same text and the duplicate check below keeps
                                // only one. The instrument number is zero-padded to three digits,
                                // so 7 becomes "007".
                                Message message = MessageService.GetMessage(3001, MessageType.Error,
                                    Math.Min(i, j).ToString(),
                                    Math.Max(i, j).ToString(),
                                    instrument.Number.ToString("D3"));
                                //去除重複的messages
                                bool found = false;
                                foreach (Message msg in messages)
                                {
                                    if (msg.Description == message.Description)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (found == false)
                                {
                                    messages.Add(message);
                                }
                            }
                        }
                    }
                }
            }
            //Ny5 Plus的特殊規格要求
            if (icSeries == IcSeries.NY5Plus)
            {
                // The Lite checks below (base pitches, sample rates, envelope files) apply only to
                // Lite projects. The loop-range checks after that block apply to every NY5Plus
                // bank.
                var ny5PlusDemo = p as Ny5PlusDemoSetting;
                if (ny5PlusDemo.Type == ProjectType.Lite)
                {
                    // With four tone sub-patches, each section's base pitch must be one of the
                    // fixed base pitches from PitchUtility, and its min and max must equal the
                    // range PitchUtility assigns to that base pitch.
                    if (ny5PlusDemo.ToneSubpatchMaximum == 4)
                    {
                        List<int> basePitchs = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusDemo.ToneSubpatchMaximum);
                        foreach (Instrument instrument in idbFile.Instruments)
                        {
                            foreach (PitchSection pitchSection in instrument.PitchSections)
                            {
                                if (!basePitchs.Contains(pitchSection.BasePitch))
                                {
                                    string basePitchValueString = string.Empty;
                                    // Builds a readable list of pitch names. Every entry before
                                    // the next-to-last gets ", ", the next-to-last gets " or ",
                                    // and the last gets nothing, so four pitches P0..P3 become
                                    // "P0, P1, P2 or P3".
                                    foreach (int basePitch in basePitchs)
                                    {
                                        string pitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(basePitch);
                                        basePitchValueString += pitchString;
                                        if (basePitchs.IndexOf(basePitch) < basePitchs.Count - 2)
                                        {
                                            basePitchValueString += ", ";
                                        }
                                        else if (basePitchs.IndexOf(basePitch) == basePitchs.Count - 2)
                                        {
                                            basePitchValueString += " or ";
                                        }
                                    }
                                    string[] args = new string[] { basePitchValueString };
                                    Message message = MessageService.GetMessage(1049, MessageType.Error, args);
                                    MessageService.AddMessage(messages, message);
                                }
                                else
                                {
                                    // The base pitch is valid here, so the range must match
                                    // exactly. A section that is narrower or wider than the
                                    // assigned range is reported with the expected min, max and
                                    // base pitch.
                                    bool hasError = false;
                                    int maxPitch = PitchUtility.GetNy5PlusToneMaxPitchByBasePitch(ny5PlusDemo.ToneSubpatchMaximum, pitchSection.BasePitch);
                                    int minPitch = PitchUtility.GetNy5PlusToneMinPitchByBasePitch(ny5PlusDemo.ToneSubpatchMaximum, pitchSection.BasePitch);
                                    if (pitchSection.MinPitch != minPitch
                                        || pitchSection.MaxPitch != maxPitch)
                                    {
                                        hasError = true;
                                    }
                                    if (hasError)
                                    {
                                        string minPitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(minPitch);
                                        string maxPitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(maxPitch);
                                        string basePitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(pitchSection.BasePitch);
                                        string[] args = new string[] { minPitchString, maxPitchString, basePitchString };
                                        Message message = MessageService.GetMessage(3005, MessageType.Error, args);
                                        MessageService.AddMessage(messages, message);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Otherwise at most two distinct base pitches may appear across all
                        // instruments, and every section that shares a base pitch must use the
                        // same min/max range.
                        List<int> basePitchValues = new List<int>();
                        foreach (Instrument instrument in idbFile.Instruments)
                        {
                            foreach (PitchSection pitchSection in instrument.PitchSections)
                            {
                                if (!basePitchValues.Contains(pitchSection.BasePitch))
                                {
                                    basePitchValues.Add(pitchSection.BasePitch);
                                }
                            }
                        }
                        // With three or more distinct base pitches, the range-consistency check is
                        // skipped and only this single error is added.
                        if (basePitchValues.Count > 2)
                        {
                            Message message = MessageService.GetMessage(81, MessageType.Error);
                            MessageService.AddMessage(messages, message);
                        }
                        else
                        {
                            Dictionary<int, IndexPair> basePitchMapping = new Dictionary<int, IndexPair>();
                            foreach (Instrument instrument in idbFile.Instruments)
                            {
                                foreach (PitchSection pitchSection in instrument.PitchSections)
                                {
                                    if (!basePitchMapping.ContainsKey(pitchSection.BasePitch))
                                    {
                                        // The first section seen for a base pitch sets the
                                        // reference range. For example, if base 60 is first seen
                                        // as 48..71, a later base-60 section spanning 50..71 is
                                        // reported with the range 48..71.
                                        basePitchMapping.Add(pitchSection.BasePitch, new IndexPair(pitchSection.MinPitch, pitchSection.MaxPitch));
                                    }
                                    else
                                    {
                                        var maxMin = basePitchMapping[pitchSection.BasePitch];
                                        if (pitchSection.MinPitch != maxMin.Start
                                            || pitchSection.MaxPitch != maxMin.End)
                                        {
                                            string minPitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(maxMin.Start);
                                            string maxPitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(maxMin.End);
                                            string basePitchString = PitchTable.GetPitchStringByIntFromExtendPitchTable(pitchSection.BasePitch);
                                            string[] args = new string[] { minPitchString, maxPitchString, basePitchString };
                                            Message message = MessageService.GetMessage(3005, MessageType.Error, args);
                                            MessageService.AddMessage(messages, message);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Collects the distinct sample rates of all sections that have a source file;
                    // sections with no source file are ignored.
                    List<int> sampleRates = new List<int>();
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        foreach (PitchSection pitchSection in instrument.PitchSections)
                        {
                            if (pitchSection.SourceFile != null && !sampleRates.Contains(pitchSection.SourceFile.SampleRate))
                            {
                                sampleRates.Add(pitchSection.SourceFile.SampleRate);
                            }
                        }
                    }
                    // With two sub-patches, the only rule is that at most two distinct sample
                    // rates are used across the whole bank.
                    if (ny5PlusDemo.ToneSubpatchMaximum == 2)
                    {
                        //有超過兩種SampleRate的檔案
                        if (sampleRates.Count > 2)
                        {
                            Message message = MessageService.GetMessage(78, MessageType.Error);
                            bool isDipslay = false;
                            foreach (Message m in messages)
                            {
                                if (m.Description == message.Description)
                                {
                                    isDipslay = true;
                                    break;
                                }
                            }
                            if (isDipslay == false && message != null)
                            {
                                messages.Add(message);
                            }
                        }
                    }
                    else
                    {
                        // The collected rates are replaced by the fixed rate list from
                        // PitchUtility. Sections on the first two base pitches must use the first
                        // rate, and sections on the third and fourth must use the second. Sections
                        // on any other base pitch are not checked here. The code indexes base
                        // pitches 0 to 3, so it expects the PitchUtility list to hold four
                        // entries.
                        List<int> basePitchs = PitchUtility.GetNy5PlusToneBasePitch(ny5PlusDemo.ToneSubpatchMaximum);
                        sampleRates = PitchUtility.GetNy5PlusTone4SubpatchSampleRates();
                        //同一組basePitch的檔案，sample rate需一致
                        foreach (Instrument instrument in idbFile.Instruments)
                        {
                            foreach (PitchSection pitchSection in instrument.PitchSections)
                            {
                                if (pitchSection.SourceFile != null)
                                {
                                    Message m = null;
                                    if (pitchSection.BasePitch == basePitchs[0]
                                        || pitchSection.BasePitch == basePitchs[1])
                                    {
                                        if (pitchSection.SourceFile.SampleRate != sampleRates[0])
                                        {
                                            // The message names the allowed rate and the pair of
                                            // base pitches it applies to; the two pitch names come
                                            // from fixed pitch numbers rather than from
                                            // basePitchs.
                                            string lowString = PitchTable.GetPitchStringByIntFromExtendPitchTable(36);
                                            string upString = PitchTable.GetPitchStringByIntFromExtendPitchTable(60);

                                            string[] args = new string[] { sampleRates[0].ToString(), (lowString + " or " + upString) };
                                            m = MessageService.GetMessage(2010, MessageType.Error, args);
                                        }
                                    }
                                    else if (pitchSection.BasePitch == basePitchs[2]
                                        || pitchSection.BasePitch == basePitchs[3])
                                    {
                                        if (pitchSection.SourceFile.SampleRate != sampleRates[1])
                                        {
                                            string lowString = PitchTable.GetPitchStringByIntFromExtendPitchTable(84);
                                            string upString = PitchTable.GetPitchStringByIntFromExtendPitchTable(96);

                                            string[] args = new string[] { sampleRates[1].ToString(), (lowString + " or " + upString) };
                                            m = MessageService.GetMessage(2010, MessageType.Error, args);
                                        }
                                    }
                                    if (m != null)
                                    {
                                        bool isDipslay = false;
                                        // Sections that break the same rule produce identical
                                        // text, so the rule is reported once, not once per
                                        // section.
                                        foreach (Message ms in messages)
                                        {
                                            if (ms.Description == m.Description)
                                            {
                                                isDipslay = true;
                                                break;
                                            }
                                        }
                                        if (isDipslay == false && m != null)
                                        {
                                            messages.Add(m);
                                        }
                                    }
                                }
                            }
                        }
                        sampleRates.Clear();
                    }

                    //檢查pitch所對映的filter file index
                    foreach (Instrument instrument in idbFile.Instruments)
                    {
                        foreach (PitchSection pitchSection in instrument.PitchSections)
                        {
                            // Every pitch section in a Lite bank must reference an envelope file.
                            // Each section without one is reported with its instrument position
                            // (three digits) and section position.
                            if (pitchSection.EnvFile == null)
                            {
                                string instrumentNumber = idbFile.Instruments.IndexOf(instrument).ToString("D3");
                                string pitchSectionNumber = instrument.PitchSections.IndexOf(pitchSection).ToString();
                                //第 {0:instrumentNumber} 個Instrument 的第 {1:pitchSection} 個pitch section未指定EnvFile Id
                                string[] args = new string[] { instrumentNumber, pitchSectionNumber };
                                Message message = MessageService.GetMessage(2013, MessageType.Error, args);
                                MessageService.AddMessage(messages, message);
                            }
                        }
                    }

                    //檢查filter的數量限制
                    if (idbFile.EnvFiles.Count > Ny5PlusToneEnvFileMaxCount)
                    {
                        string[] args = new string[] { Ny5PlusToneEnvFileMaxCount.ToString() };
                        Message message = MessageService.GetMessage(1052, MessageType.Error, args);
                        MessageService.AddMessage(messages, message);
                    }
                }
                //迴圈範圍限制
                for (int instrumentIndex = 0; instrumentIndex < idbFile.Instruments.Count; instrumentIndex++)
                {
                    Instrument instrument = idbFile.Instruments[instrumentIndex];
                    for (int psIndex = 0; psIndex < instrument.PitchSections.Count; psIndex++)
                    {
                        PitchSection pitchSection = instrument.PitchSections[psIndex];
                        // Only the HeadAndTail and TailOnly modes use a loop. For those modes a
                        // loop range is required, and its length must fall inside the inclusive
                        // bounds Ny5PlusLoopSampleMinimum..Ny5PlusLoopSampleMaximum.
                        if (pitchSection.Mode == SynthesizeMode.HeadAndTail
                            || pitchSection.Mode == SynthesizeMode.TailOnly)
                        {
                            if (pitchSection.LoopRange != null)
                            {
                                // Math.Abs makes the length independent of endpoint order; Start
                                // 1000 and End 400 give 600, the same as Start 400 and End 1000.
                                long loopRange = Math.Abs(pitchSection.LoopRange.End - pitchSection.LoopRange.Start);
                                if (loopRange < Ny5PlusLoopSampleMinimum || loopRange > Ny5PlusLoopSampleMaximum)
                                {
                                    string[] args = new string[] { Ny5PlusLoopSampleMinimum.ToString(), Ny5PlusLoopSampleMaximum.ToString() };
                                    Message message = MessageService.GetMessage(2009, MessageType.Error, args);
                                    DetailMessage detailMessage = new DetailMessage();
                                    // The detail text names the instrument and section positions.
                                    // Later sections that break the same bound are added as
                                    // details to the first message with the same description, so
                                    // all offenders are listed under one entry.
                                    detailMessage.DetailDescription = MessageService.GetMessage(2011, new string[2] { idbFile.Instruments.IndexOf(instrument).ToString(), psIndex.ToString() });
                                    message.DetailMessages = new List<DetailMessage>() { detailMessage };
                                    bool hasFound = false;
                                    foreach (Message msg in messages)
                                    {
                                        if (msg.Description == message.Description)
                                        {
                                            hasFound = true;
                                            msg.DetailMessages.Add(detailMessage);
                                            break;
                                        }
                                    }

                                    if (!hasFound)
                                    {
                                        messages.Add(message);
                                    }
                                }
                            }
                            else
                            {
                                //少了迴圈設定
                                string[] args = new string[] { instrumentIndex.ToString(), psIndex.ToString() };
                                Message message = MessageService.GetMessage(2011, MessageType.Error, args);
                                messages.Add(message);
                            }
                        }
                    }
                }
                // Percussion timbres go through the same loop-length and missing-loop checks as
                // instrument sections, with the percussion and timbre positions used in the detail
                // text.
                for (int percussionIndex = 0; percussionIndex < idbFile.Percussions.Count; percussionIndex++)
                {
                    Percussion percussion = idbFile.Percussions[percussionIndex];
                    for (int psIndex = 0; psIndex < percussion.Timbres.Count; psIndex++)
                    {
                        Timbre timbre = percussion.Timbres[psIndex];
                        if (timbre.Mode == SynthesizeMode.HeadAndTail
                            || timbre.Mode == SynthesizeMode.TailOnly)
                        {
                            if (timbre.LoopRange != null)
                            {
                                long loopRange = Math.Abs(timbre.LoopRange.End - timbre.LoopRange.Start);
                                if (loopRange < Ny5PlusLoopSampleMinimum || loopRange > Ny5PlusLoopSampleMaximum)
                                {
                                    string[] args = new string[] { Ny5PlusLoopSampleMinimum.ToString(), Ny5PlusLoopSampleMaximum.ToString() };
                                    Message message = MessageService.GetMessage(2009, MessageType.Error, args);
                                    DetailMessage detailMessage = new DetailMessage();
                                    // This detail also uses message 2012, the same code used below
                                    // for a timbre with no loop range.
                                    detailMessage.DetailDescription = MessageService.GetMessage(2012, new string[2] {percussionIndex.ToString(),psIndex.ToString()});
                                    message.DetailMessages = new List<DetailMessage>() { detailMessage };
                                    bool hasFound = false;
                                    foreach (Message msg in messages)
                                    {
                                        if (msg.Description == message.Description)
                                        {
                                            hasFound = true;
                                            msg.DetailMessages.Add(detailMessage);
                                            break;
                                        }
                                    }

                                    if (!hasFound)
                                    {
                                        messages.Add(message);
                                    }
                                }
                            }
                            else
                            {
                                //少了迴圈設定
                                string[] args = new string[] { percussionIndex.ToString(), psIndex.ToString() };
                                Message message = MessageService.GetMessage(2012, MessageType.Error, args);
                                messages.Add(message);
                            }
                        }
                    }
                }
            }
            // Non-NY5Plus banks reach this point after only the file, wav, count and overlap
            // checks.
            return messages;
        }

        /// <summary>
        /// Builds the tool record stored in a saved bank: a fixed tool name plus the running tool
        /// version from GetToolVersion.
        /// </summary>
        private Nyquest.Audio.Idb3.ToolInformation GetNewIdbFileToolInformation()
        {
            Nyquest.Audio.Idb3.ToolInformation toolInformation = new Nyquest.Audio.Idb3.ToolInformation();
            toolInformation.Name = "Q-MIDI";
            toolInformation.Version = GetToolVersion();
            return toolInformation;
        }

        /// <summary>
        /// Writes a copy of the bank that keeps only what the conversion result reports as used,
        /// and returns the copy's path. The copy goes into a new random-named subfolder of the
        /// system temp path, so the original file at idbFilePath is never written. The file handle
        /// is disposed in the finally block even when reading or saving throws.
        /// </summary>
        private string ReduceIdbFileSizeAfterConverted(
            string idbFilePath,
            IMidiConvertFullResult result)
        {
            string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            string filePath = Path.Combine(tempFolder, Path.GetFileName(idbFilePath));
            // The copy overwrites any file of the same name, although a newly created random
            // folder should be empty.
            File.Copy(idbFilePath, filePath, true);
            System.Threading.Thread.Sleep(100);
            var file = new Nyquest.Audio.Idb3.Idb3File(filePath);
            try
            {
            GC.Collect();
            var idbFile = file.ReadIdbFile();
            // An instrument sub-patch is kept only when a non-percussion used patch with the same
            // Id contains a sub-patch with an equal base, min and max pitch. The bank stores these
            // as strings, so the numbers are compared through ToString; for example, "60" matches
            // 60.
            foreach (var instrument in idbFile.Instruments)
            {
                List<int> needToDel = new List<int>();
                foreach (var pitchSection in instrument.SubPatches)
                {
                    foreach (var usedPatch in result.UsedPatches)
                    {
                        if (usedPatch.IsPercussion)
                        {
                            continue;
                        }
                        if (instrument.Number == usedPatch.Id)
                        {
                            foreach (var subPatch in usedPatch.SubPatches)
                            {
                                if (pitchSection.BasePitch == subPatch.BasePitch.ToString()
                                    && pitchSection.MinPitch == subPatch.MinPitch.ToString()
                                    && pitchSection.MaxPitch == subPatch.MaxPitch.ToString())
                                {
                                    // The list is named as if it held deletions, but these indexes
                                    // mark sub-patches to keep; everything else is cleared below.
                                    needToDel.Add(instrument.SubPatches.IndexOf(pitchSection));
                                    break;
                                }
                            }
                            // Only the first used patch whose Id matches the instrument is
                            // consulted; later used patches with the same Id are not searched.
                            break;
                        }
                    }
                }
                List<SubPatch> needToKeep = new List<SubPatch>();
                foreach (var idx in needToDel)
                {
                    needToKeep.Add(instrument.SubPatches[idx]);
                }
                // Clears the list and re-adds the kept sub-patches, which drops every sub-patch
                // that was not matched. An instrument with no matches ends up empty and is removed
                // further down.
                instrument.SubPatches.Clear();
                if (needToKeep.Count > 0)
                {
                    instrument.SubPatches.AddRange(needToKeep);
                }
            }
            foreach (var patch in idbFile.Percussions)
            {
                List<int> needToDel = new List<int>();
                // For percussion, pitch ranges are not compared. If a used percussion patch with
                // the same Id has at least one sub-patch, every timbre of this percussion is kept;
                // otherwise all of them are cleared.
                foreach (var lsatTimbre in patch.SubPatches)
                {
                    foreach (var usedPatch in result.UsedPatches)
                    {
                        if (!usedPatch.IsPercussion)
                        {
                            continue;
                        }
                        if (patch.Number == usedPatch.Id)
                        {
                            foreach (var subPatch in usedPatch.SubPatches)
                            {
                                needToDel.Add(patch.SubPatches.IndexOf(lsatTimbre));
                                break;
                            }
                            break;
                        }
                    }
                }
                List<SubPatch> needToKeep = new List<SubPatch>();
                foreach (var idx in needToDel)
                {
                    needToKeep.Add(patch.SubPatches[idx]);
                }
                patch.SubPatches.Clear();
                if (needToKeep.Count > 0)
                {
                    patch.SubPatches.AddRange(needToKeep);
                }
            }
            //移除pitch section為零的音色
            List<int> usedInstIndex = new List<int>();
            foreach (var inst in idbFile.Instruments)
            {
                if (inst.SubPatches.Count == 0)
                {
                    usedInstIndex.Add(idbFile.Instruments.IndexOf(inst));
                }
            }
            // Indexes are collected in ascending order and removed from the highest down, so each
            // RemoveAt leaves the positions still waiting to be removed unchanged.
            usedInstIndex.Reverse();
            foreach (var idx in usedInstIndex)
            {
                idbFile.Instruments.RemoveAt(idx);
            }
            //移除timbre section為零的打擊
            List<int> usedPerIndex = new List<int>();
            foreach (var per in idbFile.Percussions)
            {
                if (per.SubPatches.Count == 0)
                {
                    usedPerIndex.Add(idbFile.Percussions.IndexOf(per));
                }
            }
            usedPerIndex.Reverse();
            foreach (var idx in usedPerIndex)
            {
                idbFile.Percussions.RemoveAt(idx);
            }
            // The names of source files referenced by any used sub-patch, instrument or
            // percussion, decide which wave sources stay in the bank.
            List<string> usedWaveNames = new List<string>();
            foreach (var usedPatch in result.UsedPatches)
            {
                usedWaveNames.AddRange(usedPatch.SubPatches.Select(subpatch => subpatch.SourceFileInfo.Name));
            }
            List<Nyquest.Audio.Idb3.SourceFile> needToRemove =
                new List<Nyquest.Audio.Idb3.SourceFile>();
            //編曲器LE的timbre所指定的source檔，編曲器解析時會錯誤，所以就把多餘的source檔刪掉
            foreach (var source in idbFile.SourceFiles)
            {
                bool found = false;
                // A source file survives if its name matches any used wave name exactly; the scan
                // continues through the whole list even after a match.
                foreach (var waveName in usedWaveNames)
                {
                    if (source.Name == waveName)
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    needToRemove.Add(source);
                }
            }
            List<string> removeSourceNames = new List<string>();
            foreach (var needTo in needToRemove)
            {
                idbFile.SourceFiles.Remove(needTo);
                // Names are passed once each to RemoveWaveSourceFiles, even when several source
                // entries share a name.
                if (!removeSourceNames.Contains(needTo.Name))
                {
                    removeSourceNames.Add(needTo.Name);
                }
            }
            file.RemoveWaveSourceFiles(removeSourceNames);
            // The edited structure is written back first, and then the file is saved to the same
            // temporary path that is returned.
            file.SaveIdbFile(idbFile);
            file.Save(filePath);
            }
            finally
            {
                file.Dispose();
            }
            GC.Collect();
            return filePath;
        }

        /// <summary>
        /// Returns the path of a reduced bank saved under the original file name in the application
        /// temp directory. The reduced bank keeps only the pitch sections and timbres that notes in
        /// the given MIDI files can reach. The bank is reopened from a "_Temp.idb3" copy, so the
        /// caller's idbFile object and its file are not modified. The intermediate copy is deleted
        /// afterwards, but a failure to delete it is ignored.
        /// </summary>
        private string ReduceIdbFileSize(IdbFile idbFile, List<MidFile> midFiles, int shiftUpNotes, int shiftDownNotes)
        {
            string tempFolder = AppUtility.GetTempDirectory();
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            string fileName = Path.GetFileNameWithoutExtension(idbFile.FilePath) + "_Temp.idb3";
            string path = Path.Combine(tempFolder, fileName);
            File.Copy(idbFile.FilePath, path, true);
            IdbFile reducedIdbFile = OpenNewIdbFile(path);
            string fileName2 = Path.GetFileName(idbFile.FilePath);
            string path2 = Path.Combine(tempFolder, fileName2);
            try
            {
            foreach (var mid in midFiles)
            {
                // MIDI data is loaded on demand and stored on the caller's MidFile objects, so
                // later calls reuse it.
                if (mid.MidiDataBase == null)
                {
                    mid.MidiDataBase = new Nyquest.Audio.Midi.NormalMidiFile(mid.FilePath);
                }
            }
            // Shared by both loops below and cleared after each patch, so indexes from one patch
            // never carry over to the next.
            List<int> deletedSubPatches = new List<int>();
            foreach (var patch in reducedIdbFile.Instruments)
            {
                for (int subPatchIndex = 0; subPatchIndex < patch.PitchSections.Count; subPatchIndex++)
                {
                    var subPatch = patch.PitchSections[subPatchIndex];
                    bool found = false;
                    foreach (var mid in midFiles)
                    {
                        foreach (var channelData in mid.MidiDataBase.NoteOnEventsByChannel)
                        {
                            // Notes keyed under channel 10 are skipped here and are used only for
                            // the percussion pass below.
                            if (channelData.Key != 10)
                            {
                                foreach (var note in channelData.Value)
                                {
                                    if (note.PatchId == patch.Number)
                                    {
                                        // A section is kept when a note for this instrument falls
                                        // in its range as played, or after transposing it up by
                                        // shiftUpNotes or down by shiftDownNotes. For example,
                                        // with range 48..59 and shiftDownNotes 5, note 62 becomes
                                        // 57 and keeps the section.
                                        if (subPatch.MinPitch <= note.NoteNumber && note.NoteNumber <= subPatch.MaxPitch)
                                        {
                                            found = true;
                                            // This break leaves only the note loop; the outer
                                            // loops keep running, but found stays true, so the
                                            // section is kept.
                                            break;
                                        }
                                        else
                                        {
                                            if (shiftUpNotes > 0)
                                            {
                                                // The transposed note is clamped to the supported
                                                // pitch range before comparing. A result below
                                                // PitchUtility.Nx1SupportedMinPitchNumber becomes
                                                // that minimum, so a section starting at the minimum
                                                // can be kept by notes that would otherwise fall
                                                // below it.
                                                int shift = note.NoteNumber + shiftUpNotes;
                                                if (shift < PitchUtility.Nx1SupportedMinPitchNumber)
                                                {
                                                    shift = PitchUtility.Nx1SupportedMinPitchNumber;
                                                }
                                                else if (shift > PitchUtility.Nx1SupportedMaxPitchNumber)
                                                {
                                                    shift = PitchUtility.Nx1SupportedMaxPitchNumber;
                                                }
                                                if (subPatch.MinPitch <= shift && shift <= subPatch.MaxPitch)
                                                {
                                                    found = true; break;
                                                }
                                            }
                                            if (shiftDownNotes > 0)
                                            {
                                                int shift = note.NoteNumber - shiftDownNotes;
                                                if (shift < PitchUtility.Nx1SupportedMinPitchNumber)
                                                {
                                                    shift = PitchUtility.Nx1SupportedMinPitchNumber;
                                                }
                                                else if (shift > PitchUtility.Nx1SupportedMaxPitchNumber)
                                                {
                                                    shift = PitchUtility.Nx1SupportedMaxPitchNumber;
                                                }
                                                if (subPatch.MinPitch <= shift && shift <= subPatch.MaxPitch)
                                                {
                                                    found = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (!found)
                    {
                        deletedSubPatches.Add(subPatchIndex);
                    }
                }
                // Indexes are gathered in ascending order; Sort then Reverse removes them from the
                // highest down, so earlier removals do not shift the ones still pending.
                deletedSubPatches.Sort();
                deletedSubPatches.Reverse();
                foreach (int index in deletedSubPatches)
                {
                    patch.PitchSections.RemoveAt(index);
                }
                deletedSubPatches.Clear();
            }
            foreach (var patch in reducedIdbFile.Percussions)
            {
                for (int subPatchIndex = 0; subPatchIndex < patch.Timbres.Count; subPatchIndex++)
                {
                    var subPatch = patch.Timbres[subPatchIndex];
                    bool found = false;
                    foreach (var mid in midFiles)
                    {
                        foreach (var channelData in mid.MidiDataBase.NoteOnEventsByChannel)
                        {
                            if (channelData.Key == 10)
                            {
                                foreach (var note in channelData.Value)
                                {
                                    // The test compares the note number with the percussion's
                                    // Number and does not look at the individual timbre. As a
                                    // result, a percussion whose note appears on channel 10 keeps
                                    // all its timbres, and one whose note never appears loses all
                                    // of them.
                                    if (note.NoteNumber == patch.Number)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (!found)
                    {
                        deletedSubPatches.Add(subPatchIndex);
                        //套用音色不能先刪除
                        if (patch.ApplyTimbre != null && patch.ApplyTimbre == subPatch)
                        {
                            patch.ApplyTimbre = null;
                        }
                    }
                }
                deletedSubPatches.Sort();
                deletedSubPatches.Reverse();
                foreach (int index in deletedSubPatches)
                {
                    patch.Timbres.RemoveAt(index);
                }
                deletedSubPatches.Clear();
            }

            // Saved under the original file name in the temp folder, which is a different path
            // from the "_Temp.idb3" copy this object was opened from.
            SaveNewIdbFile(reducedIdbFile, path2);
            }
            finally
            {
                reducedIdbFile.Dispose();
            }
            reducedIdbFile = null;
            // Deleting the intermediate copy is best effort: any exception is caught and dropped,
            // and path2 is returned either way.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            return path2;
        }
    }
}
