// Stand-in for the maker's Nyquest.SpiEncoder.Domain library: the SPI encoder's API, whose licence check refuses.
using System;
using System.Collections.Generic;
using Nyquest.Core;

namespace Nyquest.SpiEncoder.Domain
{
    public enum LoadErrorCode
    {
        OK,
        TargetNotFound,
        LicenseNotEnough,
        UserBreak
    }

    public enum ToolFunction
    {
        GenerateQMIDIDemoProjectFile
    }

    public class DomainApi : IDisposable
    {
        /// <summary>
        /// Loads the encoder after its licence check, which refuses.
        /// </summary>
        public LoadErrorCode Load(object owner)
        {
            return LoadErrorCode.LicenseNotEnough;
        }

        /// <summary>
        /// 0: the encoder is not loaded.
        /// </summary>
        public int GetApiLevel()
        {
            return 0;
        }

        public List<ToolFunction> GetSupportFunction()
        {
            return new List<ToolFunction>();
        }

        /// <summary>
        /// False: the encoder is not loaded.
        /// </summary>
        public bool GenerateQMIDIDemoProjectFile(string qmdFilePath, string projectFilePath, ChipFamily chipFamily)
        {
            return false;
        }

        /// <summary>
        /// Would change the MIDI option of an SPI project; the encoder is not loaded, so nothing changes.
        /// </summary>
        public void ChangeMIDIOption(string projectFilePath, byte cpuClock, byte dataLines, bool spiVersionOn, byte[] midiOptionData)
        {
        }

        public void Dispose()
        {
        }
    }
}
