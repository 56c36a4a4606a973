// Small working replacement for Microsoft.JScript, which Mono lacks and no registry serves: only
// decodeURI, which decodes as ECMAScript's decodeURI does.
using System;
using System.Text;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        private const string Reserved = ";/?:@&=+$,#";

        // Decodes %XX sequences as UTF-8; an escape of a reserved character stays as it is.
        public static string decodeURI(object encodedURI)
        {
            string s = Convert.ToString(encodedURI);
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '%')
                {
                    result.Append(s[i]);
                    continue;
                }
                int start = i;
                byte first = Hex(s, i);
                int count = first < 0x80 ? 1 : first >= 0xF0 ? 4 : first >= 0xE0 ? 3 : first >= 0xC0 ? 2 : 0;
                if (count == 0)
                    throw new UriFormatException("The URI to be decoded is not a valid encoding");
                byte[] bytes = new byte[count];
                for (int k = 0; k < count; k++, i += 3)
                    bytes[k] = Hex(s, i);
                i--;
                string decoded = new UTF8Encoding(false, true).GetString(bytes);
                result.Append(count == 1 && Reserved.IndexOf(decoded[0]) >= 0 ? s.Substring(start, 3) : decoded);
            }
            return result.ToString();
        }

        private static byte Hex(string s, int i)
        {
            if (i + 2 >= s.Length || s[i] != '%')
                throw new UriFormatException("The URI to be decoded is not a valid encoding");
            return Convert.ToByte(s.Substring(i + 1, 2), 16);
        }
    }
}
