namespace Q_Midi.Tests.ViewModel
{
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// Job 26: an NY8L instrument file's row (InsFileItem) of the instrument-file manager; the
    /// manager itself holds WPF commands and cannot load here.
    /// </summary>
    public class InsFileTests
    {
        [Fact]
        public void PitchChosenForAnInstrumentFileBecomesItsWaveBasePitch()
        {
            var wav = new WavFile { BasePitch = 24 };
            var row = new InsFileItem("/project/InstrumentFile/flute.wav") { WavFile = wav };

            row.Pitch = PitchEnum.C4;

            Assert.Equal((int)PitchEnum.C4, wav.BasePitch);
        }
    }
}
