using System;
using System.Net;

namespace SDKCommons.Network
{
    /// <summary>
    /// Cookies set for a backend URL; LordevelHttpClient sends them with every request to that
    /// URL.
    /// </summary>
    public static class CookieManager
    {
        internal static readonly CookieContainer Cookies = new CookieContainer();

        /// <summary>
        /// rawCookie is a Set-Cookie header value, e.g. "name=value; Path=/".
        /// </summary>
        public static void AddCookie(string url, string rawCookie)
        {
            Cookies.SetCookies(new Uri(url), rawCookie);
        }
    }
}
