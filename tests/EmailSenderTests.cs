using System.Collections.Generic;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;
using ZalteVo.Logic;
using ZalteVo.Models;

namespace Backend.Tests
{
    /// <summary>
    /// Shares a collection with WebTests because both rewrite the same registry value and
    /// SMTP_CONFIG.TXT, and xunit runs one collection's tests one after another.
    /// </summary>
    [Collection(EmailSettings.Collection)]
    public class EmailSenderTests
    {
        /// <summary>
        /// {0} and {1} take the encoded user name and password.
        /// </summary>
        private const string EncodedSettings = "[SMTP_HOST][smtp.example.com]\r\n[SMTP_PORT][2525]\r\n[SMTP_USER_NAME][{0}]\r\n" +
            "[SMTP_PASSWORD][{1}]\r\n[SMTP_FROM_ADDRESS][reports@example.com]\r\n[USE_AUTHENTICATION][yes]\r\n" +
            "[SMTP_SSL_STARTUP_MODE][Implicit]\r\n[END]\r\n";

        private static readonly MemoryAppender Log = new MemoryAppender();

        static EmailSenderTests()
        {
            // Logs of EmailSender's assembly repository go to the memory appender, so the tests
            // can read what EmailSender logged.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(EmailSender).Assembly), Log);
        }

        // The first character carries the seed (seed ^ 122), each other one is xor-ed with it
        private static string Encode(string plain, int seed)
        {
            // Encode("ab", 1) gives "{`c": 1 ^ 122 = 123 is '{', then 'a' (97) ^ 1 = 96 is '`' and
            // 'b' (98) ^ 1 = 99 is 'c'.
            return (char)(seed ^ 122) + new string(plain.Select(c => (char)(c ^ seed)).ToArray());
        }

        private static List<string> Logged()
        {
            return Log.PopAllEvents().Select(e => e.RenderedMessage).ToList();
        }

        private static bool Parse(out EmailDetails details)
        {
            details = new EmailDetails();
            // Only this parse's messages stay in the log.
            Log.Clear();
            return EmailSender.L710_ParseEmailDetailsFile(ref details);
        }

        [Fact]
        public void DecodePasswordReversesTheEncoding()
        {
            string decoded = null;
            Assert.True(EmailSender.L740_DecodePassword(Encode("s3cret!", 7), ref decoded));
            Assert.Equal("s3cret!", decoded);
        }

        [Fact]
        public void ParseReadsEveryTokenWithEncodedCredentials()
        {
            EmailSettings.Write(string.Format(EncodedSettings, Encode("mailer", 1), Encode("s3cret", 1)));
            Assert.True(Parse(out var details));
            Assert.Equal("smtp.example.com", details.sSMTPHost);
            Assert.Equal(2525u, details.uSMTPPort);
            Assert.Equal(Encode("mailer", 1), details.sEncryptedSMTPUserID);
            Assert.Equal("mailer", details.sDecryptedSMTPUserID);
            Assert.Equal("s3cret", details.sDecryptedSMTPPassword);
            Assert.Equal("reports@example.com", details.sSMTPFrom);
            Assert.True(details.bSMTPUseLogonAuthentication);
            Assert.Equal("Implicit", details.sSMTPSSLMode);
        }

        [Fact]
        public void ParseReadsPlainCredentials()
        {
            // Tokens need no line breaks, and spaces around a value are dropped; plain credentials
            // leave the encrypted user ID null.
            EmailSettings.Write("[SMTP_HOST][ smtp.example.com ][SMTP_USER_NAME_PLAIN_TEXT][ mailer ]" +
                "[SMTP_PASSWORD_PLAIN_TEXT][s3cret][USE_AUTHENTICATION][NO][END]");
            Assert.True(Parse(out var details));
            Assert.Equal("smtp.example.com", details.sSMTPHost);
            Assert.Null(details.sEncryptedSMTPUserID);
            Assert.Equal("mailer", details.sDecryptedSMTPUserID);
            Assert.Equal("s3cret", details.sDecryptedSMTPPassword);
            Assert.False(details.bSMTPUseLogonAuthentication);
        }

        [Fact]
        public void ParseFailsWithoutTheRegistryValue()
        {
            // The file is still written, so the failure comes from the missing registry value
            // alone.
            EmailSettings.Write(string.Format(EncodedSettings, "", ""), registered: false);
            Assert.False(Parse(out _));
            Assert.Contains(@"** Warning ** Registry value 'CLASSIC_ASP_PATH' does not exist under HKEY_LOCAL_MACHINE\SOFTWARE\PELVATRA\PelvatraReports", Logged());
        }

        [Fact]
        public void ParseFailsWithoutTheFile()
        {
            EmailSettings.Write(null);
            Assert.False(Parse(out _));
            var logged = Logged();
            Assert.Contains("C760_DoesFileExist", logged);
            // With no L750_ReadFileAsBinary entry in the log, nothing is read once the existence
            // check fails.
            Assert.DoesNotContain("L750_ReadFileAsBinary", logged);
        }

        [Theory]
        [InlineData("[SMTP_HOST][smtp.example.com][SMTP_PORT][25x][END]", "*** ERROR *** Failed to parse [SMTP_PORT] value 25x in file")]
        [InlineData("[SMTP_HOST][smtp.example.com][SMTP_SSL_STARTUP_MODE][ ][END]", "*** ERROR *** No value specified for 'SMTP_SSL_STARTUP_MODE' token")]
        public void ParseRefusesABadValue(string settings, string error)
        {
            EmailSettings.Write(settings);
            Assert.False(Parse(out _));
            // The logged messages go on past these texts, so only their start is compared.
            Assert.Contains(Logged(), message => message.StartsWith(error));
        }

        [Fact]
        public void SendEmailHtmlIsRefusedByTheUnlicensedMailer()
        {
            EmailSettings.Write(string.Format(EncodedSettings, Encode("mailer", 1), Encode("s3cret", 1)));
            Log.Clear();
            // The settings parse here, so the false result and the logged exception come from the
            // mailer's Connect.
            Assert.False(EmailSender.L720_SendEmail_HTML(new EmailValues { To = "someone@example.com", Subject = "Report", Body = "<b>Done</b>" }));
            var logged = Logged();
            Assert.DoesNotContain("*** ERROR *** Failed to parse email details file", logged);
            Assert.Contains("Connecting to SMTP server 'smtp.example.com' for sending email", logged);
            Assert.Contains("Exception, error: The Htmlmailer component is not licensed: no valid runtime license was given.", logged);
            Assert.DoesNotContain(logged, message => message.StartsWith("Successfully"));
        }
    }
}
