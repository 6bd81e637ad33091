// Small replacement for the xBIM toolkit (not the real library): a GUID in the 22-character
// compressed form that IFC GlobalIds take.
using System;
using System.Text;

namespace Xbim.IO.Step21
{
    public static class StepGuidHelper
    {
        private const string Base64Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>
        /// The GUID's bytes are taken in the order its text shows them. The first byte fills two
        /// characters and each following group of three bytes fills four, six bits a character.
        /// </summary>
        public static string ConvertToBase64(Guid guid)
        {
            var hex = guid.ToString("N");
            var text = new StringBuilder(22);
            for (var start = 0; start < hex.Length; start += start == 0 ? 2 : 6)
            {
                var length = start == 0 ? 2 : 6;
                var value = Convert.ToInt32(hex.Substring(start, length), 16);
                for (var shift = (length == 2 ? 1 : 3) * 6; shift >= 0; shift -= 6)
                {
                    text.Append(Base64Digits[(value >> shift) & 63]);
                }
            }

            return text.ToString();
        }
    }
}
