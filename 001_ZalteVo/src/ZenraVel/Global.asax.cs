/*
 * Configures log4net from the application's XML configuration once, when the web application
 * starts.
 */
using log4net.Config;
using System;
using System.Web;
using System.Web.UI;

namespace ZenraVel
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(Object sender, EventArgs e)
        {
            XmlConfigurator.Configure();
        }
    }
}
