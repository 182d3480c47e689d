/*
 * Configures log4net from the application's XML configuration once, when the ASP.NET application
 * starts.
 */
using log4net;

namespace ZalteVo
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            log4net.Config.XmlConfigurator.Configure();
        }
    }
}
