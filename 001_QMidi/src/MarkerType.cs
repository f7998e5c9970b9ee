/*
 * Three marker kinds, envelope, instrument or music, whose labels drop the word Marker.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum MarkerType
    {
        [Description("Envelope")]
        EnvelopeMarker,
        [Description("Instrument")]
        InstrumentMarker,
        [Description("Music")]
        MusicMarker
    }
}
