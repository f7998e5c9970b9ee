/*
 * Drives the instrument preview through the communicating service's edit and clear reports and
 * through the project service's added event, and checks the rows made for each pitch section or
 * timbre. Row sample counts follow the content's live LoopRange: head = Start and tail = End -
 * Start + 1, so (100, 199) gives 100 and 100. The row tests write pitch limits, base pitch and
 * encode choices back into the content, with limits clamped against each other and base pitch
 * changes open to refusal by a BasePitchChanging handler.
 */
namespace Q_Midi.Tests.ViewModel
{
    using System.Collections.Generic;
    using System.Linq;
    using Q_Midi.Model;
    using Q_Midi.Service;
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// Jobs 15 and 17: the instrument chosen in the tree is shown one sub-patch a row
    /// (InstrumentPreviewViewModel, SubpatchPreviewItem), with the pitch-range and encode-algorithm
    /// rules of each row. The view model's own base-pitch check names MessageBoxButton and cannot run
    /// here; the row's veto that it rests on is tested with a listener of the test's own.
    /// </summary>
    public class InstrumentPreviewTests
    {
        [Fact]
        public void EditedInstrumentIsListedOneRowPerPitchSectionAndFollowsItsChanges()
        {
            var projectService = new QMidiProjectService();
            var communicatingService = new CommunicatingService();
            // The second constructor argument is passed as null; none of these tests needs it.
            var preview = new InstrumentPreviewViewModel(projectService, null, communicatingService);
            var looped = new PitchSection { Name = "Looped", LoopRange = new Range(100, 199), NxpEncodeAlgorithm = new NxpEncodeAlgorithm { Head = EncodeAlgorithm.M_LAW, Tail = EncodeAlgorithm.PCM } };
            var wav = new WavFile();
            wav.Samples.AddRange(new int[500]);
            // A head-only section is expected to count its head as the source's 500 samples and
            // show "-" for the tail.
            var headOnly = new PitchSection { Name = "HeadOnly", Mode = SynthesizeMode.HeadOnly, LoopRange = new Range(0, 0), SourceFile = wav };
            var instrument = new Instrument();
            instrument.PitchSections.Add(looped);
            instrument.PitchSections.Add(headOnly);
            PitchSection selected = null;
            communicatingService.SelectPitchSectionByInstrumentPreview += (s, e) => selected = e.EditPitchSection;

            // This report alone fills the rows; no event from the project service is needed for
            // the first listing.
            communicatingService.ReportEditInstrument(instrument);

            Assert.Equal(new object[] { looped, headOnly }, preview.SubpatchPreviewItems.Select(i => i.Content));
            SubpatchPreviewItem first = preview.SubpatchPreviewItems[0];
            // The base-pitch choices run from key 24 to 119 inclusive, 96 entries.
            Assert.Equal(119 - 24 + 1, first.BasePitchItems.Count);
            Assert.Equal(new[] { "100", "100" }, new[] { first.HeadSamples, first.TailSamples });
            Assert.Equal("μ-LAW + PCM", first.Nx1EncodeAlgorithmPair);
            Assert.Equal(new[] { "500", "-" }, new[] { preview.SubpatchPreviewItems[1].HeadSamples, preview.SubpatchPreviewItems[1].TailSamples });

            // The row is not rebuilt: it reads the new range (40, 199) and shows 40 and 199 - 40 +
            // 1 = 160.
            looped.LoopRange = new Range(40, 199);
            Assert.Equal(new[] { "40", "160" }, new[] { first.HeadSamples, first.TailSamples });

            // Selecting a row is expected to raise SelectPitchSectionByInstrumentPreview carrying
            // that row's section.
            preview.SelectedSubpatchPreviewItem = preview.SubpatchPreviewItems[1];
            Assert.Same(headOnly, selected);

            instrument.PitchSections.Add(new PitchSection());
            // Adding a section to the instrument is not enough; the rows are rebuilt on
            // PitchSectionAdded, and the selection is cleared by the rebuild.
            Reach.Raise(projectService, "PitchSectionAdded", new IdbFileEventArgs());
            Assert.Equal(3, preview.SubpatchPreviewItems.Count);
            Assert.Null(preview.SelectedSubpatchPreviewItem);

            communicatingService.ReportClearAll();
            Assert.Empty(preview.SubpatchPreviewItems);
        }

        [Fact]
        public void EditedPercussionIsListedOneRowPerTimbre()
        {
            var communicatingService = new CommunicatingService();
            var preview = new InstrumentPreviewViewModel(new QMidiProjectService(), null, communicatingService);
            var percussion = new Percussion();
            var kick = new Timbre { Name = "Kick", Mode = SynthesizeMode.HeadAndTail, LoopRange = new Range(10, 29) };
            percussion.Timbres.Add(kick);

            communicatingService.ReportEditPercussion(percussion);

            // Timbres use the same row type; (10, 29) gives a 10-sample head and 20-sample tail.
            SubpatchPreviewItem row = Assert.Single(preview.SubpatchPreviewItems);
            Assert.Same(kick, row.Content);
            Assert.Equal("Kick", row.SubpatchName);
            Assert.Equal(new[] { "10", "20" }, new[] { row.HeadSamples, row.TailSamples });

            kick.LoopRange = new Range(5, 29);
            Assert.Equal(new[] { "5", "25" }, new[] { row.HeadSamples, row.TailSamples });
        }

