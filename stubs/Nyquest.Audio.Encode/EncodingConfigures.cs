// Stand-in for the maker's Nyquest.Audio.Encode library: the settings of the chips' voice encoders.
using Nyquest.Core;
using Nyquest.MIDIConverter;

namespace Nyquest.Audio.Encode
{
    /// <summary>
    /// Settings of an NX1 encoding.
    /// </summary>
    public class NX1EncodingConfigure : IEncodingConfigure
    {
        public NX1EncodingConfigure(string sourceFilePath, SampleBitType sampleBitType, VoiceEncodingFactor factor,
            bool option1, bool option2, NoiseFilterEqOptimizerType noiseFilter, bool option3, object option4, object option5,
            IOutputStreamProvider outputStreamProvider)
        {
        }
    }

    /// <summary>
    /// Settings of an NX1 mu-law encoding.
    /// </summary>
    public class NX1ULawEncodingConfigure : IEncodingConfigure
    {
        public NX1ULawEncodingConfigure(string sourceFilePath, bool option1, bool option2, NoiseFilterEqOptimizerType noiseFilter,
            bool option3, IOutputStreamProvider outputStreamProvider)
        {
        }
    }

    /// <summary>
    /// Settings of an NY6 encoding.
    /// </summary>
    public class NY6EncodingConfigure : IEncodingConfigure
    {
        public NY6EncodingConfigure(string sourceFilePath, VoiceEncodingFactor factor = VoiceEncodingFactor.SamplingTimeFactor,
            bool option1 = false, bool option2 = false, NoiseFilterEqOptimizerType noiseFilter = NoiseFilterEqOptimizerType.Smart,
            bool option3 = false, object option4 = null, object option5 = null, IOutputStreamProvider outputStreamProvider = null)
        {
        }
    }

    /// <summary>
    /// Settings of an NY7 encoding.
    /// </summary>
    public class NY7EncodingConfigure : IEncodingConfigure
    {
        public NY7EncodingConfigure(string sourceFilePath, VoiceEncodingFactor factor = VoiceEncodingFactor.DoubleSamplingTimeFactor,
            int count = 1, bool option1 = false, bool option2 = false, bool option3 = false,
            NoiseFilterEqOptimizerType noiseFilter = NoiseFilterEqOptimizerType.Smart, IOutputStreamProvider outputStreamProvider = null)
        {
        }
    }

    /// <summary>
    /// Settings of an NY7 encoding of an envelope-shaped (ADSR) voice.
    /// </summary>
    public class NY7MakeADSREncodingConfigure : IEncodingConfigure
    {
        public NY7MakeADSREncodingConfigure(string sourceFilePath, VoiceEncodingFactor factor, int count, bool option1, bool option2,
            bool option3, NoiseFilterEqOptimizerType noiseFilter, IOutputStreamProvider outputStreamProvider, bool option4)
        {
        }
    }
}
