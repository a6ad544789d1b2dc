/*
 * Drives the static Logger through Init, writes and its Close/Continue switch, then reads the file
 * back. The assembly-wide attribute turns off parallel tests because every test class shares
 * Logger's static paths and flag, and the files under the base directory's parent.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreNix.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogWritesIntoLogDirectory_ExceptBetweenCloseAndContinue()
        {
            Logger.Init(false);
            Logger.Log("first line");
            Logger.LogError("second line");
            // Close only sets a flag, so this warning is dropped rather than held back, and
            // Continue resumes appending to the same file.
            Logger.Close();
            Logger.LogWarning("line while closed");
            Logger.Continue();
            Logger.Log("line after continue");

            Assert.Equal(Path.GetFullPath(Logger.logDirectoryPath), Path.GetDirectoryName(Path.GetFullPath(Logger.GetLogPath())));
            string log = File.ReadAllText(Logger.GetLogPath());
            Assert.Contains("first line", log);
            Assert.Contains("second line", log);
            Assert.DoesNotContain("line while closed", log);
            Assert.Contains("line after continue", log);
        }

        [Fact]
        public void InitInGogMode_LogsIntoGameSavedLogs_BesideGameLogAndDxDiagReport()
        {
            Logger.Init(true);
            Logger.Log("gog line");

            // In GOG mode the log lands in ..\WM\Saved\Logs, the same folder as the game log and
            // DxDiag paths checked below.
            string gogLogDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "WM", "Saved", "Logs"));
            Assert.Contains("gog line", File.ReadAllText(Path.Combine(gogLogDirectory, "MelreNix.log")));
            Assert.Equal(gogLogDirectory, Path.GetFullPath(Path.GetDirectoryName(Logger.dcLogPath)));
            Assert.Equal(gogLogDirectory, Path.GetFullPath(Path.GetDirectoryName(Logger.dxDiagLogPath)));
        }
    }
}
