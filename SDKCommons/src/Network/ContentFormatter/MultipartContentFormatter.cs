/*
 * Multipart formatter singleton; FormatContent just calls the base version, so its output matches
 * the base formatter's.
 */
using System;

namespace SDKCommons.Network.ContentFormatter
{
    class MultipartContentFormatter : BaseContentFormatter
    {

        /// <summary>
        /// The new modifier hides the base Instance, so this property and
        /// BaseContentFormatter.Instance are separate singletons.
        /// </summary>
        new public static MultipartContentFormatter Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private static readonly Lazy<MultipartContentFormatter> lazy = new Lazy<MultipartContentFormatter>(() =>
        {
            return new MultipartContentFormatter();
        });

        public override byte[] FormatContent(object content)
        {         
            return base.FormatContent(content);
        }
    }
}
