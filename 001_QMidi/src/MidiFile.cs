/*
 * Data classes describing MIDI content. MidiFile groups lists of Marker, Track and Channel, each
 * Channel holds PatchChange entries, and MidiPackFile groups several MidiFile objects. None of
 * these classes contains logic. Every list starts empty rather than null, but the setters accept
 * null or a list that other code also holds. Defaults come from field and auto-property
 * initializers, so a new object needs no further setup. Marker.Color uses the WPF
 * System.Windows.Media Color type.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace Q_Midi
{
    public class Marker
    {
        #region フィールド

        private long _absoluteTime;
        private int _track;
        private string _text = string.Empty;
        /// <summary>
        /// Markers start light grey and as MusicMarker unless these are set. Text and Remark start
        /// empty, and AbsoluteTime and Track start at 0.
        /// </summary>
        private Color _color = Colors.LightGray;
        private string _remark = string.Empty;
        private MarkerType _markerType = MarkerType.MusicMarker;

        #endregion

        //--------------------------------------------------

        #region プロパティ

        public string Text
        {
            get
            {
                return this._text;
            }

            set
            {
                this._text = value;
            }
        }

        public long AbsoluteTime
        {
            get
            {
                return this._absoluteTime;
            }

            set
            {
                this._absoluteTime = value;
            }
        }
        
        public Color Color
        {
            get
            {
                return this._color;
            }

            set
            {
                this._color = value;
            }
        }

        public string Remark
        {
            get
            {
                return this._remark;
            }

            set
            {
                this._remark = value;
            }
        }

        public MarkerType MarkerType
        {
            get
            {
                return this._markerType;
            }
            set
            {
                this._markerType = value;
            }
        }

        public int Track
        {
            get
            {
                return this._track;
            }

            set
            {
                this._track = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Number starts at 1 and Volume at 127, Key is left at 0, and Name starts empty. No range
    /// checks are made.
    /// </summary>
    public class Track
    {
        #region プロパティ

        public int Key
        {
            get;
            set;
        }

        public int Number
        {
            get;
            set;
        } = 1;

        public string Name
        {
            get;
            set;
        } = string.Empty;

        public int Volume
        {
            get;
            set;
        } = 127;

        #endregion
    }

    /// <summary>
    /// IsConverted defaults to true and Number to 0. PatchChanges starts as an empty list, so
    /// entries can be added straight away.
    /// </summary>
    public class Channel
    {
        #region プロパティ

        public int Number
        {
            get;
            set;
        }

        public bool IsConverted
        {
            get;
            set;
        } = true;

        public List<PatchChange> PatchChanges
        {
            get;
            set;
        } = new List<PatchChange>();

        #endregion
    }

    /// <summary>
    /// NewPatch starts at -1 rather than 0, while OriginalPatch starts at 0 and IsPercussion at
    /// false.
    /// </summary>
    public class PatchChange
    {
        #region プロパティ

        public bool IsPercussion
        {
            get;
            set;
        }

        public int OriginalPatch
        {
            get;
            set;
        }

        public int NewPatch
        {
            get;
            set;
        } = -1;

        #endregion
    }

    public class MidiFile
    {
        #region フィールド

        private string _name = string.Empty;
        /// <summary>
        /// A new MidiFile starts selected.
        /// </summary>
        private bool _isSelected = true;
        private List<Marker> _markers = new List<Marker>();
        private List<Track> _tracks = new List<Track>();
        private List<Channel> _channels = new List<Channel>();
        #endregion
        
        //--------------------------------------------------

        #region プロパティ

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }

            set
            {
                this._isSelected = value;
            }
        }
        
        public List<Marker> Markers
        {
            get
            {
                return _markers;
            }

            // The setter stores the given reference as it is, so after assignment the caller and
            // this MidiFile share one list.
            set
            {
                _markers = value;
            }
        }

        public List<Track> Tracks
        {
            get
            {
                return this._tracks;
            }

            set
            {
                this._tracks = value;
            }
        }

        public List<Channel> Channels
        {
            get
            {
                return _channels;
            }

            set
            {
                _channels = value;
            }
        }

        #endregion

        //--------------------------------------------------

        #region コンストラクタ

        public MidiFile()
        {
        }

        #endregion
    }

    /// <summary>
    /// A named group of MidiFile objects that starts selected, with an empty name and an empty
    /// list.
    /// </summary>
    public class MidiPackFile
    {
        #region プロパティ

        public string Name
        {
            get;
            set;
        } = string.Empty;

        public bool IsSelected
        {
            get;
            set;
        } = true;
        
        public List<MidiFile> MidiFiles
        {
            get;
            set;
        } = new List<MidiFile>();

        #endregion

        //--------------------------------------------------

        #region コンストラクタ

        public MidiPackFile()
        {

        }

        #endregion
    }
}
