/*
 * Maps track numbers to WPF brushes and supplies a separate list of mark brushes. GetTrackColor
 * looks up a number in TrackColor and falls back to DarkSlateGray when the number is not a key.
 * GetMarkTypeColor calls GetTrackColor, so mark types are coloured from the track table.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace QMelody.Ui.Utils
{
    public static class CustomColorUtils
    {
        /// <summary>
        /// Keys run from 1 to 16, so a zero-based index such as 0, or any number above 16, gets the
        /// fallback colour. Entry 15 is an opaque brush built from explicit RGB values.
        /// </summary>
        public static Dictionary<int, Brush> TrackColor { get; } = new Dictionary<int, Brush>
        {
            {1, Brushes.Red},
            {2, Brushes.LimeGreen},
            {3, Brushes.DeepSkyBlue},
            {4, Brushes.Gold},
            {5, Brushes.MediumOrchid},
            {6, Brushes.CadetBlue},
            {7, Brushes.Orange},
            {8, Brushes.DeepPink},
            {9, Brushes.LightPink},
            {10, Brushes.PaleGreen},
            {11, Brushes.PaleTurquoise},
            {12, Brushes.Khaki},
            {13, Brushes.CornflowerBlue},
            {14, Brushes.LightSalmon},
            {15, new SolidColorBrush {Color = new Color {R = 200, G = 191, B = 231, A = 255}}},
            {16, Brushes.Tan}
        };

        /// <summary>
        /// Brushes are read by zero-based position. The list holds 24 entries, with LightGray at
        /// index 0.
        /// </summary>
        public static List<Brush> MarkColor { get; } = new List<Brush>
        {
            Brushes.LightGray,
            Brushes.Orange,
            Brushes.Aquamarine,
            Brushes.Blue,
            Brushes.Fuchsia,
            Brushes.Green,
            Brushes.GreenYellow,
            Brushes.HotPink,
            Brushes.LightBlue,
            Brushes.LightGreen,
            Brushes.LightPink,
            Brushes.Lime,
            Brushes.Navy,
            Brushes.Pink,
            Brushes.Purple,
            Brushes.Red,
            Brushes.RoyalBlue,
            Brushes.SeaGreen,
            Brushes.SkyBlue,
            Brushes.Tomato,
            Brushes.Violet,
            Brushes.Wheat,
            Brushes.Yellow,
            Brushes.YellowGreen
        };

        public static Brush GetTrackColor(int index)
        {
            // For example, index 3 gives DeepSkyBlue, while index 0 or 17 gives DarkSlateGray.
            return TrackColor.ContainsKey(index) ? TrackColor[index] : Brushes.DarkSlateGray;
        }

        public static Brush GetMarkTypeColor(int index)
        {
            // The mark colour comes from TrackColor rather than MarkColor, so mark type 2 gets
            // LimeGreen.
            return GetTrackColor(index);
        }
    }
}
