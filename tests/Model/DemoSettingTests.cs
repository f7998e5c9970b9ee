/*
 * Checks how the service edits and switches the project's demo settings, the per-chip options of
 * which one is current. An edit replaces the setting of its own type and copies shared fields into
 * the NY7 setting of the other type. A series switch creates a setting when none of that series
 * exists and adapts the current IDB. Both mark the project dirty.
 */
using System.Collections.Generic;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Job 27: the demo (chip) settings of the project, edited and switched.
    /// </summary>
    [Collection("Model")]
    public class DemoSettingTests
    {
        [Fact]
        public void EditedSettingReplacesItsNamesakeAndKeepsNy7aAndNy7bcInStep()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var ny7a = new Ny7aDemoSetting();
            var ny7bc = new Ny7bcDemoSetting { PushPullGain = 50 };
            project.DemoSettings.Add(ny7a);
            project.DemoSettings.Add(ny7bc);
            project.DemoSettings.Current = ny7bc;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            var edited = new Ny7aDemoSetting
            {
                Volume = 3,
                SystemClock = 2000000.0,
                TimeBase = 0.512,
                Encryption = false,
                CrossFade = true,
                DynamicAllocation = false,
                VoiceOutput = Ny7aVoiceOutput.PWM,
            };

            // The current setting is NY7 B/C, but the edit is an NY7 A setting. Its type decides
            // which entry it replaces.
            service.EditCurrentDemoSetting(edited);

            // The old NY7 A setting is gone. The edited one goes to the end and becomes current.
            Assert.Equal(new IDemoSetting[] { ny7bc, edited }, project.DemoSettings);
            Assert.Same(edited, project.DemoSettings.Current);
            Assert.Same(edited, service.GetCurrentDemoSetting());
            // Every field the two NY7 types share is copied into the B/C setting, while its own
            // PushPullGain stays 50.
            Assert.Equal((3, 2000000.0, 0.512, false, true, false), (ny7bc.Volume, ny7bc.SystemClock, ny7bc.TimeBase, ny7bc.Encryption, ny7bc.CrossFade, ny7bc.DynamicAllocation));
            Assert.Equal(50, ny7bc.PushPullGain);
            Assert.True(project.IsDirty);
        }

        [Fact]
        public void SwitchingSeriesMakesTheMissingSettingAndNy7ReturnsToTheChipLastUsed()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var ny7a = new Ny7aDemoSetting();
            var ny7bc = new Ny7bcDemoSetting();
            project.DemoSettings.Add(ny7a);
            project.DemoSettings.Add(ny7bc);
            project.DemoSettings.Current = ny7a;
            var idb = new IdbFile { FilePath = folder.Combine("A.idb3") };
            var instrument = new Instrument { Name = "Piano" };
            var tail = new PitchSection { Name = "Piano_60", Mode = SynthesizeMode.TailOnly };
            instrument.PitchSections.Add(tail);
            idb.Instruments.Add(instrument);
            project.IdbFiles.Add(idb);
            project.CurrentIdbFile = idb;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            var changes = new List<IDemoSetting>();
            service.IcSeriesChanged += (s, e) => changes.Add(e.Project.DemoSettings.Current);

            // No NX1 setting exists, so one is made (count 2 to 3) and made current. The current
            // IDB's tail-only section becomes HeadAndTail.
            service.SetCurrentDemoSetting(IcSeries.NX1);

            Nx1DemoSetting nx1 = Assert.IsType<Nx1DemoSetting>(project.DemoSettings.Current);
            Assert.Equal(3, project.DemoSettings.Count);
            Assert.Equal(IcSeries.NX1, service.GetIcSeries(nx1));
            Assert.Equal(SynthesizeMode.HeadAndTail, tail.Mode);

            // Going back to NY7 picks the NY7 A setting that was current before, not the B/C one.
            service.SetCurrentDemoSetting(IcSeries.NY7);

            Assert.Same(ny7a, project.DemoSettings.Current);
            // IcSeriesChanged fires once per switch, carrying the setting current at that point.
            Assert.Equal(new IDemoSetting[] { nx1, ny7a }, changes);
            Assert.True(project.IsDirty);
        }
    }
}
