using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using ZalteVo.Logic;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Both web applications started as the README starts them (001_ZalteVo/web.sh), on a port of the tests.
    /// </summary>
    [Collection(EmailSettings.Collection)]
    public class WebTests
    {
        [Fact]
        public void SendEmailPageAnswersFalseAndLogsTheLicenceRefusal()
        {
            var zenraVel = Path.Combine(Programs.Root, "001_ZalteVo", "src", "ZenraVel");
            // The log path comes from the single file element of Web.config; the file is deleted
            // so the log holds only this run.
            var logFile = XDocument.Load(Path.Combine(zenraVel, "Web.config")).Descendants("file").Single().Attribute("value").Value;
            var attachment = Path.GetTempFileName();
            EmailSettings.Write(File.ReadAllText(Path.Combine(Programs.Root, "001_ZalteVo", "src", "ZalteVo", "EMAIL", "SMTP_CONFIG.TXT")));
            if (File.Exists(logFile))
            {
                File.Delete(logFile);
            }
            // Set before running web.sh, which inherits them; the port must match the URLs below.
            Environment.SetEnvironmentVariable("WEB_PORT", "18080");
            Environment.SetEnvironmentVariable("WEB_RUN_DIR", Path.Combine(Path.GetTempPath(), "backend-tests-web"));
            var web = Path.Combine(Programs.Root, "001_ZalteVo", "web.sh");
            Assert.Contains("Serving", Programs.Run("bash", web + " start"));
            try
            {
                using (var client = new WebClient())
                {
                    // < and > travel as -LessThan- and -GreaterThan-; "<b>Done</b>" in the log
                    // shows the page turns them back.
                    var answer = client.DownloadString("http://127.0.0.1:18080/ZenraVel/SendEmail.aspx?To=someone@example.com&Cc=boss@example.com" +
                        "&Subject=Report&Body=-LessThan-b-GreaterThan-Done-LessThan-/b-GreaterThan-&AttachmentFilePath=" + Uri.EscapeDataString(attachment));
                    // "False" because the mailer throws on Connect.
                    Assert.Equal("False", answer);

                    var log = File.ReadAllText(logFile);
                    Assert.StartsWith("ABK935_VALNEVO_MAINTENANCE_WEB_API# 1902-A Log File", log);
                    var lines = new[]
                    {
                        "To = someone@example.com", "CC = boss@example.com", "Body = <b>Done</b>", $"Adding file '{attachment}' as attachment",
                        "Connecting to SMTP server 'smtp.example.com'", "Exception, error: The Htmlmailer component is not licensed",
                    };
                    Assert.All(lines, line => Assert.Contains(line, log));
                    // The indexes must already be sorted, so the lines appear in the log in this
                    // order.
                    Assert.Equal(lines.Select(line => log.IndexOf(line)).OrderBy(index => index), lines.Select(line => log.IndexOf(line)));

                    // The request fails with an error status, but the X-AspNet-Version header
                    // shows ASP.NET answered it.
                    var error = Assert.Throws<WebException>(() => client.DownloadString("http://127.0.0.1:18080/ZalteVo/"));
                    Assert.NotNull(error.Response.Headers["X-AspNet-Version"]);
                }
            }
            finally
            {
                Programs.Run("bash", web + " stop");
            }
        }

        [Fact]
        public void ALogFileNamedByDateBeginsWithTheProductHeaderOnce()
        {
            var folder = "/VAR/LOG/PELVATRA/DATED";
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            for (var start = 0; start < 2; start++)
            {
                // The file is named ZENRAVEL, then '_', the date as yyyyMMdd, then .LOG.
                var appender = new LogRollingFileAppender
                {
                    File = folder + "/ZENRAVEL", StaticLogFileName = false, RollingStyle = RollingFileAppender.RollingMode.Date,
                    DatePattern = "'_'yyyyMMdd'.LOG'", Layout = new PatternLayout("%message%newline"),
                };
                appender.ActivateOptions();
                // A new repository per start, so each start opens the file anew; Shutdown closes
                // it before the next one.
                var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
                BasicConfigurator.Configure(repository, appender);
                LogManager.GetLogger(repository.Name, "ErrorLog").Info("logged at a start");
                repository.Shutdown();
            }
            // Both starts write one file, which holds the header once and both messages.
            var log = File.ReadAllText(Assert.Single(Directory.GetFiles(folder)));
            Assert.StartsWith("ABK935_VALNEVO_MAINTENANCE_WEB_API# 1902-A Log File", log);
            Assert.Equal(2, Regex.Matches(log, "logged at a start").Count);
        }
    }
}
