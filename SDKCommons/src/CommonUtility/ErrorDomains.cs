/*
 * Domain names passed to exceptions; network and database errors share one domain string.
 */
namespace SDKCommons.CommonUtility
{
    internal class ErrorDomains
    {
        internal static string NetworkError = "SDKCommonsDomain";
        internal static string DatabaseError = "SDKCommonsDomain";
    }

}
