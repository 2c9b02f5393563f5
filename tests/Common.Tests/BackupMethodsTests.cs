using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SqlServer;
using Xunit;

namespace Common.Tests
{
    public class BackupMethodsTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string ConnectionTo(int port)
        {
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog=ims;User ID=sa;Password=test;Encrypt=False;Connect Timeout=2", port);
        }

        private static string NewBackupFolder()
        {
            // A GUID-named folder per call means no test sees another test's backup files or those
            // of an earlier run.
            var folder = Path.Combine(Path.GetTempPath(), "CommonTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string[] FilesIn(string folder)
        {
            // Names are sorted ordinally so the expected arrays compare in a fixed order, whatever
            // order the directory listing gives.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Writes the settings given as name and value pairs, then lets BackupMethods read them with
        /// a new log, whose name it returns.
        /// </summary>
        private static string Configure(params string[] settings)
        {
            var editor = new SettingsEditor();
            editor.WriteSetting(Constants.ElementEnableBackup, "True");
            // Settings are read in pairs, name then value. EnableBackup is written first, so a
            // pair can override it, as the False pair in the first test does.
            for (var i = 0; i < settings.Length; i += 2)
                editor.WriteSetting(settings[i], settings[i + 1]);

            var logFileName = LogMethods.CreateLog("BackupTest");
            BackupMethods.SetBackupSettings(editor, logFileName);
            return logFileName;
        }

        [Fact]
        public void IsTimeToRunBackupAnswersFullInTheFirstMinuteOfAListedDay()
        {
            // Day names come from "dddd" for today and tomorrow. A full time 30 seconds in the
            // past puts now inside the first minute after it: at 14:05:10 the setting is 14:04:40.
            var today = DateTime.Now.ToString("dddd");
            var tomorrow = DateTime.Now.AddDays(1).ToString("dddd");
            Configure(Constants.ElementFullBackupDays, today, Constants.ElementDiffBackupDays, tomorrow,
                      Constants.ElementFullBackupTime, DateTime.Now.AddSeconds(-30).ToString("HH:mm:ss"));
            Assert.Equal(Constants.BackupToRun.Full, BackupMethods.IsTimeToRunBackup());

            // Only EnableBackup is rewritten here; with it False the same day and time give None.
            Configure(Constants.ElementEnableBackup, "False");
            Assert.Equal(Constants.BackupToRun.None, BackupMethods.IsTimeToRunBackup());

            // Configure sets EnableBackup to True again and moves the full day to tomorrow, so
            // today no longer matches.
            Configure(Constants.ElementFullBackupDays, tomorrow);
            Assert.Equal(Constants.BackupToRun.None, BackupMethods.IsTimeToRunBackup());
        }

        [Theory]
        [InlineData("Every 4 Hours", "11 15 19")]
        [InlineData("Every 2 Hours", "9 11 13 15 17 19")]
        [InlineData("Hourly", "8 9 10 11 12 13 14 15 16 17 18 19")]
        public void TheDifferentialScheduleFollowsDiffBackupInterval(string interval, string hours)
        {
            Configure(Constants.ElementDiffBackupInterval, interval);
            // The result is ignored; the call is made so the differential schedule is built before
            // the private static list is read.
            BackupMethods.IsTimeToRunBackup();

            var schedule = (List<TimeSpan>) typeof(BackupMethods).GetField("_diffBackupTimes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Each interval yields hours that end at 19: Every 4 Hours gives 11, 15, 19; Every 2
            // Hours gives 9 to 19 in steps of 2; Hourly gives 8 to 19.
            Assert.Equal(hours, string.Join(" ", schedule.Select(t => t.Hours)));
        }

        [Fact]
        public void ScheduledBackupsRotateAndPruneTheirFiles()
        {
            var port = FreePort();
            var folder = NewBackupFolder();
            var logFileName = Configure(Constants.ElementBackupPath, folder);
            using (new SqlServerStandIn(port))
            {
                // Two full runs and then three differential runs. Afterwards only one full file
                // remains, plus the current differential and a single _old, so older sets are
                // pruned rather than kept.
                foreach (var differential in new[] { false, false, true, true, true })
                    BackupMethods.BackupDatabaseFromService(differential, ConnectionTo(port), logFileName);
            }

            Assert.Equal(new[] { "ims_DIFF.bak", "ims_DIFF_old.bak", "ims_FULL.bak" }, FilesIn(folder));
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "ims_FULL.bak")), l => l.StartsWith("ims\tims_FULL\tFULL\t"));
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "ims_DIFF.bak")), l => l.StartsWith("ims\tims_DIFF\tDIFFERENTIAL\t"));
            Assert.DoesNotContain("Backup Failed", File.ReadAllText(logFileName));
        }

        [Fact]
        public void AManualBackupKeepsItsOwnNameAndMovesNoOtherFile()
        {
            var port = FreePort();
            var folder = NewBackupFolder();
            // An existing full file with known content must survive a manual backup unchanged.
            File.WriteAllText(Path.Combine(folder, "ims_FULL.bak"), "earlier");
            var logFileName = Configure(Constants.ElementBackupPath, folder);
            // The manual run writes ims_FULL_MANUAL.bak beside ims_FULL.bak instead of rotating
            // it.
            using (new SqlServerStandIn(port))
                Assert.True(BackupMethods.PerformDatabaseBackupProcedure(ConnectionTo(port), folder, false, true, logFileName));

            Assert.Equal(new[] { "ims_FULL.bak", "ims_FULL_MANUAL.bak" }, FilesIn(folder));
            Assert.Equal("earlier", File.ReadAllText(Path.Combine(folder, "ims_FULL.bak")));
            // With both flags true the name is ims_DIFF_MANUAL.bak.
            Assert.Equal("ims_DIFF_MANUAL.bak", BackupMethods.CreateBackupFileName(true, true));
        }

        [Fact]
        public void WithNoServerTheEarlierFilesAreRenamedBack()
        {
            var folder = NewBackupFolder();
            File.WriteAllText(Path.Combine(folder, "ims_DIFF.bak"), "newer");
            File.WriteAllText(Path.Combine(folder, "ims_DIFF_old.bak"), "older");
            // FreePort returns a port that nothing listens on, so the connection fails within the
            // two-second timeout.
            var noServer = ConnectionTo(FreePort());
            var logFileName = Configure(Constants.ElementBackupPath, folder);

            // Failure returns false, and both earlier files keep their content and count, so any
            // rename made before the backup is undone. The log records the failure message.
            Assert.False(BackupMethods.PerformDatabaseBackupProcedure(noServer, folder, true, false, logFileName));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(folder, "ims_DIFF.bak")));
            Assert.Equal("older", File.ReadAllText(Path.Combine(folder, "ims_DIFF_old.bak")));
            Assert.Equal(2, FilesIn(folder).Length);
            Assert.Contains("Failed Message - ", File.ReadAllText(logFileName));

            // BackupDatabaseFromDataServices takes its connection from settings rather than from a
            // parameter, so the unanswered one is stored first; failure comes back as the string
            // "Error".
            new SettingsEditor().WriteConnectionString(Constants.ElementSqlConnection, noServer);
            Configure(Constants.ElementBackupPath, folder);
            Assert.Equal("Error", BackupMethods.BackupDatabaseFromDataServices());
        }

        [Theory]
        [InlineData("ims_FULL.bak", "True", "False", true)]
        [InlineData("ims_FULL.bak", "False", "True", false)]
        [InlineData("ims_DIFF.bak", "False", "True", true)]
        public void AFailedCheckRaisesBackupFailedAndMailsWhenItsNotifySettingIsOn(string backupName, string notifyFull, string notifyDiff, bool mailed)
        {
            var logFileName = Configure(Constants.ElementBackupPath, NewBackupFolder(),
                                        Constants.ElementNotifyFullBackups, notifyFull, Constants.ElementNotifyDiffBackups, notifyDiff);
            var raised = 0;
            EventHandler onFailed = (sender, e) => raised++;
            // The event is static, so the handler is removed in finally; otherwise later tests
            // would keep incrementing this counter.
            BackupMethods.BackupFailed += onFailed;
            try
            {
                // The folder is new and empty, so no file named backupName exists there, and the
                // check returns false.
                Assert.False(BackupMethods.CheckForBackup(backupName, DateTime.Now, new SettingsEditor()));
            }
            finally
            {
                BackupMethods.BackupFailed -= onFailed;
            }

            Assert.Equal(1, raised);
            // OtherError in the log is taken as the sign that a mail was attempted, since the
            // MailBee stub refuses every send. The first two rows show that a FULL file follows
            // only the full notify flag; the third shows that a DIFF file follows the diff flag.
            Assert.Equal(mailed, File.ReadAllText(logFileName).Contains("OtherError"));
        }
    }
}
