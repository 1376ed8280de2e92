using System.Text;

namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// Removes the characters that XML 1.0 (and so the database's XML parameters and the client's JSON parsing)
    /// does not allow: control characters other than tab, CR and LF, lone surrogates, U+FFFE and U+FFFF.
    /// </summary>
    public static class IllegalCharacters
    {
        public static bool IsLegal(char c)
        {
            return c == '\t' || c == '\n' || c == '\r'
                || (c >= 0x20 && c <= 0xD7FF)
                || (c >= 0xE000 && c <= 0xFFFD);
        }

        /// <summary>
        /// The text without illegal characters; with replaceWithSpace each is replaced by a space.
        /// </summary>
        public static string ReplaceAll(string text, bool replaceWithSpace)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool legal = IsLegal(c);
                if (!legal && char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    if (sb != null)
                    {
                        sb.Append(c).Append(text[i + 1]);
                    }

                    i++;
                    continue;
                }

                if (legal)
                {
                    if (sb != null)
                    {
                        sb.Append(c);
                    }

                    continue;
                }

                if (sb == null)
                {
                    sb = new StringBuilder(text.Length);
                    sb.Append(text, 0, i);
                }

                if (replaceWithSpace)
                {
                    sb.Append(' ');
                }
            }

            return sb == null ? text : sb.ToString();
        }

        public static string ReplaceStr(string text)
        {
            return ReplaceAll(text, false);
        }

        /// <summary>
        /// As ReplaceAll, for JSON text: also the escaped forms (\u0000 … \u001F other than \t \n \r) are removed.
        /// </summary>
        public static string ReplaceJSON(string json, bool replaceWithSpace)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            string result = ReplaceAll(json, replaceWithSpace);
            var sb = new StringBuilder(result.Length);
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] == '\\' && i + 5 < result.Length && result[i + 1] == 'u' && result[i + 2] == '0' && result[i + 3] == '0'
                    && (result[i + 4] == '0' || result[i + 4] == '1'))
                {
                    int code;
                    if (int.TryParse(result.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, null, out code)
                        && code < 0x20 && code != 0x09 && code != 0x0A && code != 0x0D)
                    {
                        if (replaceWithSpace)
                        {
                            sb.Append(' ');
                        }

                        i += 5;
                        continue;
                    }
                }

                if (result[i] == '\\' && i + 1 < result.Length)
                {
                    sb.Append(result[i]).Append(result[i + 1]);
                    i++;
                    continue;
                }

                sb.Append(result[i]);
            }

            return sb.ToString();
        }
    }
}
