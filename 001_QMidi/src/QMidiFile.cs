/*
 * Holds the bindable state for MIDI material. A MidFile keeps a NormalMidiFile in MidiDataBase and
 * exposes tracks, channels and markers as observable collections. Each MidChannel lists its
 * MidPatchChange entries, and a MidPackFile groups several MidFile objects. Most setters compare
 * with the stored value and return early, so PropertyChanged fires only on a real change. The
 * FileName, FilePath and IsSelected setters of MidFile and MidPackFile, and MidPackFile.MidFiles,
 * skip that check and notify on every assignment. MidiDataBase, ConvertChannels and CpuLoadings
 * store values without raising any notification, so bound views do not refresh when these are
 * replaced.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

using GalaSoft.MvvmLight;

using Nyquest.Audio.Midi;
namespace Q_Midi
{
    /// <summary>
    /// Bindable pair of patch numbers plus a percussion flag. Each setter notifies only when the
    /// value differs from the stored one.
    /// </summary>
    public class MidPatchChange : ObservableObject
    {
        /// <summary>
        /// Starts at -1 rather than 0, so a new instance differs from one whose NewPatch was set to
        /// 0. Assigning -1 to a new instance raises no notification.
        /// </summary>
        private int _newPatch = -1;
        private bool _isPercussion;
        private int _originalPatch;

        public MidPatchChange()
        {
        }
        public bool IsPercussion
        {
            get { return _isPercussion; }
            set
            {
                if (_isPercussion == value)
                {
                    return;
                }

                _isPercussion = value;
                RaisePropertyChanged("IsPercussion");
            }
        }
    

        public int OriginalPatch
        {
            get { return _originalPatch; }
            set
            {
                if (_originalPatch == value)
                {
                    return;
                }

                _originalPatch = value;
                RaisePropertyChanged("OriginalPatch");
            }
        }

        public int NewPatch
        {
            get { return _newPatch; }
            set
            {
                if (_newPatch == value)
                {
                    return;
                }

                _newPatch = value;
                RaisePropertyChanged("NewPatch");
            }
        }
    }

    public class MidChannel : ObservableObject
    {
     
        private int _number;
        /// <summary>
        /// Starts true, so a new channel reads as converted until something sets the flag to false.
        /// </summary>
        private bool _isConverted = true;

        /// <summary>
        /// Created empty for each channel. Adding or removing entries raises CollectionChanged on
        /// the collection itself, while replacing the whole collection through the setter raises
        /// PropertyChanged for MidPatchChanges.
        /// </summary>
        private ObservableCollection<MidPatchChange> _patchChanges = new ObservableCollection<MidPatchChange>();

        public MidChannel()
        {
        }

        public int Number
        {
            get { return _number; }
            set
            {
                if (_number == value)
                {
                    return;
                }

                _number = value;
                RaisePropertyChanged("Number");
            }
        }

        public bool IsConverted
        {
            get { return _isConverted; }
            set
            {
                if (_isConverted == value)
                {
                    return;
                }

                _isConverted = value;
                RaisePropertyChanged("IsConverted");
            }
        }

        public ObservableCollection<MidPatchChange> MidPatchChanges
        {
            get
            {
                return _patchChanges;
            }
            set
            {
                if (_patchChanges == value)
                {
                    return;
                }
                _patchChanges = value;
                RaisePropertyChanged("MidPatchChanges");
            }
        }
    }

    public class MidMarker : ObservableObject
    {
        
        private long _absoluteTime;

        private int _measure;
        private int _beat;
        private long _tick;
        private string _text = string.Empty;

        /// <summary>
        /// Defaults are LightGray colour, MusicMarker type and track 1. Text and Remark start as
        /// empty strings.
        /// </summary>
        private System.Windows.Media.Color _color = System.Windows.Media.Colors.LightGray;

        private string _remark = string.Empty;

        private MarkerType _markerType = MarkerType.MusicMarker;

        private int _track = 1;

        public MidMarker()
        {

        }

        /// <summary>
        /// Copies all nine backing fields into a new marker through its setters. Color is a struct
        /// and the strings are immutable, so the copy shares no mutable state with the original.
        /// </summary>
        public MidMarker Clone()
        {
            return new MidMarker
            {
                Text = _text,
                AbsoluteTime = _absoluteTime,
                Color = _color,
                Measure = _measure,
                Beat = _beat,
                Tick = _tick,
                Remark = _remark,
                MarkerType = _markerType,
                Track = _track
            };
        }

        /// <summary>
        /// Derives a number from Text. "M12" gives 12 and "M-3" gives -3. "M", "Mx", "M99999999999"
        /// and any text not starting with M all give the default of 1.
        /// </summary>
        public int Number
        {
            get
            {
                int number = 1;

                // StartsWith runs outside the try block, so Text must be non-null whenever Number
                // is read. The field starts as an empty string.
                if (_text.StartsWith("M"))
                {
                    try
                    {
                        // Substring(1) drops the leading M. Convert.ToInt32 throws FormatException
                        // on an empty or non-numeric remainder and OverflowException beyond Int32
                        // range. The catch absorbs both, so number keeps its value of 1.
                        number = System.Convert.ToInt32(_text.Substring(1));
                    }
                    catch (System.Exception ex)
                    {
                        string mesage = ex.Message;
                    }
                }

                return number;
            }
        }


        public string Text
        {
            get { return _text; }
            set
            {
                if (_text == value)
                {
                    return;
                }

                _text = value;
                RaisePropertyChanged("Text");
            }
        }

        public long AbsoluteTime
        {
            get { return _absoluteTime; }
            set
            {
                if (_absoluteTime == value)
                {
                    return;
                }

                _absoluteTime = value;
                RaisePropertyChanged("AbsoluteTime");
            }
        }

        public int Measure
        {
            get { return _measure; }
            set
            {
                if (_measure == value)
                {
                    return;
                }

                _measure = value;
                RaisePropertyChanged("Measure");
            }
        }

        public int Beat
        {
            get { return _beat; }
            set
            {
                if (_beat == value)
                {
                    return;
                }

                _beat = value;
                RaisePropertyChanged("Beat");
            }
        }

        public long Tick
        {
            get { return _tick; }
            set
            {
                if (_tick == value)
                {
                    return;
                }

                _tick = value;
                RaisePropertyChanged("Tick");
            }
        }

        public System.Windows.Media.Color Color
        {
            get { return _color; }
            set
            {
                if (_color == value) { return; }
                _color = value;
                RaisePropertyChanged("Color");
            }
        }

        public string Remark
        {
            get { return _remark; }
            set
            {
                if (_remark == value)
                {
                    return;
                }

                _remark = value;
                RaisePropertyChanged("Remark");
            }
        }

        public MarkerType MarkerType
        {
            get { return _markerType; }
            set
            {
                if (_markerType == value)
                {
                    return;
                }

                _markerType = value;
                RaisePropertyChanged("MarkerType");
            }
        }

        public int Track
        {
            get { return _track; }
            set
            {
                if (_track == value)
                {
                    return;
                }
                _track = value;
                RaisePropertyChanged("Track");
            }
        }
    }

    public class MidFile : ObservableObject
    {
        /// <summary>
        /// Read and written only through MidiDataBase, which raises no PropertyChanged, so bindings
        /// do not see when it is replaced.
        /// </summary>
        private NormalMidiFile _midiDataBase;

        private ObservableCollection<InstrumentInformation> _instrumentInformations;

        private MaxChannelCountPosition _maxChannelCountPosition;

        private string _tempMidFile = string.Empty;

        private string _fileName = string.Empty;

        private string _filePath = string.Empty;

        /// <summary>
        /// Starts true, so a new MidFile counts as selected until the flag is cleared.
        /// </summary>
        private bool _isSelected = true;
        private ObservableCollection<MidTrack> _midTracks = new ObservableCollection<MidTrack>();

        private ObservableCollection<MidChannel> _midChannels = new ObservableCollection<MidChannel>();

        private ObservableCollection<MidMarker> _midMarkers = new ObservableCollection<MidMarker>();
        /// <summary>
        /// Kept apart from the IsConverted flags on MidiChannels, and nothing in this class keeps
        /// the two in step.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, bool> _convertChannels = new System.Collections.Generic.Dictionary<int, bool>();
        /// <summary>
        /// Maps an int key to a list of INode. It is created empty and can be replaced through
        /// CpuLoadings without notification.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<INode>> _cpuLoadings = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<INode>>();

        public MidFile()
        {
            // Only InstrumentInformations is created here. The other collections come from field
            // initializers, and MaxChannelCountPosition and MidiDataBase start at their default
            // values.
            _instrumentInformations = new ObservableCollection<InstrumentInformation>();
        }

        public NormalMidiFile MidiDataBase
        {

            get
            {
                return _midiDataBase;
            }
            set
            {
                _midiDataBase = value;
            }
        }

        public string FileName
        {
            get { return _fileName; }
            // No equality check here, so assigning the same name again still raises
            // PropertyChanged. FilePath and IsSelected behave the same way.
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                RaisePropertyChanged("FilePath");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        public ObservableCollection<InstrumentInformation> InstrumentInformations
        {
            get
            { return _instrumentInformations; }
            set
            {
                if (_instrumentInformations == value)
                {
                    return;
                }
                _instrumentInformations = value;
                RaisePropertyChanged("InstrumentInformations");
            }
        }

        public MaxChannelCountPosition MaxChannelCountPosition
        {
            get
            {
                return _maxChannelCountPosition;
            }

            set
            {
                if (_maxChannelCountPosition == value)
                {
                    return;
                }

                _maxChannelCountPosition = value;
                RaisePropertyChanged("MaxChannelCountPosition");
            }
        }

        public ObservableCollection<MidTrack> MidiTracks
        {
            get
            {
                return _midTracks;
            }
            set
            {
                if (_midTracks == value)
                {
                    return;
                }
                _midTracks = value;
                RaisePropertyChanged("MidiTracks");
            }
        }

        public ObservableCollection<MidChannel> MidiChannels
        {
            get
            {
                return _midChannels;
            }
            set
            {
                if (_midChannels == value)
                {
                    return;
                }
                _midChannels = value;
                RaisePropertyChanged("MidiChannels");
            }
        }

        public ObservableCollection<MidMarker> MidiMarkers
        {
            get
            {
                return _midMarkers;
            }
            set
            {
                if (_midMarkers == value)
                {
                    return;
                }

                _midMarkers = value;
                RaisePropertyChanged("MidiMarkers");
            }
        }

        /// <summary>
        /// int: Channel Number
        /// bool: IsConvert
        /// </summary>
        public System.Collections.Generic.Dictionary<int, bool> ConvertChannels
        {
            get
            {
                return _convertChannels;
            }
            set
            {
                _convertChannels = value;
            }
        }

        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<INode>> CpuLoadings
        {
            get
            {
                return _cpuLoadings;
            }
            set
            {
                _cpuLoadings = value;
            }
        }
    }

    public class MidPackFile : ObservableObject
    {
      
        private string _fileName = string.Empty;

        private string _filePath = string.Empty;

        /// <summary>
        /// Starts true, like MidFile.IsSelected.
        /// </summary>
        private bool _isSelected = true;

        private ObservableCollection<MidFile> _midFiles = new ObservableCollection<MidFile>();

        public MidPackFile()
        {

        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                RaisePropertyChanged("FilePath");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }


        public ObservableCollection<MidFile> MidFiles
        {
            get
            {
                return _midFiles;
            }
            // Unlike the collection setters of MidFile, this one notifies even when the same
            // collection is assigned again.
            set
            {
                _midFiles = value;
                RaisePropertyChanged("MidFiles");
            }
        }
    }
}
