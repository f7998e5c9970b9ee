/*
 * Reads and writes the INI-style project file, where a [Project] section holds a comma-separated
 * Data line and a [MIDI] section holds one MidiN/DataN pair per song, and converts it to an
 * MpjFileInfo and back. Reading runs ReadMpjFile, then IsSupportProject (company and version
 * check), then GetMpjFileInfo (Data split and per-chip parse), then GetMidiSettingList. Each key
 * is fetched through GetProfilerValue over the Win32 profile API. Writing takes one of two paths:
 * the Ny5B5C path copies the user's settings, and the default path writes fixed values. Both then
 * build lines with ProjectDataList and overwrite the file in WriteToFile. Failures are reported
 * through the message callback and give null or false instead of throwing.
 */
using QMelody.Ui.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace QMelody.Ui.File.MpjProject
{
    public class MpjFile : IFile
    {

        /// <summary>
        /// Written as "3.00" (Minor formatted to two digits) and, on read, the highest project
        /// version accepted: a file stating 3.01 is refused, 2.50 is read.
        /// </summary>
        public Version Version { get; } = new Version(3, 00);

        /// <summary>
        /// Win32 profile lookup that copies the value of key in [section] of the INI file into
        /// retVal, or def when the key is absent; section and key matching ignores case, so midi0
        /// written here is found as Midi0 on read.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern ulong GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Returns null on any failure, after the reason has been sent through message.
        /// </summary>
        public IFileInfo Read(Action<string> message, string path)
        {
            return ReadMpjFile(message, path);
        }

        /// <summary>
        /// Only MpjFileInfo is accepted; anything else reports a type error and returns false.
        /// Ny5B5C projects keep their own per-song settings and track changes, and every other chip
        /// is written with fixed default values.
        /// </summary>
        public bool Write(Action<string> message, IFileInfo fileInfo)
        {
            if (!(fileInfo is MpjFileInfo))
            {
                message("fileInfo type error!");
                return false;
            }

            var targetFile = fileInfo as MpjFileInfo;

            if (targetFile.IcSeries == IcSeries.Ny5B5C)
                return Ny5BProjectWrite(message, targetFile);
            else
                return DefaultProjectWrite(message, targetFile);
        }

        /// <summary>
        /// Builds the Ny5B5C project and song lines from the caller's settings, then writes them;
        /// any exception while building or writing is sent to message and yields false.
        /// </summary>
        private bool Ny5BProjectWrite(Action<string> message, MpjFileInfo fileInfo)
        {
            var targetFile = fileInfo;
            try {
                var version = Version;

                var projectData = GetNy5BProjectData(targetFile);
                var midiDataList = GetNy5BcMidiData(targetFile);

                var dataList = ProjectDataList(version, projectData, midiDataList);

                WriteToFile(targetFile.FilePath, dataList);

                return true;
            }
            catch (Exception ex) {
                message(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same flow as Ny5BProjectWrite, but the project and song lines come from
        /// GetDefaultProjectData and GetDefaultMidiData, which ignore most user settings.
        /// </summary>
        private bool DefaultProjectWrite(Action<string> message, MpjFileInfo fileInfo)
        {
            var targetFile = fileInfo;
            try {
                var version = Version;

                var projectData = GetDefaultProjectData(targetFile);
                var midiDataList = GetDefaultMidiData(targetFile);

                var dataList = ProjectDataList(version, projectData, midiDataList);

                WriteToFile(targetFile.FilePath, dataList);

                return true;
            }
            catch (Exception ex) {
                message(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lays out [Project] with Company, Version and Data, then a blank line, then [MIDI]
        /// followed by the song lines and a final blank entry; each list item becomes one line in
        /// WriteToFile. The Company value is what IsSupportProject later checks, ignoring case.
        /// Example: version 3.0 gives "Version = 3.00".
        /// </summary>
        private List<string> ProjectDataList(Version version, string projectData, List<string> midiDataList)
        {
            var dataList = new List<string>(){
                "[Project]",
                "Company = Quaneno",
                $"Version = {version.Major}.{version.Minor.ToString("00")}",
                $"Data = {projectData}",
                string.Empty,
                "[MIDI]",
            };

            dataList.AddRange(midiDataList);
            dataList.Add(string.Empty);

            return dataList;
        }

        /// <summary>
        /// Produces the 13 comma-separated Data fields in the order GetNy5BcFileInfo reads them:
        /// series code, body code, series index, two note-arrangement flags, output channel,
        /// instrument and tempo flags, time base index, main track flag and number, instrument file
        /// name without folder, and AD delay flag.
        /// </summary>
        private string GetNy5BProjectData(MpjFileInfo fileInfo)
        {
            MpjFileInfo targetFile = fileInfo;
            int icSeriesIndex = this.GetIcSeriesIndex(targetFile.IcSeries);
            string icSeriesString = this.ConvertIcSeriesString(targetFile.IcSeries);
            string icBody = this.GetIcBodyString(targetFile.IcSeries);
            // The two flags are complementary: Static gives 0, 1 and any other value gives 1, 0.
            // The reader looks only at the second one (field 4).
            int num = targetFile.NoteArrangements == QMelody.Ui.Enum.NoteArrangements.Static ? 0 : 1;
            int num2 = targetFile.NoteArrangements == QMelody.Ui.Enum.NoteArrangements.Static ? 1 : 0;
            int outputChannel = (int)targetFile.OutputChannel;
            int num3 = targetFile.IsInstMessage ? 1 : 0;
            int num4 = targetFile.IsTempoMessage ? 1 : 0;
            int timeBaseIndex = this.GetTimeBaseIndex(targetFile.TimeBase);
            int num5 = targetFile.IsMainTrack ? 1 : 0;
            int selectMainTrack = targetFile.SelectMainTrack;
            // Only the file name is stored; on read it is rejoined with the "Instrument DataBase"
            // folder beside the project file.
            string fileName = Path.GetFileName(targetFile.InstrumentFilePath);
            int num6 = targetFile.IsAdDelay ? 1 : 0;

            return $"{icSeriesString}, {icBody}, {icSeriesIndex}, {num}, {num2}, {outputChannel}, {num3}, {num4}, {timeBaseIndex}, {num5}, {selectMainTrack}, {fileName}, {num6}\n";
        }


        /// <summary>
        /// Keeps the Ny5B field layout so the same reader applies, but fixes every setting except
        /// the chip strings and the instrument name: output channel 2, AD delay 1, and all other
        /// flags, indexes and main track values 0.
        /// </summary>
        private string GetDefaultProjectData(MpjFileInfo fileInfo)
        {
            MpjFileInfo targetFile = fileInfo;
            int icSeriesIndex = this.GetIcSeriesIndex(targetFile.IcSeries);
            string icSeriesString = this.ConvertIcSeriesString(targetFile.IcSeries);
            string icBody = this.GetIcBodyString(targetFile.IcSeries);

            var noteArrangements = 0;
            var dynamic = 0;
            var outputChannel = 2;
            var inst = 0;
            var tempo = 0;
            var timeBase = 0;
            var isMainTrack = 0;
            var selectMainTrack = 0;
            // A null or empty path writes an empty field, which the reader turns back into an
            // empty InstrumentFilePath.
            var fileName = string.IsNullOrEmpty(targetFile.InstrumentFilePath) ? string.Empty : Path.GetFileName(targetFile.InstrumentFilePath);
            var isAdDelay = 1;

            return $"{icSeriesString}, {icBody}, {icSeriesIndex}, {noteArrangements}, {dynamic}, {outputChannel}, {inst}, {tempo}, {timeBase}, {isMainTrack}, {selectMainTrack}, {fileName}, {isAdDelay}\n";
        }

        /// <summary>
        /// Emits two lines per song: midiN with the file name, and DataN with eight fields. Only
        /// each song's output channel and ROM size are kept; the arrangement is forced to dynamic,
        /// and the instrument, tempo and main-track values to 0.
        /// </summary>
        private List<string> GetDefaultMidiData(MpjFileInfo fileInfo)
        {
            var midiList = fileInfo.MidiList;

            var stringList = new List<string>();
            foreach (var midi in midiList) {
                // N is the song's position in MidiList, so keys run midi0, midi1 and onward in
                // list order, matching the unbroken numbering GetMidiSettingList reads.
                var midiNumber = midiList.IndexOf(midi);
                var fileName = Path.GetFileName(midi.FilePath);
                var noteArrangements = 1; // 1 => Dynamic

                bool isInst = false;
                bool isTempo = false;
                bool isMainTrack = false;
                int selectMainTrack = 0;

                int outputChannel = midi.OutputChannel;
                int romSize = midi.RomSize;

                // With noteArrangements fixed at 1 this writes 0, 1, which the reader (field 1
                // equal to "1") restores as enum value 1.
                int noteArrangement = noteArrangements == 1 ? 0 : 1;
                int dynamic = noteArrangements == 1 ? 1 : 0;
                int inst = isInst ? 1 : 0;
                int tempo = isTempo ? 1 : 0;
                int mainTrack = isMainTrack ? 1 : 0;

                // Eight fields, the exact count GetMidiSettingList requires before it uses any of
                // them; field 0 is written but not read back.
                var dataValue = $"Data{midiNumber} = {noteArrangement}, {dynamic}, {outputChannel}, {inst}, {tempo}, {mainTrack}, {selectMainTrack}, {romSize}\n";

                stringList.Add($"midi{midiNumber} = {fileName}");
                stringList.Add(dataValue);
            }

            return stringList;
        }

        /// <summary>
        /// Like GetDefaultMidiData, but copies every per-song setting and appends the song's
        /// instrument and drum change entries after its DataN line.
        /// </summary>
        private List<string> GetNy5BcMidiData(MpjFileInfo fileInfo)
        {
            var midiList = fileInfo.MidiList;

            var stringList = new List<string>();
            foreach (var midi in midiList) {
                var midiNumber = midiList.IndexOf(midi);
                var fileName = Path.GetFileName(midi.FilePath);

                var noteArrangements = midi.NoteArrangements;
                bool isInst = midi.IsInstMessage;
                bool isTempo = midi.IsTempoMessage;
                bool isMainTrack = midi.IsMainTrack;
                int selectMainTrack = midi.SelectMainTrackNum;

                int outputChannel = midi.OutputChannel;
                int romSize = midi.RomSize;

                // Static maps to 0, 1 and anything else to 1, 0; field 1 is the one read back.
                int noteArrangement = noteArrangements == QMelody.Ui.Enum.NoteArrangements.Static ? 0 : 1;
                int dynamic = noteArrangements == QMelody.Ui.Enum.NoteArrangements.Static ? 1 : 0;
                int inst = isInst ? 1 : 0;
                int tempo = isTempo ? 1 : 0;
                int mainTrack = isMainTrack ? 1 : 0;

                var dataValue = $"Data{midiNumber} = {noteArrangement}, {dynamic}, {outputChannel}, {inst}, {tempo}, {mainTrack}, {selectMainTrack}, {romSize}\n";
                var trackValueList = GetNy5BcTrackValueList(midi);

                stringList.Add($"midi{midiNumber} = {fileName}");
                stringList.Add(dataValue);
                stringList.AddRange(trackValueList);
            }

            return stringList;
        }

        /// <summary>
        /// Formats instrument changes as Track-Time-Instrument and drum changes as
        /// DTrack-Drum-NewDrum, the forms ConvertTrackData parses. Example: IInfo {2, 480, 5} gives
        /// "2-480-5" and DInfo {9, 36, 38} gives "D9-36-38". Null lists are treated as empty.
        /// </summary>
        private List<string> GetNy5BcTrackValueList(MpjMidiSetting midi)
        {
            var instList = midi.InstList ?? new List<IInfo>();
            var drumList = midi.DrumList ?? new List<DInfo>();
            var trackValueList = new List<string>();

            foreach (var inst in instList) {
                var instIndex = instList.IndexOf(inst);
                var value = string.Format($"{inst.Track}-{inst.Time}-{inst.ChangeInstNum}");
                value = instIndex != instList.Count || drumList.Count != 0 ? value + "," : value + "\n";
                trackValueList.Add(value);
            }

            foreach (var drum in drumList) {
                var drumIndex = drumList.IndexOf(drum);
                var value = string.Format($"D{drum.Track}-{drum.DrumNum}-{drum.ChangeDrumNum}");
                value = drumIndex != drumList.Count ? value + "," : value + "\n";
                trackValueList.Add(value);
            }

            return trackValueList;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. Each entry is written with WriteLine, so
        /// string.Empty entries become the blank lines between sections. The using block closes the
        /// stream even if writing throws.
        /// </summary>
        private void WriteToFile(string filePath, List<string> stringList)
        {
            using (var writer = new StreamWriter(new FileStream(filePath, FileMode.Create), Encoding.Default)) {
                foreach (var value in stringList) {
                    writer.WriteLine(value);
                }
            }
        }

        /// <summary>
        /// Inverse of GetTimeBaseType: Ms1024 gives 0, Ms2048 gives 1, Ms4096 gives 2, and any
        /// other value falls back to 0.
        /// </summary>
        private int GetTimeBaseIndex(TimeBaseType type)
        {
            switch (type) {
                case TimeBaseType.Ms1024:
                default:
                    return 0;
                case TimeBaseType.Ms2048:
                    return 1;
                case TimeBaseType.Ms4096:
                    return 2;
            }
        }

        /// <summary>
        /// Body code written as the second Data field; the reader picks the chip from the first
        /// field only. Unknown series give an empty string.
        /// </summary>
        private string GetIcBodyString(IcSeries ic)
        {
            switch (ic) {
                case IcSeries.Ny2A2B:
                    return "NY2AXXXA";
                case IcSeries.Ny2C:
                    return "NY2CXXXA";
                case IcSeries.Ny5A:
                    return "NY5A003A";
                case IcSeries.Ny5B5C:
                    return "NY5B005A";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Series code written as the first Data field; unknown series give an empty string.
        /// </summary>
        private string ConvertIcSeriesString(IcSeries ic)
        {
            switch (ic) {
                case IcSeries.Ny5B5C:
                    return "NY5BC";
                case IcSeries.Ny5A:
                    return "NY5A";
                case IcSeries.Ny2A2B:
                    return "NY2AB";
                case IcSeries.Ny2C:
                    return "NY2C";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Numeric index written as the third Data field. GetIcSeriesType holds the reverse
        /// mapping, and -1 marks an unknown series.
        /// </summary>
        private int GetIcSeriesIndex(IcSeries ic)
        {
            switch (ic) {
                case IcSeries.Ny5A:
                    return 0;
                case IcSeries.Ny5B5C:
                    return 1;
                case IcSeries.Ny2A2B:
                    return 2;
                case IcSeries.Ny2C:
                    return 3;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// The order matters. The company and version check runs first, then the Data line decides
        /// the chip and settings, and only then are the songs read. Any exception is passed to
        /// message and gives null.
        /// </summary>
        private MpjFileInfo ReadMpjFile(Action<string> message, string filePath)
        {
            const int bufferSize = 2048;
            try {
                // Builds the number 3.00 from Version, parsed as 3.0, which IsSupportProject uses
                // as the ceiling.
                var version = Convert.ToDouble($"{Version.Major}.{Version.Minor.ToString("00")}");
                if (!IsSupportProject(filePath, bufferSize, version)) {
                    message($"{filePath} is not support!");
                    return null;
                }

                // Null here means the Data line was missing, had the wrong field count, named an
                // unknown chip or failed to parse.
                var mpjFileInfo = GetMpjFileInfo(filePath, bufferSize);
                if (mpjFileInfo == null) {
                    message($"{filePath} is not support!");
                    return null;
                }

                var midiList = this.GetMidiSettingList(mpjFileInfo.IcSeries, filePath, bufferSize);
                mpjFileInfo.MidiList = midiList;

                return mpjFileInfo;
            }
            catch (Exception ex) {
                var msg = ex.Message;
                message(msg);
                return null;
            }
        }

        /// <summary>
        /// Reads [Project] Data and accepts 12 or 13 comma fields, the 13th being the optional AD
        /// delay flag. Example: "NY5BC, NY5B005A, 1, 0, 1, 4, 1, 1, 0, 0, 0, inst.bin, 1" splits
        /// into 13 parts, and field 0 selects Ny5B5C. Any exception gives null.
        /// </summary>
        private MpjFileInfo GetMpjFileInfo(string filePath, int bufferSize)
        {
            try {
                StringBuilder strValue = new StringBuilder(bufferSize);
                if (GetProfilerValue(filePath, "Project", "Data", ref strValue, bufferSize) <= 0) {
                    return null;
                }

                string[] splitArray = strValue.ToString().Split(',');
                if (splitArray.Length < 12 || splitArray.Length > 13) {
                    return null;
                }

                QMelody.Ui.Enum.IcSeries? icSeries = ConvertToIcSeries(splitArray[0].Trim());
                if (!icSeries.HasValue) {
                    return null;
                }

                var body = splitArray[1].Trim().ToUpper();

                return this.GetFileInfo(icSeries.Value, filePath, splitArray);
            }
            catch (Exception ex) {
                var msg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Dispatches on the chip: Ny5B5C reads every field, Ny5A only the instrument name, and
        /// Ny2A2B and Ny2C none of them.
        /// </summary>
        private MpjFileInfo GetFileInfo(IcSeries icSeries, string filePath, string[] valueArray)
        {
            switch (icSeries) {
                case IcSeries.Ny5B5C:
                    return this.GetNy5BcFileInfo(filePath, valueArray);
                case IcSeries.Ny5A:
                    return this.GetNy5AFileInfo(filePath, valueArray);
                case IcSeries.Ny2A2B:
                case IcSeries.Ny2C:
                    return this.GetNy2FileInfo(icSeries, filePath, valueArray);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Field 4 becomes enum value 0 only when it is "0"; any other text gives 1. Field 5 goes
        /// into OutputChannel. Fields 6, 7 and 9 are true only for "1". A parse failure in field 5,
        /// 8, 10 or 12 throws, and the method returns null.
        /// </summary>
        private MpjFileInfo GetNy5BcFileInfo(string filePath, string[] stringArray)
        {
            try {
                var noteArrangements = (NoteArrangements)(stringArray[4].Trim() == "0" ? 0 : 1);

                // 如果傳出的值 > 4，那就放棄這輪。
                var romSize = Convert.ToInt16(stringArray[5].Trim());
                if (romSize > 4) {
                    return null;
                }

                bool instMessage = stringArray[6].Trim() == "1";
                bool tempoMessage = stringArray[7].Trim() == "1";

                // Field 8 is the time base index; values other than 1 and 2 fall back to Ms1024.
                var timeBaseValue = short.Parse(stringArray[8].Trim());
                var timeBase = GetTimeBaseType(timeBaseValue);

                bool isMainTrack = stringArray[9].Trim() == "1";
                short selectMainTrack = Convert.ToInt16(stringArray[10].Trim());

                var instFileName = stringArray[11].Trim();
                // Instrument files are expected in an "Instrument DataBase" folder beside the
                // project. For example, project dir\a.mpj with x.bin resolves to dir\Instrument
                // DataBase\x.bin.
                var instFilePath = string.IsNullOrEmpty(instFileName) ? string.Empty : Path.Combine(Path.GetDirectoryName(filePath), "Instrument DataBase", instFileName);

                bool isAdDelay = false;
                // Field 12 exists only in 13-field files. Any nonzero integer means true, so "2"
                // also enables AD delay, while 12-field files leave it false.
                if (stringArray.Length > 12) {
                    isAdDelay = Convert.ToBoolean(int.Parse(stringArray[12].Trim()));

                }
                
                return new MpjFileInfo() {
                    FilePath = filePath,
                    IcSeries = IcSeries.Ny5B5C,
                    NoteArrangements = noteArrangements,
                    OutputChannel = romSize,
                    IsInstMessage = instMessage,
                    IsTempoMessage = tempoMessage,
                    TimeBase = timeBase,
                    IsMainTrack = isMainTrack,
                    SelectMainTrack = selectMainTrack,
                    InstrumentFilePath = instFilePath,
                    IsAdDelay = isAdDelay,
                };
            }
            catch (Exception ex) {
                var msg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Ny5A reads only the instrument name from field 11 and fixes output channel 2 and Static
        /// arrangement; other properties keep their defaults.
        /// </summary>
        private MpjFileInfo GetNy5AFileInfo(string filePath, string[] stringArray)
        {
            try {
                var instFileName = stringArray[11].Trim();
                var instFilePath = string.IsNullOrEmpty(instFileName) ? string.Empty : Path.Combine(Path.GetDirectoryName(filePath), "Instrument DataBase", instFileName);

                return new MpjFileInfo() {
                    FilePath = filePath,
                    IcSeries = IcSeries.Ny5A,
                    InstrumentFilePath = instFilePath,
                    OutputChannel = 2,
                    NoteArrangements = NoteArrangements.Static,
                };
            }
            catch (Exception ex) {
                var msg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Ny2A2B and Ny2C take nothing from the Data fields beyond the chip itself.
        /// </summary>
        private MpjFileInfo GetNy2FileInfo(IcSeries icSeries, string filePath, string[] stringArray)
        {
            try {
                return new MpjFileInfo() {
                    FilePath = filePath,
                    IcSeries = icSeries,
                    OutputChannel = 2,
                    NoteArrangements = NoteArrangements.Static,
                };
            }
            catch (Exception ex) {
                var msg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Reads songs by probing MidiN keys from N = 0 upward and stops at the first missing key
        /// or the first song that throws, so a gap in the numbering hides every later song. The
        /// same buffer is reused for MidiN, DataN and TrackN, which is why the MIDI path is built
        /// before DataN overwrites it.
        /// </summary>
        private List<MpjMidiSetting> GetMidiSettingList(QMelody.Ui.Enum.IcSeries icSeries, string filePath, int bufferSize)
        {
            var mpjMidiList = new List<MpjMidiSetting>();
            MpjMidiSetting mpjMidi = null;
            int midiCount = 0;
            // A continue inside this do-while jumps to the while test. mpjMidi is still null
            // there, so a missing key or an exception ends the loop, and finally advances
            // midiCount on every pass.
            do {
                try {
                    mpjMidi = null;
                    var midiValue = new StringBuilder(bufferSize);
                    if (GetProfilerValue(filePath, "MIDI", $"Midi{midiCount}", ref midiValue, bufferSize) <= 0) { continue; }
                    // Song files are expected in a "MIDI" folder beside the project.
                    var midiPath = Path.Combine(Path.GetDirectoryName(filePath), "MIDI", $"{midiValue.ToString()}");
                    var hasData = GetProfilerValue(filePath, "MIDI", $"Data{midiCount}", ref midiValue, bufferSize) > 0;

                    // These defaults apply when DataN is absent or does not have exactly eight
                    // fields: dynamic arrangement, channel 4, instrument and tempo messages on,
                    // main track off with track 1 selected, and ROM size 0.
                    var noteArrangements = QMelody.Ui.Enum.NoteArrangements.Dynamic;
                    int outputChannel = 4;
                    bool isInst = true;
                    bool isTempo = true;
                    bool isMainTrack = false;
                    int selectMainTrackNum = 1;
                    int romSize = 0;

                    if (hasData) {
                        string[] dataConfigArray = midiValue.ToString().Split(',');
                        if (dataConfigArray.Length == 8) {
                            // A field 1 of "1" gives enum value 1, and anything else gives 0;
                            // field 0 is ignored.
                            noteArrangements = (QMelody.Ui.Enum.NoteArrangements)(dataConfigArray[1].Trim() == "1" ? 1 : 0);
                            var channelValue = Convert.ToInt16(dataConfigArray[2].Trim());
                            // Channels outside 1 to 4 keep the default 4, so 0 or 7 read as 4;
                            // non-numeric text throws instead.
                            if (channelValue <= 4 && channelValue > 0) outputChannel = channelValue;
                            isInst = dataConfigArray[3].Trim() == "1";
                            isTempo = dataConfigArray[4].Trim() == "1";
                            isMainTrack = dataConfigArray[5].Trim() == "1";

                            // An unparsable main track number keeps 1 instead of throwing, unlike
                            // the channel and ROM size fields.
                            if (short.TryParse(dataConfigArray[6].Trim(), out short mainTrackNum)) selectMainTrackNum = mainTrackNum;

                            romSize = Convert.ToInt32(dataConfigArray[7].Trim());
                        }
                    }

                    var instList = new List<IInfo>();
                    var drumList = new List<DInfo>();

                    // TrackN holds the comma list of instrument and drum changes; without it, both
                    // lists stay empty.
                    if (GetProfilerValue(filePath, "MIDI", $"Track{midiCount}", ref midiValue, bufferSize) > 0) {
                        string trackValue = midiValue.ToString();
                        ConvertTrackData(trackValue, out instList, out drumList);
                    }

                    mpjMidi = new MpjMidiSetting() {
                        FilePath = midiPath,
                        NoteArrangements = noteArrangements,
                        OutputChannel = outputChannel,
                        IsInstMessage = isInst,
                        IsTempoMessage = isTempo,
                        IsMainTrack = isMainTrack,
                        SelectMainTrackNum = selectMainTrackNum,
                        RomSize = romSize,
                        InstList = instList,
                        DrumList = drumList,
                    };
                    mpjMidiList.Add(mpjMidi);
                }
                catch (Exception ex) {
                    var msg = ex.Message;
                    continue;
                }
                finally {
                    midiCount++;
                }


            } while (mpjMidi != null);
            return mpjMidiList;
        }


        /// <summary>
        /// Splits on commas and routes each entry by its first letter: a leading d or D makes a
        /// drum change, and anything else an instrument change. Example: "1-0-5,D2-36-38" gives one
        /// IInfo (1, 0, 5) and one DInfo (2, 36, 38). Empty entries and entries with fewer than
        /// three dash parts are skipped, but non-numeric parts throw to the caller.
        /// </summary>
        private void ConvertTrackData(string trackValue, out List<IInfo> iInfoList, out List<DInfo> dInfoList)
        {
            iInfoList = new List<IInfo>();
            dInfoList = new List<DInfo>();
            var values = trackValue.Split(',');
            foreach (var item in values) {
                if (string.IsNullOrEmpty(item)) continue;
                var stringArray = item.Split('-');
                if (item.ToLower().StartsWith("d")) {
                    var dInfo = ConvertToDInfo(stringArray);
                    if (dInfo != null) dInfoList?.Add(dInfo);
                }
                else {
                    var iInfo = this.ConvertToIInfo(stringArray);
                    if (iInfo != null) iInfoList.Add(iInfo);
                }
            }
        }

        /// <summary>
        /// Strips the leading D or d from the track part before parsing; parts after the third are
        /// ignored.
        /// </summary>
        private DInfo ConvertToDInfo(string[] stringArray)
        {
            if (stringArray.Length <= 2) return null;
            if (string.IsNullOrEmpty(stringArray[0]) || string.IsNullOrEmpty(stringArray[1]) || string.IsNullOrEmpty(stringArray[2])) return null;
            var result = new DInfo();
            result.Track = int.Parse(stringArray[0].TrimStart(new char[] { 'D', 'd' }));
            result.DrumNum = int.Parse(stringArray[1]);
            result.ChangeDrumNum = int.Parse(stringArray[2]);
            return result;
        }

        /// <summary>
        /// Track and instrument numbers parse as 16-bit and time as 32-bit, so values outside those
        /// ranges throw.
        /// </summary>
        private IInfo ConvertToIInfo(string[] stringArray)
        {
            if (stringArray.Length <= 2) return null;
            if (string.IsNullOrEmpty(stringArray[0]) || string.IsNullOrEmpty(stringArray[1]) || string.IsNullOrEmpty(stringArray[2])) return null;
            return new IInfo() {
                Track = Convert.ToInt16(stringArray[0]),
                Time = Convert.ToInt32(stringArray[1]),
                ChangeInstNum = Convert.ToInt16(stringArray[2]),
            };
        }

        /// <summary>
        /// Unknown indexes fall back to Ms1024, matching the default branch of GetTimeBaseIndex.
        /// </summary>
        private TimeBaseType GetTimeBaseType(int value)
        {
            switch (value) {
                case 0:
                default:
                    return TimeBaseType.Ms1024;
                case 1:
                    return TimeBaseType.Ms2048;
                case 2:
                    return TimeBaseType.Ms4096;
            }
        }

        /// <summary>
        /// Maps the first Data field to a chip, ignoring case; unknown text gives null, which makes
        /// GetMpjFileInfo reject the file.
        /// </summary>
        private QMelody.Ui.Enum.IcSeries? ConvertToIcSeries(string value)
        {
            switch (value.ToUpper()) {
                case "NY5AA":
                    return QMelody.Ui.Enum.IcSeries.Ny5A;
                case "NY5BC":
                    return QMelody.Ui.Enum.IcSeries.Ny5B5C;
                case "NY2AB":
                    return QMelody.Ui.Enum.IcSeries.Ny2A2B;
                case "NY2C":
                    return QMelody.Ui.Enum.IcSeries.Ny2C;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reverse of GetIcSeriesIndex: 0 to 3 map to Ny5A, Ny5B5C, Ny2A2B and Ny2C, and anything
        /// else maps to null.
        /// </summary>
        private QMelody.Ui.Enum.IcSeries? GetIcSeriesType(int icIndex)
        {
            switch (icIndex) {
                case 0:
                    return QMelody.Ui.Enum.IcSeries.Ny5A;
                case 1:
                    return QMelody.Ui.Enum.IcSeries.Ny5B5C;
                case 2:
                    return QMelody.Ui.Enum.IcSeries.Ny2A2B;
                case 3:
                    return QMelody.Ui.Enum.IcSeries.Ny2C;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Accepts the file only when [Project] Company equals quaneno in any case and Version
        /// parses to a number no greater than version. A missing key, an unparsable version or any
        /// exception rejects it.
        /// </summary>
        private bool IsSupportProject(string filePath, int bufferSize, double version)
        {
            try {

                StringBuilder strValue = new StringBuilder(bufferSize);
                if (GetProfilerValue(filePath, "Project", "Company", ref strValue, bufferSize) <= 0) {
                    return false;
                }
                var company = strValue.ToString();
                if (company.ToLower() != "quaneno") {
                    return false;
                }

                if (GetProfilerValue(filePath, "Project", "Version", ref strValue, bufferSize) <= 0) {
                    return false;
                }

                if (float.Parse(strValue.ToString()) > version)
                    return false;

                return true;
            }
            catch (Exception ex) {
                var msg = ex.Message;
                return false;
            }


        }

        /// <summary>
        /// Clears the buffer, reads the key with an empty default, then replaces the content with
        /// its trimmed form, so the returned length is 0 for a missing key or a blank value. Values
        /// that do not fit in nBufferSize are cut short by the profile API.
        /// </summary>
        private ulong GetProfilerValue(string filePath, string strSection, string strKey, ref StringBuilder strBuffer, int nBufferSize)
        {
            strBuffer.Remove(0, strBuffer.Length);
            GetPrivateProfileString(strSection, strKey, "", strBuffer, nBufferSize, filePath);
            var strTmpData = strBuffer.ToString();
            strBuffer.Remove(0, strBuffer.Length);
            strBuffer.Insert(0, strTmpData.Trim());
            return (ulong)strBuffer.Length;
        }
    }
}
