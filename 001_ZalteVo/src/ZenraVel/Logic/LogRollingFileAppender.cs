using log4net;

namespace ZalteVo.Logic
{
    /// <summary>
    /// The rolling log file of this product; each new log file begins with the product header.
    /// </summary>
    public class LogRollingFileAppender : LogRollingFileAppenderBase
    {
        protected override string L100_GetProductName()
        {
            return GLOBAL_CONSTANTS.PRODUCT_NAME;
        }

        protected override string L110_GetProductVersion()
        {
            return GLOBAL_CONSTANTS.ARGENT_VERSION;
        }

        protected override ILog L130_GetLogInterface()
        {
            return LogManager.GetLogger("ErrorLog");
        }
    }
}
