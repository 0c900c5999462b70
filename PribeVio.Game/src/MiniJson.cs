/*
 * Turns JSON text into plain .NET values by recursive descent. Each reader takes the text and a
 * shared position by ref, consumes exactly what it recognises, and leaves the position on the next
 * unread character. ReadValue picks a reader from the first non-space character. ReadObject and
 * ReadArray call ReadValue back for nested values, so nesting depth follows the call stack.
 * Malformed input ends in a FormatException that names the position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PribeVio.Game
{
    /// <summary>
    /// Petit lecteur JSON, sans dépendance.
    /// </summary>
    public static class MiniJson
    {
        /// <returns>Un Dictionary&lt;string, object>, une List&lt;object>, un string, un double, un bool ou null.</returns>
        public static object Parse(string text)
        {
            // Example: " [1] x" reads the array, skips the space, then stops at the x and throws
            // with position 5. An empty or all-blank text already fails inside ReadValue.
            int i = 0;
            object value = ReadValue(text, ref i);
            SkipSpaces(text, ref i);
            if (i != text.Length)
            {
                throw new FormatException("texte en trop après la fin, position " + i);
            }

            return value;
        }

        static object ReadValue(string s, ref int i)
        {
            SkipSpaces(s, ref i);
            if (i >= s.Length)
            {
                throw new FormatException("fin du texte inattendue");
            }

            // Literals need exact lower-case spelling, and nothing checks the character after
            // them, so in "truex" the x is left to the caller's separator or trailing-text check.
            // Anything unmatched goes to ReadNumber, which throws if no number starts there.
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            if (Match(s, ref i, "true")) return true;
            if (Match(s, ref i, "false")) return false;
            if (Match(s, ref i, "null")) return null;
            return ReadNumber(s, ref i);
        }

        static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var result = new Dictionary<string, object>();
            i++; // {
            SkipSpaces(s, ref i);
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return result;
            }

            while (true)
            {
                SkipSpaces(s, ref i);
                if (i >= s.Length || s[i] != '"')
                {
                    throw new FormatException("nom attendu, position " + i);
                }

                // Assigning by index keeps the last value of a repeated name. After a comma a
                // quoted name is required, so {"a":1,} throws.
                string key = ReadString(s, ref i);
                SkipSpaces(s, ref i);
                Expect(s, ref i, ':');
                result[key] = ReadValue(s, ref i);
                SkipSpaces(s, ref i);
                if (i < s.Length && s[i] == ',')
                {
                    i++;
                    continue;
                }

                break;
            }

            Expect(s, ref i, '}');
            return result;
        }

        static List<object> ReadArray(string s, ref int i)
        {
            var result = new List<object>();
            i++; // [
            SkipSpaces(s, ref i);
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return result;
            }

            while (true)
            {
                // A trailing comma, as in [1,], hands ']' to ReadValue, and ReadNumber rejects it.
                result.Add(ReadValue(s, ref i));
                SkipSpaces(s, ref i);
                if (i < s.Length && s[i] == ',')
                {
                    i++;
                    continue;
                }

                break;
            }

            Expect(s, ref i, ']');
            return result;
        }

        static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++; // "
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }

                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }

                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length)
                        {
                            throw new FormatException("\\u incomplet, position " + i);
                        }

                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }

            throw new FormatException("texte entre guillemets jamais fermé");
        }

        static double ReadNumber(string s, ref int i)
        {
            int start = i;
            // double.TryParse with the invariant culture judges the greedy run, so "-1.5e3" gives
            // -1500 on any locale. A refused run such as "1-2", or an empty one, throws with its
            // start position.
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0)
            {
                i++;
            }

            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double value))
            {
                throw new FormatException("valeur inattendue, position " + start);
            }

            return value;
        }

        static bool Match(string s, ref int i, string word)
        {
            // When fewer than word.Length characters remain, the ordinal compare is unequal, so a
            // cut-off "tru" fails. The position moves only on a match.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0)
            {
                return false;
            }

            i += word.Length;
            return true;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c)
            {
                throw new FormatException("« " + c + " » attendu, position " + i);
            }

            i++;
        }

        static void SkipSpaces(string s, ref int i)
        {
            // char.IsWhiteSpace accepts every Unicode space, not only the four JSON whitespace
            // characters.
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
        }
    }
}
