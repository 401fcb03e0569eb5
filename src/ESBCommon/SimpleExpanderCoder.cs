using System;
using System.Text;

namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// Decodes configuration text written as the UTF-8 bytes of the value, two hexadecimal digits a byte.
    /// </summary>
    public static class SimpleExpanderCoder
    {
        /// <summary>
        /// Turns each pair of hexadecimal digits back into a byte and reads the bytes as UTF-8.
        /// </summary>
        /// <param name="text">The encoded text.</param>
        /// <returns>The decoded text.</returns>
        public static string decode(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromHexString(text));
        }
    }
}
