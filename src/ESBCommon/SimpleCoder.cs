using System.Text;

namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// Decodes configuration text whose characters were shifted forward.
    /// </summary>
    public static class SimpleCoder
    {
        /// <summary>
        /// Moves each character back: those at even positions by evenShift, those at odd positions by oddShift.
        /// </summary>
        /// <param name="text">The encoded text.</param>
        /// <param name="evenShift">The shift of the characters at positions 0, 2, ...</param>
        /// <param name="oddShift">The shift of the characters at positions 1, 3, ...</param>
        /// <returns>The decoded text.</returns>
        public static string decode(string text, int evenShift, int oddShift)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                sb.Append((char)(text[i] - (i % 2 == 0 ? evenShift : oddShift)));
            }
            return sb.ToString();
        }
    }
}
