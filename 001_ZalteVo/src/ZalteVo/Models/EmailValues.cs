/*
 * Holds one outgoing email's fields; L720_SendEmail_HTML reads every field except From, taking the
 * sender from the SMTP config file.
 */
namespace ZalteVo.Models
{
    //Email models
    public class EmailValues
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string AttachmentFilePath { get; set; }

    }
}
