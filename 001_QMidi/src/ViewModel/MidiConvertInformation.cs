/*
 * Plain data classes that describe the result of converting a MIDI file: its file name, the
 * instruments it uses and a ROM size, with each instrument split into pitch sections. The property
 * setters here assign fields without raising change notifications. Every UsedPitchSection property
 * is read-only and reports a fixed default or a value derived from its source file.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Nyquest.Tools;

namespace Q_Midi.ViewModel
{
    public class MidiConvertInformation : ObservableObject
    {
        public MidiConvertInformation()
        { 
            // The collection is created here so that UsedInstruments starts out non-null for a new
            // object.
            _usedInstrumentInfos = new ObservableCollection<UsedInstrumentInfo>();
        }

        private string _fileName = string.Empty;
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        private ObservableCollection<UsedInstrumentInfo> _usedInstrumentInfos;
        public ObservableCollection<UsedInstrumentInfo> UsedInstruments
        {
            get { return _usedInstrumentInfos; }
            set { _usedInstrumentInfos = value; }
        }

        private int _midiRomSize;
        public int MidiRomSize
        {
            get { return _midiRomSize; }
            set { _midiRomSize = value; }
        }
    }

    public class UsedInstrumentInfo : ObservableObject
    {
        public UsedInstrumentInfo()
        {
            // Pitch sections start as an empty collection.
            _usedPitchSections = new ObservableCollection<UsedPitchSection>();
        }

        private string _name = string.Empty;

        private ObservableCollection<UsedPitchSection> _usedPitchSections;
    }

    public class UsedPitchSection : ObservableObject
    {
        public UsedPitchSection()
        { }

        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
        }

        private WavFile _sourceFile = null;
        
        public string SourceFile
        {
            get 
            {
                // Without a source file, the name reads as an empty string and, below, the sample
                // rate reads as 0.
                if (_sourceFile == null)
                {
                    return string.Empty;
                }
                return _sourceFile.Name; 
            }
        }
        
        public double SampleRate
        {
            get
            {
                if (_sourceFile == null)
                {
                    return 0;
                }
                return _sourceFile.SampleRate;
            }
        }

        /// <summary>
        /// Defaults to HeadAndTail, with both ROM sizes starting at 0.
        /// </summary>
        private SynthesizeMode _mode = SynthesizeMode.HeadAndTail;
        public SynthesizeMode Mode
        {
            get { return _mode; }
        }

        private int _headRomSize = 0;
        public int HeadRomSize
        {
            get { return _headRomSize; }
        }

        private int _tailRomSize = 0;
        public int TailRomSize
        {
            get { return _tailRomSize; }
        }
    }
}
