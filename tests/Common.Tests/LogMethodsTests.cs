/*
 * Tests LogMethods' numbering of log files in the "<name> Logs" folder beside the test binaries.
 * Each test deletes and recreates its folder first, so files from earlier runs cannot shift the
 * numbers.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Common.Tests
{
    public class LogMethodsTests
    {
        private static string NewLogFolder(string logName)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logName + " Logs");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The three-digit extension after "Log." counts up from the last file present: 009 gives
        /// 010, 099 gives 100, and 999 wraps to 001.
        /// </summary>
        [Theory]
        [InlineData("009", "010")]
        [InlineData("099", "100")]
        [InlineData("999", "001")]
        public void CreateLogNumbersTheNextFile(string last, string next)
        {
            var logName = "Numbering" + last;
            File.Create(Path.Combine(NewLogFolder(logName), logName + "Log." + last)).Dispose();
            Assert.EndsWith(logName + "Log." + next, LogMethods.CreateLog(logName));
        }

        [Fact]
        public void AppendToLogWritesTheNewestServiceLog()
        {
            // With the Service folder removed, empty arguments give ServiceLog.001. The 50 ms
            // pause keeps the two files' times apart, so ServiceLog.002 is the newest one, and
            // AppendToLog with an empty name writes into it.
            Directory.Delete(NewLogFolder("Service"));
            Assert.EndsWith("ServiceLog.001", LogMethods.ReturnLogFileName(string.Empty, string.Empty));
            Thread.Sleep(50);
            var newest = LogMethods.CreateLog("Service");
            Assert.EndsWith("ServiceLog.002", newest);

            LogMethods.AppendToLog(string.Empty, "service started");
            LogMethods.AppendToLog(newest, "service stopped");
            var lines = File.ReadAllLines(newest);
            Assert.EndsWith(" - service started", lines[0]);
            Assert.EndsWith(" - service stopped", lines[1]);
        }
    }
}
