namespace Q_Midi.ViewModel
{
    /// <summary>
    /// State of a ruler: its unit, the range of values it spans, the value at its start, the
    /// margins at both ends and the zoom that turns values into pixels.
    /// </summary>
    /// <typeparam name="TUnit">The scale units the ruler can show.</typeparam>
    public abstract class RulerProperties<TUnit>
    {
        /// <summary>
        /// Unit the scale labels are shown in.
        /// </summary>
        public TUnit Unit { get; set; }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        /// <summary>
        /// Value at the start (left or top end) of the drawing area.
        /// </summary>
        public double StartValue { get; set; }

        /// <summary>
        /// Margin in pixels before the first value.
        /// </summary>
        public double StartOffset { get; set; }

        /// <summary>
        /// Margin in pixels after the last value.
        /// </summary>
        public double EndOffset { get; set; }

        /// <summary>
        /// Both margins together: the ruler's length less this is the length the values use.
        /// </summary>
        public double TotalOffset => StartOffset + EndOffset;

        /// <summary>
        /// Pixels per ValuePerScale at Ratio 1.
        /// </summary>
        public double PixelPerScale { get; set; }

        public double ValuePerScale { get; set; } = 1;

        /// <summary>
        /// Zoom applied to PixelPerScale; 1 shows the whole range.
        /// </summary>
        public double Ratio { get; set; } = 1;

        /// <summary>
        /// Factor one zoom step multiplies or divides Ratio by.
        /// </summary>
        public double ZoomRatio { get; set; } = 2;

        /// <summary>
        /// Length in pixels of a major scale line.
        /// </summary>
        public double MajorScaleLength { get; set; }

        /// <summary>
        /// Length in pixels of a minor scale line.
        /// </summary>
        public double MinorScaleLength { get; set; }
    }
}
