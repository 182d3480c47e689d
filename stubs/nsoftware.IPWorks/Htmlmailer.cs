// Replacement for nsoftware IPWorks (a commercial component that no registry serves), with only the members
// that ZalteVo.Logic.EmailSender calls. IPWorks is licensed: this replacement accepts no runtime licence, so
// Connect, Send and Disconnect always throw IPWorksException, and no e-mail is ever sent through it.
using System;
using System.Collections.Generic;

namespace nsoftware.IPWorks
{
    public class IPWorksException : Exception
    {
        public IPWorksException(string message) : base(message)
        {
        }
    }

    public enum HtmlmailerAuthMechanisms
    {
        amUserPassword,
        amNTLM,
        amKerberos
    }

    public enum HtmlmailerSSLStartModes
    {
        sslAutomatic,
        sslImplicit,
        sslExplicit,
        sslNone
    }

    public class Htmlmailer
    {
        private readonly List<string> attachments = new List<string>();

        public string RuntimeLicense { get; set; }
        public string MailServer { get; set; }
        public int MailPort { get; set; } = 25;
        public string User { get; set; }
        public string Password { get; set; }
        public HtmlmailerAuthMechanisms AuthMechanism { get; set; }
        public HtmlmailerSSLStartModes SSLStartMode { get; set; }
        public string From { get; set; }
        public string SendTo { get; set; }
        public string Cc { get; set; }
        public string BCc { get; set; }
        public string Subject { get; set; }
        public string MessageHTML { get; set; }

        public void AddAttachment(string fileName)
        {
            attachments.Add(fileName);
        }

        public void Connect()
        {
            // Throws whatever RuntimeLicense holds, unlike the IPWorks class, which opens a
            // connection to MailServer here.
            throw NotLicensed();
        }

        public void Send()
        {
            throw NotLicensed();
        }

        public void Disconnect()
        {
            throw NotLicensed();
        }

        private static IPWorksException NotLicensed()
        {
            return new IPWorksException("The Htmlmailer component is not licensed: no valid runtime license was given.");
        }
    }
}