        [Fact]
        public void PitchRangeEndsCannotCrossAndABasePitchCanBeRefused()
        {
            var pitchSection = new PitchSection { MinPitch = 48, BasePitch = 60, MaxPitch = 72 };
            var row = new SubpatchPreviewItem { Content = pitchSection };

            // 80 is above MaxPitch 72, so it is clamped to 72; likewise MaxPitch 40 below MinPitch
            // 50 becomes 50.
            row.MinPitch = 80;
            Assert.Equal(72, pitchSection.MinPitch);
            row.MinPitch = 50;
            row.MaxPitch = 40;
            Assert.Equal(50, pitchSection.MaxPitch);

            var refused = new List<int>();
            // Setting Handled refuses the change, so 64 is never written and the base pitch stays
            // at 60.
            row.BasePitchChanging += (s, e) =>
            {
                if (e.BasePitch == 64)
                {
                    refused.Add(e.BasePitch);
                    e.Handled = true;
                }
            };
            row.BasePitch = 64;
            Assert.Equal(60, pitchSection.BasePitch);
            row.BasePitch = 62;
            Assert.Equal(62, pitchSection.BasePitch);
            Assert.Equal(new[] { 64 }, refused);
        }

        [Fact]
        public void Nx1EncodeChoiceFollowsTheSynthesizeModeAndKeepsTheUnusedHalf()
        {
            var pitchSection = new PitchSection { LoopRange = new Range(0, 9), NxpEncodeAlgorithm = new NxpEncodeAlgorithm { Head = EncodeAlgorithm.M_LAW, Tail = EncodeAlgorithm.M_LAW } };
            var row = new SubpatchPreviewItem { Content = pitchSection };
            // The choice lists are filled only by this call; a new row holds none.
            row.RefreshEncodeItems(pitchSection);
            Assert.Equal(new[] { "μ-LAW + μ-LAW", "μ-LAW + PCM", "PCM + PCM", "PCM8 + PCM8" }, row.Nx1EncodeAlgorithmPairs);
            Assert.Equal("μ-LAW + μ-LAW", row.Nx1EncodeAlgorithmPair);

            // A pair choice writes both halves of the NX1 algorithm.
            row.Nx1EncodeAlgorithmPair = "PCM8 + PCM8";
            Assert.Equal(new NxpEncodeAlgorithm { Head = EncodeAlgorithm.PCM8, Tail = EncodeAlgorithm.PCM8 }, pitchSection.NxpEncodeAlgorithm);

            pitchSection.NxpEncodeAlgorithm = new NxpEncodeAlgorithm { Head = EncodeAlgorithm.M_LAW, Tail = EncodeAlgorithm.M_LAW };
            // In head-only mode single algorithms are offered, and a choice changes only Head,
            // keeping Tail at μ-LAW.
            pitchSection.Mode = SynthesizeMode.HeadOnly;
            Assert.Equal(new[] { "μ-LAW", "PCM", "PCM8" }, row.Nx1EncodeAlgorithmPairs);
            row.Nx1EncodeAlgorithmPair = "PCM";
            Assert.Equal(new NxpEncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.M_LAW }, pitchSection.NxpEncodeAlgorithm);

            pitchSection.Mode = SynthesizeMode.TailOnly;
            // In tail-only mode the shown choice is read from Tail, and PCM8 replaces only Tail,
            // keeping the PCM head.
            Assert.Equal("μ-LAW", row.Nx1EncodeAlgorithmPair);
            row.Nx1EncodeAlgorithmPair = "PCM8";
            Assert.Equal(new NxpEncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.PCM8 }, pitchSection.NxpEncodeAlgorithm);
        }

        [Fact]
        public void Ny6AndNy7EncodeChoicesNameTheirChipAlgorithms()
        {
            var pitchSection = new PitchSection { LoopRange = new Range(0, 9), Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.PCM } };
            var row = new SubpatchPreviewItem { Content = pitchSection };
            row.RefreshEncodeItems(pitchSection);
            Assert.Equal("PCM + PCM", row.Ny6EncodeAlgorithmPair);
            Assert.Equal(new[] { "ADPCM + ADPCM", "PCM + PCM" }, row.Ny7EncodeAlgorithmPairs);

            // The NY6 "ADPCM" label stands for ADPCM5 in the model, while the NY7 label "ADPCM" is
            // expected to store DPCM in both halves.
            row.Ny6EncodeAlgorithmPair = "ADPCM + PCM";
            Assert.Equal(new[] { EncodeAlgorithm.ADPCM5, EncodeAlgorithm.PCM }, new[] { pitchSection.Ny6EncodeAlgorithm.Head, pitchSection.Ny6EncodeAlgorithm.Tail });
            row.Ny7EncodeAlgorithmPair = "ADPCM + ADPCM";
            Assert.Equal(new Ny7EncodeAlgorithm { Head = EncodeAlgorithm.DPCM, Tail = EncodeAlgorithm.DPCM }, pitchSection.Ny7EncodeAlgorithm);
        }
    }
}
