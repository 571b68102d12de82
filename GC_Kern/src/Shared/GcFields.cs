using System;
using System.Collections.Generic;

namespace GC.Shared
{
    /// <summary>
    /// The fields' rules as the server part publishes them, read by the client part. Each value is
    /// read anew, so a synced setting is always current.
    /// </summary>
    public static class GcFields
    {
        private static Dictionary<string, Func<object>> values = new Dictionary<string, Func<object>>();

        public static void Publish(Dictionary<string, Func<object>> published)
        {
            values = published;
        }

        // The current value, or the fallback while it is not published or has another type.
        public static T Get<T>(string key, T fallback)
        {
            Func<object> read;
            if (!values.TryGetValue(key, out read)) return fallback;
            object value = read();
            return value is T ? (T)value : fallback;
        }
    }
}
