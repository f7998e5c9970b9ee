/*
 * Note names for eight octaves, C1 through B8, mapped to MIDI note numbers 24 to 119, twelve
 * semitones per octave, with sharps labelled with #.
 */
using System.ComponentModel;

namespace Q_Midi
{
    /// <summary>
    /// Values follow note = 12 × (octave + 1) + semitone, counting C as semitone 0; for A4 that is
    /// 12 × 5 + 9 = 69.
    /// </summary>
    public enum PitchEnum
    {
        /// <summary>
        /// C1 at 24 is the lowest member; a value below 24 is not a named pitch.
        /// </summary>
        [Description("C1")]
        C1 = 24,
        [Description("C#1")]
        Csharp1 = 25,
        [Description("D1")]
        D1 = 26,
        [Description("D#1")]
        Dsharp1 = 27,
        [Description("E1")]
        E1 = 28,
        [Description("F1")]
        F1 = 29,
        [Description("F#1")]
        Fsharp1 = 30,
        [Description("G1")]
        G1 = 31,
        [Description("G#1")]
        Gsharp1 = 32,
        [Description("A1")]
        A1 = 33,
        [Description("A#1")]
        Asharp1 = 34,
        [Description("B1")]
        B1 = 35,

        /// <summary>
        /// Each octave starts exactly 12 above the last: C2 = 24 + 12 = 36.
        /// </summary>
        [Description("C2")]
        C2 = 36,
        [Description("C#2")]
        Csharp2 = 37,
        [Description("D2")]
        D2 = 38,
        [Description("D#2")]
        Dsharp2 = 39,
        [Description("E2")]
        E2 = 40,
        [Description("F2")]
        F2 = 41,
        [Description("F#2")]
        Fsharp2 = 42,
        [Description("G2")]
        G2 = 43,
        [Description("G#2")]
        Gsharp2 = 44,
        [Description("A2")]
        A2 = 45,
        [Description("A#2")]
        Asharp2 = 46,
        [Description("B2")]
        B2 = 47,

        /// <summary>
        /// C3 is 48; the octave number in each name and label matches its value, since 48 / 12 − 1
        /// = 3.
        /// </summary>
        [Description("C3")]
        C3 = 48,
        [Description("C#3")]
        Csharp3 = 49,
        [Description("D3")]
        D3 = 50,
        [Description("D#3")]
        Dsharp3 = 51,
        [Description("E3")]
        E3 = 52,
        [Description("F3")]
        F3 = 53,
        [Description("F#3")]
        Fsharp3 = 54,
        [Description("G3")]
        G3 = 55,
        [Description("G#3")]
        Gsharp3 = 56,
        [Description("A3")]
        A3 = 57,
        [Description("A#3")]
        Asharp3 = 58,
        [Description("B3")]
        B3 = 59,

        /// <summary>
        /// C4 at 60 is the note MIDI numbering takes as middle C.
        /// </summary>
        [Description("C4")]
        C4 = 60,
        [Description("C#4")]
        Csharp4 = 61,
        [Description("D4")]
        D4 = 62,
        [Description("D#4")]
        Dsharp4 = 63,
        [Description("E4")]
        E4 = 64,
        [Description("F4")]
        F4 = 65,
        [Description("F#4")]
        Fsharp4 = 66,
        [Description("G4")]
        G4 = 67,
        [Description("G#4")]
        Gsharp4 = 68,
        /// <summary>
        /// A4 at 69 is the MIDI note number commonly used for the 440 Hz tuning reference.
        /// </summary>
        [Description("A4")]
        A4 = 69,
        [Description("A#4")]
        Asharp4 = 70,
        [Description("B4")]
        B4 = 71,

        /// <summary>
        /// Member names spell sharps as the word sharp, because # can't appear in an identifier;
        /// only the labels use #.
        /// </summary>
        [Description("C5")]
        C5 = 72,
        [Description("C#5")]
        Csharp5 = 73,
        [Description("D5")]
        D5 = 74,
        [Description("D#5")]
        Dsharp5 = 75,
        [Description("E5")]
        E5 = 76,
        [Description("F5")]
        F5 = 77,
        [Description("F#5")]
        Fsharp5 = 78,
        [Description("G5")]
        G5 = 79,
        [Description("G#5")]
        Gsharp5 = 80,
        [Description("A5")]
        A5 = 81,
        [Description("A#5")]
        Asharp5 = 82,
        [Description("B5")]
        B5 = 83,

        /// <summary>
        /// C6 = 84; subtracting 12 times the octave plus one gives the semitone, 84 − 84 = 0.
        /// </summary>
        [Description("C6")]
        C6 = 84,
        [Description("C#6")]
        Csharp6 = 85,
        [Description("D6")]
        D6 = 86,
        [Description("D#6")]
        Dsharp6 = 87,
        [Description("E6")]
        E6 = 88,
        [Description("F6")]
        F6 = 89,
        [Description("F#6")]
        Fsharp6 = 90,
        [Description("G6")]
        G6 = 91,
        [Description("G#6")]
        Gsharp6 = 92,
        [Description("A6")]
        A6 = 93,
        [Description("A#6")]
        Asharp6 = 94,
        [Description("B6")]
        B6 = 95,

        /// <summary>
        /// C7 = 96, which is 12 × 8.
        /// </summary>
        [Description("C7")]
        C7 = 96,
        [Description("C#7")]
        Csharp7 = 97,
        [Description("D7")]
        D7 = 98,
        [Description("D#7")]
        Dsharp7 = 99,
        [Description("E7")]
        E7 = 100,
        [Description("F7")]
        F7 = 101,
        [Description("F#7")]
        Fsharp7 = 102,
        [Description("G7")]
        G7 = 103,
        [Description("G#7")]
        Gsharp7 = 104,
        [Description("A7")]
        A7 = 105,
        [Description("A#7")]
        Asharp7 = 106,
        [Description("B7")]
        B7 = 107,

        /// <summary>
        /// C8 at 108 opens the last octave here.
        /// </summary>
        [Description("C8")]
        C8 = 108,
        [Description("C#8")]
        Csharp8 = 109,
        [Description("D8")]
        D8 = 110,
        [Description("D#8")]
        Dsharp8 = 111,
        [Description("E8")]
        E8 = 112,
        [Description("F8")]
        F8 = 113,
        [Description("F#8")]
        Fsharp8 = 114,
        [Description("G8")]
        G8 = 115,
        [Description("G#8")]
        Gsharp8 = 116,
        [Description("A8")]
        A8 = 117,
        [Description("A#8")]
        Asharp8 = 118,
        /// <summary>
        /// B8 at 119 is the highest member; values 120 to 127, still valid MIDI notes, have no name
        /// here.
        /// </summary>
        [Description("B8")]
        B8 = 119,
    }
}
