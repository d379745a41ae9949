/*
 * Turns a request body into bytes, as a lazily created singleton whose FormatContent subclasses
 * can override. FormatContent chooses by runtime type: byte arrays pass through unchanged and
 * strings become UTF-8 bytes. Dictionary<string, object> and JObject values are serialized to JSON
 * with Json.NET and then UTF-8 encoded by ToByteArray. Any other type, null included, is logged
 * and rejected with a NetworkException carrying FormatContentError.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDKCommons.Exceptions;
using System;
using System.Collections.Generic;
using System.Text;

namespace SDKCommons.Network.ContentFormatter
{
    class BaseContentFormatter
    {        
        public static BaseContentFormatter Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private static readonly Lazy<BaseContentFormatter> lazy = new Lazy<BaseContentFormatter>(() =>
       {
           return new BaseContentFormatter();
       });

        public byte[] ToByteArray(object input)
        {
            // A null input yields null, not the bytes of the JSON text null that SerializeObject
            // would produce.
            if (input == null)
                return null;
            string json = JsonConvert.SerializeObject(input);
            return Encoding.UTF8.GetBytes(json);
        }

        public virtual byte[] FormatContent(object content)
        {
            // Type : Array of bytes.
            if (content is byte[])
            {
                return (byte[])content;
            }

            // Type : String.
            if (content is string)
            {
                return Encoding.UTF8.GetBytes((string)content);
            }

            // Type : Map or JSONObject.
            if (content is Dictionary<string, object> || content is JObject)
            {
                return ToByteArray(content);
            }

            var message = NetworkErrorMessages.FormatContentError + " : Content should be either array of bytes or a string.";
            NetworkLogger.Instance.LogError(message);
            throw new NetworkException(NetworkErrorCodes.FormatContentError, CommonUtility.ErrorDomains.NetworkError, message);
        }
    }
}
