using System.Collections.Generic;

namespace AllatiaWake {
  // The project's one JSON reader (WorkforceHelper.Json, compiled in) under the name this
  // helper calls it by.
  public static class MiniJson {
    public static object Parse(string text) {
      return WorkforceHelper.Json.Parse(text);
    }

    /// <summary>
    /// The number under key; null for a null map, a missing key or a value that is not a number.
    /// </summary>
    public static double? Num(Dictionary<string, object> map, string key) {
      object value;
      if (map == null || !map.TryGetValue(key, out value) || !(value is double)) return null;
      return (double)value;
    }
  }
}
