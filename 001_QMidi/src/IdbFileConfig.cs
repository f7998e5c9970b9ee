/*
 * Describes a patch database as a tree of settings objects. IdbFileConfigs lists IdbFileConfig
 * entries and marks one as Current. Each entry holds Instruments and Percussions tables, which are
 * named lists of PatchConfig. Each PatchConfig holds SubpatchConfig items that give a voice file,
 * sample rate, envelope file and a list of VoiceSynthesize entries naming head and tail
 * compression algorithms. Each entry also holds three envelope file lists. Every collection is
 * created when its owner is built, so callers can add to it at once; only a setter given null can
 * leave one null.
 */
using System.Collections.Generic;

namespace Q_Midi
{
    /// <summary>
    /// One pair of compression algorithm names for a subpatch, each stored as free text and
    /// starting empty.
    /// </summary>
    public class VoiceSynthesize
    {
        private string _name = string.Empty;
        private string _headCompressAlgorithm = string.Empty;
        private string _tailCompressAlgorithm = string.Empty;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string HeadCompressAlgorithm
        {
            get { return _headCompressAlgorithm; }
            set { _headCompressAlgorithm = value; }
        }

        public string TailCompressAlgorithm
        {
            get { return _tailCompressAlgorithm; }
            set { _tailCompressAlgorithm = value; }
        }
    }


    public class SubpatchConfig
    {
        private double _sampleRate;
        private double _dataLength;
        private string _name = string.Empty;
        private string _voiceFile = string.Empty;
        private string _synthesizeMode = string.Empty;
        private string _envFile = string.Empty;
        /// <summary>
        /// Created up front so callers can add items without a null check. The setter swaps in a
        /// new list, so references taken earlier keep pointing at the old one.
        /// </summary>
        private List<VoiceSynthesize> _voiceSynthesizes = new List<VoiceSynthesize>();
        /// <summary>
        /// SynthesizeTime is the only numeric setting here with a nonzero default; SampleRate and
        /// DataLength start at 0.
        /// </summary>
        private double _synthesizeTime = 4000d;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string VoiceFile
        {
            get { return _voiceFile; }
            set { _voiceFile = value; }
        }

        public double SampleRate
        {
            get { return _sampleRate; }
            set { _sampleRate = value; }
        }

        public double DataLength
        {
            get { return _dataLength; }
            set { _dataLength = value; }
        }

        public string SynthesizeMode
        {
            get { return _synthesizeMode; }
            set { _synthesizeMode = value; }
        }

        public string EnvFile
        {
            get { return _envFile; }
            set { _envFile = value; }
        }

        public List<VoiceSynthesize> VoiceSynthesizes
        {
            get { return _voiceSynthesizes; }
            set { _voiceSynthesizes = value; }
        }

        public double SynthesizeTime
        {
            get { return _synthesizeTime; }
            set { _synthesizeTime = value; }
        }

    }

    public class PatchConfig
    {
        /// <summary>
        /// Starts at 0, and nothing here keeps numbers unique within a table.
        /// </summary>
        private int _number;
        private string _name = string.Empty;
        private List<SubpatchConfig> _subpatchConfigs = new List<SubpatchConfig>();
        public int Number
        {
            get { return _number; }
            set { _number = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public List<SubpatchConfig> SubpatchConfigs
        {
            get { return _subpatchConfigs; }
            set { _subpatchConfigs = value; }
        }
    }

    /// <summary>
    /// A list of patches that adds a Name kept beside its items; List operations such as Clear
    /// leave Name unchanged.
    /// </summary>
    public class PatchConfigs : List<PatchConfig>
    {
        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    public class IdbFileConfig
    {
        private string _name = string.Empty;
        private PatchConfigs _instrumentConfigs = new PatchConfigs();
        private PatchConfigs _percussionConfigs = new PatchConfigs();
        /// <summary>
        /// Ev1Files and Ev2Files share the EnvFile element type, while EnvFiles holds AdsrEnvFile,
        /// so the three lists stay separate.
        /// </summary>
        private List<EnvFile> _ev1Files = new List<EnvFile>();
        private List<EnvFile> _ev2Files = new List<EnvFile>();
        private List<AdsrEnvFile> _envFiles = new List<AdsrEnvFile>();
        /// <summary>
        /// Only the tables created here get these names. A PatchConfigs later assigned through
        /// Instruments or Percussions keeps its own Name, which is empty by default.
        /// </summary>
        public IdbFileConfig()
        {
            _instrumentConfigs.Name = "Instruments";
            _percussionConfigs.Name = "Percussions";
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public PatchConfigs Instruments
        {
            get { return _instrumentConfigs; }
            set { _instrumentConfigs = value; }
        }

        public PatchConfigs Percussions
        {
            get { return _percussionConfigs; }
            set { _percussionConfigs = value; }
        }

        public List<EnvFile> Ev1Files
        {
            get { return _ev1Files; }
            set { _ev1Files = value; }
        }

        public List<EnvFile> Ev2Files
        {
            get { return _ev2Files; }
            set { _ev2Files = value; }
        }

        public List<AdsrEnvFile> EnvFiles
        {
            get { return _envFiles; }
            set { _envFiles = value; }
        }
    }

    public class IdbFileConfigs : List<IdbFileConfig>
    {
        /// <summary>
        /// Starts null and need not be an element of this list; removing an entry does not clear
        /// it.
        /// </summary>
        private IdbFileConfig _current;

        public IdbFileConfig Current
        {
            get { return _current; }
            set { _current = value; }
        }

    }
}
