/*
 * Four MIDI time code frame rates; each label names the rate and the film or video use it serves,
 * and Frame_24 is 0.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum MidiTimeCode
    {
        [Description("24 frame/s (standard rate for film work)")]
        Frame_24,
        [Description("25 frame/s (standard rate for PAL video)")]
        Frame_25,
        [Description("29.7 frame/s (drop-frame timecode for NTSC video)")]
        Frame_29Dot7,
        [Description("30 frame/s (non-drop timecode for NTSC video)")]
        Frame_30,
    }
}
