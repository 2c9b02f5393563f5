using System;
using System.IO;
using Common;

namespace Example
{
    /// <summary>
    /// Does the caller's part of a scheduled backup, as the service that uses Common would:
    /// `Example.exe full` or `Example.exe diff`, against the server that App.config names.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var logFileName    = LogMethods.CreateLog("Backup");
            var settingsEditor = new SettingsEditor();
            BackupMethods.SetBackupSettings(settingsEditor, logFileName);
            Console.WriteLine("Backup due now: " + BackupMethods.IsTimeToRunBackup());

            var differential = args.Length > 0 && args[0] == "diff";
            BackupMethods.BackupDatabaseFromService(differential, settingsEditor.ReadConnectionString(Constants.ElementSqlConnection), logFileName);

            Console.WriteLine("Log " + logFileName + ":");
            Console.Write(File.ReadAllText(logFileName));
            Console.WriteLine("Files in " + BackupMethods.BackupPath + ":");
            foreach (var file in Directory.GetFiles(BackupMethods.BackupPath))
                Console.WriteLine("  " + Path.GetFileName(file));
        }
    }
}
