using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace OfflineObjects.Utils
{
    /// <summary>
    /// Maps an options dictionary onto a typed options class; a value of the wrong type throws.
    /// </summary>
    static class KSOptionsParser
    {
        internal static T ToObject<T>(Dictionary<string, object> options)
        {
            return JObject.FromObject(options).ToObject<T>();
        }
    }
}
