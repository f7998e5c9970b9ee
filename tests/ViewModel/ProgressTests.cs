namespace Q_Midi.Tests.ViewModel
{
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// Job 58: the progress dialog's model (ProcessWindowViewModel) that DialogService.ShowProcessWindow
    /// shows; DialogService itself holds the window and cannot load here.
    /// </summary>
    public class ProgressTests
    {
        [Fact]
        public void CancelIsHandedOnAndTheStatusRowOpensWithItsText()
        {
            var progress = new ProcessWindowViewModel();
            int cancelled = 0;
            progress.CancelProcess += (s, e) => cancelled++;

            progress.CancelCommand.Execute(null);
            Assert.Equal(1, cancelled);

            Assert.Equal(0d, progress.RowHeight);
            progress.ShowUserState = true;
            Assert.Equal(14d, progress.RowHeight);
        }
    }
}
