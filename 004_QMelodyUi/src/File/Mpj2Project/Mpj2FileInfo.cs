/*
 * Holds a project's path, target IC series, tool and DLL versions, and its convert, MIDI, IDB,
 * audio and envelope entries; every collection starts empty, not null.
 */
using System.Collections.Generic;
using QMelody.Ui.Data.Audio;
using QMelody.Ui.Data.Convert;
using QMelody.Ui.Data.Envelope;
using QMelody.Ui.Data.Idb;
using QMelody.Ui.Data.Midi;
using QMelody.Ui.Data.Version;
using QMelody.Ui.Enum;

namespace QMelody.Ui.File.Mpj2Project;

public class Mpj2FileInfo : IFileInfo
{
    public string FilePath { get; set; }

    public IcSeries IcSeries { get; set; }

    public VersionData ToolVersion { get; set; }

    public VersionData DllVersion { get; set; }

    public List<IConvertData> ConvertInformation { get; set; } = new List<IConvertData>();

    public List<MidiData> MidiInformation { get; set; } = new List<MidiData>();

    /// <summary>
    /// IDB entries are grouped per IC series, one list per key.
    /// </summary>
    public Dictionary<IcSeries, List<IdbData>> IdbInformation { get; set; } =
        new Dictionary<IcSeries, List<IdbData>>();

    public List<AudioData> AudioInformation { get; set; } = new List<AudioData>();

    public List<EnvelopeData> EnvelopeInformation { get; set; } = new List<EnvelopeData>();
}
