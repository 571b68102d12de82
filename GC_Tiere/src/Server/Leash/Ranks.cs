/*
 * Maps an animal prefab name to its leash load. Reload builds an ordered list of case-insensitive
 * wildcard rules: first those parsed from the AnimalRules setting, then the built-in ones. Of
 * returns the load of the first rule matching the whole name, or 1, so Reload must run before Of
 * gives anything else. LogTameable writes every tameable prefab with its resulting load to the
 * log.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Die Leinenlast eines Tiers: so viel Haltbarkeit kostet es die Leine, wenn sie gedehnt ist.</summary>
    internal static class Ranks
    {
        private const float Fallback = 1f;

        // The game's tameable animals and their young; they come after AnimalRules, first match wins.
        private static readonly (string Pattern, float Load)[] BuiltIn =
        {
            ("Hen", 0.5f), ("Chicken", 0.5f), ("Boar_piggy", 0.5f), ("Boar", 1f), ("Wolf_cub", 1f), ("Wolf", 2f),
            ("Asksvin_hatchling", 1f), ("Asksvin", 3f), ("Lox_Calf", 2f), ("Lox", 4f)
        };

        private static readonly List<(Regex Pattern, float Load)> Rules = new List<(Regex, float)>();

        internal static void Reload()
        {
            Rules.Clear();
            // A setting such as "Troll*=6, Lox=12" gives ^Troll.*$ with load 6 and Lox with load
            // 12 clamped to 10; built-in loads are not clamped.
            foreach (string part in Plugin.AnimalRules.Value.Split(','))
            {
                string rule = part.Trim();
                if (rule.Length == 0)
                {
                    continue;
                }

                int equals = rule.IndexOf('=');
                // The first '=' splits the rule, so a missing '=' or an empty pattern ("=2") is
                // rejected, and "a=b=2" fails because "b=2" is no number; such rules are logged
                // and dropped.
                if (equals <= 0 || !float.TryParse(rule.Substring(equals + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float load))
                {
                    Plugin.Log.LogWarning("Leinenlast: Regel „" + rule + "“ nicht verstanden, sie entfällt.");
                    continue;
                }

                Rules.Add((Wildcard(rule.Substring(0, equals).Trim()), Mathf.Clamp(load, 0.5f, 10f)));
            }

            foreach (var (pattern, load) in BuiltIn)
            {
                Rules.Add((Wildcard(pattern), load));
            }
        }

        /// <summary>Die Last eines Tier-Prefabs; ohne passende Regel 1.</summary>
        internal static float Of(string prefab)
        {
            // Rules are tried in list order, so a setting rule wins over a built-in one for the
            // same name.
            foreach (var (pattern, load) in Rules)
            {
                if (pattern.IsMatch(prefab))
                {
                    return load;
                }
            }

            return Fallback;
        }

        internal static void LogTameable()
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            var tameable = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Lists only prefabs with a Tameable component, each as name and load with up to
                // two decimals, e.g. "Wolf 2".
                if (prefab != null && prefab.GetComponent<Tameable>() != null)
                {
                    tameable.Add(prefab.name + " " + Of(prefab.name).ToString("0.##", CultureInfo.InvariantCulture));
                }
            }

            Plugin.Log.LogInfo("Leinenlast der zähmbaren Tiere: " + (tameable.Count > 0 ? string.Join(", ", tameable) : "keine") + ".");
        }

        // Case is ignored, and * stands for any run of characters.
        internal static Regex Wildcard(string pattern)
        {
            // "Wolf*" is escaped to Wolf\*, whose \* is turned into .*, giving ^Wolf.*$; any other
            // regex characters in the pattern stay literal.
            return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
