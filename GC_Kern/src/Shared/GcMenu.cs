/*
 * Builds the menu description as plain dictionaries and lists. A section appends group
 * dictionaries to the groups list it was handed, and each group appends item dictionaries for its
 * settings. Visible texts are stored as delegates, so the lookup happens when the menu reads them,
 * not when the group is built. Main and Sub return the group itself, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace GC.Shared
{
    public sealed class GcMenuSection
    {
        private readonly List<object> groups;
        private readonly Func<string, string> text;

        /// <summary>
        /// data must hold a List&lt;object&gt; under "groups"; groups are added into that same
        /// list, so whoever owns data sees them.
        /// </summary>
        internal GcMenuSection(Dictionary<string, object> data, Func<string, string> text)
        {
            groups = (List<object>)data["groups"];
            this.text = text;
        }

        public GcMenuGroup Group(string id)
        {
            List<object> items = new List<object>();
            Func<string, string> t = text;
            // The title resolves through the section's text function under group_ plus the id.
            groups.Add(new Dictionary<string, object>
            {
                { "id", id }, { "title", (Func<string>)(() => t("group_" + id)) }, { "items", items }
            });
            return new GcMenuGroup(items, text);
        }

        // Own-text group with a guard: the headline is the raw title (the name of a
        // mod without text file), "guid" names the mod it belongs to.
        public GcMenuGroup Group(string id, Func<string> title, Func<string, string> groupText,
            string guid, Func<bool> allowed = null)
        {
            List<object> items = new List<object>();
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "id", id }, { "title", title }, { "items", items }, { "guid", guid }
            };
            // Optional callbacks are stored only when given, so a missing key means no such
            // callback was passed.
            if (allowed != null) data["allowed"] = allowed;
            groups.Add(data);
            return new GcMenuGroup(items, groupText);
        }
    }

    public sealed class GcMenuGroup
    {
        private readonly List<object> items;
        private readonly Func<string, string> text;

        internal GcMenuGroup(List<object> items, Func<string, string> text)
        {
            this.items = items;
            this.text = text;
        }

        public GcMenuGroup Main(string key, ConfigEntryBase entry, Func<bool> blocked = null,
            string oldMod = "", Func<string> note = null, double step = 0, string unit = "",
            Func<bool> requires = null, Func<bool> locked = null)
        { return Add(key, entry, 0, blocked, oldMod, note, step, unit, requires, locked); }

        public GcMenuGroup Sub(string key, ConfigEntryBase entry,
            double step = 0, string unit = "", Func<bool> blocked = null, string oldMod = "",
            Func<bool> requires = null, Func<bool> locked = null)
        { return Add(key, entry, 1, blocked, oldMod, null, step, unit, requires, locked); }

        /// <summary>
        /// level is 0 for Main and 1 for Sub, and Sub never carries a note. Name, description and
        /// enum labels are looked up as t_key_name, t_key_desc and enum_ plus the value.
        /// </summary>
        private GcMenuGroup Add(string key, ConfigEntryBase entry, int level,
            Func<bool> blocked, string oldMod, Func<string> note, double step, string unit,
            Func<bool> requires, Func<bool> locked)
        {
            Func<string, string> t = text;
            Dictionary<string, object> item = new Dictionary<string, object>
            {
                { "key", key }, { "entry", entry }, { "level", level },
                { "name", (Func<string>)(() => t("t_" + key + "_name")) },
                { "desc", (Func<string>)(() => t("t_" + key + "_desc")) },
                { "enumText", (Func<string, string>)(v => t("enum_" + v)) },
                { "step", step }, { "unit", unit },
                { "oldMod", oldMod }
            };
            if (blocked != null) item["blocked"] = blocked;
            if (note != null) item["note"] = note; // text for the current value
            if (requires != null) item["requires"] = requires;
            if (locked != null) item["locked"] = locked;
            items.Add(item);
            return this;
        }
    }
}
