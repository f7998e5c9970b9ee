/*
 * Converts a project between an XML file rooted at MpjProject and an in-memory Mpj2FileInfo, in
 * both directions. Read loads the document and rejects it unless a FormatVersion element parses
 * with major version 1. It then hands the root element to one Read* helper per section, and each
 * helper copes with missing elements by returning null, an empty collection or a default. Write
 * does the reverse: one *Element helper per section builds an XElement, the root collects them,
 * and the tree is saved as indented UTF-8 without a byte order mark. File references are stored
 * relative to the project file path and resolved back against that path, and both public methods
 * report failures through the message callback instead of throwing.
 */
using QMelody.Ui.Data.Audio;
using QMelody.Ui.Data.Convert;
using QMelody.Ui.Data.Envelope;
using QMelody.Ui.Data.Idb;
using QMelody.Ui.Data.Midi;
using QMelody.Ui.Data.Track;
using QMelody.Ui.Data.Version;
using QMelody.Ui.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QMelody.Ui.File.Mpj2Project
{
    /// <summary>
    /// .mpj2 形式
    /// </summary>
    public class Mpj2File : IFile
    {
        /// <summary>
        /// Format version stamped into every written file. Read accepts a file only when its stored
        /// major part is 1, so a different Major here would make files written by this class
        /// unreadable by its own Read unless that check changes with it.
        /// </summary>
        public Version Version { get; } = new Version(1, 0, 0, 0);

        /// <summary>
        /// 開く
        /// </summary>
        /// <param name="message"></param>
        /// <param name="projectPath"></param> 
        /// <returns></returns>
        public IFileInfo? Read(Action<string> message, string projectPath)
        {
            // Every failure below lands in the catch, whether it is thrown here, by XDocument.Load
            // on malformed XML or by a helper. The catch passes the exception message to the
            // callback and returns null, so callers see null rather than an exception.
            try
            {
                var filePath = projectPath;

                // The existence check gives its own message before XDocument.Load would throw on
                // the missing file.
                if (!System.IO.File.Exists(filePath))
                {
                    throw new Exception("Project file is not exist!");
                }

                var document = XDocument.Load(filePath);
                // Element only looks at the document's direct child, so a well-formed XML file
                // with a differently named root is rejected here.
                var rootElement = document.Element("MpjProject");

                if (rootElement == null)
                {
                    throw new Exception("Project element is not exist!");
                }

                //ファイルフォーマットバージョン
                var fileVersion = ReadFormatVersion(rootElement);

                if (fileVersion is null || fileVersion.Major != 1)
                {
                    throw new Exception("Project file is not support!");
                }

                //MusicalParametersEditor情報
                var toolVersionInfo = ReadToolInformation(rootElement);

                //MusicalParametersDLL情報
                var dllVersionInfo = ReadDllInformation(rootElement);

                //IC形番
                var ic = ReadIcBody(rootElement) ?? IcSeries.Ny5B5C;

                //変換情報
                var convertInfo = ReadConvertInformation(rootElement);

                //MIDI情報
                var midiInfo = ReadMidiInformation(rootElement, filePath);

                //.idb情報
                var idbDictionaryInfo = ReadIdbDictionaryInformation(rootElement, filePath);

                //サウンドソース情報
                var audioSourceInfo = ReadAudioSourceInformation(rootElement, filePath);

                //エンベロープソース情報
                var envelopeSourceInfo = ReadEnvelopeSourceInformation(rootElement, filePath);

                // FilePath keeps the path the file was read from, so a later Write with this
                // object goes back to the same file unless the caller changes it.
                var resultInformation = new Mpj2FileInfo
                {
                    FilePath = filePath,
                    IcSeries = ic,
                    ToolVersion = toolVersionInfo,
                    DllVersion = dllVersionInfo,
                    MidiInformation = midiInfo,
                    IdbInformation = idbDictionaryInfo,
                    ConvertInformation = convertInfo,
                    AudioInformation = audioSourceInfo,
                    EnvelopeInformation = envelopeSourceInfo,
                };

                return resultInformation;
            }
            catch (Exception ex)
            {
                // Only the message text reaches the caller; the exception type and stack are
                // dropped.
                var errorMessage = ex.Message;
                message.Invoke(errorMessage);
                return null;
            }
        }

        /// <summary>
        /// 書き込み
        /// </summary>
        /// <param name="message"></param>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public bool Write(Action<string> message, IFileInfo fileInfo)
        {
            try
            {
                // The as cast yields null for any other IFileInfo implementation, which is
                // reported through the callback rather than thrown.
                var mpj2File = fileInfo as Mpj2FileInfo;

                if (mpj2File is null)
                {
                    message.Invoke("fileInfo type error!");
                    return false;
                }

                var fileVersion = Version;
                var fileVersionElement = FileVersionElement(fileVersion);
                var toolVersionElement = ToolVersionElement(mpj2File.ToolVersion);
                var dllVersionElement = DllVersionElement(mpj2File.DllVersion);
                // All section elements are built before the root exists, and the file writer is
                // opened only afterwards, so an exception in any builder leaves the file on disk
                // untouched.
                var optionElement = OptionGroupElement(mpj2File);
                var convertElement = ConvertGroupElement(mpj2File);
                var midiElement = MidiFileGroupElement(mpj2File);
                var idbElement = IdbFileGroupElement(mpj2File);
                var sourceElement = SourceFileGroupElement(mpj2File);
                // Relative paths in the MIDI, idb and source sections are computed against this
                // same path, which is also where the XML is written.
                var projectPath = mpj2File.FilePath;

                // Children are added in a fixed order. Read looks each section up by name rather
                // than by position.
                var rootElement = new XElement("MpjProject");
                rootElement.Add(fileVersionElement);
                rootElement.Add(toolVersionElement);
                rootElement.Add(dllVersionElement);
                rootElement.Add(optionElement);
                rootElement.Add(convertElement);
                rootElement.Add(midiElement);
                rootElement.Add(idbElement);
                rootElement.Add(sourceElement);

                // XmlTextWriter opens or overwrites the file at projectPath as soon as it is
                // constructed. UTF8Encoding(false) suppresses the byte order mark, and Indented
                // puts each element on its own line.
                var textWriter = new XmlTextWriter(projectPath, new UTF8Encoding(false))
                {
                    Formatting = System.Xml.Formatting.Indented,
                };
                // Disposing the writer at the end of the block flushes and closes the file, also
                // when Save throws.
                using (var stream = textWriter)
                {
                    var document = new XDocument(rootElement);
                    document.Save(stream);
                }

                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                message.Invoke(errorMessage);
                return false;
            }
        }

        /// <summary>
        /// ファイルバージョン
        /// </summary>
        /// <returns></returns>
        private XElement FileVersionElement(Version version)
        {
            var fileVersion = version;
            // Minor is padded to two digits by the 00 format, so minor 5 is written as 05, while
            // Build and Revision are written unpadded. int.TryParse accepts the leading zero when
            // the file is read back.
            var fileVersionElement = new XElement("FormatVersion",
                new XAttribute("Major", fileVersion.Major),
                new XAttribute("Minor", $"{fileVersion.Minor:00}"),
                new XAttribute("Build", fileVersion.Build),
                new XAttribute("Revision", fileVersion.Revision));
            return fileVersionElement;
        }

        /// <summary>
        /// ツールバージョン
        /// </summary>
        /// <returns></returns>
        private XElement ToolVersionElement(VersionData? versionData)
        {
            // Name falls back to an empty string and the numbers use the FormatVersion layout. On
            // read, ReadVersionData returns null for an empty Name, so such an entry comes back as
            // no version at all.
            var name = versionData?.Name;
            var version = versionData?.Version;
            var fileVersionElement = new XElement("ToolInformation",
                new XAttribute("Name", name ?? string.Empty),
                new XAttribute("Major", version.Major),
                new XAttribute("Minor", $"{version.Minor:00}"),
                new XAttribute("Build", version.Build),
                new XAttribute("Revision", version.Revision));
            return fileVersionElement;
        }

        /// <summary>
        /// dllバージョン
        /// </summary>
        /// <returns></returns>
        private XElement DllVersionElement(VersionData? versionData)
        {
            // Same layout as ToolInformation under the DllInformation name; ReadDllInformation
            // parses it with the same rules.
            var name = versionData?.Name;
            var version = versionData?.Version;
            var fileVersionElement = new XElement("DllInformation",
                new XAttribute("Name", name ?? string.Empty),
                new XAttribute("Major", version.Major),
                new XAttribute("Minor", $"{version.Minor:00}"),
                new XAttribute("Build", version.Build),
                new XAttribute("Revision", version.Revision));
            return fileVersionElement;
        }

        /// <summary>
        /// アプリケーション選択情報
        /// </summary>
        /// <returns></returns>
        private XElement OptionGroupElement(Mpj2FileInfo fileInfo)
        {
            var information = fileInfo;
            // The IC series is stored as an Option element with Name IcBody and a Value such as
            // NY5BC, and ReadIcBody finds it by that Name. An IcSeries outside the four mapped
            // ones is written with an empty Value and reads back as the NY5B/C default.
            var optionGroupElement = new XElement("OptionGroup",
                GetElementValue("IcBody", ConvertIcBody(information.IcSeries), "Option"));
            return optionGroupElement;
        }

        /// <summary>
        /// 変換情報
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        private XElement ConvertGroupElement(Mpj2FileInfo fileInfo)
        {
            var convertElement = new XElement("ConvertGroup");

            // Entries of any type other than Ny5BcConvertData produce null and are skipped, so an
            // empty or unrecognised list still yields an empty ConvertGroup element.
            foreach (var info in fileInfo.ConvertInformation)
            {
                var configElement = ConvertConfigElement(info);

                if (configElement != null)
                {
                    convertElement.Add(configElement);
                }
            }

            return convertElement;
        }

        /// <summary>
        /// 変換情報設定
        /// </summary>
        /// <param name="convertInfo"></param>
        /// <returns></returns>
        private XElement? ConvertConfigElement(IConvertData convertInfo)
        {
            var data = convertInfo;

            // Only NY5B/C convert settings have a serialised form, and this type test selects its
            // writer.
            if (data is Ny5BcConvertData)
            {
                return Ny5B5CConvertConfigElement((Ny5BcConvertData)data);
            }

            return null;
        }

        /// <summary>
        /// (NY5B/C)変換情報
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private XElement Ny5B5CConvertConfigElement(Ny5BcConvertData info)
        {
            // The Name attribute comes from the same IC string table used elsewhere, NY5BC here.
            // GetConvertData reads it back to pick the parser.
            var configName = ConvertIcBody(IcSeries.Ny5B5C);
            XElement convertConfigElement = new XElement("ConvertConfig", new XAttribute("Name", configName));
            // bool.ToString writes True or False, and GetNy5BcConvertData reads it with
            // bool.TryParse, which ignores case. Only AdSrSmooth and TimeBase are written here; on
            // read, a missing DestinationPath becomes an empty string.
            convertConfigElement.Add(GetElementValue("AdSrSmooth", info.IsAdSrSmooth.ToString()));
            // A TimeBaseType outside the three mapped values is written as an empty element, which
            // reads back as the 2048 default.
            convertConfigElement.Add(GetElementValue("TimeBase", ConvertTimeBase(info.TimeBase)));

            return convertConfigElement;
        }

        /// <summary>
        /// MIDIファイルリスト
        /// </summary>
        /// <returns></returns>
        private XElement MidiFileGroupElement(Mpj2FileInfo fileInfo)
        {
            var information = fileInfo;
            var projectPath = information.FilePath;
            var midiFileGroupElement = new XElement("MidiFileGroup");
            var midiList = information.MidiInformation;

            // Entries whose FilePath has no file-name part are skipped entirely, track settings
            // included. That covers a null or empty path and one ending in a separator.
            foreach (var midi in midiList)
            {
                var midiPath = midi.FilePath;
                var midiName = System.IO.Path.GetFileName(midiPath);
                if (!string.IsNullOrEmpty(midiName))
                {
                    // A project at C:\work\song.mpj2 and a MIDI file at C:\work\midi\a.mid give
                    // midi\a.mid on Windows. When no relative form can be computed, the absolute
                    // path is stored instead.
                    var relativePath = ConvertRelativePath(projectPath, midiPath);

                    if (string.IsNullOrEmpty(relativePath))
                    {
                        relativePath = midiPath;
                    }

                    // IsSelected is passed to XAttribute as a bool, which is written as lowercase
                    // true or false; the reader's bool.TryParse accepts either case.
                    XElement midiFileElement = new XElement(
                        "MidiFile",
                        new XAttribute("Name", midiName),
                        new XAttribute("Path", relativePath),
                        new XAttribute("IsSelected", midi.IsSelected));
                    // TempoMessage sits in an Option child. IsInstMessage and OutputChannelCount
                    // are not written; ReadMidiInformation recomputes them.
                    XElement optionElement = new XElement("Option", new XElement("TempoMessage", midi.IsTempoMessage));
                    // Adding a null returned by TrackInfoGroupElement is a no-op in LINQ to XML,
                    // so MIDI files without track settings get no TrackConfigGroup element.
                    XElement? trackGroupElement = TrackInfoGroupElement(midi);
                    midiFileElement.Add(optionElement);
                    midiFileElement.Add(trackGroupElement);
                    midiFileGroupElement.Add(midiFileElement);
                }
            }

            return midiFileGroupElement;
        }

        /// <summary>
        /// トラック設定情報
        /// </summary>
        /// <returns></returns>
        private XElement? TrackInfoGroupElement(MidiData midiData)
        {
            var trackInfoList = midiData.TrackDataList;

            // A null or empty list yields no element at all rather than an empty TrackConfigGroup.
            if (trackInfoList is null || trackInfoList.Count <= 0)
            {
                return null;
            }

            var trackInfoGroupElement = new XElement("TrackConfigGroup");

            foreach (var trackData in trackInfoList)
            {
                // Non-NY5B/C track configurations come back null and are dropped. If every entry
                // is dropped, the TrackConfigGroup is still written, empty.
                var element = TrackConfigElement(trackData);

                if (element != null)
                {
                    trackInfoGroupElement.Add(element);
                }
            }

            return trackInfoGroupElement;
        }

        /// <summary>
        /// トラック設定情報
        /// </summary>
        /// <param name="trackData"></param>
        /// <returns></returns>
        private XElement? TrackConfigElement(ITrackConfigData trackData)
        {
            // The type test routes to the only track writer; any other ITrackConfigData
            // implementation has no serialised form.
            if (trackData is Ny5BcTrackConfigData)
            {
                return Ny5BcTrackConfigElement(trackData);
            }

            return null;
        }

        /// <summary>
        /// (NY5B/C)トラック設定情報
        /// </summary>
        /// <param name="trackData"></param>
        /// <returns></returns>
        private XElement? Ny5BcTrackConfigElement(ITrackConfigData trackData)
        {
            // The cast repeats the check from TrackConfigElement, so a direct call with another
            // type returns null instead of failing.
            var data = trackData as Ny5BcTrackConfigData;

            if (data is null)
            {
                return null;
            }

            var configName = ConvertIcBody(IcSeries.Ny5B5C);

            // The element is named NY5BC, the name ReadTrackConfigData maps back to the NY5B/C
            // reader. Null children from empty lists are ignored by Add, so the TrackConfig can
            // end up with no children.
            var trackInfoElement = CreateTrackInformationElement(configName);
            var usedTrackElement = UsedTrackElement(data.UsedTrackList);
            var patchChangeListElement = PatchChangeListElement(data.PatchDataList);

            trackInfoElement.Add(usedTrackElement);
            trackInfoElement.Add(patchChangeListElement);

            return trackInfoElement;
        }

        /// <summary>
        /// 使用状態リスト
        /// </summary>
        /// <returns></returns>
        private XElement? UsedTrackElement(List<int> usedList)
        {
            // Each used index becomes a Track element with an Index attribute, in list order and
            // with duplicates kept.
            if (usedList is null || usedList.Count <= 0)
            {
                return null;
            }

            var usedTrackListElement = new XElement("TrackUsedList");

            foreach (var used in usedList)
            {
                var usedTrackElement = CreateTrackElement(used);
                usedTrackListElement.Add(usedTrackElement);
            }

            return usedTrackListElement;
        }

        /// <summary>
        /// トラック毎の差し替えリスト
        /// </summary>
        /// <returns></returns>
        private XElement? PatchChangeListElement(Dictionary<int, List<TrackPatchData>> changeData)
        {
            if (changeData is null || changeData.Count <= 0)
            {
                return null;
            }

            var trackListElement = new XElement("TrackGroup");

            // Dictionary enumeration order decides the order of Track elements. ReadPatchDataList
            // rebuilds the dictionary keyed by Index, so that order does not matter on read.
            foreach (KeyValuePair<int, List<TrackPatchData>> kvp in changeData)
            {
                var trackIndex = kvp.Key;
                var dataList = kvp.Value;

                // Tracks whose patch list is null or empty are left out, as the reader also leaves
                // out tracks without valid patches.
                if (dataList != null && dataList.Count > 0)
                {                    
                    var patchListElement = new XElement("PatchGroup");

                    foreach (var data in kvp.Value)
                    {
                        // Each patch records its type string, the original patch number and its
                        // replacement number. PatchType.Timbre is stored as Instrument.
                        var changeDataElement = new XElement(
                        "Patch",
                        new XAttribute("Type", ConvertToPatchType(data.Type)),
                        new XAttribute("OriginalNumber", data.OriginalPatchId), new XAttribute("ChangeNumber", data.ChangePatchId));

                        patchListElement.Add(changeDataElement);
                    }

                    // The same Track element shape serves both TrackUsedList and TrackGroup; here
                    // it also wraps a PatchGroup.
                    XElement trackElement = CreateTrackElement(trackIndex);
                    trackElement.Add(patchListElement);
                    trackListElement.Add(trackElement);
                }
            }

            return trackListElement;
        }

        /// <summary>
        /// トラック再生情報
        /// </summary>
        /// <param name="index"></param>

        /// <returns></returns>
        private XElement CreateTrackElement(int index)
        {
            return new XElement("Track", new XAttribute("Index", index));
        }

        /// <summary>
        /// トラック情報
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private XElement CreateTrackInformationElement(string name)
        {
            return new XElement("TrackConfig", new XAttribute("Name", name));
        }

        /// <summary>
        /// .idbファイルリスト
        /// </summary>
        /// <returns></returns>
        private XElement IdbFileGroupElement(Mpj2FileInfo fileInfo)
        {
            var information = fileInfo;
            var projectPath = information.FilePath;
            var idbDictionaryInfo = information.IdbInformation;
            var idbFileGroupElement = new XElement("IdbGroup");

            // Groups are keyed by the IC name string. An IcSeries without a mapped name, or with
            // an empty file list, writes no group.
            foreach (KeyValuePair<IcSeries, List<IdbData>> kvp in idbDictionaryInfo)
            {
                var key = ConvertIcBody(kvp.Key);

                if (string.IsNullOrEmpty(key)){
                    continue;
                }

                var idbList = kvp.Value;

                if (idbList.Count <= 0) {
                    continue;
                }

                var idbFileListElement = new XElement("IdbFileGroup", new XAttribute("Name", key));

                foreach (var idb in idbList)
                {
                    var idbPath = idb.FilePath;

                    // Files with no file-name part are skipped, as in the MIDI writer. Name is
                    // written, but ReadIdbInformation reads only Path and Current.
                    var idbName = System.IO.Path.GetFileName(idbPath);

                    if (string.IsNullOrEmpty(idbName))
                    {
                        continue;
                    }

                    var relativePath = ConvertRelativePath(projectPath, idbPath);

                    if (string.IsNullOrEmpty(relativePath))
                    {
                        relativePath = idbPath;
                    }

                    // Current is written by XAttribute as lowercase true or false;
                    // ReadIdbInformation parses it case-insensitively.
                    var idbFileElement = new XElement(
                        "IdbFile",
                        new XAttribute("Name", idbName),
                        new XAttribute("Path", relativePath),
                        new XAttribute("Current", idb.IsCurrent));
                    idbFileListElement.Add(idbFileElement);
                }

                idbFileGroupElement.Add(idbFileListElement);
            }

            return idbFileGroupElement;
        }


        /// <summary>
        /// 読み込んだサウンドソースのファイルリスト
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        private XElement SourceFileGroupElement(Mpj2FileInfo fileInfo)
        {
            var information = fileInfo;
            // Audio and envelope lists share one SourceFileGroup parent, and the readers look for
            // them under that same parent.
            var audioSourceElement = AudioSourceGroupElement(information);
            var envelopeSourceElement = EnvelopeSourceGroupElement(information);
            var sourceFileGroupElement = new XElement("SourceFileGroup");
            sourceFileGroupElement.Add(audioSourceElement);
            sourceFileGroupElement.Add(envelopeSourceElement);
            return sourceFileGroupElement;
        }

        /// <summary>
        /// 読み込んだサウンドソースのファイルリスト
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        private XElement AudioSourceGroupElement(Mpj2FileInfo fileInfo)
        {
            var information = fileInfo;
            var projectPath = information.FilePath;
            var audioSourceInfoList = information.AudioInformation;
            var audioSourceFileGroupElement = new XElement("AudioFileGroup");

            foreach (var audioSource in audioSourceInfoList)
            {
                var audioSourcePath = audioSource.FilePath;
                var audioSourceName = System.IO.Path.GetFileName(audioSourcePath);
                if (!string.IsNullOrEmpty(audioSourceName))
                {
                    var relativePath = ConvertRelativePath(projectPath, audioSourcePath);

                    if (string.IsNullOrEmpty(relativePath))
                    {
                        relativePath = audioSourcePath;
                    }

                    // Only Name and Path are stored; the reader rebuilds AudioData from Path
                    // alone.
                    XElement audioSourceFileElement = new XElement(
                        "AudioFile",
                        new XAttribute("Name", audioSourceName),
                        new XAttribute("Path", relativePath));
                    audioSourceFileGroupElement.Add(audioSourceFileElement);
                }
            }

            return audioSourceFileGroupElement;
        }

        /// <summary>
        /// 読み込んだエンベロープライブラリファイルリスト
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        private XElement EnvelopeSourceGroupElement(Mpj2FileInfo fileInfo)
        {
            var information = fileInfo;
            var projectPath = information.FilePath;
            var envelopeInfoList = information.EnvelopeInformation;
            var envelopeFileGroupElement = new XElement("EnvelopeFileGroup");

            foreach (var envelope in envelopeInfoList)
            {
                var envelopePath = envelope.FilePath;
                var envelopeName = System.IO.Path.GetFileName(envelopePath);
                if (!string.IsNullOrEmpty(envelopeName))
                {
                    var relativePath = ConvertRelativePath(projectPath, envelopePath);

                    if (string.IsNullOrEmpty(relativePath))
                    {
                        relativePath = envelopePath;
                    }

                    // As with audio files, only Path is used when the list is read back.
                    XElement envelopeFileElement = new XElement(
                        "EnvelopeFile",
                        new XAttribute("Name", envelopeName),
                        new XAttribute("Path", relativePath));
                    envelopeFileGroupElement.Add(envelopeFileElement);
                }
            }

            return envelopeFileGroupElement;
        }

        /// <summary>
        /// ファイル形式バージョン
        /// </summary>
        private Version? ReadFormatVersion(XElement? projectElement)
        {
            // Returns null, which Read treats as unsupported, when the element is missing or any
            // of the four attributes is absent or not an integer.
            var fileVersionElement = projectElement?.Element("FormatVersion");
            if (fileVersionElement is null)
            {
                return null;
            }

            var fileVersionMajorString = fileVersionElement.Attribute("Major")?.Value;
            var fileVersionMinorString = fileVersionElement.Attribute("Minor")?.Value;
            var fileVersionBuildString = fileVersionElement.Attribute("Build")?.Value;
            var fileVersionRevisionString = fileVersionElement.Attribute("Revision")?.Value;

            if (!int.TryParse(fileVersionMajorString, out var major) ||
                !int.TryParse(fileVersionMinorString, out var minor) ||
                !int.TryParse(fileVersionBuildString, out var build) ||
                !int.TryParse(fileVersionRevisionString, out var revision))
            {
                return null;
            }

            // The Version constructor throws for negative parts, which int.TryParse accepts;
            // Read's catch turns that into the callback message.
            var version = new Version(major, minor, build, revision);
            return version;
        }

        /// <summary>
        /// 利用ツールバージョン
        /// </summary>

        private VersionData? ReadToolInformation(XElement projectElement)
        {
            // A missing or partial ToolInformation leaves ToolVersion null without failing the
            // load.
            return ReadVersionData(projectElement, "ToolInformation");
        }

        /// <summary>
        /// dllバージョン
        /// </summary>
        private VersionData? ReadDllInformation(XElement projectElement)
        {
            return ReadVersionData(projectElement, "DllInformation");
        }
        
        /// <summary>
        /// Versionデータ
        /// </summary>
        /// <param name="projectElement"></param>
        /// <param name="elementName"></param>
        /// <returns></returns>
        private VersionData? ReadVersionData(XElement projectElement, string elementName)
        {
            // Null is returned when the element is missing, Name is empty or any version part does
            // not parse, so callers get either a complete VersionData or nothing.
            var element = projectElement.Element(elementName);
            if (element is null)
            {
                return null;
            }

            var name = element.Attribute("Name")?.Value;

            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var majorString = element.Attribute("Major")?.Value;
            var minorString = element.Attribute("Minor")?.Value;
            var buildString = element.Attribute("Build")?.Value;
            var revisionString = element.Attribute("Revision")?.Value;

            if (!int.TryParse(majorString, out var major) ||
                !int.TryParse(minorString, out var minor) ||
                !int.TryParse(buildString, out var build) ||
                !int.TryParse(revisionString, out var revision))
            {
                return null;
            }

            // A negative part parses but makes this constructor throw, which aborts the whole Read
            // rather than returning null.
            var version = new Version(major, minor, build, revision);

            var versionData = new VersionData
            {
                Name = name,
                Version = version,
            };

            return versionData;
        }

        /// <summary>
        /// PatchDatas.hのIC
        /// </summary>
        /// <param name="projectElement"></param>
        /// <returns></returns>
        private IcSeries? ReadIcBody(XElement? projectElement)
        {
            // The null-conditional chain makes a missing OptionGroup yield a null list; Elements
            // itself never returns null.
            var optionGroupElement = projectElement?.Element("OptionGroup");
            var elementList = optionGroupElement?.Elements("Option");

            if (elementList is null)
            {
                return null;
            }

            // Options are scanned in document order, and the first one named IcBody decides the
            // result. If its Value is unrecognised, null is returned at once without looking at
            // later IcBody options.
            foreach (var element in elementList)
            {
                var name = element.Attribute("Name")?.Value;

                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                if (name != "IcBody")
                {
                    continue;
                }

                var value = element.Attribute("Value")?.Value;
                var ic = ConvertIcBody(value);
                return ic;
            }

            return null;
        }

        /// <summary>
        /// 変換情報
        /// </summary>
        /// <param name="projectElement"></param>
        /// <returns></returns>
        private List<IConvertData> ReadConvertInformation(XElement projectElement)
        {
            // Each ConvertConfig is parsed by GetConvertData, and unknown or non-NY5B/C entries
            // come back null and are filtered out. The result therefore contains no nulls and is
            // empty when ConvertGroup is missing.
            var configElements = projectElement.Element("ConvertGroup")?.Elements("ConvertConfig");
            if (configElements is not null)
            {
                return configElements.Select(GetConvertData).Where(convertData => convertData != null)
                    .ToList();
            }
            else
            {
                return new List<IConvertData>();
            }
        }

        private IConvertData? GetConvertData(XElement convertElement)
        {
            var name = convertElement.Attribute("Name")?.Value;
            // Only the NY5BC name has a parser; NY5A, NY2AB, NY2C and unknown names all yield
            // null.
            var ic = ConvertIcBody(name);

            if (ic == IcSeries.Ny5B5C) 
            {
                return GetNy5BcConvertData(convertElement);
            }

            return null;
        }

        private Ny5BcConvertData GetNy5BcConvertData(XElement convertElement)
        {
            // Missing child elements yield null strings, which the TryParse and converter calls
            // below treat as invalid and replace with defaults.
            var adSrSmoothBool = convertElement?.Element("AdSrSmooth")?.Value;
            var destinationPath = convertElement?.Element("DestinationPath")?.Value;
            var timeBase = convertElement?.Element("TimeBase")?.Value;

            // A missing or unparseable AdSrSmooth defaults to true.
            if (!bool.TryParse(adSrSmoothBool, out var adSrSmooth))
            {
                adSrSmooth = true;
            }

            // Only 1024, 2048 and 4096 are recognised. Anything else, including the empty text
            // written for an unmapped value, becomes Ms2048.
            var timeBaseType = ConvertTimeBase(timeBase) ?? TimeBaseType.Ms2048;

            return new Ny5BcConvertData
            {
                DestinationPath = destinationPath ?? string.Empty,
                IsAdSrSmooth = adSrSmooth,
                TimeBase = timeBaseType,
            };
        }

        /// <summary>
        /// MIDIファイルリスト
        /// </summary>
        /// <param name="projectElement"></param>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        private List<MidiData> ReadMidiInformation(XElement projectElement, string projectPath)
        {
            var midiInfoList = new List<MidiData>();

            // A missing MidiFileGroup yields an empty list rather than null.
            var midiFileGroupElement = projectElement?.Element("MidiFileGroup");

            if (midiFileGroupElement is null)
            {
                return midiInfoList;
            }

            var midiFileInfoList = midiFileGroupElement.Elements("MidiFile");

            foreach (var midiFile in midiFileInfoList)
            {
                var midiFileName = midiFile.Attribute("Name")?.Value;
                var relativePath = midiFile.Attribute("Path")?.Value;

                // An entry is skipped only when both Name and Path are empty. With a Name but no
                // Path, ConvertAbsolutePath fails on the null path and the entry keeps an empty
                // FilePath.
                if (string.IsNullOrEmpty(relativePath) && string.IsNullOrEmpty(midiFileName))
                {
                    continue;
                }

                var isSelectedString = midiFile.Attribute("IsSelected")?.Value;
                // Resolution is against the project file path itself, so a stored midi\a.mid with
                // a project at C:\work\song.mpj2 becomes C:\work\midi\a.mid.
                var filePath = ConvertAbsolutePath(projectPath, relativePath);
                var tempoElement = midiFile.Element("Option")?.Element("TempoMessage");
                var tempoString = tempoElement?.Value;

                // A missing or invalid IsSelected means selected, and a missing TempoMessage means
                // tempo messages are on.
                if (!bool.TryParse(isSelectedString, out var isSelected))
                {
                    isSelected = true;
                }

                if (!bool.TryParse(tempoString, out var tempoMessage))
                {
                    tempoMessage = true;
                }

                // OutputChannelCount starts at 4, and IsInstMessage is always true; neither is
                // stored in the file.
                int outputSlot = 4;
                bool instMessage = true;

                var trackConfigData = ReadTrackConfigData(midiFile);
                // Only the first NY5B/C track configuration in the list affects the channel count.
                var ny5BcTrackConfigData = trackConfigData?.FirstOrDefault(p => p is Ny5BcTrackConfigData) as Ny5BcTrackConfigData;

                if (ny5BcTrackConfigData != null)
                {
                    // The channel count is the number of used tracks capped at 4. Six used tracks
                    // give 4, two give 2, and an NY5B/C configuration with no used tracks gives 0.
                    outputSlot = ny5BcTrackConfigData.UsedTrackList.Count > 4 ? 4: ny5BcTrackConfigData.UsedTrackList.Count;
                }

                var midiData = new MidiData
                {
                    FileName = midiFileName,
                    FilePath = filePath,
                    IsInstMessage = instMessage,
                    IsTempoMessage = tempoMessage,
                    OutputChannelCount = outputSlot,
                    IsSelected = isSelected,
                    TrackDataList = trackConfigData,
                };
                midiInfoList.Add(midiData);
            }

            return midiInfoList;
        }

        /// <summary>
        /// Returns an empty list, not null, when the element has no TrackConfigGroup.
        /// </summary>
        private List<ITrackConfigData>? ReadTrackConfigData(XElement element)
        {
            var trackInfoList = new List<ITrackConfigData>();
            var trackInfoGroupElement = element?.Element("TrackConfigGroup");

            if (trackInfoGroupElement is null)
            {
                return trackInfoList;
            }

            var trackInfoElementList = trackInfoGroupElement.Elements("TrackConfig");

            foreach (var trackInfoElement in trackInfoElementList)
            {
                var ic = trackInfoElement.Attribute("Name")?.Value;
                var body = ConvertIcBody(ic);

                // TrackConfig entries with unknown names are skipped here. Known non-NY5B/C names
                // pass this check but have no reader, so trackData stays null and they are skipped
                // below.
                if (body is null)
                {
                    continue;
                }

                ITrackConfigData? trackData = null;

                if (body == IcSeries.Ny5B5C)
                {
                    trackData = ReadNy5BcTrackConfigData(trackInfoElement);
                }

                if (trackData != null)
                {
                    trackInfoList.Add(trackData);
                }
            }

            return trackInfoList;
        }

        /// <summary>
        /// (NY5B/C)トラック設定情報
        /// </summary>
        /// <param name="element"></param>
        private Ny5BcTrackConfigData? ReadNy5BcTrackConfigData(XElement element)
        {
            // A configuration is returned even when both child elements are missing; the helpers
            // then supply an empty used list and an empty patch dictionary.
            if (element is null)
            {
                return null;
            }

            var usedTrackListElement = element?.Element("TrackUsedList");
            var usedList = ReadUsedTrackList(usedTrackListElement);

            var trackIndexGroup = element?.Element("TrackGroup");
            var patchList = ReadPatchDataList(trackIndexGroup);

            var trackData = new Ny5BcTrackConfigData
            {
                UsedTrackList = usedList,
                PatchDataList = patchList,
            };

            return trackData;
        }

        private List<int> ReadUsedTrackList(XElement? element)
        {
            var usedList = new List<int>();

            if (element is null)
            {
                return usedList;
            }

            // Track elements whose Index is missing or not an integer are dropped; duplicates are
            // kept.
            var indexElementList = element.Elements("Track");

            foreach (var indexElement in indexElementList)
            {
                var indexString = indexElement.Attribute("Index")?.Value;

                if (int.TryParse(indexString, out var index))
                {
                    usedList.Add(index);
                }
            }

            return usedList;
        }

        private Dictionary<int, List<TrackPatchData>> ReadPatchDataList(XElement? element)
        {
            var trackChangeDictionary = new Dictionary<int, List<TrackPatchData>>();

            if (element is null)
            {
                return trackChangeDictionary;
            }

            var trackElementList = element?.Elements("Track");

            // A Track is kept only when its Index parses and its PatchGroup holds at least one
            // valid patch. A patch is valid when its Type maps to a PatchType and both
            // OriginalNumber and ChangeNumber parse; invalid patches are dropped one by one.
            foreach (var trackElement in trackElementList)
            {
                var indexString = trackElement.Attribute("Index")?.Value;

                if (int.TryParse(indexString, out var index))
                {
                    var patchGroupElement = trackElement.Element("PatchGroup");

                    if (patchGroupElement != null)
                    {
                        var usedList = patchGroupElement.Elements("Patch");

                        var patchList = new List<TrackPatchData>();

                        foreach (var used in usedList)
                        {
                            var typeString = used.Attribute("Type")?.Value;
                            var patchType = ConvertToPatchType(typeString);

                            if (patchType != null)
                            {
                                var originalString = used.Attribute("OriginalNumber")?.Value;

                                if (int.TryParse(originalString, out var original))
                                {
                                    var changeString = used.Attribute("ChangeNumber")?.Value;

                                    if (int.TryParse(changeString, out var change))
                                    {
                                        var changeData = new TrackPatchData
                                        {
                                            Type = patchType.Value,
                                            OriginalPatchId = original,
                                            ChangePatchId = change,
                                        };

                                        patchList.Add(changeData);
                                    }
                                }
                            }
                        }

                        if (patchList.Count > 0)
                        {
                            // Dictionary.Add throws on a repeated track Index. That exception
                            // reaches Read, which reports it and returns null for the whole
                            // project.
                            trackChangeDictionary.Add(index, patchList);
                        }
                    }
                }
            }

            return trackChangeDictionary;
        }

        /// <summary>
        /// .idbファイル
        /// </summary>
        /// <param name="projectElement"></param>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        private Dictionary<IcSeries, List<IdbData>> ReadIdbDictionaryInformation(XElement projectElement, string projectPath)
        {
            // Elements on a sequence gathers IdbFileGroup children from every IdbGroup element, so
            // several IdbGroup sections are merged.
            var idbFileGroupList = projectElement?.Elements("IdbGroup")?.Elements("IdbFileGroup");

            var idbDictionary = new Dictionary<IcSeries, List<IdbData>>();

            if (idbFileGroupList is null)
            {
                return idbDictionary;
            }

            foreach (var idbFileGroup in idbFileGroupList)
            {
                var ic = idbFileGroup.Attribute("Name")?.Value;
                var body = ConvertIcBody(ic);

                // Groups whose Name is not one of the four known IC strings are skipped.
                if (body != null)
                {
                    var idbInfoList = ReadIdbInformation(idbFileGroup, projectPath); 
                    // Two groups naming the same IC series make Add throw, which fails the whole
                    // Read through its catch.
                    idbDictionary.Add(body.Value, idbInfoList);
                }
            }

            return idbDictionary;
        }
        /// <summary>
        /// .idbファイル
        /// </summary>
        /// <param name="idbGroupElement"></param>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        private List<IdbData> ReadIdbInformation(XElement idbGroupElement, string projectPath)
        {
            var idbInfoList = new List<IdbData>();

            if (idbGroupElement is null)
            {
                return idbInfoList;
            }

            var fileList = idbGroupElement.Elements("IdbFile");

            foreach (var file in fileList)
            {
                var relativePath = file.Attribute("Path")?.Value;

                // Entries without a Path are skipped, and the Name attribute is never read.
                if (string.IsNullOrEmpty(relativePath)) 
                {
                    continue;
                }

                var filePath = ConvertAbsolutePath(projectPath, relativePath);
                var isCurrentString = file.Attribute("Current")?.Value;

                // Unlike IsSelected for MIDI files, a missing or invalid Current defaults to
                // false.
                if (!bool.TryParse(isCurrentString, out var isCurrent)) 
                {
                    isCurrent = false;
                }

                var idbInfo = new IdbData
                {
                    FilePath = filePath,
                    IsCurrent = isCurrent,
                };
                idbInfoList.Add(idbInfo);
            }
            return idbInfoList;
        }

        /// <summary>
        /// 読み込んだエンベロープライブラリファイルリスト
        /// </summary>
        /// <param name="projectElement"></param>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        private List<EnvelopeData> ReadEnvelopeSourceInformation(XElement projectElement, string projectPath)
        {
            var envelopeInfoList = new List<EnvelopeData>();

            // Envelope files live under SourceFileGroup/EnvelopeFileGroup, and either element
            // missing gives an empty list.
            var envelopeFileGroupElement = projectElement?.Element("SourceFileGroup")?.Element("EnvelopeFileGroup");

            if (envelopeFileGroupElement is null)
            {
                return envelopeInfoList;
            }

            var envelopeInfoElementList = envelopeFileGroupElement.Elements("EnvelopeFile");

            foreach (var envelopeInfoElement in envelopeInfoElementList)
            {
                var envelopePath = envelopeInfoElement.Attribute("Path")?.Value;

                // Entries without a Path are skipped. A Path that cannot be resolved still
                // produces an entry, with an empty FilePath.
                if (string.IsNullOrEmpty(envelopePath))
                {
                    continue;
                }

                var filePath = ConvertAbsolutePath(projectPath, envelopePath);
                var information = new EnvelopeData
                {
                    FilePath = filePath,
                };
                envelopeInfoList.Add(information);
            }

            return envelopeInfoList;
        }

        /// <summary>
        /// 読み込んだサウンドソースのファイルリスト
        /// </summary>
        /// <param name="projectElement"></param>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        private List<AudioData> ReadAudioSourceInformation(XElement projectElement, string projectPath)
        {
            var audioSourceInfoList = new List<AudioData>();

            // Same shape as the envelope reader, under SourceFileGroup/AudioFileGroup.
            var audioSourceFileGroupElement = projectElement?.Element("SourceFileGroup")?.Element("AudioFileGroup");

            if (audioSourceFileGroupElement is null)
            {
                return audioSourceInfoList;
            }

            var audioSourceInfoElementList = audioSourceFileGroupElement.Elements("AudioFile");

            foreach (var audioSourceInfoElement in audioSourceInfoElementList)
            {
                var audioSourcePath = audioSourceInfoElement.Attribute("Path")?.Value;

                if (string.IsNullOrEmpty(audioSourcePath))
                {
                    continue;
                }

                var filePath = ConvertAbsolutePath(projectPath, audioSourcePath);
                var information = new AudioData
                {
                    FilePath = filePath,
                };
                audioSourceInfoList.Add(information);
            }

            return audioSourceInfoList;
        }

        /// <summary>
        /// Maps an IC series to the string stored in Name and Value attributes. Any other value
        /// gives an empty string, which the idb writer skips and other writers store as is.
        /// </summary>
        private string ConvertIcBody(IcSeries ic)
        {
            return ic switch
            {
                IcSeries.Ny5A => "NY5A",
                IcSeries.Ny5B5C => "NY5BC",
                IcSeries.Ny2A2B => "NY2AB",
                IcSeries.Ny2C => "NY2C",
                _ => string.Empty, 
            };
        }

        /// <summary>
        /// Inverse of the overload above. Matching is exact and case-sensitive, so lowercase text
        /// or a null input gives null.
        /// </summary>
        private IcSeries? ConvertIcBody(string? ic)
        {
            return ic switch
            {
                "NY5A" => IcSeries.Ny5A,
                "NY5BC" => IcSeries.Ny5B5C,
                "NY2AB" => IcSeries.Ny2A2B,
                "NY2C" => IcSeries.Ny2C,
                _ => null,
            };
        }

        /// <summary>
        /// タイムベース情報
        /// </summary>
        /// <returns></returns>
        private string ConvertTimeBase(TimeBaseType type)
        {
            // The stored string is the numeric part of the time base name, and other values give
            // an empty string.
            return type switch
            {
                TimeBaseType.Ms1024 => "1024",
                TimeBaseType.Ms2048 => "2048",
                TimeBaseType.Ms4096 => "4096",
                _ => string.Empty,
            };    
        }

        /// <summary>
        /// タイムベース情報
        /// </summary>
        /// <param name="timeBase"></param>
        /// <returns></returns>
        private TimeBaseType? ConvertTimeBase(string? timeBase)
        {
            // Exact match on the three strings; null, empty or any other text yields null, which
            // callers replace with a default.
            return timeBase switch
            {
                "1024" => TimeBaseType.Ms1024,
                "2048" => TimeBaseType.Ms2048,
                "4096" => TimeBaseType.Ms4096,
                _ => null,
            };    
        }

        /// <summary>
        /// トラック差し替え情報
        /// </summary>
        /// <param name="patchTypeString"></param>
        /// <returns></returns>
        private PatchType? ConvertToPatchType(string? patchTypeString)
        {
            // The stored word for PatchType.Timbre is Instrument, so the file and the enum use
            // different names for the same type.
            return patchTypeString switch
            {
                "Instrument" => PatchType.Timbre,
                "Percussion" => PatchType.Percussion,
                _ => null,
            };
        }

        /// <summary>
        /// トラック差し替え情報
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>

        private string ConvertToPatchType(PatchType type)
        {
            // Inverse of the string overload. A PatchType outside the two mapped ones is written
            // as an empty Type, which the reader then discards.
            return type switch
            {
                PatchType.Timbre=> "Instrument",
                PatchType.Percussion => "Percussion",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// 相対パスを作成
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        /// <returns></returns>
        private string ConvertRelativePath(string path1, string path2)
        {
            try
            {
                // Both paths must be absolute. A relative or null input makes the Uri constructor
                // throw, and the method returns an empty string, which callers replace with the
                // absolute path.
                var uri1 = new Uri(path1, UriKind.Absolute);
                var uri2 = new Uri(path2, UriKind.Absolute);
                // MakeRelativeUri works from the base URI's folder, so the project file name is
                // not part of the result. C:\work\song.mpj2 against C:\work\midi\a.mid gives
                // midi/a.mid, and a file one level up gives ../a.mid.
                var diffUri = uri1.MakeRelativeUri(uri2);

                // URI escaping such as %20 is undone, and forward slashes become the platform
                // separator, giving midi\a.mid on Windows. Where both separators are '/', the
                // replacement changes nothing.
                return Uri.UnescapeDataString(diffUri.ToString()).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 絶対パスを作成
        /// </summary>
        /// <param name="absolutePath"></param>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        private string ConvertAbsolutePath(string absolutePath, string relativePath)
        {
            try
            {
                // The base is the project file path, and combining it with a relative URI replaces
                // its last segment, which is why references resolve against the project folder.
                var uri1 = new Uri(absolutePath, UriKind.Absolute);
                // RelativeOrAbsolute lets an absolute path, stored when no relative form was
                // found, pass through, since combining with an absolute URI yields that URI.
                var uri2 = new Uri(relativePath, UriKind.RelativeOrAbsolute);
                var diffUri = new Uri(uri1, uri2);

                // LocalPath turns the file URI back into an operating system path with escaped
                // characters decoded.
                return diffUri.LocalPath;
            }
            catch (Exception ex)
            {
                // Any failure, including a null relativePath, yields an empty string rather than
                // an exception.
                var message = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 設定値を取得
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="elementName"></param>
        /// <returns></returns>
        private XElement GetElementValue(string name, string value, string elementName)
        {
            // Builds an element that carries its data in Name and Value attributes, the form used
            // for options.
            var optionElement = new XElement(elementName, new XAttribute("Name", name), new XAttribute("Value", value));
            return optionElement;
        }

        /// <summary>
        /// 設定値を取得
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private XElement GetElementValue(string name, string value)
        {
            // Builds an element named after the setting with the value as its text, the form used
            // inside ConvertConfig. The name must be a valid XML name, or XElement throws.
            var optionElement = new XElement(name) { Value = value };
            return optionElement;
        }
    }
}
