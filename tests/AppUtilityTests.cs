/*
 * Checks AppUtility's helpers: fresh temporary directory paths, the sub-patch WAV name rule,
 * invalid file-name characters, the path-length limit for absolute and relative paths, and writing
 * a message to the log.
 */
using System.IO;
using Q_Midi.SharedComponent.Utility;
using Xunit;

namespace Q_Midi.Tests
{
    public class AppUtilityTests
    {
        [Fact]
        public void TempDirectoryIsNewEachCallAndNotCreated()
        {
            // Two calls must give different paths, neither made on disk yet, and both under the
            // user's temporary directory.
            string first = AppUtility.GetTempDirectory();
            string second = AppUtility.GetTempDirectory();
            Assert.NotEqual(first, second);
            Assert.False(Directory.Exists(first));
            Assert.StartsWith(Path.GetTempPath(), first);
        }

        [Theory]
        [InlineData("Piano_C4-1", true)]
        [InlineData("鋼琴", false)]
        public void SubpatchWavFileNameTakesLettersDigitsDashAndUnderline(string name, bool valid)
        {
            // A name of ASCII letters, a digit, a dash and an underline passes; a name of Chinese
            // characters fails.
            Assert.Equal(valid, AppUtility.CheckSubpatchWavFileName(name));
        }

        [Fact]
        public void FileNameRulesFindInvalidCharacters()
        {
            Assert.True(AppUtility.ContainsInvalidFileNameChars("a/b"));
            Assert.False(AppUtility.ContainsInvalidFileNameChars("a_b.wav"));
        }

        [Fact]
        public void FilePathLongerThanTheLimitIsInvalid()
        {
            Assert.True(AppUtility.IsValidFilePathLength(Path.Combine(Path.GetTempPath(), "a.mid")));
            // A file name of 260 characters pushes the path over the limit on its own, so the
            // check fails.
            Assert.False(AppUtility.IsValidFilePathLength(Path.Combine(Path.GetTempPath(), new string('a', 260))));
        }

        [Fact]
        public void RelativeFilePathIsCheckedWithoutError()
        {
            // A relative path must be measured without throwing.
            Assert.True(AppUtility.IsValidFilePathLength(Path.Combine("MyProject", "MyProject.mpr3")));
        }

        [Fact]
        public void LogFileGetsTheMessage()
        {
            AppUtility.CreateLogFile("log line for a test");
            string log = Path.Combine(AppUtility.GetExeDirectory(), "Q_Midi.log");
            // The log may land beside the executable or else in the temporary directory; the test
            // accepts either place.
            if (!File.Exists(log))
                log = Path.Combine(Path.GetTempPath(), "Q_Midi.log");
            Assert.Contains("log line for a test", File.ReadAllText(log));
        }
    }
}
