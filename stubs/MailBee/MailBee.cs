// Stand-in for the MailBee.NET SMTP component, which is sold with a licence key and which no
// registry here serves. It holds only the members that Common's EmailMethods uses. It can verify
// no licence key, so Smtp.Send() refuses every message; it sends and fakes nothing.
using System;
using System.Collections.Generic;

namespace MailBee
{
    public static class Global
    {
        public static string LicenseKey { get; set; }
    }

    public enum AuthenticationMethods { BestAvailable }

    public enum TopLevelProtocolType { Smtp, Dns, Pop3 }

    public class MailBeeException : Exception
    {
        public MailBeeException(string message) : base(message) { }
    }

    public class MailBeeInvalidArgumentException : MailBeeException
    {
        public MailBeeInvalidArgumentException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; private set; }
    }

    public class MailBeeLoginNoCredentialsException : MailBeeException
    {
        public MailBeeLoginNoCredentialsException(string message) : base(message) { }
    }

    public class MailBeeLoginNoSupportedMethodsException : MailBeeException
    {
        public MailBeeLoginNoSupportedMethodsException(string message) : base(message) { }
    }

    public class MailBeeConnectionException : MailBeeException
    {
        public MailBeeConnectionException(string message, TopLevelProtocolType protocol) : base(message) { Protocol = protocol; }
        public TopLevelProtocolType Protocol { get; private set; }
    }

    public class MailBeeGetRemoteHostNameException : MailBeeException
    {
        public MailBeeGetRemoteHostNameException(string message, TopLevelProtocolType hostProtocol) : base(message) { HostProtocol = hostProtocol; }
        public TopLevelProtocolType HostProtocol { get; private set; }
    }
}

namespace MailBee.Security
{
    public enum SslStartupMode { UseStartTls }
}

namespace MailBee.Mime
{
    public enum MailPriority { High }

    public class EmailAddress
    {
        public string AsString { get; set; }
    }

    public class MailMessage
    {
        public MailPriority Priority { get; set; }
    }
}

namespace MailBee.DnsMX
{
    public class MailBeeDnsNameErrorException : MailBeeException
    {
        public MailBeeDnsNameErrorException(string message) : base(message) { }
    }

    public class MailBeeDnsProtocolException : MailBeeException
    {
        public MailBeeDnsProtocolException(string message) : base(message) { }
    }
}

namespace MailBee.Pop3Mail
{
    public class MailBeePop3LoginBadCredentialsException : MailBeeException
    {
        public MailBeePop3LoginBadCredentialsException(string message) : base(message) { }
    }

    public class MailBeePop3NegativeResponseException : MailBeeException
    {
        public MailBeePop3NegativeResponseException(string message) : base(message) { }
    }
}

namespace MailBee.SmtpMail
{
    using MailBee.Mime;

    /// <summary>
    /// The failure codes of a send; none is zero, since the caller takes zero for success.
    /// </summary>
    public enum TestSendResult
    {
        NoSmtpServersSpecified = 1, NoSenderSpecified, BadSmtpCredentials, SenderAddressRefused, RecipientAddressRefused,
        NoRecipientsAccepted, NoCredentials, NoSupportedMethods, BadLoginMethod, BadSmtpResponse, BadPOPResponse,
        RecipientDomainNotFound, DNSLookupFailed, SMTPServerUnavailable, DNSServerUnavailable, MailServerUnavailable,
        SMTPHostNameRequestFailed, POPHostNameRequestFailed, OtherError
    }

    public class SmtpServer
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
        public MailBee.Security.SslStartupMode SslMode { get; set; }
        public AuthenticationMethods AuthMethods { get; set; }
    }

    public class Smtp
    {
        public List<SmtpServer> SmtpServers { get; } = new List<SmtpServer>();
        public EmailAddress From { get; } = new EmailAddress();
        public EmailAddress To { get; } = new EmailAddress();
        public EmailAddress ReplyTo { get; } = new EmailAddress();
        public string Subject { get; set; }
        public string BodyPlainText { get; set; }
        public MailMessage Message { get; } = new MailMessage();

        /// <summary>
        /// No key can be verified here, so every message is refused.
        /// </summary>
        public void Send()
        {
            // Unlike MailBee.NET, whose Send delivers the message through SmtpServers, this body
            // ignores every property and throws the base MailBeeException on each call, so a
            // caller's catch clauses for the derived MailBee exception types are never entered.
            throw new MailBeeException("The licence key was not accepted; the message was not sent.");
        }
    }

    public class MailBeeSmtpRefusedSenderException : MailBeeException
    {
        public MailBeeSmtpRefusedSenderException(string message) : base(message) { }
    }

    public class MailBeeSmtpRefusedRecipientException : MailBeeException
    {
        public MailBeeSmtpRefusedRecipientException(string message) : base(message) { }
    }

    public class MailBeeSmtpNoAcceptedRecipientsException : MailBeeException
    {
        public MailBeeSmtpNoAcceptedRecipientsException(string message) : base(message) { }
    }

    public class MailBeeSmtpLoginBadMethodException : MailBeeException
    {
        public MailBeeSmtpLoginBadMethodException(string message) : base(message) { }
    }

    public class MailBeeSmtpLoginBadCredentialsException : MailBeeException
    {
        public MailBeeSmtpLoginBadCredentialsException(string message) : base(message) { }
    }

    public class MailBeeSmtpNegativeResponseException : MailBeeException
    {
        public MailBeeSmtpNegativeResponseException(string message) : base(message) { }
    }
}
