/*
 * Parses marker text from a MIDI project into MidMarker objects and returns null when the text
 * fits none of the accepted forms. Music marks are split on dashes into an M index and optional
 * red, green and blue parts. Envelope and instrument marks are found with an unanchored regex that
 * reads an index, optional colour numbers and a trailing track number. GenerateMusicMark tries the
 * three music forms in turn, while GenerateNy8LSupportedMark tries the five-part music form, then
 * envelope, then instrument, so the first parser that succeeds decides the kind of mark. Each
 * parser rebuilds the mark text from the parsed number, for example E7 or M12.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Media; // For Color class in generation methods
using Q_Midi.ViewModel;

namespace Q_Midi.Utility
{
    public static class MarkerUtility
    {
        /// <summary>
        /// Reads an envelope mark of the form E&lt;index&gt;[-r-g-b]-&lt;track&gt;, found anywhere
        /// in the text and in either case; the last dash-number is the zero-based track and is
        /// stored plus one. For example, E3-255-0-0-2 gives Text E3, Track 3 and colour (255,0,0),
        /// E3-1 gives Track 2 with no colour, and a bare E3 gives null because it has no track
        /// part.
        /// </summary>
        public static MidMarker GenerateNy8LEnvelopeMark(string text, long absoluteTime)
        {
            MidMarker newMark = null;

            // Text must not be null, because ToUpper is called on it; only the empty string is
            // screened out here.
            if (text != string.Empty)
            {
                // Group 1 is the index and group 2 is every dash-number after it. Group 3 is a
                // repeated group, so it holds only its last capture, and that capture is taken as
                // the track.
                Match m = Regex.Match(
                    text.ToUpper(),
                    "[Ee]([0-9]+)((-[0-9]+)*)",
                    RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

                if (m.Success)
                {
                    int index = 0;
                    int trackIndex = 0;
                    if (m.Groups.Count > 1 && int.TryParse(m.Groups[1].Value, out index))
                    {
                        // With no dash part, group 3 is empty, the parse below fails and the
                        // method returns null. Removing the dash lets -2 parse as 2, and an index
                        // or track too large for int also fails to parse.
                        string trackIndexStr = m.Groups[3].ToString();
                        if (m.Groups.Count > 3 && int.TryParse(trackIndexStr.Replace("-", ""), out trackIndex))
                        {
                            // Text is rebuilt from the parsed number, so leading zeros are
                            // dropped: E007-1 becomes E7 on track 2.
                            newMark = new MidMarker()
                            {
                                AbsoluteTime = absoluteTime,
                                MarkerType = MarkerType.EnvelopeMarker,
                                Track = trackIndex + 1,
                                Text = "E" + index.ToString()
                            };

                            string colorStr = m.Groups[2].Value.ToString();
                            // Cutting the track's length off the end of group 2 leaves only the
                            // colour part; for -255-0-0-2 that is -255-0-0, which splits into
                            // three entries.
                            string[] colors = colorStr.Remove(colorStr.Length - trackIndexStr.Length).Split(
                                                                    new char[] { '-' },
                                                                    StringSplitOptions.RemoveEmptyEntries);

                            // A colour is set only when there are exactly three parts, each within
                            // 0..255. Any other count or range still returns the mark without
                            // setting Color, so E3-10-20-2 gives E3 on track 3 with no colour.
                            if (colors.Length == 3)
                            {
                                int r;
                                int g;
                                int b;
                                if (int.TryParse(colors[0], out r) && 0 <= r && r <= 255 &&
                                    int.TryParse(colors[1], out g) && 0 <= g && g <= 255 &&
                                    int.TryParse(colors[2], out b) && 0 <= b && b <= 255)
                                {
                                    newMark.Color = Color.FromRgb(
                                        System.Convert.ToByte(r),
                                        System.Convert.ToByte(g),
                                        System.Convert.ToByte(b));
                                }
                            }
                        }
                    }
                }
            }

            return newMark;
        }

        public static MidMarker GenerateNy8LInstrumentMark(string text, long absoluteTime)
        {
            MidMarker newMark = null;

            if (text != string.Empty)
            {
                Match m = Regex.Match(
                    text.ToUpper(),
                    "[Ii]([0-9]+)((-[0-9]+)*)",
                    RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

                int index = 0;
                // The match is not anchored, so the pattern is also found inside longer text;
                // XI4-0 yields I4 on track 1.
                if (m.Success &&
                    m.Groups.Count > 1 &&
                    int.TryParse(m.Groups[1].Value, out index))
                {
                    int trackIndex = 0;
                    string trackIndexStr = m.Groups[3].ToString();
                    if (m.Groups.Count > 3 &&
                        int.TryParse(trackIndexStr.Replace("-", ""), out trackIndex))
                    {
                        newMark = new MidMarker()
                        {
                            AbsoluteTime = absoluteTime,
                            MarkerType = MarkerType.InstrumentMarker,
                            Track = trackIndex + 1,
                            Text = "I" + index.ToString()
                        };

                        string colorStr = m.Groups[2].Value.ToString();
                        string[] colors = colorStr.Remove(colorStr.Length - trackIndexStr.Length).Split(
                                                                new char[] { '-' },
                                                                StringSplitOptions.RemoveEmptyEntries);

                        if (colors.Length == 3)
                        {
                            int r;
                            int g;
                            int b;
                            if (int.TryParse(colors[0], out r) && 0 <= r && r <= 255 &&
                                int.TryParse(colors[1], out g) && 0 <= g && g <= 255 &&
                                int.TryParse(colors[2], out b) && 0 <= b && b <= 255)
                            {
                                newMark.Color = Color.FromRgb(
                                    System.Convert.ToByte(r),
                                    System.Convert.ToByte(g),
                                    System.Convert.ToByte(b));
                            }
                        }
                    }
                }
            }

            return newMark;
        }

        /// <summary>
        /// Accepts only M&lt;index&gt;-r-g-b-&lt;x&gt;, with exactly five dash-separated parts and
        /// the index and each colour within 0..255. The fifth part is never parsed or checked and
        /// no Track is set, so M5-10-20-30-2 and M5-10-20-30-abc both give M5 with colour
        /// (10,20,30).
        /// </summary>
        private static MidMarker GenerateMusicMarkType3(string text, long absoluteTime)
        {
            MidMarker newMark = null;

            if (text != string.Empty)
            {
                // Because the text is split on dashes, no part can be negative; an empty part from
                // a doubled dash fails its TryParse and yields null.
                string[] sps = text.ToUpper().Split('-');

                if (sps.Length == 5 &&
                    sps[0].StartsWith("M"))
                {
                    int index = 0;
                    int r = 0;
                    int g = 0;
                    int b = 0;
                    // Substring(1) drops the M; a bare M leaves an empty string, which fails to
                    // parse.
                    if (int.TryParse(sps[0].Substring(1), out index) &&
                        0 <= index && index <= 255)
                    {
                        string redStr = sps[1];
                        string greenStr = sps[2];
                        string blueStr = sps[3];

                        if (int.TryParse(redStr, out r) && 0 <= r && r <= 255 &&
                            int.TryParse(greenStr, out g) && 0 <= g && g <= 255 &&
                            int.TryParse(blueStr, out b) && 0 <= b && b <= 255)
                        {
                            newMark = new MidMarker()
                            {
                                AbsoluteTime = absoluteTime,
                                MarkerType = MarkerType.MusicMarker,
                                Text = "M" + index.ToString(),
                                Color = Color.FromRgb(
                                Convert.ToByte(r),
                                Convert.ToByte(g),
                                Convert.ToByte(b))
                            };
                        }
                    }
                }
            }

            return newMark;
        }

        /// <summary>
        /// Accepts a plain M&lt;index&gt; within 0..255 with no colour. Any dash makes the parse
        /// fail, so M12 gives M12 but M12-1 gives null here.
        /// </summary>
        private static MidMarker GenerateMusicMarkType1(string text, long absoluteTime)
        {
            MidMarker newMark = null;

            if (text != string.Empty)
            {
                string sUpperCase = text.ToUpper();

                if (sUpperCase.StartsWith("M"))
                {
                    string indexStr = sUpperCase.Substring(1);
                    int index = 0;
                    if (int.TryParse(indexStr, out index) && 0 <= index && index <= 255)
                    {
                        newMark = new MidMarker()
                        {
                            AbsoluteTime = absoluteTime,
                            MarkerType = MarkerType.MusicMarker,
                            Text = "M" + index.ToString(),
                        };
                    }
                }
            }

            return newMark;
        }

        /// <summary>
        /// Accepts exactly four parts, M&lt;index&gt;-r-g-b; m7-0-0-255 gives M7 coloured
        /// (0,0,255). Unlike the envelope and instrument parsers, a colour out of range here yields
        /// null rather than a mark without colour.
        /// </summary>
        private static MidMarker GenerateMusicMarkType2(string text, long absoluteTime)
        {
            MidMarker newMark = null;

            if (text != string.Empty)
            {
                string[] sps = text.ToUpper().Split('-');

                if (sps.Length == 4 &&
                    sps[0].StartsWith("M"))
                {
                    string indexStr = sps[0].Substring(1);
                    int index = 0;
                    int r = 0;
                    int g = 0;
                    int b = 0;
                    if (int.TryParse(indexStr, out index) &&
                        0 <= index && index <= 255)
                    {
                        string redStr = sps[1];
                        string greenStr = sps[2];
                        string blueStr = sps[3];

                        if (int.TryParse(redStr, out r) && 0 <= r && r <= 255 &&
                            int.TryParse(greenStr, out g) && 0 <= g && g <= 255 &&
                            int.TryParse(blueStr, out b) && 0 <= b && b <= 255)
                        {
                            newMark = new MidMarker()
                            {
                                AbsoluteTime = absoluteTime,
                                MarkerType = MarkerType.MusicMarker,
                                Text = "M" + index.ToString(),
                                Color = Color.FromRgb(
                                Convert.ToByte(r),
                                Convert.ToByte(g),
                                Convert.ToByte(b))
                            };
                        }
                    }
                }
            }

            return newMark;
        }

        /// <summary>
        /// Tries the plain, four-part and five-part music forms in that order. They need zero,
        /// three and four dashes, so at most one of them can match a given text, and null means
        /// none did.
        /// </summary>
        public static MidMarker GenerateMusicMark(string text, long absoluteTime)
        {
            MidMarker newMark = null;

            if (text != string.Empty)
            {
                newMark = GenerateMusicMarkType1(text, absoluteTime);

                if (newMark == null)
                {
                    newMark = GenerateMusicMarkType2(text, absoluteTime);
                }

                if (newMark == null)
                {
                    newMark = GenerateMusicMarkType3(text, absoluteTime);
                }
            }

            return newMark;
        }

        public static MidMarker GenerateNy8LSupportedMark(string text, long absoluteTime)
        {
            MidMarker newMark = null;

            newMark = GenerateMusicMarkType3(text, absoluteTime);

            if (newMark == null)
            {
                newMark = GenerateNy8LEnvelopeMark(text, absoluteTime);

            }

            if (newMark == null)
            {
                newMark = GenerateNy8LInstrumentMark(text, absoluteTime);
            }

            return newMark;
        }
    }
}
