/*
 * Schedules and runs SQL Server backups of the ims database to disk and rotates the resulting .bak
 * files under fixed names. SetBackupSettings must run first, because it loads the path, schedule,
 * enable and notify flags, connection string and SettingsEditor into static fields that every
 * other method reads. A caller polls IsTimeToRunBackup for Full, Diff or None, then starts a run
 * through BackupDatabaseFromService or BackupDatabaseFromDataServices, which both go through
 * PerformDatabaseBackupProcedure. That procedure renames the previous file, runs BACKUP DATABASE,
 * prunes or un-renames files, and confirms the result with CheckForBackup, which raises
 * BackupFailed and may send an email. The static _bakFiles list is scratch space that the file
 * steps fill and clear in turn.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public static class BackupMethods
    {
        /// <summary>
        /// Raised by CheckForBackup with a null sender whenever the expected file is missing or
        /// older than the run's start time.
        /// </summary>
        static public event EventHandler BackupFailed;

        /// <summary>
        /// Rotation names. A scheduled full backup writes ims_FULL.bak after the previous one moves
        /// to full_Delete.bak. A differential writes ims_DIFF.bak after the previous one moves to
        /// ims_DIFF_old.bak and the one before that moves to diff_Delete.bak.
        /// </summary>
        private const string _fullBackupName       = "ims_FULL.bak";
        private const string _fullOldBackupName    = "full_Delete.bak";
        private const string _diffOldBackupName    = "ims_DIFF_old.bak";
        private const string _diffNewBackupName    = "ims_DIFF.bak";
        private const string _diffToBeDeleted      = "diff_Delete.bak";

        /// <summary>
        /// The interval text last used to build _diffBackupTimes; the table is rebuilt only when
        /// the setting read on a poll differs from this.
        /// </summary>
        private static string _intervalForDiffBackups  = string.Empty;
        private static string _daysForDiffBackups      = string.Empty;
        private static string _daysForFull             = string.Empty;
        /// <summary>
        /// Shared scratch list of FileInfo objects, filled by directory scans in DeleteOldBackups
        /// and the rename helpers.
        /// </summary>
        static private List<FileInfo> _bakFiles = null;
        private static string _timeForFullBackup  = string.Empty;
        /// <summary>
        /// Times of day, after 07:00 and up to 19:00, at which a differential backup is due.
        /// </summary>
        static private List<TimeSpan> _diffBackupTimes = new List<TimeSpan>();  //hours
        static private string _logFileName = string.Empty;
        /// <summary>
        /// Parsed with Convert.ToBoolean on each use, so it must hold "True" or "False" in any
        /// casing; any other text throws FormatException.
        /// </summary>
        static private string _checkToRunBackup = string.Empty;
        static private string _backupPath = string.Empty;
        static private string _notifyFullBackups = string.Empty;
        static private string _notifyDiffBackups = string.Empty;
        static private string _connectionString = string.Empty;
        static private SettingsEditor _settingsEditor;

        static public string BackupPath { get { return _backupPath; } }
        static public string CheckToRunBackup { get { return _checkToRunBackup; } }

        /// <summary>
        /// Must be called before polling or backing up; each ReadSetting call passes the default
        /// shown beside it, e.g. a full backup at 19:00:00 on Saturday.
        /// </summary>
        static public void SetBackupSettings(SettingsEditor settingsEditor, string logFileName)
        {
            _settingsEditor         = settingsEditor;
            _logFileName            = logFileName;

            _backupPath             = settingsEditor.ReadSetting(Constants.ElementBackupPath, "");
            _timeForFullBackup      = settingsEditor.ReadSetting(Constants.ElementFullBackupTime, "19:00:00");
            _daysForFull            = settingsEditor.ReadSetting(Constants.ElementFullBackupDays, "Saturday");
            _checkToRunBackup       = settingsEditor.ReadSetting(Constants.ElementEnableBackup,   "True");
            _daysForDiffBackups     = settingsEditor.ReadSetting(Constants.ElementDiffBackupDays, "Monday;Tuesday;Wednesday;Thursday;Friday");
            _notifyDiffBackups      = settingsEditor.ReadSetting(Constants.ElementNotifyDiffBackups, "False");
            _notifyFullBackups      = settingsEditor.ReadSetting(Constants.ElementNotifyFullBackups, "True");
            _connectionString       = settingsEditor.ReadConnectionString(Constants.ElementSqlConnection);

            _bakFiles               = new List<FileInfo>();
        }

        /// <summary>
        /// Re-reads the interval on every poll so a changed setting takes effect without a restart;
        /// a full backup wins when both windows match in the same minute.
        /// </summary>
        static public Constants.BackupToRun IsTimeToRunBackup()
        {
            if (!Convert.ToBoolean(_checkToRunBackup))            
                return Constants.BackupToRun.None;            

            GenerateDiffBackupTimes(_settingsEditor);

            if (IsTimeForFullBackup()) 
                return Constants.BackupToRun.Full;            
            else if (IsTimeForDiffBackup()) 
                return Constants.BackupToRun.Diff;            

            return Constants.BackupToRun.None;
        }

        static private bool IsTimeForFullBackup()
        {
            if (!IsTodayInTheList(_daysForFull))
                return false;            

            // Seconds elapsed since today's configured time, truncated to int. With 19:00:00, a
            // poll at 19:00:30 gives 30 and fires, 19:00:00.4 gives 0 and does not, and 18:59:50
            // gives -10. The window is 1 to 60 seconds, so polls must come at least once a minute,
            // and two polls in one window both return true.
            var timePart = (int)(DateTime.Now.TimeOfDay.Subtract(Convert.ToDateTime(_timeForFullBackup).TimeOfDay)).TotalSeconds;
            return timePart <= 60 && timePart > 0;            
        }

        static private bool IsTimeForDiffBackup()
        {
            if (!IsTodayInTheList(_daysForDiffBackups))
                return false;            

            foreach (var backupTime in _diffBackupTimes)
            {
                // Same 1 to 60 second window as the full backup, tested against each scheduled
                // time in turn.
                var timePart = (int)(DateTime.Now.TimeOfDay.Subtract(backupTime)).TotalSeconds;
                if (timePart <= 60 && timePart > 0)
                    return true;                
            }

            return false;
        }

        static public bool IsTodayInTheList(string days)
        {
            if (string.IsNullOrEmpty(days))            
                return false;            

            // The day name is formatted in the current culture and matched by substring, so
            // "Monday;Tuesday" matches on Monday only if the culture also writes it as "Monday".
            var today = DateTime.Now.ToString("dddd");
            return days.Contains(today);
        }

        static private void GenerateDiffBackupTimes(SettingsEditor settingsEditor)
        {            
            // Known values are every 2, 4 or 6 hours; any other text falls to the default branch
            // and gives hourly backups.
            var interval = settingsEditor.ReadSetting(Constants.ElementDiffBackupInterval, "Every 2 Hours");
            if (interval != _intervalForDiffBackups)
            {
                _intervalForDiffBackups = interval;
                _diffBackupTimes.Clear();

                var sevenAm = new TimeSpan(0, 7, 0, 0);
                var sevenPM = new TimeSpan(0, 19, 0, 0);
                var intervalToIncrement = 1;

                switch (_intervalForDiffBackups) {
                    case "Every 2 Hours":
                        intervalToIncrement = 2;
                        break;
                    case "Every 4 Hours":
                        intervalToIncrement = 4;
                        break;
                    case "Every 6 Hours":
                        intervalToIncrement = 6;
                        break;
                    default:
                        intervalToIncrement = 1;
                        break;
                }

                // The loop starts at 07:00, but the check below skips that first time. Every 2
                // hours gives 09, 11, 13, 15, 17 and 19; every 4 gives 11, 15 and 19; every 6
                // gives 13 and 19; hourly gives 08 through 19.
                for (var currentTime = sevenAm; currentTime <= sevenPM; currentTime = currentTime.Add(new TimeSpan(0, intervalToIncrement, 0, 0)))
                {
                    if (currentTime > sevenAm && currentTime <= sevenPM)
                        _diffBackupTimes.Add(currentTime);                    
                }
            }
        }

        /// <summary>
        /// Uses the caller's connection string and log, but the backup path from settings. The
        /// procedure's true/false result is ignored here, and exceptions are only logged.
        /// </summary>
        static public void BackupDatabaseFromService(bool differential, string connectionString, string logFileName)
        {
            try
            {
                LogMethods.AppendToLog(logFileName, "Starting backup - " + DateTime.Now.ToString());
                PerformDatabaseBackupProcedure(connectionString, _backupPath, differential, false, logFileName);
            }
            catch (Exception ex)
            {               
                LogMethods.AppendToLog(logFileName, "Backup Failed. Error: " + ex.Message);                
            }
        }

        /// <summary>
        /// Always runs a scheduled differential with the stored settings and reports the outcome as
        /// the text "Error" or "Success".
        /// </summary>
        static public string BackupDatabaseFromDataServices()
        {
            if (!PerformDatabaseBackupProcedure(_connectionString, _backupPath, true, false, _logFileName))
                return "Error";

            return "Success";            
        }

        /// <summary>
        /// Captures the start time before the backup so CheckForBackup can reject a file this run
        /// did not write. Manual runs skip pruning, and failure notification uses the stored
        /// _settingsEditor.
        /// </summary>
        static public bool PerformDatabaseBackupProcedure(string connectionString, string backupPath, bool differential, bool manual, string logFileName)
        {
            if (_bakFiles == null)            
                _bakFiles = new List<FileInfo>();            

            _bakFiles.Clear();

            var originalStartTime  = DateTime.Now;
            var backupName         = BackupDatabase(connectionString, backupPath, differential, manual, logFileName);

            if (!manual)
                DeleteOldBackups(backupPath, backupName);

            return CheckForBackup(backupName, originalStartTime, _settingsEditor);
        }

        /// <summary>
        /// Rotates the old file before writing, because NOINIT appends to an existing backup file.
        /// Manual runs are not rotated, so repeated manual backups of one kind append to the same
        /// _MANUAL file.
        /// </summary>
        static private string BackupDatabase(string connectionString, string backupPath, bool differential, bool manual, string logFileName)
        {
            var backupName = CreateBackupFileName(differential, manual);

            if (!Directory.Exists(backupPath))            
                Directory.CreateDirectory(backupPath);            

            if (!manual)
            {
                if (differential)                
                    RenameOldDiffBackups(backupPath, false);                
                else
                    RenameOldFullBackups(backupPath, false);
            }

            var conn            = new SqlConnection();
            var cmd             = new SqlCommand();
            var formatDifOption = differential ? " DIFFERENTIAL," : string.Empty;

            if (!string.IsNullOrEmpty(logFileName))
            {
                LogMethods.AppendToLog(logFileName, "Backup Path - " + backupPath);
                LogMethods.AppendToLog(logFileName, "Backup FileName - " + backupName);
            }

            try
            {
                conn.ConnectionString = connectionString;
                cmd.Connection        = conn;
                // Only the DIFFERENTIAL option is formatted into the text, e.g. "WITH
                // DIFFERENTIAL, NOFORMAT, ..."; the disk path and set name go in as parameters,
                // with the set name being the file name without .bak.
                cmd.CommandText = string.Format("BACKUP DATABASE ims TO DISK = @disk WITH {0} NOFORMAT, NOINIT, NAME = @name, SKIP, NOREWIND, NOUNLOAD, STATS = 10", 
                                                formatDifOption);
                cmd.Parameters.AddWithValue("@disk", backupPath + "\\" + backupName);
                cmd.Parameters.AddWithValue("@name", backupName.Replace(".bak", ""));

                // Zero disables the ADO.NET command timeout, so a long backup is not cut off.
                cmd.CommandTimeout = 0;

                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Errors are only logged and the name is still returned, so a failure surfaces
                // later when CheckForBackup finds no fresh file.
                if (!string.IsNullOrEmpty(logFileName))
                {
                    LogMethods.AppendToLog(logFileName, "Backup Failed.");
                    LogMethods.AppendToLog(logFileName, "Failed Message - " + ex.Message);
                }
            }
            finally
            {
                conn.Close();
            }

            return backupName;
        }

        /// <summary>
        /// If the new file is absent, it calls the rename helper in backToOriginal mode and deletes
        /// nothing. Otherwise it deletes every non-MANUAL .bak whose name contains full or diff in
        /// any case, except the current file and the protected rotation names. After a full backup,
        /// for example, full_Delete.bak and diff_Delete.bak are removed while ims_FULL.bak,
        /// ims_DIFF.bak and ims_DIFF_old.bak stay.
        /// </summary>
        static private void DeleteOldBackups(string backupPath, string currentBackupName)
        {
            if (_bakFiles.Count > 0)            
                _bakFiles.Clear();            

            foreach (var file in Directory.GetFiles(backupPath))
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Extension == ".bak")                
                    _bakFiles.Add(fileInfo);                
            }

            if (!_bakFiles.Any(f => f.Name == currentBackupName))
            {
                if (currentBackupName.ToLower().Contains("diff"))                
                    RenameOldDiffBackups(backupPath, true);                
                else                
                    RenameOldFullBackups(backupPath, true);                
                
                return;
            }

            _bakFiles = _bakFiles.Where(b => !b.Name.Contains("MANUAL") &&
                                              (b.Name.ToLower().Contains("full") || b.Name.ToLower().Contains("diff"))).ToList();

            for (var i = 0; i < _bakFiles.Count; i++)
            {
                if (   _bakFiles[i].Name != currentBackupName 
                    && !_bakFiles[i].Name.Contains(_diffNewBackupName)
                    && !_bakFiles[i].Name.Contains(_diffOldBackupName) 
                    && !_bakFiles[i].Name.Contains(_fullBackupName))                
                    _bakFiles[i].Delete();                
            }

            _bakFiles.Clear();
        }

        /// <summary>
        /// Examples: a non-manual full backup gives "ims_FULL.bak", and a manual differential gives
        /// "ims_DIFF_MANUAL.bak".
        /// </summary>
        static public string CreateBackupFileName(bool differential, bool manual)
        {
            var backupFileName = differential ? _diffNewBackupName : _fullBackupName;
            var manualString   = manual ? "_MANUAL" : string.Empty;

            return string.Format("{0}{1}.bak", backupFileName.Replace(".bak", ""), manualString);
        }

        /// <summary>
        /// The scan matches "DIFF" case-sensitively, appends to whatever _bakFiles already holds,
        /// and runs only once, so later checks reflect the folder before any move. In forward mode,
        /// ims_DIFF_old.bak moves to diff_Delete.bak first and then ims_DIFF.bak moves to
        /// ims_DIFF_old.bak. This order matters because File.Move throws when the target exists.
        /// </summary>
        static private void RenameOldDiffBackups(string backupPath, bool backToOriginal)
        {               
            foreach (var file in Directory.GetFiles(backupPath))
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Extension == ".bak" && fileInfo.Name.Contains("DIFF"))                
                    _bakFiles.Add(fileInfo);                
            }

            if (_bakFiles.Any(f => f.Name.Contains(_diffOldBackupName)))
            {
                if (backToOriginal)
                    File.Move(backupPath + "\\" + _diffOldBackupName, backupPath + "\\" + _diffNewBackupName);
                else
                    File.Move(backupPath + "\\" + _diffOldBackupName, backupPath + "\\" + _diffToBeDeleted);
            }            

            if (_bakFiles.Any(f => f.Name.Contains(_diffToBeDeleted)) && backToOriginal)            
                File.Move(backupPath + "\\" + _diffToBeDeleted, backupPath + "\\" + _diffOldBackupName);            
            
            if (_bakFiles.Any(f => f.Name.Contains(_diffNewBackupName)))
                File.Move(backupPath + "\\" + _diffNewBackupName, backupPath + "\\" + _diffOldBackupName);                            

            _bakFiles.Clear();
        }

        /// <summary>
        /// In forward mode ims_FULL.bak becomes full_Delete.bak, which frees the name for the new
        /// full backup; File.Move throws if full_Delete.bak is still present.
        /// </summary>
        static private void RenameOldFullBackups(string backupPath, bool backToOriginal)
        {
            foreach (var file in Directory.GetFiles(backupPath))
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Extension == ".bak" && fileInfo.Name.Contains("FULL"))                
                    _bakFiles.Add(fileInfo);                
            }

            if (_bakFiles.Any(f => f.Name.Contains(_fullOldBackupName)) && backToOriginal)            
                File.Move(backupPath + "\\" + _fullOldBackupName, backupPath + "\\" + _fullBackupName);                
            
            if (_bakFiles.Any(f => f.Name.Contains(_fullBackupName)))            
                File.Move(backupPath + "\\" + _fullBackupName, backupPath + "\\" + _fullOldBackupName);            
        }

        /// <summary>
        /// Returns only the current scheduled names and any file whose name contains "manual" in
        /// any case. When backups are disabled the list is empty, so CheckForBackup reports any
        /// name as failed.
        /// </summary>
        static private List<FileInfo> GetListOfBackupFiles()
        {
            var backupFiles = new List<FileInfo>();
            if (Convert.ToBoolean(_checkToRunBackup))
            {
                foreach (var file in Directory.GetFiles(_backupPath))
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.Name == _fullBackupName || fileInfo.Name == _diffNewBackupName || fileInfo.Name.ToLower().Contains("manual"))                    
                        backupFiles.Add(fileInfo);                    
                }
            }

            return backupFiles;
        }

        /// <summary>
        /// Succeeds only if a file with exactly this name exists and was written at or after
        /// backupDateTime, with a null time skipping the age test. For a run started at 19:00:05, a
        /// file last written at 18:59 counts as a failure.
        /// </summary>
        static public bool CheckForBackup(string backupName, DateTime? backupDateTime, SettingsEditor settingsEditor)
        {
            FileInfo backupFileInfo = null;
            foreach (var file in GetListOfBackupFiles())
            {
                if (file.Name == backupName)
                    backupFileInfo = file;                
            }

            if (backupFileInfo != null)
            {
                if (!backupDateTime.HasValue || backupFileInfo.LastWriteTime >= backupDateTime)
                    return true;
            }

            BackupFailed?.Invoke(null, EventArgs.Empty);
            NotifyFailedBackup(backupName, backupDateTime, settingsEditor);
            return false;
        }

        /// <summary>
        /// Emails only when the flag for the kind named in the file is "True". For example,
        /// ims_DIFF_MANUAL.bak with NotifyDifferentialBackups set to False sends nothing.
        /// </summary>
        static private void NotifyFailedBackup(string backupName, DateTime? backupDateTime, SettingsEditor settingsEditor)
        {
            if ( (Convert.ToBoolean(_notifyFullBackups) &&  backupName.ToLower().Contains("full")) || 
                (Convert.ToBoolean(_notifyDiffBackups) &&  backupName.ToLower().Contains("diff")))
                EmailMethods.Send(backupName.ToLower().Contains("full"), backupDateTime, settingsEditor, _logFileName);            
        }
    }
}
