/*
 * Builds the in-game options menu from data that other code registers. Section returns a
 * GcMenuSection over a per-key dictionary, and its groups and items are dictionaries too, read
 * back by string keys such as groups, items, entry, step and blocked. Nothing is drawn until Open,
 * which turns the sections, in order, into rows of Unity objects. Update then recomputes each
 * row's visibility and text, and the minus and plus buttons change the bound config entry through
 * Change. Close destroys the panel and forgets all rows, so every Open rebuilds from the current
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Shared
{
    /// <summary>
    /// The "GC Option" menu: its sections by order, their groups (hidden while their mod is not
    /// allowed) and the entries, each changed by its step with the buttons beside it.
    /// </summary>
    public sealed class GcMenu
    {
        private readonly ManualLogSource log;
        private readonly Func<string, string> ui;
        private readonly bool withButton;
        /// <summary>
        /// One dictionary per distinct section key, in registration order; Open sorts them by order
        /// without reordering this list.
        /// </summary>
        private readonly List<Dictionary<string, object>> sections = new List<Dictionary<string, object>>();
        /// <summary>
        /// Rows of the currently open panel only; Close empties this list and Open refills it.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Non-null exactly while the menu is open; Toggle and Update test it.
        /// </summary>
        private GameObject panel;
        private GameObject button;

        /// <summary>
        /// One line of the panel: a section heading, a group title or an entry. A null Visible
        /// means the row is always shown, and only entries get a Refresh, so headings keep the text
        /// set once in Open.
        /// </summary>
        private sealed class Row
        {
            public GameObject Go;
            public Func<bool> Visible;
            public Action<Row> Refresh;
            public TMP_Text Name, Value, Desc, Note;
        }

        /// <summary>
        /// ui maps the menu's own label keys (title, button, on, off, blocked, locked, requires) to
        /// text; withButton decides whether CheckHotkey creates a clickable button.
        /// </summary>
        public GcMenu(ManualLogSource log, Func<string, string> ui, bool withButton)
        {
            this.log = log; this.ui = ui; this.withButton = withButton;
        }

        // The menu's own labels are looked up under gck_ui_ plus the prefix.
        public static Func<string, string> UiText(string prefix)
        {
            return key => GcLoc.Get("gck_ui_" + prefix + key);
        }

        /// <summary>
        /// A second call with the same key reuses the first dictionary, so order, title and icon
        /// stay those of the first call and only the returned wrapper gets the new text function;
        /// groups from different callers thus share one section.
        /// </summary>
        public GcMenuSection Section(string key, int order, Func<string, string> text, string icon)
        {
            Dictionary<string, object> data = sections.FirstOrDefault(s => (string)s["key"] == key);
            if (data == null)
            {
                data = new Dictionary<string, object>
                {
                    { "key", key }, { "order", order }, { "title", (Func<string>)(() => text("title")) },
                    { "icon", icon }, { "groups", new List<object>() }
                };
                sections.Add(data);
            }
            return new GcMenuSection(data, text);
        }

        // Entries held back by an old mod that still runs are named once in the log.
        public void LogBlocked()
        {
            // Every item is checked whether or not its group is allowed, and a blocked check that
            // throws counts as not blocked through Safe.
            foreach (Dictionary<string, object> item in Items())
            {
                Func<bool> blocked = Get<Func<bool>>(item, "blocked");
                if (blocked != null && Safe(blocked))
                    log.LogInfo(string.Format("Menü: {0} ist gesperrt, solange {1} läuft.", item["key"], item["oldMod"]));
            }
        }

        public void CheckHotkey()
        {
            // The button is created on the first call that finds it missing, so it exists only
            // after CheckHotkey has run once.
            if (withButton && button == null) CreateButton();
            // The key is left alone while the chat or the console takes the keys.
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()) return;
            // An unset MenuKey leaves the button as the only way to toggle.
            if (KernPlugin.MenuKey != null && KernPlugin.MenuKey.Value.IsDown()) Toggle();
        }

        public void Toggle()
        {
            if (panel != null) Close();
            else Open();
        }

        public void Update()
        {
            if (panel == null) return;
            foreach (Row row in rows)
            {
                // A row's visibility comes from its group's allowed check; a check that throws
                // hides the row, since Safe returns false.
                bool visible = row.Visible == null || Safe(row.Visible);
                row.Go.SetActive(visible);
                // Hidden rows are not refreshed, so their text is rewritten only once they show
                // again.
                if (visible) row.Refresh?.Invoke(row);
            }
        }

        private void CreateButton()
        {
            button = new GameObject("GC_OptionButton", typeof(RectTransform));
            // The button survives scene loads, so it is created once and kept in the field.
            UnityEngine.Object.DontDestroyOnLoad(button);
            button.AddComponent<Button>().onClick.AddListener(Toggle);
            Label(button, "label", ui("button"));
        }

        private void Open()
        {
            panel = new GameObject("GC_Menu", typeof(RectTransform));
            panel.AddComponent<Canvas>();
            Label(panel, "title", ui("title"));
            // OrderBy is stable, so sections with equal order keep their registration order.
            foreach (Dictionary<string, object> section in sections.OrderBy(s => (int)s["order"]))
            {
                // Section headings get no visibility check and always show, even when all their
                // groups are hidden.
                Row head = AddRow((string)section["key"], null);
                head.Name.text = ((Func<string>)section["title"])();
                foreach (Dictionary<string, object> group in ((List<object>)section["groups"]).Cast<Dictionary<string, object>>())
                {
                    Func<bool> allowed = Get<Func<bool>>(group, "allowed");
                    // A group title row is named section key, slash, group id, and it shares the
                    // group's allowed check with its entries.
                    Row title = AddRow((string)section["key"] + "/" + group["id"], allowed);
                    title.Name.text = ((Func<string>)group["title"])();
                    foreach (Dictionary<string, object> item in ((List<object>)group["items"]).Cast<Dictionary<string, object>>())
                        AddEntry(item, allowed);
                }
            }
            // One Update right away fills the values and hides disallowed groups before the first
            // redraw.
            Update();
        }

        private void Close()
        {
            UnityEngine.Object.Destroy(panel);
            panel = null;
            // Clearing rows keeps Update from touching objects of the destroyed panel.
            rows.Clear();
        }

        private Row AddRow(string name, Func<bool> visible)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(panel.transform, false);
            Row row = new Row { Go = go, Visible = visible, Name = Label(go, "name", "") };
            rows.Add(row);
            return row;
        }

        private void AddEntry(Dictionary<string, object> item, Func<bool> allowed)
        {
            ConfigEntryBase entry = (ConfigEntryBase)item["entry"];
            // An item registered with a null entry gets no row; the entry key itself must still be
            // present in the dictionary.
            if (entry == null) return;
            Row row = AddRow((string)item["key"], allowed);
            row.Value = Label(row.Go, "value", "");
            row.Desc = Label(row.Go, "desc", "");
            row.Note = Label(row.Go, "note", "");
            Step(row.Go, "minus", item, -1);
            Step(row.Go, "plus", item, 1);
            // The closure captures item, so each Update rereads the entry's current value.
            row.Refresh = r => Fill(r, item);
        }

        private void Fill(Row row, Dictionary<string, object> item)
        {
            ConfigEntryBase entry = (ConfigEntryBase)item["entry"];
            string key = (string)item["key"];
            // Any level above zero gives the same two-space indent; deeper levels are not indented
            // further.
            string indent = (int)item["level"] > 0 ? "  " : "";
            string name = ((Func<string>)item["name"])();
            string desc = ((Func<string>)item["desc"])();
            // Without a text of its own the entry shows its setting's key and description: the
            // text functions give back the key they looked up, whatever their prefix.
            row.Name.text = indent + (name.EndsWith("t_" + key + "_name") ? entry.Definition.Key : name);
            row.Desc.text = desc.EndsWith("t_" + key + "_desc") ? entry.Description.Description : desc;
            row.Value.text = ValueText(item, entry);
            Func<string> note = Get<Func<string>>(item, "note");
            // Only one state shows, in this precedence: blocked with the old mod's name, then
            // locked, then missing requirements; a note n with a locked entry reads n followed by
            // the locked text in brackets.
            string state = Blocked(item) ? ui("blocked") + " " + item["oldMod"]
                : Locked(item) ? ui("locked")
                : Missing(item) ? ui("requires") : "";
            row.Note.text = (note != null ? note() : "") + (state.Length > 0 ? " (" + state + ")" : "");
        }

        private string ValueText(Dictionary<string, object> item, ConfigEntryBase entry)
        {
            object value = entry.BoxedValue;
            // Booleans show the ui texts for on and off rather than True or False.
            if (value is bool b) return ui(b ? "on" : "off");
            if (entry.SettingType.IsEnum)
            {
                string text = ((Func<string, string>)item["enumText"])(value.ToString());
                // Same fallback as for names: a text still ending in enum_ plus the value counts
                // as untranslated, and the raw enum name shows.
                return text.EndsWith("enum_" + value) ? value.ToString() : text;
            }
            if (value is KeyboardShortcut k) return k.ToString();
            // Floats show at most two decimals with a dot, e.g. 1.5 as 1.5 and 0.333 as 0.33,
            // followed by the item's unit.
            if (value is float f) return f.ToString("0.##", CultureInfo.InvariantCulture) + item["unit"];
            // Ints, doubles and any other type use invariant formatting with no rounding.
            return Convert.ToString(value, CultureInfo.InvariantCulture) + item["unit"];
        }

        private void Step(GameObject parent, string name, Dictionary<string, object> item, int direction)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<Button>().onClick.AddListener(() => Change(item, direction));
            Label(go, "label", direction < 0 ? "-" : "+");
        }

        // Blocked, locked or missing requirements leave the value as it is.
        private void Change(Dictionary<string, object> item, int direction)
        {
            if (Blocked(item) || Locked(item) || Missing(item)) return;
            ConfigEntryBase entry = (ConfigEntryBase)item["entry"];
            // The step must be stored as a boxed double; zero or a negative step is treated as 1.
            double step = (double)item["step"];
            if (step <= 0) step = 1;
            object value = entry.BoxedValue;
            // Booleans flip whichever button is pressed.
            if (value is bool b) entry.BoxedValue = !b;
            else if (entry.SettingType.IsEnum)
            {
                Array values = Enum.GetValues(entry.SettingType);
                int at = Array.IndexOf(values, value);
                // Enum values wrap both ways: with three values and the current one at index 0,
                // minus gives ((0-1)%3+3)%3 = 2, the last value; a value not in the list has index
                // -1, so plus lands on index 0.
                entry.BoxedValue = values.GetValue(((at + direction) % values.Length + values.Length) % values.Length);
            }
            else if (value is int i) entry.BoxedValue = i + (int)Math.Round(step) * direction;
            else if (value is float f) entry.BoxedValue = (float)Math.Round(f + step * direction, 4);
            else if (value is double d) entry.BoxedValue = Math.Round(d + step * direction, 4);
            else return;
            Update();
        }

        private static bool Blocked(Dictionary<string, object> item) { Func<bool> f = Get<Func<bool>>(item, "blocked"); return f != null && Safe(f); }
        private static bool Locked(Dictionary<string, object> item) { Func<bool> f = Get<Func<bool>>(item, "locked"); return f != null && Safe(f); }
        /// <summary>
        /// Missing works the other way round from Blocked and Locked: the requires check must
        /// return true for the entry to be editable, and a check that throws counts as missing.
        /// </summary>
        private static bool Missing(Dictionary<string, object> item) { Func<bool> f = Get<Func<bool>>(item, "requires"); return f != null && !Safe(f); }

        /// <summary>
        /// Any exception from a registered check is swallowed and read as false, so one broken
        /// check cannot stop the menu from drawing.
        /// </summary>
        private static bool Safe(Func<bool> f)
        {
            try { return f(); }
            catch { return false; }
        }

        /// <summary>
        /// A missing key and a value of another type both give null, which the callers read as no
        /// check.
        /// </summary>
        private static T Get<T>(Dictionary<string, object> data, string key) where T : class
        {
            object value;
            return data.TryGetValue(key, out value) ? value as T : null;
        }

        /// <summary>
        /// Flattens all items of all sections and groups, in registration order.
        /// </summary>
        private IEnumerable<Dictionary<string, object>> Items()
        {
            return sections.SelectMany(s => ((List<object>)s["groups"]).Cast<Dictionary<string, object>>())
                .SelectMany(g => ((List<object>)g["items"]).Cast<Dictionary<string, object>>());
        }

        /// <summary>
        /// Every label is a TextMeshPro child named by its role; rows keep the returned text
        /// objects so that Fill can rewrite them.
        /// </summary>
        private static TMP_Text Label(GameObject parent, string name, string text)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            TMP_Text label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }
    }
}
