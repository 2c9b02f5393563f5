/*
 * Sends a high-priority plain-text email through MailBee SMTP to report a failed backup. The
 * public Send sets the library license, configures server, content and priority on a fresh Smtp
 * object, then delegates to the private Send. That method attempts delivery and turns each caught
 * library exception into a TestSendResult code. A failure code is written to the log when a log
 * name is given and shown in a message box otherwise. Exceptions outside the MailBee hierarchy are
 * not caught and reach the caller.
 */
using System;
using System.Windows.Forms;
using MailBee.SmtpMail;
using System.Text;

namespace Common
{
    public static class EmailMethods
    {
        /// <summary>
        /// Sets the global license before the mailer is created, then reports whether delivery
        /// raised no mapped MailBee error.
        /// </summary>
        static public bool Send(bool full, DateTime? backupTime, SettingsEditor settingsEditor, string logFileName)
        {
            MailBee.Global.LicenseKey = @"YOUR_MAILBEE_LICENSE_KEY";
            var mailer = new MailBee.SmtpMail.Smtp();

            SetupServerInformation(mailer);
            SetupContentInformation(mailer, settingsEditor, backupTime, full);
            SetupOtherProperties(mailer);

            if (Send(mailer, logFileName))
                return true;

            return false;
        }

        static private bool Send(Smtp mailer, string logFileName)
        {
            // Stays 0 only when mailer.Send returns normally; the check at the end treats any
            // other value as failure.
            TestSendResult failureCode = 0;
            try
            {
                mailer.Send();
            }
            catch (MailBee.MailBeeInvalidArgumentException exception)
            {
                // Maps three argument error codes to specific results; any other code becomes
                // OtherError.
                switch (exception.ErrorCode)
                {
                    case 312: 
                        failureCode = TestSendResult.NoSmtpServersSpecified;
                        break;
                    case 314: 
                        failureCode = TestSendResult.NoSenderSpecified;
                        break;
                    case 403: 
                        failureCode = TestSendResult.BadSmtpCredentials;
                        break;
                    default: 
                        failureCode = TestSendResult.OtherError;
                        break;
                }
            }
            catch (MailBee.SmtpMail.MailBeeSmtpRefusedSenderException) 
            { 
                failureCode = TestSendResult.SenderAddressRefused; 
            } //e.g.bad sender address
            catch (MailBee.SmtpMail.MailBeeSmtpRefusedRecipientException) 
            { 
                failureCode = TestSendResult.RecipientAddressRefused; 
            } //e.g.bad recipient address
            catch (MailBee.SmtpMail.MailBeeSmtpNoAcceptedRecipientsException) 
            { 
                failureCode = TestSendResult.NoRecipientsAccepted; 
            } //bad addresses
            catch (MailBee.MailBeeLoginNoCredentialsException) 
            { 
                failureCode = TestSendResult.NoCredentials; 
            } //No SMTP username and password specified
            catch (MailBee.MailBeeLoginNoSupportedMethodsException) 
            { 
                failureCode = TestSendResult.NoSupportedMethods; 
            } //No supported authentication methods
            catch (MailBee.SmtpMail.MailBeeSmtpLoginBadMethodException) 
            { 
                failureCode = TestSendResult.BadLoginMethod; 
            } //e.g. SMTP server doesn't support CRAM-MD5
            catch (MailBee.SmtpMail.MailBeeSmtpLoginBadCredentialsException) 
            { 
                failureCode = TestSendResult.BadSmtpCredentials; 
            } //SMTP authentication failed
            catch (MailBee.Pop3Mail.MailBeePop3LoginBadCredentialsException) 
            { 
                failureCode = TestSendResult.BadSmtpCredentials; 
            } //POP authentication failed
            catch (MailBee.SmtpMail.MailBeeSmtpNegativeResponseException) 
            { 
                failureCode = TestSendResult.BadSmtpResponse; 
            } //SMTP issues e.g. max.recipients limit exceeded
            catch (MailBee.Pop3Mail.MailBeePop3NegativeResponseException) 
            { 
                failureCode = TestSendResult.BadPOPResponse; 
            } //POP issues e.g. maildrop locked
            catch (MailBee.DnsMX.MailBeeDnsNameErrorException) 
            { 
                failureCode = TestSendResult.RecipientDomainNotFound; 
            } //MX lookup resulted in a non-existent domain name response (NXDOMAIN)
            catch (MailBee.DnsMX.MailBeeDnsProtocolException) 
            { 
                failureCode = TestSendResult.DNSLookupFailed; 
            } //MX lookup resulted in various DNS errors
            catch (MailBee.MailBeeConnectionException exception)  // HostUnavailable
            {
                // A connection failure is classified by the protocol that failed, with unlisted
                // protocols mapped to OtherError.
                switch (exception.Protocol)
                {
                    case MailBee.TopLevelProtocolType.Smtp:
                        failureCode = TestSendResult.SMTPServerUnavailable; 
                        break;
                    case MailBee.TopLevelProtocolType.Dns: 
                        failureCode = TestSendResult.DNSServerUnavailable; 
                        break;
                    case MailBee.TopLevelProtocolType.Pop3: 
                        failureCode = TestSendResult.MailServerUnavailable; 
                        break;
                    default: 
                        failureCode = TestSendResult.OtherError; 
                        break;
                }
            }
            catch (MailBee.MailBeeGetRemoteHostNameException exception) // HostNameRequestFailed
            {
                // A host name lookup failure is classified the same way, by SMTP or POP3.
                switch (exception.HostProtocol)
                {
                    case MailBee.TopLevelProtocolType.Smtp: 
                        failureCode = TestSendResult.SMTPHostNameRequestFailed; 
                        break;
                    case MailBee.TopLevelProtocolType.Pop3: 
                        failureCode = TestSendResult.POPHostNameRequestFailed; 
                        break;
                    default: 
                        failureCode = TestSendResult.OtherError; 
                        break;
                }
            }
            catch (MailBee.MailBeeException) 
            { 
                failureCode = TestSendResult.OtherError; 
            }            

            if (failureCode != 0)
            {
                // With no log name the code is shown in a message box, which needs an interactive
                // session to be seen.
                if (!string.IsNullOrEmpty(logFileName))
                    LogMethods.AppendToLog(logFileName, failureCode.ToString());                                    
                else
                    MessageBox.Show(failureCode.ToString());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends through one server on port 25, upgrading to TLS with STARTTLS and using the best
        /// authentication method the server offers.
        /// </summary>
        static private void SetupServerInformation(Smtp mailer)
        {
            var server       = new SmtpServer();
            server.Name      = "mail.backupnotify.example";
            server.Port      = 25;
            server.AccountName = "YOUR_SMTP_ACCOUNT";
            server.Password  = "YOUR_SMTP_PASSWORD";
            server.SslMode   = MailBee.Security.SslStartupMode.UseStartTls;
            server.AuthMethods = MailBee.AuthenticationMethods.BestAvailable;
            mailer.SmtpServers.Add(server);
        }

        static private void SetupContentInformation(Smtp mailer, SettingsEditor settingsEditor, DateTime? backupTime, bool full)
        {
            mailer.From.AsString      = @"backup-sender@backupnotify.example";
            // The recipient comes from the NotifyBackupFailureEmailAddress setting, with the
            // default shown used as the fallback.
            mailer.To.AsString        = settingsEditor.ReadSetting(Constants.ElementNotifyBackupFailEmailAddress, @"support@backupnotify.example");
            mailer.Subject            = "IMS4 Backups Failed";
            mailer.ReplyTo.AsString   = @"support@backupnotify.example";

            var messageBody           = new StringBuilder();
            // ToLongDateString includes only the date, so the message names the day but not the
            // time the backup started.
            var backupTimeString      = backupTime.HasValue ? string.Format(" started at {0}", backupTime.Value.ToLongDateString()) : string.Empty;

            messageBody.AppendLine(string.Format("Your {0} backup{1} failed to create a backup. Please contact Telnenia tech support at (555)555-0100 for assistance.",
                                                 (full) ? "Full" : "Differential", backupTimeString));

            messageBody.AppendLine();
            messageBody.AppendLine("----------");
            messageBody.AppendLine();

            // Identifies the site from settings; the agency name falls back to "Unavailable",
            // while server and instance fall back to the empty default.
            messageBody.AppendLine("Agency Name: " + settingsEditor.ReadSetting(Constants.ElementAgencyName, "Unavailable"));
            messageBody.AppendLine("Server Name: " + settingsEditor.ReadSetting(Constants.ElementComputerName, ""));
            messageBody.AppendLine("Database Instance: " + settingsEditor.ReadSetting(Constants.ElementSqlInstance, ""));

            mailer.BodyPlainText = messageBody.ToString();
        }

        static private void SetupOtherProperties(Smtp mailer)
        {
            mailer.Message.Priority = MailBee.Mime.MailPriority.High;
        }
    }
}
