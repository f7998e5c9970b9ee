/*
 * Draws a pitch-range arrow on a Path and reports where that arrow sits horizontally. Six attached
 * properties work together. The two piano key widths are inherited down the element tree, and the
 * MinPitch and MaxPitch values act only as a gate. Any change to these four calls UpdateLine.
 * UpdateLine reads the real range from the Path's SubPatchModel DataContext, builds the arrow
 * geometry and sets Canvas.Left. It then writes PathStart and PathEnd as outputs for other
 * bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Utils;
using Path = System.Windows.Shapes.Path;

namespace QMelody.Ui.Dependencies
{
    /// <summary>
    /// NoteRangeを表すためのDependencyクラス
    /// </summary>
    /// <remarks>
    /// 派生抽出のためにこのクラスはsealでは無いことを前提としています。
    /// </remarks>
    internal class PitchRangeDependency
    {
        /// <summary>
        /// Output of UpdateLine: the left edge of the drawn range. It has no change callback, so
        /// writing it never triggers another redraw.
        /// </summary>
        public static readonly DependencyProperty PathStartProperty =
            DependencyProperty.RegisterAttached(
                name: "PathStart",
                propertyType: typeof(double),
                ownerType: typeof(PitchRangeDependency),
                defaultMetadata: new FrameworkPropertyMetadata(0.0));
        public static void SetPathStart(Path element, double value)
        {
            element.SetValue(PathStartProperty, value);
        }

        public static double GetPathStart(Path element)
        {
            return (double)element.GetValue(PathStartProperty);
        }

        /// <summary>
        /// Output of UpdateLine: the right edge, equal to PathStart plus the arrow length. It is
        /// reset to 0 whenever the arrow is hidden.
        /// </summary>
        public static readonly DependencyProperty PathEndProperty =
            DependencyProperty.RegisterAttached(
                name: "PathEnd",
                propertyType: typeof(double),
                ownerType: typeof(PitchRangeDependency),
                defaultMetadata: new FrameworkPropertyMetadata(0.0));
        
        public static void SetPathEnd(Path element, double value)
        {
            element.SetValue(PathEndProperty, value);
        }

        public static double GetPathEnd(Path element)
        {
            return (double)element.GetValue(PathEndProperty);
        }

        /// <summary>
        /// ピアノ鍵盤1個の白鍵部分の横の長さ
        /// </summary>
        public static readonly DependencyProperty PianoWhiteWidthProperty =
            DependencyProperty.RegisterAttached(
                name: "PianoWhiteWidth",
                propertyType: typeof(double),
                ownerType: typeof(PitchRangeDependency),
                defaultMetadata: new FrameworkPropertyMetadata(
                    20.0,
                    FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnPianoWidthPropertyChanged));

        /// <summary>
        /// Takes any UIElement because the property inherits. A width set on a container flows to
        /// descendant Paths, and each Path whose value changes runs OnPianoWidthPropertyChanged.
        /// </summary>
        public static void SetPianoWhiteWidth(UIElement element, double value)
        {
            element.SetValue(PianoWhiteWidthProperty, value);
        }

        public static double GetPianoWhiteWidth(UIElement element)
        {
            return (double)element.GetValue(PianoWhiteWidthProperty);
        }
        /// <summary>
        /// ピアノ鍵盤1個の黒鍵部分の横の長さ
        /// </summary>
        public static readonly DependencyProperty PianoBlackWidthProperty =
            DependencyProperty.RegisterAttached(
                name: "PianoBlackWidth",
                propertyType: typeof(double),
                ownerType: typeof(PitchRangeDependency),
                defaultMetadata: new FrameworkPropertyMetadata(
                    10.0,
                    FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnPianoWidthPropertyChanged)
                );

        public static void SetPianoBlackWidth(UIElement element, double value)
        {
            element.SetValue(PianoBlackWidthProperty, value);
        }

        public static double GetPianoBlackWidth(UIElement element)
        {
            return (double)element.GetValue(PianoBlackWidthProperty);
        }

        /// <summary>
        /// Shared by both width properties. The inherited value also reaches elements that are not
        /// Paths, and those are ignored here.
        /// </summary>
        private static void OnPianoWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Path path)
            {
                return;
            }
            UpdateLine(path);
        }

        /// <summary>
        /// 再生範囲の下限
        /// </summary>
        public static readonly DependencyProperty MinPitchProperty =
            DependencyProperty.RegisterAttached(
                name: "MinPitch",
                propertyType: typeof(int),
                ownerType: typeof(PitchRangeDependency),
                defaultMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0,
                    propertyChangedCallback: OnMinPitchPropertyChanged)
                );

        /// <summary>
        /// A value of 0, which is the default, keeps the arrow hidden. Any non-zero value allows
        /// drawing, but the drawn position comes from the SubPatchModel and not from this value.
        /// </summary>
        public static void SetMinPitch(Path element, int value)
        {
            element.SetValue(MinPitchProperty, value);
        }
        

        public static int GetMinPitch(Path element)
        {
            return (int)element.GetValue(MinPitchProperty);
        }

        /// <summary>
        /// A change recomputes the whole line, so setting MinPitch and MaxPitch one after another
        /// redraws twice.
        /// </summary>
        private static void OnMinPitchPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Path path)
            {
                return;
            }
            UpdateLine(path);
        }

        /// <summary>
        /// 再生範囲の上限
        /// </summary>
        public static readonly DependencyProperty MaxPitchProperty =
            DependencyProperty.RegisterAttached(
                name: "MaxPitch",
                propertyType: typeof(int),
                ownerType: typeof(PitchRangeDependency),
                defaultMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0,
                    propertyChangedCallback: OnMaxPitchPropertyChanged)
                );

        /// <summary>
        /// Same gating rule as MinPitch: while this stays 0, UpdateLine clears the arrow.
        /// </summary>
        public static void SetMaxPitch(Path element, int value)
        {
            element.SetValue(MaxPitchProperty, value);
        }
        public static int GetMaxPitch(Path element)
        {
            return (int)element.GetValue(MaxPitchProperty);
        }

        private static void OnMaxPitchPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Path path)
            {
                return;
            }
            UpdateLine(path);
        }

        /// <summary>
        /// Rebuilds the arrow from the current widths and the SubPatchModel range. It can be called
        /// any number of times, because every path through it either leaves the Path untouched or
        /// fully overwrites its geometry, left position and start and end values.
        /// </summary>
        private static void UpdateLine(Path path)
        {
            if (path == null)
            {
                return;
            }
            double pianoWhiteWidth = GetPianoWhiteWidth(path);
            double pianoBlackWidth = GetPianoBlackWidth(path);
            // Without a SubPatchModel DataContext the method returns early and the previous
            // geometry and positions stay as they were.
            SubPatchModel subPatch = path.DataContext as SubPatchModel;
            if (subPatch == null)
            {
                return;
            }
            int minPitch = GetMinPitch(path);
            int maxPitch = GetMaxPitch(path);

            //srのデータが参照できなかったら(音色未読込の場合)線を表示しない
            //adのデータが参照のデータと一致しなかったら線を表示しない
            if (minPitch == 0 || maxPitch == 0)
            {
                // Clears the geometry and zeroes the left position, start and end together, so no
                // stale arrow or range is left from earlier data.
                path.Data = null;
                Canvas.SetLeft(path, 0);
                SetPathStart(path, 0);
                SetPathEnd(path, 0);
                return;
            }

            // From here on, the model's own pitches decide the offset and length. The attached
            // MinPitch and MaxPitch only had to be non-zero.
            int adMinPitch = subPatch.MinPitch;
            int adMaxPitch = subPatch.MaxPitch;
            if (adMinPitch == 0 || adMaxPitch == 0)
            {
                path.Data = null;
                Canvas.SetLeft(path, 0);
                SetPathStart(path, 0);
                SetPathEnd(path, 0);
                return;
            }

            // The offset from the key widths and the model's lowest pitch is passed negated into
            // GetPitchPoint below.
            double offset = MidiUtils.GetPitchOffset(pianoWhiteWidth, pianoBlackWidth, adMinPitch);
            double length = MidiUtils.GetPitchLength(pianoWhiteWidth, pianoBlackWidth, adMinPitch, adMaxPitch, 12);

            // Although named y, this value is used as the horizontal Canvas.Left and as PathStart.
            double y = MidiUtils.GetPitchPoint(pianoWhiteWidth, adMinPitch, 12, -offset);
            string line = string.Empty;
            // The arrow heads are 6 units wide, so the shaft's right end stops 6 units before the
            // tip.
            double lineX = length - 6;
            if (Math.Abs(length) > 0)
            {
                // Example with length 100: lineX is 94, and the full path becomes M 0,6 6,0 6,4
                // 94,4 94,0 100,6 94,12 94,8 6,8 6,12 z. That is a double-headed arrow 12 units
                // tall spanning x 0 to 100. The x values are formatted with the invariant culture
                // so decimals stay in the form Geometry.Parse reads.
                string base16 = FormattableString.Invariant($"{lineX},4 {lineX},0 {length},{6} {lineX},{12} {lineX},8");
                line = $"M 0,{6} {6},0 {6},4 {base16} {6},8 {6},{12} z";
            }

            // The geometry is drawn relative to the Path's own origin. Canvas.SetLeft then moves
            // the whole arrow to the pitch position.
            path.Data = Geometry.Parse(line);
            Canvas.SetLeft(path, y);
            SetPathStart(path, y);
            // Example: y 140 and length 100 give PathStart 140 and PathEnd 240.
            SetPathEnd(path, y + length);
        }
    }
}
