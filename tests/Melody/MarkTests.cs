/*
 * Checks which mark types and numbered marks MarkService offers for each IC series, and on which
 * tracks a mark type is allowed. Also checks how UndoRedoManager moves edits between its undo and
 * redo sides. Edit appends "undo" or "redo" plus its name to a shared log on each call, so the
 * order in which the manager calls the edits can be asserted.
 */
namespace Q_Midi.Tests.Melody
{
    using System.Collections.Generic;
    using System.Linq;
    using QMelody.Ui.Enum;
    using QMelody.Ui.Model.UndoRedo;
    using QMelody.Ui.Service;
    using Xunit;

    /// <summary>
    /// Jobs 73 and 74: the marks that the mark editor offers (MarkService) and undo/redo of mark edits.
    /// </summary>
    public class MarkTests
    {
        [Fact]
        public void MarkTypesAndNumbersFollowTheIcSeries()
        {
            var service = new MarkService();

            // Ny5B5C offers music marks alone, numbered 1 to 255, all abbreviated "M".
            Assert.Equal(new List<MarkType> { MarkType.MusicMark }, service.GetMarkTypeList(IcSeries.Ny5B5C));
            var music = service.GetMarkNumberList(IcSeries.Ny5B5C, MarkType.MusicMark);
            Assert.Equal(Enumerable.Range(1, 255), music.Select(m => m.Index));
            Assert.All(music, m => Assert.Equal("M", m.Abbreviate));
            // A type the series does not offer gives an empty list.
            Assert.Empty(service.GetMarkNumberList(IcSeries.Ny5B5C, MarkType.TimbreMark));

            // Ny2C offers five mark types in this order, and its default is TimbreMark.
            Assert.Equal(new List<MarkType> { MarkType.TimbreMark, MarkType.CombineMark, MarkType.QLedMark, MarkType.EnvelopeLengthMark, MarkType.BrightnessMark },
                service.GetMarkTypeList(IcSeries.Ny2C));
            Assert.Equal(MarkType.TimbreMark, service.GetDefaultMarkType(IcSeries.Ny2C));
            // The LED marks of Ny2C and the non-output LED marks of Ny2A2B share their first two
            // and last two tags. Only the middle four differ.
            Assert.Equal(new[] { "Flash_Note", "Flash_Env", "8Hz", "16Hz", "LED_On", "LED_Off", "Ascend", "Descend" },
                service.GetMarkNumberList(IcSeries.Ny2C, MarkType.QLedMark).Select(m => m.Tag));
            Assert.Equal(new[] { "Flash_Note", "Flash_Env", "100%", "66%", "33%", "0%", "Ascend", "Descend" },
                service.GetMarkNumberList(IcSeries.Ny2A2B, MarkType.QLedMarkNonOutput).Select(m => m.Tag));
            Assert.Equal(new[] { "Special Length", "Normal Length" },
                service.GetMarkNumberList(IcSeries.Ny2C, MarkType.EnvelopeLengthMark).Select(m => m.Tag));
        }

        [Fact]
        public void SomeMarksBelongToSomeTracksOnly()
        {
            var service = new MarkService();

            // The third argument is a track number. On Ny2C, LED marks pass for track 1 but not
            // track 2, brightness marks are refused on track 2, and timbre marks are allowed
            // there.
            Assert.True(service.SupportMarkType(IcSeries.Ny2C, MarkType.QLedMark, 1));
            Assert.False(service.SupportMarkType(IcSeries.Ny2C, MarkType.QLedMark, 2));
            Assert.False(service.SupportMarkType(IcSeries.Ny2C, MarkType.BrightnessMark, 2));
            Assert.True(service.SupportMarkType(IcSeries.Ny2C, MarkType.TimbreMark, 2));
            // On Ny5A, envelope marks are refused on track 3, and instrument marks pass on track 3
            // but not on track 2.
            Assert.False(service.SupportMarkType(IcSeries.Ny5A, MarkType.EnvelopeMark, 3));
            Assert.False(service.SupportMarkType(IcSeries.Ny5A, MarkType.InstrumentMark, 2));
            Assert.True(service.SupportMarkType(IcSeries.Ny5A, MarkType.InstrumentMark, 3));
            Assert.True(service.SupportMarkType(IcSeries.Ny5B5C, MarkType.MusicMark, 8));
        }

        /// <summary>
        /// An edit that counts how often it is undone and redone, in order.
        /// </summary>
        private sealed class Edit : IUndoRedo
        {
            /// <summary>
            /// The log is shared with the test, and every instance appends to it in call order.
            /// </summary>
            private readonly List<string> _log;
            private readonly string _name;

            public Edit(List<string> log, string name)
            {
                _log = log;
                _name = name;
            }

            public void Undo() => _log.Add("undo " + _name);

            public void Redo() => _log.Add("redo " + _name);
        }

        [Fact]
        public void UndoAndRedoGoBackAndForthThroughTheEditsAndANewEditDropsTheRedos()
        {
            var log = new List<string>();
            var manager = new UndoRedoManager();
            var first = new Edit(log, "first");
            var second = new Edit(log, "second");
            manager.Add(first);
            manager.Add(second);

            // Undo takes the newest edit first, so second is undone before first.
            manager.Undo();
            manager.Undo();
            manager.Redo();
            Assert.Equal(new[] { "undo second", "undo first", "redo first" }, log);
            // After two undos and one redo, UndoRedoData refers to first, the edit just redone,
            // and second is left alone on the redo side.
            Assert.Same(first, manager.UndoRedoData);
            Assert.True(manager.CanUndo);
            Assert.Same(second, Assert.Single(manager.RedoList));

            var third = new Edit(log, "third");
            // Adding an edit clears the redo side, so the undo side holds first and third.
            manager.Add(third);
            Assert.False(manager.CanRedo);
            Assert.Equal(2, manager.UndoList.Count);

            // Lowering the limit trims the undo side at once and keeps only the newest edit.
            manager.MaximumUndoLimit = 1;
            Assert.Same(third, Assert.Single(manager.UndoList));
        }
    }
}
