/*
 * Declares UrlFormEncodeContentFormatter as an empty class with no base type or members.
 */
namespace SDKCommons.Network.ContentFormatter
{
    class UrlFormEncodeContentFormatter
    {
    }
}
