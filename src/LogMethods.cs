/*
 * Manages numbered log files in a "<name> Logs" folder beside the executing assembly. CreateLog
 * finds the newest matching file by creation time and creates an empty file with the next
 * three-digit extension, starting at .001 and wrapping after .999. AppendToLog writes timestamped
 * lines and, given no file name, falls back to the newest service log found by ReturnLogFileName.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Common
{
    public static class LogMethods
    {        
        static public string CreateLog(string logName)
        {            
            var logPath              = string.Empty;
            var logFileNameNoExtension = logName + "Log";

            // CodeBase is a file URI; LocalPath turns it into a path, and the parent of that path
            // is the assembly's folder.
            var assemblyPath         = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            var parent               = new DirectoryInfo(assemblyPath).Parent;
            var dirInfo              = new DirectoryInfo(parent.FullName + string.Format(@"\{0} Logs", logName));

            if (!dirInfo.Exists)            
                dirInfo.Create();            

            // Picks the newest file by creation time whose name contains, e.g., "ServiceLog".
            var recentlyCreatedFile = dirInfo.GetFiles()
                                                .Where(f => f.Name.Contains(logFileNameNoExtension))
                                                .OrderByDescending(f => f.CreationTime)
                                                .FirstOrDefault();

            if (recentlyCreatedFile != null)
            {
                // Increment examples: "001" becomes "002", "009" becomes "010", "010" becomes
                // "011", "099" becomes "100", and "999" wraps to "001".
                var extension = recentlyCreatedFile.Name.Split('.')[1];

                if (extension.StartsWith("00"))
                {
                    var lastDigit = Convert.ToInt16(extension.Last().ToString());
                    lastDigit++;

                    extension = lastDigit > 9 ? "0" + lastDigit : "00" + lastDigit;
                }
                else if (extension.StartsWith("0"))
                {
                    var middleAndLastDigit = Convert.ToInt16(extension.Substring(1, 2));
                    middleAndLastDigit++;

                    extension = middleAndLastDigit > 99 ? middleAndLastDigit.ToString() : "0" + middleAndLastDigit;
                }
                else
                {
                    var last3Digits = Convert.ToInt16(extension);
                    last3Digits++;

                    extension       = last3Digits > 999 ? "001" : last3Digits.ToString();
                }

                logPath = string.Format("{0}\\{1}.{2}", dirInfo.FullName, logFileNameNoExtension, extension);
            }
            else            
                logPath = string.Format("{0}\\{1}.001", dirInfo.FullName, logFileNameNoExtension);            

            // Creates an empty file right away and stamps its creation time, which an overwritten
            // file would otherwise keep, so that the next call sees it as the latest.
            File.Create(logPath).Dispose();
            File.SetCreationTime(logPath, DateTime.Now);
            return logPath;
        }

        /// <summary>
        /// Each line is prefixed with the current time. An empty name falls back to the newest
        /// service log, a name that is still empty drops the text, and write errors are ignored.
        /// </summary>
        public static void AppendToLog(string logFileName, string logText)
        {            
            if (string.IsNullOrEmpty(logFileName))            
                logFileName = ReturnLogFileName(string.Empty, string.Empty);
            
            if (string.IsNullOrEmpty(logFileName))            
                return;            

            StreamWriter sw = null;
            try
            {                
                sw = File.AppendText(logFileName);                
                sw.WriteLine(string.Format("{0} - {1}", DateTime.Now.ToString(), logText));
            }
            catch (Exception)
            {
                
            }            
            finally
            {
                if (sw != null)                
                    sw.Close();                
            }
        }

        /// <summary>
        /// If the Service Logs folder is missing, it creates that folder with a first .001 log and
        /// returns its path. Otherwise it returns the newest ServiceLog file, or an empty string
        /// when there is none.
        /// </summary>
        static public string ReturnLogFileName(string path, string name)
        {
            var logFileNameNoExtension = "ServiceLog";
            var assemblyPath           = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            var parent                 = new DirectoryInfo(assemblyPath).Parent;
            var serviceLogDirectory    = new DirectoryInfo(parent.FullName + string.Format(@"\{0} Logs", "Service"));

            if (!serviceLogDirectory.Exists)
                return CreateLog("Service");

            var recentlyCreatedFile = serviceLogDirectory.GetFiles()
                                                          .Where(f => f.Name.Contains(logFileNameNoExtension))
                                                          .OrderByDescending(f => f.CreationTime)
                                                          .FirstOrDefault();

            return recentlyCreatedFile != null ? recentlyCreatedFile.FullName : string.Empty;
        }
    }
}
