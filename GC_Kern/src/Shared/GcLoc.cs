using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace GC.Shared
{
    /// <summary>
    /// The texts of the GC mods: one embedded file "Name.txt" per mod assembly with lines
    /// "key=text" ('#' starts a comment, \n stands for a line break). The texts are German and
    /// served whatever the game's language.
    /// </summary>
    public static class GcLoc
    {
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);

        // Languages the texts are handed to Jötunn under; English is the game's fallback.
        private static readonly string[] Languages = { "English", "German" };

        public static void Init(string name, ManualLogSource log)
        {
            AddAssembly(typeof(GcLoc).Assembly, name, log);
        }

        public static void AddAssembly(Assembly assembly, string name, ManualLogSource log)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name + ".txt"))
            {
                if (stream == null)
                {
                    log.LogWarning("Texte: " + name + ".txt fehlt in " + assembly.GetName().Name + ".");
                    return;
                }
                int count = 0;
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                        int equals = line.IndexOf('=');
                        if (equals <= 0) continue;
                        texts[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Replace("\\n", "\n");
                        count++;
                    }
                }
                log.LogInfo(string.Format("Texte: {0} aus {1} geladen.", count, name));
            }
        }

        /// <summary>
        /// The text with {0}, {1} … filled in, or the key itself when no text exists.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            string text;
            if (!texts.TryGetValue(key, out text)) return key;
            if (args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        // Language and text pairs for Jötunn's localization; none when no text exists.
        public static IEnumerable<KeyValuePair<string, string>> AllLanguages(string key)
        {
            string text;
            if (!texts.TryGetValue(key, out text)) yield break;
            foreach (string language in Languages) yield return new KeyValuePair<string, string>(language, text);
        }
    }
}
