namespace Q_Midi.ViewModel
{
    /// <summary>
    /// One ruler's scale as the Get*DrawScale methods work it out: the value between two major
    /// scales, their distance in pixels and how many minor parts each interval has, plus the value
    /// and the pixel position of the first major scale drawn.
    /// </summary>
    public class DrawScaleProperties
    {
        public DrawScaleProperties(double intervalValue, double intervalLength, int minorScaleCount)
        {
            IntervalValue = intervalValue;
            IntervalLength = intervalLength;
            MinorScaleCount = minorScaleCount;
        }

        /// <summary>
        /// Value between two major scales.
        /// </summary>
        public double IntervalValue { get; set; }

        /// <summary>
        /// Pixels between two major scales.
        /// </summary>
        public double IntervalLength { get; set; }

        /// <summary>
        /// Number of parts the minor scales cut one interval into.
        /// </summary>
        public int MinorScaleCount { get; set; }

        /// <summary>
        /// Value of the first major scale drawn.
        /// </summary>
        public double StartValue { get; set; }

        /// <summary>
        /// Pixel position of the first major scale drawn.
        /// </summary>
        public double StartPos { get; set; }
    }
}
