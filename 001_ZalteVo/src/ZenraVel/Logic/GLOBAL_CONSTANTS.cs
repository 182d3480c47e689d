/*
 * Holds version and product-name strings as constants, which the compiler copies into any code
 * that uses them.
 */
namespace ZalteVo.Logic
{
    public static class GLOBAL_CONSTANTS
    {
        public const string  ARGENT_VERSION     = "1902-A"                          ;
        public const string  PRODUCT_NAME       = "ABK935_VALNEVO_MAINTENANCE_WEB_API#";
    }
}
