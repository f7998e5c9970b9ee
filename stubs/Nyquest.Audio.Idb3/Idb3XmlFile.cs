// Stand-in for the maker's Nyquest.Audio.Idb3 library: the description of an instrument bank (.idb3), kept as XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Nyquest.Audio.Idb2;

namespace Nyquest.Audio.Idb3
{
    public enum IdbType
    {
        Normal,
        ReducedMidi
    }

    /// <summary>
    /// An instrument bank: its source waves, envelope files, instruments and percussions.
    /// </summary>
    [XmlRoot("Idb3")]
    public class Idb3XmlFile
    {
        [XmlIgnore]
        public Version FormatVersion { get; set; }

        [XmlAttribute("FormatVersion")]
        public string FormatVersionText
        {
            get { return FormatVersion?.ToString(); }
            set { FormatVersion = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }

        [XmlAttribute]
        public IdbType Type { get; set; }

        public ToolInformation ToolInformation { get; set; }

        public IdbFileInfo IdbFileInfo { get; set; }

        public List<SourceFile> SourceFiles { get; set; } = new List<SourceFile>();

        public List<EvFile> Ev1Files { get; set; } = new List<EvFile>();

        public List<EvFile> Ev2Files { get; set; } = new List<EvFile>();

        public List<EvFile> EnvFiles { get; set; } = new List<EvFile>();

        public List<Patch> Instruments { get; set; } = new List<Patch>();

        public List<Patch> Percussions { get; set; } = new List<Patch>();

        /// <summary>
        /// Reads the description from XML into this object.
        /// </summary>
        public void Read(Stream stream)
        {
            Idb3XmlFile read = (Idb3XmlFile)Serializer.Deserialize(stream);
            FormatVersion = read.FormatVersion;
            Type = read.Type;
            ToolInformation = read.ToolInformation;
            IdbFileInfo = read.IdbFileInfo;
            SourceFiles = read.SourceFiles;
            Ev1Files = read.Ev1Files;
            Ev2Files = read.Ev2Files;
            EnvFiles = read.EnvFiles;
            Instruments = read.Instruments;
            Percussions = read.Percussions;
        }

        internal void Write(Stream stream)
        {
            Serializer.Serialize(stream, this);
        }

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Idb3XmlFile));
    }

    /// <summary>
    /// The tool that wrote the bank.
    /// </summary>
    public class ToolInformation
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlIgnore]
        public Version Version { get; set; }

        [XmlAttribute("Version")]
        public string VersionText
        {
            get { return Version?.ToString(); }
            set { Version = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }
    }

    /// <summary>
    /// The IC the bank was made for.
    /// </summary>
    public class IdbFileInfo
    {
        [XmlAttribute]
        public string IcSeries { get; set; }

        [XmlAttribute]
        public string IcBody { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public int Ny5PlusSubpatchCount { get; set; }
    }

    /// <summary>
    /// A source wave of the bank.
    /// </summary>
    public class SourceFile
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string BasePitch { get; set; }

        [XmlAttribute]
        public int Length { get; set; }

        [XmlAttribute]
        public int SampleRate { get; set; }

        public Range LoopRange { get; set; }
    }

    /// <summary>
    /// An envelope file of the bank (.ev1, .ev2 or .env), with its wave where it has one.
    /// </summary>
    public class EvFile
    {
        [XmlAttribute]
        public string Name { get; set; }

        public SourceFile SourceFile { get; set; }

        public List<AmplitudeNode> EnvNodes { get; set; } = new List<AmplitudeNode>();

        public AdsrSynthesize ADSR { get; set; }
    }

    /// <summary>
    /// The attack, decay, sustain and release sections of an envelope, as node index ranges.
    /// </summary>
    public class AdsrSynthesize
    {
        public Range Attack { get; set; }

        public Range Decay { get; set; }

        public Range Sustain { get; set; }

        public Range Release { get; set; }
    }

    /// <summary>
    /// An instrument or a percussion of the bank.
    /// </summary>
    public class Patch
    {
        [XmlAttribute]
        public int Number { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        public List<SubPatch> SubPatches { get; set; } = new List<SubPatch>();
    }

    /// <summary>
    /// A pitch section of an instrument (or the sound of a percussion).
    /// </summary>
    public class SubPatch
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The file name of the source wave.
        /// </summary>
        [XmlAttribute]
        public string SourceFile { get; set; }

        /// <summary>
        /// "Head+Tail", "HeadOnly" or "TailOnly".
        /// </summary>
        [XmlAttribute]
        public string SynthesizeMode { get; set; }

        [XmlAttribute]
        public string BasePitch { get; set; }

        [XmlAttribute]
        public string MinPitch { get; set; }

        [XmlAttribute]
        public string MaxPitch { get; set; }

        /// <summary>
        /// The file name of the envelope file the section uses; empty when none.
        /// </summary>
        [XmlAttribute]
        public string EnvFile { get; set; } = string.Empty;

        [XmlAttribute]
        public double SynthesizedWavTime { get; set; }

        public Range LoopRange { get; set; }

        public AdsrSynthesize ADSR { get; set; } = new AdsrSynthesize();

        public EncodingMode EncodingMode { get; set; } = new EncodingMode();

        public List<AmplitudeNode> SourceNodes { get; set; } = new List<AmplitudeNode>();

        public List<AmplitudeNode> SynthesizeNodes { get; set; } = new List<AmplitudeNode>();

        public Vibrato Vibrato { get; set; } = new Vibrato();
    }

    /// <summary>
    /// How a section is encoded for each IC family.
    /// </summary>
    public class EncodingMode
    {
        public HeadTailEncodingFactor NY5PlusEncodingFactor { get; set; }

        public HeadTailEncodingFactor NY6EncodingFactor { get; set; }

        public HeadTailEncodingFactor NY7EncodingFactor { get; set; }

        public HeadTailEncodingFactor NXPEncodingFactor { get; set; }
    }

    /// <summary>
    /// The encoding of a section's head and tail, e.g. "ADPCM5" and "PCM".
    /// </summary>
    public class HeadTailEncodingFactor
    {
        [XmlAttribute]
        public string HeadEncodingFactor { get; set; }

        [XmlAttribute]
        public string TailEncodingFactor { get; set; }
    }

    public class Vibrato
    {
        [XmlAttribute]
        public bool IsEnabled { get; set; }

        [XmlAttribute]
        public double Delay { get; set; }

        [XmlAttribute]
        public int Frequency { get; set; }

        [XmlAttribute]
        public int Depth { get; set; }
    }
}
