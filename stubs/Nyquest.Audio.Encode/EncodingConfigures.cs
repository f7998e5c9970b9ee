// Stand-in for the maker's Nyquest.Audio.Encode library: the settings of the chips' voice encoders.
using Nyquest.Core;
using Nyquest.MIDIConverter;

namespace Nyquest.Audio.Encode
{
    /// <summary>
    /// What VoiceEncodeManager reads of a setting: the source wave, where the encoded voice goes (none: it is
    /// only measured) and the extension of the encoded voice file.
    /// </summary>
    internal class VoiceSource
    {
        public VoiceSource(string sourceFilePath, IOutputStreamProvider outputStreamProvider, string extension)
        {
            SourceFilePath = sourceFilePath;
            OutputStreamProvider = outputStreamProvider;
            Extension = extension;
        }

        public string SourceFilePath { get; }

        public IOutputStreamProvider OutputStreamProvider { get; }

        public string Extension { get; }
    }

    internal interface IVoiceEncoding
    {
        VoiceSource Voice { get; }
    }

    /// <summary>
    /// Settings of an NX1 encoding.
    /// </summary>
    public class NX1EncodingConfigure : IEncodingConfigure, IVoiceEncoding
    {
        private readonly VoiceSource _voice;

        public NX1EncodingConfigure(string sourceFilePath, SampleBitType sampleBitType, VoiceEncodingFactor factor,
            bool option1, bool option2, NoiseFilterEqOptimizerType noiseFilter, bool option3, object option4, object option5,
            IOutputStreamProvider outputStreamProvider)
        {
            _voice = new VoiceSource(sourceFilePath, outputStreamProvider, ".vnx");
        }

        VoiceSource IVoiceEncoding.Voice => _voice;
    }

    /// <summary>
    /// Settings of an NX1 mu-law encoding.
    /// </summary>
    public class NX1ULawEncodingConfigure : IEncodingConfigure, IVoiceEncoding
    {
        private readonly VoiceSource _voice;

        public NX1ULawEncodingConfigure(string sourceFilePath, bool option1, bool option2, NoiseFilterEqOptimizerType noiseFilter,
            bool option3, IOutputStreamProvider outputStreamProvider)
        {
            _voice = new VoiceSource(sourceFilePath, outputStreamProvider, ".vnx");
        }

        VoiceSource IVoiceEncoding.Voice => _voice;
    }

    /// <summary>
    /// Settings of an NY6 encoding.
    /// </summary>
    public class NY6EncodingConfigure : IEncodingConfigure, IVoiceEncoding
    {
        private readonly VoiceSource _voice;

        public NY6EncodingConfigure(string sourceFilePath, VoiceEncodingFactor factor = VoiceEncodingFactor.SamplingTimeFactor,
            bool option1 = false, bool option2 = false, NoiseFilterEqOptimizerType noiseFilter = NoiseFilterEqOptimizerType.Smart,
            bool option3 = false, object option4 = null, object option5 = null, IOutputStreamProvider outputStreamProvider = null)
        {
            _voice = new VoiceSource(sourceFilePath, outputStreamProvider, ".v6x");
        }

        VoiceSource IVoiceEncoding.Voice => _voice;
    }

    /// <summary>
    /// Settings of an NY7 encoding.
    /// </summary>
    public class NY7EncodingConfigure : IEncodingConfigure, IVoiceEncoding
    {
        private readonly VoiceSource _voice;

        public NY7EncodingConfigure(string sourceFilePath, VoiceEncodingFactor factor = VoiceEncodingFactor.DoubleSamplingTimeFactor,
            int count = 1, bool option1 = false, bool option2 = false, bool option3 = false,
            NoiseFilterEqOptimizerType noiseFilter = NoiseFilterEqOptimizerType.Smart, IOutputStreamProvider outputStreamProvider = null)
        {
            _voice = new VoiceSource(sourceFilePath, outputStreamProvider, ".v7x");
        }

        VoiceSource IVoiceEncoding.Voice => _voice;
    }

    /// <summary>
    /// Settings of an NY7 encoding of an envelope-shaped (ADSR) voice.
    /// </summary>
    public class NY7MakeADSREncodingConfigure : IEncodingConfigure, IVoiceEncoding
    {
        private readonly VoiceSource _voice;

        public NY7MakeADSREncodingConfigure(string sourceFilePath, VoiceEncodingFactor factor, int count, bool option1, bool option2,
            bool option3, NoiseFilterEqOptimizerType noiseFilter, IOutputStreamProvider outputStreamProvider, bool option4)
        {
            _voice = new VoiceSource(sourceFilePath, outputStreamProvider, ".v7x");
        }

        VoiceSource IVoiceEncoding.Voice => _voice;
    }
}
