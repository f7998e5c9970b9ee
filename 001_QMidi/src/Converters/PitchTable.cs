/*
 * Lookup tables between note names such as "C4" and note numbers, built once in the static
 * constructor before first use. The standard table covers C1–B8 as 24–119, and a padded variant
 * gives the same numbers names with two spaces after the naturals. The extended table covers
 * C-1–B10 as 0–143 with the same numbering, so A4 is 69 in both. Every lookup is a linear scan,
 * and misses throw, except in the padded lookup, which returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Q_Midi.Converters
{
    public static class PitchTable
    {

        public static Dictionary<string, int> PitchListTable = new Dictionary<string, int>();
        public static Dictionary<string, int> ExtendPitchListTable = new Dictionary<string, int>();
        static Dictionary<string, int> _pitchListTableWithSpace = new Dictionary<string, int>();

        static readonly string[] pitchArray = {"C", "C#", "D", "D#", "E", "F","F#",
                                                            "G", "G#", "A", "A#", "B"};

        static readonly string[] _pitchArrayWithSpace = {"C  ", "C#", "D  ", "D#", "E  ", "F  ","F#",
                                                            "G  ", "G#", "A  ", "A#", "B  "};

        static readonly string[] _flatPitchArray = { "Cb", "Db", "Eb" };

        static PitchTable()
        {
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < pitchArray.Length; j++)
                {
                    // The value is 24 + 12 × octave index + semitone, so "C1" is 24 and "B8" is
                    // 119.
                    PitchListTable.Add(pitchArray[j] + (i+1).ToString(), 24 + (pitchArray.Length * i + j));
                }
            }

            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < pitchArray.Length; j++)
                {
                    _pitchListTableWithSpace.Add(_pitchArrayWithSpace[j] + (i + 1).ToString(), 24 + (pitchArray.Length * i + j));
                }
            }

            for (int i = -1; i < 11; i++)
            {
                for (int j = 0;  j < pitchArray.Length; j++)
                {
                    // The value is 12 × (octave + 1) + semitone, so "C-1" is 0, "C4" is 60 and
                    // "B10" is 143.
                    ExtendPitchListTable.Add(pitchArray[j] + i.ToString(), pitchArray.Length * (i + 1) + j);
                }
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and only names in C1–B8 are found; a null string
        /// throws NullReferenceException.
        /// </summary>
        public static int GetPitchIndexbyString(string pitchString)
        {
            foreach (var item in PitchListTable)
            {
                if (pitchString.Equals(item.Key))
                {
                    return item.Value;
                }
            }
            throw new Exception("Invalid Pitch Number");
        }

        /// <summary>
        /// This is a reverse lookup that scans the values, and numbers outside 24–119 throw.
        /// </summary>
        public static string GetPitchStringByInt(int pitch)
        {
            foreach (var item in PitchListTable)
            {
                if (pitch.Equals(item.Value))
                {
                    return item.Key;
                }
            }
            throw new Exception("Invalid Pitch Number");
        }

        /// <summary>
        /// Returns an empty string instead of throwing for numbers outside 24–119.
        /// </summary>
        public static string GetPitchStringWithSpaceByInt(int pitch)
        {
            foreach (var item in _pitchListTableWithSpace)
            {
                if (pitch.Equals(item.Value))
                {
                    return item.Key;
                }
            }

            return "";
        }

        /// <summary>
        /// True for 24–119 inclusive, the same span the standard table covers.
        /// </summary>
        public static bool CheckValidPitchIndex(int index)
        {
            bool flag = true;
            if (index < 24)
            {
                flag = false;
            }
            else if (index > 119)
            {
                flag = false;
            }
            return flag;
        }
        
        /// <summary>
        /// Black keys are the sharp names. The lookup goes through the extended table, so pitches
        /// outside 0–143 throw rather than return false.
        /// </summary>
        public static bool IsBlackPianoKey(int pitch)
        {
            bool flag = false;
            if (GetPitchStringByIntFromExtendPitchTable(pitch).Contains("#"))
            {
                flag = true;
            }
            return flag;
        }


        public static string GetPitchStringByIntFromExtendPitchTable(int pitch)
        {
            foreach (var item in ExtendPitchListTable)
            {
                if (pitch.Equals(item.Value))
                {
                    return item.Key;
                }
            }
            throw new Exception("Invalid Pitch Number");
        }


        /// <summary>
        /// Looks up a name over C-1–B10, and unknown names throw.
        /// </summary>
        public static int GetPitchNumberByStringFromExtendPitchTable(string pitchStr)
        {
            foreach (var item in ExtendPitchListTable)
            {
                if (pitchStr.Equals(item.Key))
                {
                    return item.Value;
                }
            }
            throw new Exception("Invalid Pitch String");
        }

    }


}
