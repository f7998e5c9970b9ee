/*
 * Defines the payload objects passed with the program's events, each deriving from EventArgs and
 * holding only settable properties with no logic of their own. The raiser and its handlers share
 * one instance, so a list a handler fills, such as Messages, or a flag it sets, such as Result, is
 * visible to the raiser once the handlers return. Most list properties are created empty in a
 * constructor or initializer, so code can call Add at once. A few collections, such as
 * IndexWavFileDictionary, EditPercussions and SynthesizeSamples, start null and must be assigned
 * before use. Every index property starts at -1.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi
{
    public class ProjectEventArgs : EventArgs
    {
        /// <summary>
        /// Backing field for Messages. The constructor creates it empty so a handler can append
        /// without a null check. The setter can swap in a different list, and after that the raiser
        /// reads the new list.
        /// </summary>
        private List<Message> _messages;
        /// <summary>
        /// Starts as an empty list on every instance. Strings appended here by handlers stay
        /// visible to whoever raised the event.
        /// </summary>
        public List<string> LostFileNames { get; set; } = new List<string>();
        public ProjectEventArgs()
        {
            _messages = new List<Message>();
            // ConvertResult is created here too, so it is non-null on a new instance, while
            // Project and Exception start null.
            ConvertResult = new ProjectConvertResult();
        }

        public QMidiProject Project { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// Passes straight through to _messages. No notification is raised when the list or its
        /// contents change.
        /// </summary>
        public List<Message> Messages
        {
            get
            {
                return _messages;
            }

            set
            {
                _messages = value;
            }
        }

        public ProjectConvertResult ConvertResult { get; set; }
    }

    /// <summary>
    /// Carries only a message list, created empty in the constructor. The setter replaces the list
    /// object rather than copying its entries.
    /// </summary>
    public class ReportErrorEventArgs : EventArgs
    {
        private List<Message> _messages;
        public ReportErrorEventArgs()
        {
            _messages = new List<Message>();
        }

        public List<Message> Messages
        {
            get
            {
                return _messages;
            }

            set
            {
                _messages = value;
            }
        }
    }

    public class AgentModeEventArgs : EventArgs
    {
        public Boolean AgentMode { get; set; }
    }

    public class EngineerModeEventArgs : EventArgs
    {
        public bool EngineerMode { get; set; }
    }

    public class ColumnSizeChangedEventArgs : EventArgs
    {
        public double Offset { get; set; }
    }

    public class MidiFileEventArgs : EventArgs
    {
        /// <summary>
        /// OldIndex and NewIndex both default to -1, which no list position can take. A handler can
        /// therefore tell an index that was never set from position 0.
        /// </summary>
        public int OldIndex { get; set; } = -1;
        public int NewIndex { get; set; } = -1;

        public MidiFileEventArgs()
        {
            // All three lists are created here, so MidiFiles, Messages and FilePathes are non-null
            // on a new instance, while MidFile and Exception start null.
            MidiFiles = new List<MidFile>();
            Messages = new List<Message>();
            FilePathes = new List<string>();

        }
        public MidFile MidFile { get; set; }

        public List<MidFile> MidiFiles { get; set; }

        public List<Message> Messages { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// OldFilePath and NewFilePath have no initializer and start null, unlike the path
        /// properties of the *ChangedEventArgs classes, which start as empty strings.
        /// </summary>
        public string OldFilePath { get; set; }

        public string NewFilePath { get; set; }

        public List<string> FilePathes { get; set; }
    }

    public class MidPatchChangeEventArgs : EventArgs
    {
        public MidPatchChangeEventArgs()
        {

        }

        /// <summary>
        /// These fields mirror MidPatchChange but start at their type defaults, so NewPatch is 0
        /// here rather than the -1 that MidPatchChange uses.
        /// </summary>
        public MidFile MidFile { get; set; }

        public int Channel { get; set; }

        public bool IsPercussion { get; set; }

        public int OriginalPatch { get; set; }

        public int NewPatch { get; set; }
    }

    public class MidFileTrackPatchChangeEventArgs : EventArgs
    {
        public MidFileTrackPatchChangeEventArgs()
        {

        }

        public MidFile MidFile { get; set; }

        /// <summary>
        /// Identifies the change by track number instead of by channel, and carries no percussion
        /// flag.
        /// </summary>
        public int Track { get; set; }

        public int OriginalPatch { get; set; }

        public int NewPatch { get; set; }
    }

    public class MidPackFileEventArgs : EventArgs
    {
        public int OldIndex { get; set; } = -1;
        public int NewIndex { get; set; } = -1;

        public MidPackFileEventArgs()
        {
            MidPackFiles = new List<MidPackFile>();
            MidFiles = new List<MidFile>();
            Messages = new List<Message>();
        }
        public MidPackFile MidPackFile { get; set; }

        /// <summary>
        /// A second MidPackFile slot, separate from MidPackFile. Both slots start null.
        /// </summary>
        public MidPackFile RemoveMidPackFile { get; set; }

        public List<MidPackFile> MidPackFiles { get; set; }

        public MidFile MidFile { get; set; }

        public List<MidFile> MidFiles { get; set; }

        public List<Message> Messages { get; set; }
    }

    public class MidChangedEventArgs : EventArgs
    {
        /// <summary>
        /// MidChangedEventArgs and MpkChangedEventArgs carry only an old and a new path, with no
        /// WatcherChangeTypes field. The Wav, Env, Ins, Ev1, Ev2 and AdsrEnv variants do carry one.
        /// </summary>
        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class MpkChangedEventArgs : EventArgs
    {
        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class WavChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to WatcherChangeTypes.All, which combines Created, Deleted, Changed and
        /// Renamed. An instance whose Type was never set therefore passes a HasFlag test for any
        /// one of those kinds.
        /// </summary>
        public System.IO.WatcherChangeTypes Type { get; set; } = System.IO.WatcherChangeTypes.All;

        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class WavFileIndexChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Starts null, so the raiser must assign the dictionary before handlers index into it.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, WavFile> IndexWavFileDictionary { get; set; }
    }

    public class EnvChangedEventArgs : EventArgs
    {
        public System.IO.WatcherChangeTypes Type { get; set; } = System.IO.WatcherChangeTypes.All;

        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class InsChangedEventArgs : EventArgs
    {
        public System.IO.WatcherChangeTypes Type { get; set; } = System.IO.WatcherChangeTypes.All;

        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class Ev1ChangedEventArgs : EventArgs
    {
        public System.IO.WatcherChangeTypes Type { get; set; } = System.IO.WatcherChangeTypes.All;

        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class Ev2ChangedEventArgs : EventArgs
    {
        public System.IO.WatcherChangeTypes Type { get; set; } = System.IO.WatcherChangeTypes.All;

        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class AdsrEnvChangedEventArgs : EventArgs
    {
        public System.IO.WatcherChangeTypes Type { get; set; } = System.IO.WatcherChangeTypes.All;

        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }

    public class SaveIdbFileEventArgs : EventArgs
    {
        public SaveIdbFileEventArgs()
        {
           
        }

        public string FilePath { get; set; } = string.Empty;

        public IdbFile IdbFile { get; set; }

        public List<Message> Messages { get; set; } = new List<Message>();

        /// <summary>
        /// Starts true and becomes false only if some code assigns false. Messages starts as an
        /// empty list alongside it.
        /// </summary>
        public bool Result { get; set; } = true;
    }

    public class IdbFileEventArgs : EventArgs
    {
        public IdbFileEventArgs()
        {
            // Every list property is created empty here, while IdbFile, ChangedInstrument and
            // ChangedPercussion start null.
            IdbFilePathes = new List<string>();
            IdbFiles = new List<IdbFile>();
            PitchSections = new List<PitchSection>();
            WavFiles = new List<WavFile>();
            Timbres = new List<Timbre>();
        }

        public List<string> IdbFilePathes { get; set; }

        public List<IdbFile> IdbFiles { get; set; }

        public IdbFile IdbFile { get; set; }

        public List<Message> Messages { get; set; } = new List<Message>();
        public int OldIndex { get; set; } = -1;
        public int NewIndex { get; set; } = -1;

        public Instrument ChangedInstrument { get; set; }

        public List<PitchSection> PitchSections { get; set; }

        public List<WavFile> WavFiles { get; set; }

        public Percussion ChangedPercussion { get; set; }

        public List<Timbre> Timbres { get; set; }

        public bool Result { get; set; } = true;
    }

    public class EnvFileEventArgs : EventArgs
    {
        public int OldIndex { get; set; } = -1;
        public int NewIndex { get; set; } = -1;


        public EnvFileEventArgs()
        {
            EnvFiles = new List<EnvFile>();
        }

        public List<EnvFile> EnvFiles { get; set; }

        /// <summary>
        /// Not created by the constructor, unlike EnvFiles, so it stays null until assigned.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, EnvFile> IndexEnvFileDictionary { get; set; }

        public EnvFile OldFile { get; set; }

        public EnvFile NewFile { get; set; }
    }

    public class AdsrEnvFileEventArgs : EventArgs
    {
        public string OldFilePath { get; set; } = string.Empty;

        public string NewFilePath { get; set; } = string.Empty;

        public int OldIndex { get; set; } = -1;
        public int NewIndex { get; set; } = -1;
        /// <summary>
        /// InsertIndex also starts at -1. This class is the only one here with a third index.
        /// </summary>
        public int InsertIndex { get; set; } = -1;


        public AdsrEnvFileEventArgs()
        {
            AdsrEnvFiles = new List<AdsrEnvFile>();
        }

        public List<AdsrEnvFile> AdsrEnvFiles { get; set; }

        public AdsrEnvFile OldFile { get; set; }

        public AdsrEnvFile NewFile { get; set; }
    }

    public class InsFileEventArgs : EventArgs
    {

        public int NewIndex { get; set; } = -1;
        public int OldIndex { get; set; } = -1;

        public InsFileEventArgs()
        {
            InsFiles = new List<WavFile>();
        }

        /// <summary>
        /// Typed as WavFile, and so are OldFile and NewFile.
        /// </summary>
        public List<WavFile> InsFiles { get; set; }

        public WavFile OldFile { get; set; }

        public WavFile NewFile { get; set; }
    }

    public class ProcessEventArgs : EventArgs
    {
        /// <summary>
        /// Text starts empty and Value starts at 0. Owner is an untyped object, so a handler must
        /// cast it to whatever type the raiser stored.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        public double Value { get; set; }

        public object Owner { get; set; }
    }

    public class EditSubptachEventArgs : EventArgs
    {
        public Range LoopRange { get; set; }

        /// <summary>
        /// Starts null, unlike the lists in most other args classes here.
        /// </summary>
        public List<int> SynthesizeSamples { get; set; }
    }

    public class EditPitchSectionEventArgs : EventArgs
    {
        public PitchSection EditPitchSection { get; set; }
    }

    public class EditTimbreEventArgs : EventArgs
    {
        public Timbre EditTimbre { get; set; }
    }


    public class EditInstrumentEventArgs : EventArgs
    {
        public Instrument EditInstrument { get; set; }

        /// <summary>
        /// PitchSections starts empty, while EditInstrument starts null.
        /// </summary>
        public List<PitchSection> PitchSections { get; set; } = new List<PitchSection>();
    }

    public class EditPercussionEventArgs : EventArgs
    {
        public Percussion EditPercussion { get; set; }

        /// <summary>
        /// Has no initializer, so it starts null.
        /// </summary>
        public List<Percussion> EditPercussions { get; set; }
    }

    public class EditWavFileEventArgs : EventArgs
    {
        public WavFile EditWavFile { get; set; }

        public string OldFullPath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;

        /// <summary>
        /// Messages starts empty, and OldFullPath and FullPath default to empty strings.
        /// </summary>
        public List<Message> Messages { get; set; } = new List<Message>();
    }

    public class EditMidFileEventArgs : EventArgs
    {
        public MidFile EditMidFile { get; set; }
    }


    public class LanguageEventArgs : EventArgs
    {
        public LanguageType Type { get; set; }
    }
}
