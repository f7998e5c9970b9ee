namespace Q_Midi.ViewModel
{
    /// <summary>
    /// A time split into hours, minutes, seconds and milliseconds.
    /// </summary>
    public class TimeHMSM
    {
        public int Hour { get; set; }

        public int Minute { get; set; }

        public int Second { get; set; }

        public int Millisecond { get; set; }
    }
}
