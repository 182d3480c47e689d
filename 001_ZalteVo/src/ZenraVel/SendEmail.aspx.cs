using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ZalteVo.Models;
using log4net.Config;
using log4net;
using ZalteVo.Logic;

namespace ZenraVel
{
    public partial class SendEmail : System.Web.UI.Page
    {
        // -------------------------------------------------------------------------------
        // Description: This class takes input from a URL and sends an email depending on what is sent.
        //              The user has to right URL both the name of the webserice and user input
        // -------------------------------------------------------------------------------

        private static readonly ILog objLog =
                  LogManager.GetLogger("ErrorLog");

        /// <summary>
        /// Each field is looked up by name in the query string, form, cookies or server variables.
        /// A field that is absent keeps its EmailValues default.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            EmailValues objEmailValues = new EmailValues();
            // ---------------------------------------------------------------------------
            // Only the programs of this server may send email, and attach its files, through this page
            if (!Request.IsLocal)
            {
                // The request is refused with an empty body before any parameter is read or
                // logged.
                Response.StatusCode = 403;
                return;
            }
            try
            {
                // Get TO variable
                if (Request["To"] != null)
                {
                    objEmailValues.To = Request["To"].ToString();
                }

                objLog.Info("Request = " + Request.ToString());
                // Get CC variable
                if (Request["Cc"] != null)
                {
                    objEmailValues.Cc = Request["Cc"].ToString();
                }
                // Get BCC variable
                if (Request["Bcc"] != null)
                {
                    objEmailValues.Bcc = Request["Bcc"].ToString();
                }
                // Get Subject field
                if (Request["Subject"] != null)
                {
                    objEmailValues.Subject = Request["Subject"].ToString();
                }
                // This is the very important part it has the body of the email
                if (Request["Body"] != null)
                {
                    objEmailValues.Body = Request["Body"].ToString();
                    // The markers let HTML travel in the request, so "-LessThan-b-GreaterThan-Hi"
                    // becomes "<b>Hi".
                    objEmailValues.Body = objEmailValues.Body.Replace("-LessThan-", "<").Replace("-GreaterThan-", ">");
                }
                // Get the file path of the file you like to attach
                if (Request["AttachmentFilePath"] != null)
                {
                    objEmailValues.AttachmentFilePath = Request["AttachmentFilePath"].ToString();
                }
                // Send email
                Response.Write(EmailSender.L720_SendEmail_HTML(objEmailValues));


                // ---------------------------------------------------------------------------
                // If there are errors than send to error log
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the caller receives no error text.
                objLog.Error("Error:", ex);
            }
            // ---------------------------------------------------------------------------
        }
    }
}
