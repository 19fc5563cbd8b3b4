using System;
using System.Collections.Generic;

namespace WorkforceHelper
{
    /// <summary>
    /// Typed reads of a request's decoded arguments. A missing key or a value of another type
    /// reads as the fallback.
    /// </summary>
    public static class Args
    {
        public static object Get(Dictionary<string, object> a, string key)
        {
            object value;
            return a != null && a.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Present and not null.</summary>
        public static bool Has(Dictionary<string, object> a, string key)
        {
            return Get(a, key) != null;
        }

        public static string Str(Dictionary<string, object> a, string key, string fallback)
        {
            return Get(a, key) as string ?? fallback;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> a, string key)
        {
            return Get(a, key) as Dictionary<string, object>;
        }

        public static List<object> List(Dictionary<string, object> a, string key)
        {
            return Get(a, key) as List<object>;
        }

        public static double Num(Dictionary<string, object> a, string key, double fallback)
        {
            object value = Get(a, key);
            return value is double ? (double)value : fallback;
        }

        /// <summary>A number rounded to the nearest int and held inside the int range.</summary>
        public static int Int(Dictionary<string, object> a, string key, int fallback)
        {
            double value = Num(a, key, double.NaN);
            if (double.IsNaN(value)) return fallback;
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(value)));
        }

        public static int ReqInt(Dictionary<string, object> a, string key)
        {
            if (!(Get(a, key) is double)) throw new HelperException("bad_request", key + " must be a number.");
            return Int(a, key, 0);
        }

        public static int Clamp(int value, int lo, int hi)
        {
            return Math.Max(lo, Math.Min(hi, value));
        }

        /// <summary>At most max characters; a surrogate pair is never cut in half.</summary>
        public static string Clip(string text, int max)
        {
            if (text == null) return "";
            if (text.Length <= max) return text;
            int length = max > 0 && char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
            return text.Substring(0, length);
        }
    }
}
