/*
 * Five rules for inserting markers: by beat, by note with or without mute, by pitch or by time
 * signature.
 */
using System.ComponentModel;

namespace Q_Midi
{
    public enum InsertMarkerType
    {
        [Description("By Beat")]
        ByBeat,
        [Description("By Note (With Mute)")]
        ByNoteWithMute,
        [Description("By Note (Without Mute)")]
        ByNoteWithoutMute,
        [Description("By Pitch")]
        ByPitch,
        [Description("By Time Signature")]
        ByTimeSignature,
    }
}
