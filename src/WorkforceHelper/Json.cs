using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace WorkforceHelper
{
    /// <summary>
    /// The one JSON reader and writer: objects read as Dictionary&lt;string, object&gt;, arrays as
    /// List&lt;object&gt;, numbers as double. Malformed text throws FormatException.
    /// </summary>
    public static class Json
    {
        public static object Parse(string text)
        {
            int i = 0;
            object value = Value(text, ref i);
            Space(text, ref i);
            if (i != text.Length) throw Bad(i);
            return value;
        }

        static FormatException Bad(int at)
        {
            return new FormatException("Malformed JSON at " + at + ".");
        }

        static void Space(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        static object Value(string s, ref int i)
        {
            Space(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                var map = new Dictionary<string, object>();
                i++;
                Space(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return map; }
                while (true)
                {
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string key = Text(s, ref i);
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i);
                    i++;
                    // A repeated key keeps its last value.
                    map[key] = Value(s, ref i);
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return map; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++;
                Space(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(Value(s, ref i));
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    throw Bad(i);
                }
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Number(s, ref i);
        }

        static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        static double Number(string s, ref int i)
        {
            int start = i;
            if (i < s.Length && s[i] == '-') i++;
            int digits = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // A leading zero stands alone: "01" is not a number.
            if (i == digits || (s[digits] == '0' && i - digits > 1)) throw Bad(start);
            if (i < s.Length && s[i] == '.')
            {
                i++;
                int fraction = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == fraction) throw Bad(start);
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int exponent = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == exponent) throw Bad(start);
            }
            double value;
            // A number past the range of a double is malformed too.
            if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsInfinity(value))
                throw Bad(start);
            return value;
        }

        static string Text(string s, ref int i)
        {
            var text = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw Bad(i);
                char c = s[i++];
                if (c == '"') return text.ToString();
                if (c < ' ') throw Bad(i - 1);
                if (c != '\\') { text.Append(c); continue; }
                if (i >= s.Length) throw Bad(i);
                char e = s[i++];
                switch (e)
                {
                    case '"': text.Append('"'); break;
                    case '\\': text.Append('\\'); break;
                    case '/': text.Append('/'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out code))
                            throw Bad(i);
                        text.Append((char)code);
                        i += 4;
                        break;
                    default: throw Bad(i - 1);
                }
            }
        }

        /// <summary>One line of JSON: nothing in it is a raw line break.</summary>
        public static string Write(object value)
        {
            var text = new StringBuilder();
            Write(text, value);
            return text.ToString();
        }

        static void Write(StringBuilder text, object value)
        {
            if (value == null) text.Append("null");
            else if (value is string) Quote(text, (string)value);
            else if (value is bool) text.Append((bool)value ? "true" : "false");
            else if (value is int || value is long) text.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            else if (value is double)
            {
                double number = (double)value;
                // JSON has no NaN or infinity.
                if (double.IsNaN(number) || double.IsInfinity(number)) text.Append("null");
                else text.Append(number.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is IDictionary<string, object>)
            {
                text.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)value)
                {
                    if (!first) text.Append(',');
                    first = false;
                    Quote(text, pair.Key);
                    text.Append(':');
                    Write(text, pair.Value);
                }
                text.Append('}');
            }
            else if (value is IList)
            {
                text.Append('[');
                bool first = true;
                foreach (object item in (IList)value)
                {
                    if (!first) text.Append(',');
                    first = false;
                    Write(text, item);
                }
                text.Append(']');
            }
            else Quote(text, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        static void Quote(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                if (c == '"') text.Append("\\\"");
                else if (c == '\\') text.Append("\\\\");
                else if (c == '\n') text.Append("\\n");
                else if (c == '\r') text.Append("\\r");
                else if (c == '\t') text.Append("\\t");
                // U+2028 and U+2029 end a line for some readers, so they are escaped too.
                else if (c < ' ' || c == '\u2028' || c == '\u2029') text.Append("\\u").Append(((int)c).ToString("x4"));
                else text.Append(c);
            }
            text.Append('"');
        }
    }
}
