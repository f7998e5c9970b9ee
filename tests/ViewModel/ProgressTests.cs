namespace Q_Midi.Tests.ViewModel
{
    using System.ComponentModel;
    using Q_Midi.Model;
    using Q_Midi.Tests.Melody;
    using Q_Midi.Tests.Model;
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// Job 58: the progress dialog's model (ProcessWindowViewModel) that DialogService.ShowProcessWindow
    /// shows, and the project service's workers that its Cancel reaches; DialogService itself holds the
    /// window and cannot load here.
    /// </summary>
    public class ProgressTests
    {
        [Fact]
        public void CancelReachesTheWorkerWhoseCancelledEndClosesTheProgressAddingNothing()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            var worker = Reach.Field<BackgroundWorker>(service, "_midFileBackgroundWorker");
            int ended = 0;
            int added = 0;
            service.ProcessEnd += (s, e) => ended++;
            service.MidiFileAdded += (s, e) => added++;

            service.CancelProcess();
            Assert.True(worker.CancellationPending);
            ServiceAccess.Call(service, "MidFileBackgroundWorker_RunWorkerCompleted", worker, new RunWorkerCompletedEventArgs(null, null, true));

            Assert.Equal((1, 0), (ended, added));
            Assert.Empty(project.MidFiles);
        }
    }
}
