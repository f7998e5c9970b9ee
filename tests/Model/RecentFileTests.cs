using System;
using System.IO;
using Q_Midi.Utility;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Job 30: the recent-file list in the per-user registry. The test adds two paths of its own and
    /// removes them again, which leaves the list as it found it.
    /// </summary>
    [Collection("Model")]
    public class RecentFileTests
    {
        [Fact]
        public void ReopenedFileMovesToTheTopOnceAndRemovedFilesLeaveTheListAsItWas()
        {
            string first = Path.Combine(Path.GetTempPath(), "QMidiRecent" + Guid.NewGuid().ToString("N"), "First.mpr3");
            string second = Path.Combine(Path.GetDirectoryName(first), "Second.mpr3");
            var before = RegistryHandler.GetRecentlyFiles();
            try
            {
                RegistryHandler.AddRecentFile(first);
                RegistryHandler.AddRecentFile(second);
                RegistryHandler.AddRecentFile(first.ToUpperInvariant());

                var recent = RegistryHandler.GetRecentlyFiles();
                Assert.Equal(first.ToUpperInvariant(), recent[0]);
                Assert.Equal(second, recent[1]);
                Assert.DoesNotContain(first, recent);
            }
            finally
            {
                RegistryHandler.RemoveRecentFile(first);
                RegistryHandler.RemoveRecentFile(second);
            }

            Assert.Equal(before, RegistryHandler.GetRecentlyFiles());
        }
    }
}
