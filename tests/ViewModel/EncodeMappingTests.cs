/*
 * Checks that each chip family's encode-mapping group builds one row per source algorithm pair,
 * offers all target pairs on each row and preselects the first. The three group types are used
 * through their MappingPairs collection and an Initialize delegate, so one body serves every
 * family.
 */
namespace Q_Midi.Tests.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// The rows of the encode-algorithm mapping (job 28) that EncodeAlgorithmMappingViewModel2 builds
    /// per chip family; the dialog model holds WPF commands and cannot load here.
    /// </summary>
    public class EncodeMappingTests
    {
        [Theory]
        [InlineData("NX1")]
        [InlineData("NY6")]
        [InlineData("NY7")]
        public void EachSourcePairGetsARowOfferingEveryTargetWithTheFirstChosen(string family)
        {
            // The three group types have no shared type in this code, so the rows collection and
            // the Initialize method are taken per family.
            ObservableCollection<EncodeAlgorithmMappingPair> rows;
            Action<List<string>, List<string>> initialize;
            switch (family)
            {
                case "NX1":
                    var nx1 = new Nx1EncodeAlgorithmMappingGroup();
                    rows = nx1.MappingPairs;
                    initialize = nx1.Initialize;
                    break;
                case "NY6":
                    var ny6 = new Ny6EncodeAlgorithmMappingGroup();
                    rows = ny6.MappingPairs;
                    initialize = ny6.Initialize;
                    break;
                default:
                    var ny7 = new Ny7EncodeAlgorithmMappingGroup();
                    rows = ny7.MappingPairs;
                    initialize = ny7.Initialize;
                    break;
            }
            var targets = new List<string> { "ADPCM + ADPCM", "PCM + PCM" };

            initialize(new List<string> { "μ-LAW + PCM", "PCM + PCM", "PCM8 + PCM8" }, targets);
            // Calling Initialize a second time is expected to replace the rows, so only the second
            // source list remains.
            initialize(new List<string> { "ADPCM5 + PCM", "PCM + PCM" }, targets);

            Assert.Equal(new[] { "ADPCM5 + PCM", "PCM + PCM" }, rows.Select(r => r.OriginalEncodeAlgorithmPair));
            Assert.All(rows, r => Assert.Equal(targets, r.MappingEncodeAlgorithmPairs));
            Assert.All(rows, r => Assert.Equal("ADPCM + ADPCM", r.MappingEncodeAlgorithmPair));
            // Each row must hold its own target list rather than one list shared by all rows.
            Assert.NotSame(rows[0].MappingEncodeAlgorithmPairs, rows[1].MappingEncodeAlgorithmPairs);
        }
    }
}
