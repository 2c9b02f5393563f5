/*
 * Holds shared string keys for filters, settings elements and services, the BackupToRun enum,
 * callback and message delegates, and a serializable filter pair. A static constructor fixes the
 * paths of DataServices.dll and Proxies.dll under the executable's folder once, before any member
 * is used.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Common
{
   public static class Constants
    {
        /// <summary>
        /// Both paths are assigned only in the static constructor; ChannelFactory tests whether
        /// ProxiesPath exists to pick proxy or direct services.
        /// </summary>
        static public string DataServicesPath { get; private set; }
        static public string ProxiesPath { get; private set; }

        //CALLBACK 
        public delegate void RefreshCallbackDelegate(Object value=null);

        //FILTER
        public const string FilterDays            = "Days";
        /// <summary>
        /// Filter keys compared as exact text, so a renamed value no longer matches one stored
        /// elsewhere.
        /// </summary>
        public const string FilterCsr             = "CSR";
        public const string FilterProducer        = "Producer";
        public const string FilterCustomerType    = "CustomerType";
        public const string FilterUser            = "User";
        public const string FilterRead            = "Read";
        public const string FilterLob             = "LOB";
        public const string FilterCarrier         = "Carrier";
        public const string FilterCustomerLine    = "CustomerLine";
        public const string FilterAgency          = "Agency";
        public const string FilterExDateStatus    = "ExDateStatus";
        public const string FilterExDateActive    = "ExDateActive";

        //MESSAGE
        static public bool AllowInvoke { get; set; }
        /// <summary>
        /// includeSelf defaults to false when the caller omits it.
        /// </summary>
        public delegate void SendMessageDelegate(String sectionCode, object detail, Guid areaUID, Boolean includeSelf = false);

        /// <summary>
        /// Returned by BackupMethods.IsTimeToRunBackup; None means backups are disabled or no time
        /// window matched.
        /// </summary>
        public enum BackupToRun { Full, Diff, None };

        //Settings
        public const string ServiceFileName          = "IMSServiceHost.exe";
        public const string EntryPointServiceName    = "EntryPointService";

        /// <summary>
        /// Setting names passed to SettingsEditor.ReadSetting; BackupMethods reads the backup ones,
        /// and EmailMethods reads the notify address, agency, computer and SQL instance.
        /// </summary>
        public const string ElementStartTime             = "StartTime";
        public const string ElementInstanceName          = "InstanceName";
        public const string ElementServiceName           = "ServiceName";
        public const string ElementSqlInstance           = "SQLInstance";
        public const string ElementImsEntities           = "IMSEntities";
        public const string ElementReportEntities        = "ReportEntities";
        public const string ElementComputerName          = "ComputerName";
        public const string ElementBackupPath            = "BackupPath";
        /// <summary>
        /// Holds text that BackupMethods parses with Convert.ToBoolean, so it must be "True" or
        /// "False".
        /// </summary>
        public const string ElementEnableBackup          = "BackupDB";
        public const string ElementFullBackupDays        = "FullBackupDays";
        public const string ElementDiffBackupDays        = "DiffBackupDays";
        public const string ElementFullBackupTime        = "FullBackupTime";
        /// <summary>
        /// BackupMethods recognizes "Every 2 Hours", "Every 4 Hours" and "Every 6 Hours"; any other
        /// value means hourly.
        /// </summary>
        public const string ElementDiffBackupInterval    = "DiffBackupInterval";
        public const string ElementEnableReindex         = "EnableReindex";
        public const string ElementNotifyDiffBackups     = "NotifyDifferentialBackups";
        public const string ElementNotifyFullBackups     = "NotifyFullBackups";
        public const string ElementNotifyBackupFailEmailAddress = "NotifyBackupFailureEmailAddress";
        public const string ElementAgencyName            = "AgencyName";
        public const string ElementOnSupport             = "OnSupport";
        /// <summary>
        /// Read through ReadConnectionString rather than ReadSetting.
        /// </summary>
        public const string ElementSqlConnection         = "SQLConnection";
        public const string ElementData247Address        = "Data247Address";

        /// <summary>
        /// Full type names including the namespace, unlike the short names in ServiceNames.
        /// </summary>
        public const string ThinDataServiceName          = "DataServices.ThinDataService";
        public const string ThickDataServiceName         = "DataServices.ThickDataService";
        public const string ReportingServiceName         = "DataServices.ReportingService";

        //Validation        
        public const string ValidateServiceName          = "Please enter a name for the service.";
        public const string NoConnectionInfo             = "No connection info exists at this time.";

        /// <summary>
        /// Short names that ChannelFactory.CreateServiceInstance formats into proxy or DataServices
        /// type names.
        /// </summary>
        public static class ServiceNames
        {
            public const string ThinService         = "ThinDataService";
            public const string ThickService        = "ThickDataService";
            public const string ReportingService    = "ReportingService";
            public const string MessagingService    = "MessagingService";            
        }

        /// <summary>
        /// Application.StartupPath is the folder of the running executable.
        /// </summary>
        static Constants()
        {
            DataServicesPath = Path.Combine(Application.StartupPath, "DataServices.dll");
            ProxiesPath      = Path.Combine(Application.StartupPath, "Proxies.dll");
        }
    }

    /// <summary>
    /// For serialization to succeed, the object stored in FilterValue must itself be serializable.
    /// </summary>
    [Serializable]
    public class DashboardFilter
    {
        public string FilterName;
        public Object FilterValue;
    }    
}
