using System.Collections.Generic;
using System.Windows.Media;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// The choices of the custom insert-marker dialog: which tracks, measures and pitches to cover,
    /// the marker to insert, and the pitch, note and measure conditions a note must meet. The
    /// marker editor inserts a marker at every note that passes and keeps the settings to fill
    /// the dialog again next time.
    /// </summary>
    public class AdvancedInsertMarkerSettings
    {
        public bool EnableTrackRange { get; set; }
        public RnageType TrackRangeType { get; set; }
        public List<int> TrackRangeNumbers { get; set; } = new List<int>();

        public bool EnableMeasureRange { get; set; }
        public RnageType MeasureRangeType { get; set; }
        public List<int> MeasureRangeNumbers { get; set; } = new List<int>();

        public bool EnablePitchRange { get; set; }
        public RnageType PitchRangeType { get; set; }
        public List<int> PitchRangeNumbers { get; set; } = new List<int>();

        public List<Color> MarkerColors { get; set; } = new List<Color>();
        public Color MarkerColor { get; set; }
        public bool EnableColorRandom { get; set; }

        public MarkerType MarkerType { get; set; }
        public int Track { get; set; }
        public int MarkerNumber { get; set; }
        public bool EnableMarkerNumberSwitch { get; set; }
        public int MarkerNumberSwitchMaximum { get; set; }

        public bool EnablePitchCondition { get; set; }
        public EnumPitchCondition PitchCondition { get; set; }
        public MathematicalCompare PitchCompare { get; set; }
        public int PitchConditionNumber { get; set; }
        public MathematicalCompare PitchIntervalCompare { get; set; }
        public int PitchInterval { get; set; }

        public bool EnableNoteCondition { get; set; }
        public NoteIntervalUnit NoteIntervalUnit { get; set; }
        public NoteCondition NoteCondition { get; set; }
        public MathematicalCompare NoteCompare { get; set; }
        public double NoteDuration { get; set; }
        public MathematicalCompare NoteIntervalCompare { get; set; }
        public int NoteInterval { get; set; }

        public bool EnableMeasureCondition { get; set; }
        public MeasureCondition MeasureCondition { get; set; }
        public List<int> SerialNoteNumbers { get; set; } = new List<int>();
        public List<MBT> SpecifyBeats { get; set; } = new List<MBT>();
    }
}
