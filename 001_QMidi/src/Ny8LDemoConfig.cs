/*
 * Holds another chip model's demo settings as auto-properties with defaults, and Name starts empty
 * rather than null.
 */
namespace Q_Midi
{
    public class Ny8LDemoConfig : IDemoConfig
    {
        public string Name { get; set; } = string.Empty;
        public double Oscillator { get; set; } = 8000000d;
        public int Tone1 { get; set; } = 4;
        public int Tone2 { get; set; } = 4;
    }
}
