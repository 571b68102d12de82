/*
 * Parses a BepInEx config file into one flat dictionary keyed by section and key, used to copy
 * values over from older files.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GC.Shared
{
    // Reads a BepInEx configuration file into section/key pairs.
    internal static class GcCfgFile
    {
        public static string Key(string section, string key)
        {
            // Both parts are trimmed and joined by a control character, so "Speed = 2" under
            // [General] and the bound General/Speed entry produce the same key.
            return section.Trim() + "\u0001" + key.Trim();
        }

        public static Dictionary<string, string> Read(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                // Lines without '=', or starting with it, are skipped, and the value is everything
                // after the first '='. A repeated key keeps its last value, and entries before any
                // header fall under the empty section.
                if (equals > 0) values[Key(section, line.Substring(0, equals))] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}
