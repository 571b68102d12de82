/*
 * Keeps a five-slot, one-row inventory of leashes for the local player, read from a Base64
 * ZPackage string in the player's custom data and written back whenever that inventory changes.
 * Slots open by Care skill thresholds, and the placement, drop-check and equip helpers combine
 * that count with a rule of at most one linked leash in the first eight columns of the player's
 * row 0. On death, BeforeGrave applies the world's death keys to the bar and records the player,
 * and IntoGrave later uses that record once to move the remaining unequipped leashes into the
 * grave. Two views show the bar: a HUD row cloned from hotbar elements and placed beside the
 * HotkeyBar by Tick, and a cloned InventoryGrid in the inventory panel driven by UpdateGrid. All
 * state is static, and Forget drops the cached bar so the next Of call reloads it.
 */
using System;
using System.Collections.Generic;
using GC.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Server.Leash
{
    /// <summary>Der Reiter kann einen ganzen Stall halten.</summary>
    /// <remarks>
    /// Eine Leiste mit fünf Plätzen für Leinen neben der Hotbar. Die Plätze werden mit der
    /// Pflege-Fertigkeit frei, der Inhalt liegt im CustomData des Spielers.
    /// </remarks>
    internal static class LeashBar
    {
        /// <summary>
        /// Width of the bar inventory. Use, UpdateHud and UpdateGrid index Levels by slot column,
        /// so Levels needs one entry per slot.
        /// </summary>
        internal const int Slots = 5;

        /// <summary>
        /// Save removes this key when the bar is empty, so an empty bar leaves no entry in the
        /// custom data.
        /// </summary>
        private const string DataKey = "gc_leashbar";
        /// <summary>
        /// Used twice: as the horizontal space between the last hotbar element and the bar, and as
        /// the height of each slot's key label.
        /// </summary>
        private const float Gap = 18f;

        /// <summary>Stufen der Tierpflege, ab denen je ein Platz frei wird.</summary>
        internal static readonly int[] Levels = { 1, 25, 50, 75, 90 };

        /// <summary>
        /// owner and bar form a pair: bar is the loaded leash inventory of owner. Of fills both,
        /// and Forget clears both.
        /// </summary>
        private static Player owner;
        private static Inventory bar;
        /// <summary>
        /// Set by BeforeGrave and cleared by the next IntoGrave, which only acts when this matches
        /// the dying player's inventory.
        /// </summary>
        private static Player pendingGrave;

        // HUD neben der Hotbar
        private static RectTransform hud;
        /// <summary>
        /// Lazily found HotkeyBar, reused for positioning both the HUD row and the panel grid.
        /// </summary>
        private static HotkeyBar hotkeysCache;
        private static readonly List<HudSlot> HudSlots = new List<HudSlot>();
        /// <summary>
        /// References to the named child parts of one cloned hotbar element, so UpdateHud need not
        /// search for them every frame.
        /// </summary>
        private sealed class HudSlot
        {
            public GameObject Go;
            public Image Icon;
            public GuiBar Durability;
            public TMP_Text Amount;
            public GameObject Equiped;
            public GameObject Queued;
            public Image Back;
        }

        // Inventory-Panel
        private static InventoryGrid grid;
        /// <summary>
        /// Number of grid elements seen on the last UpdateGrid. EnsureGrid sets it to -1 so the key
        /// labels are styled on the first update after the grid is built.
        /// </summary>
        private static int gridElements;

        /// <summary>
        /// Returns null for any player other than the local one. It keeps the same Inventory
        /// instance between calls and reloads only when the player changes or Forget has cleared
        /// the cache, so each load attaches exactly one change handler.
        /// </summary>
        internal static Inventory Of(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return null;
            }

            if (owner != player || bar == null)
            {
                owner = player;
                bar = Load(player);
            }

            return bar;
        }

        private static Inventory Load(Player player)
        {
            // One row of Slots columns. The column (m_gridPos.x) is the slot number used by every
            // unlock check.
            var inventory = new Inventory("GC_LeashBar", null, Slots, 1);
            if (player.m_customData.TryGetValue(DataKey, out var data) && data.Length > 0)
            {
                try
                {
                    // The stored string is Base64 of a ZPackage written by Save.
                    inventory.Load(new ZPackage(Convert.FromBase64String(data)));
                    // Loaded items have their equipped flag cleared, so a stored flag does not
                    // mark an item as equipped after loading.
                    foreach (var item in inventory.GetAllItems())
                    {
                        item.m_equipped = false;
                    }
                }
                catch (Exception ex)
                {
                    // On a decode or parse failure the bar starts empty. The unreadable string is
                    // copied to a second key because the next change runs Save, which overwrites
                    // DataKey.
                    inventory.RemoveAll();
                    player.m_customData["gc_leashbar_kaputt"] = data;
                    Plugin.Log.LogWarning($"Leinenleiste: gespeicherte Leinen nicht lesbar ({ex.Message}), der alte Stand liegt unter gc_leashbar_kaputt.");
                }
            }

            // The handler captures this player and this inventory, so every change to the bar is
            // written straight into the player's custom data.
            inventory.m_onChanged += () => Save(player, inventory);
            return inventory;
        }

        internal static void Save(Player player, Inventory inventory)
        {
            // An empty bar deletes the key instead of storing an empty package.
            if (inventory.NrOfItems() == 0)
            {
                player.m_customData.Remove(DataKey);
            }
            else
            {
                var pkg = new ZPackage();
                inventory.Save(pkg);
                player.m_customData[DataKey] = Convert.ToBase64String(pkg.GetArray());
            }
        }

        /// <summary>Wie viele Plätze der Leiste schon frei sind.</summary>
        internal static int Unlocked(Player player)
        {
            // With the Care feature off or no skill set, all five slots count as open.
            if (!Care.Enabled.Value || Care.Skill == Skills.SkillType.None)
            {
                return Slots;
            }

            // Counts thresholds reached. For example, level 50 meets 1, 25 and 50, so 3 slots are
            // open, and level 0 opens none. Because Levels is ascending, the open slots are always
            // columns 0 to open-1.
            var level = player.GetSkillLevel(Care.Skill);
            var open = 0;
            foreach (var step in Levels)
            {
                if (level >= step)
                {
                    open++;
                }
            }

            return open;
        }

        internal static bool Contains(Player player, ItemDrop.ItemData item)
        {
            var inventory = Of(player);
            return inventory != null && inventory.ContainsItem(item);
        }

        /// <summary>
        /// A leash in the bar only counts when its column is unlocked. For example, with 3 open
        /// slots, an item at x = 3 is held but not active.
        /// </summary>
        internal static bool Active(Player player, ItemDrop.ItemData item)
        {
            return Contains(player, item) && item.m_gridPos.x < Unlocked(player);
        }

        /// <summary>
        /// Looks in the player's own inventory first, then in the bar. Returns null when the item
        /// is in neither.
        /// </summary>
        internal static Inventory InventoryWith(Player player, ItemDrop.ItemData item)
        {
            var holder = player.GetInventory();
            if (!holder.ContainsItem(item))
            {
                return Contains(player, item) ? bar : null;
            }

            return holder;
        }

        /// <summary>
        /// Returns the first bar item whose custom data under Plugin.KeyItemId equals id, or null
        /// if none matches or the player is not the local one.
        /// </summary>
        internal static ItemDrop.ItemData Find(Player player, string id)
        {
            var inventory = Of(player);
            if (inventory == null)
            {
                return null;
            }

            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_customData != null && item.m_customData.TryGetValue(Plugin.KeyItemId, out var found) && found == id)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the first active link held by this player whose item is in the hotbar per
        /// Links.InHotbar and still in the player's inventory. exclude lets a caller ignore the
        /// item being dragged. A non-null result means the one hotbar leash place is taken.
        /// </summary>
        internal static Link HotbarLink(Player player, ItemDrop.ItemData exclude)
        {
            var holder = player.GetInventory();
            foreach (var link in Links.Active)
            {
                if (link.Holder == player && link.Item != null && link.Item != exclude && Links.InHotbar(link.Item) && holder.ContainsItem(link.Item))
                {
                    return link;
                }
            }

            return null;
        }

        /// <summary>
        /// Empty unlocked bar slots, plus at most one more for the hotbar when no leash is there
        /// yet and Posts reports a free hotbar slot. For example, with 3 open slots, one of them
        /// filled, and a free hotbar without a leash, the result is 2 + 1 = 3.
        /// </summary>
        internal static int FreePlaces(Player player)
        {
            var free = 0;
            var inventory = Of(player);
            if (inventory != null)
            {
                var open = Unlocked(player);
                for (var x = 0; x < open; x++)
                {
                    if (inventory.GetItemAt(x, 0) == null)
                    {
                        free++;
                    }
                }
            }

            if (HotbarLink(player, null) == null && Posts.FreeHotbarSlots(player.GetInventory()) > 0)
            {
                free++;
            }

            return free;
        }

        /// <summary>
        /// Fills the leftmost empty unlocked bar slot first. Otherwise it uses the first empty slot
        /// in the first eight columns of row 0 of the player's inventory. Returns false when
        /// neither is possible.
        /// </summary>
        internal static bool Place(Player player, ItemDrop.ItemData item)
        {
            var inventory = Of(player);
            if (inventory != null)
            {
                var open = Unlocked(player);
                for (var x = 0; x < open; x++)
                {
                    if (inventory.GetItemAt(x, 0) == null && inventory.AddItem(item, new Vector2i(x, 0)))
                    {
                        return true;
                    }
                }
            }

            // Liegt schon eine Leine in der Hotbar, kommt keine zweite dazu.
            if (HotbarLink(player, null) != null)
            {
                return false;
            }

            var holder = player.GetInventory();
            // Math.Min guards against an inventory narrower than the eight hotbar columns.
            for (var x = 0; x < Math.Min(8, holder.GetWidth()); x++)
            {
                if (holder.GetItemAt(x, 0) == null && holder.AddItem(item, new Vector2i(x, 0)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Eine Leine an der Leiste anlegen oder ablegen.</summary>
        internal static void Use(Player player, int x)
        {
            var inventory = Of(player);
            if (inventory == null)
            {
                return;
            }

            if (x >= Unlocked(player))
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_locked", x + 1, Levels[x]));
                return;
            }

            var item = inventory.GetItemAt(x, 0);
            if (item == null)
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_empty", x + 1));
                return;
            }

            player.ToggleEquipped(item);
        }

        /// <summary>
        /// Für den Rucksack des Besitzers gilt auch ein Stück als enthalten, das in der Leiste liegt.
        /// </summary>
        internal static bool ContainsForEquip(Inventory inventory, ItemDrop.ItemData item)
        {
            // A bar item counts as contained only when the inventory asked about is the owner's
            // main inventory, not a container.
            return inventory.ContainsItem(item) || (owner != null && bar != null && inventory == owner.GetInventory() && bar.ContainsItem(item));
        }

        /// <summary>
        /// Prüft, ob ein Stück oder ein Tausch an den Zielplatz darf. In die Leiste kommen nur Leinen.
        /// </summary>
        /// <returns>Warum das Ziel nicht geht, oder null.</returns>
        internal static string DropRefusal(Inventory target, Inventory from, ItemDrop.ItemData item, Vector2i pos)
        {
            // Without a loaded bar for the local player there is nothing to check, and null means
            // the drop is allowed.
            var player = owner;
            if (player == null || bar == null || player != Player.m_localPlayer)
            {
                return null;
            }

            var at = target.GetItemAt(pos.x, pos.y);
            // Dropping an item back onto its own place is always allowed.
            if (at == item)
            {
                return null;
            }

            if (target == bar)
            {
                if (!Plugin.IsLeash(item, out _))
                {
                    return GcLoc.Get("gclb_only_leash");
                }

                if (pos.x >= Unlocked(player))
                {
                    // The clamp keeps the Levels index in range even when pos.x lies beyond the
                    // bar's width.
                    return GcLoc.Get("gclb_locked", pos.x + 1, Levels[Mathf.Clamp(pos.x, 0, Slots - 1)]);
                }
            }

            // Dragging a leash out of the bar onto an occupied slot would swap the occupant into
            // the bar, so a non-leash occupant is refused.
            if (from == bar && target != bar && at != null && !Plugin.IsLeash(at, out _))
            {
                return GcLoc.Get("gclb_only_leash");
            }

            // In gesperrte Plätze rutscht weder die Leine selbst noch ein Tausch, den sie auslöst.
            if (from == bar && at != null && item.m_gridPos.x >= Unlocked(player))
            {
                // The message names the dragged leash's own bar column, because that is where the
                // swapped item would end up.
                return GcLoc.Get("gclb_locked", item.m_gridPos.x + 1, Levels[Mathf.Clamp(item.m_gridPos.x, 0, Slots - 1)]);
            }

            // In der Hotbar darf nur eine Leine liegen.
            var holder = player.GetInventory();
            // Row 0, columns 0 to 7 of the player's inventory are the hotbar. A linked leash may
            // enter only if no other leash is there, or if the one there is the item it swaps with
            // and that item therefore leaves.
            if (target == holder && pos.y == 0 && pos.x < 8)
            {
                var link = Links.ForItem(item);
                if (link != null)
                {
                    var inHotbar = HotbarLink(player, item);
                    if (inHotbar != null && inHotbar.Item != at)
                    {
                        return GcLoc.Get("gclb_hotbar_one");
                    }
                }
            }

            // Reverse case: a hotbar item dropped onto a linked leash elsewhere swaps that leash
            // into the hotbar. HotbarLink excludes the dragged item because it leaves the hotbar,
            // so any other leash found there blocks the swap.
            if (from == holder && item.m_gridPos.y == 0 && item.m_gridPos.x < 8 && at != null)
            {
                var link = Links.ForItem(at);
                if (link != null)
                {
                    var inHotbar = HotbarLink(player, item);
                    if (inHotbar != null && inHotbar.Item != at)
                    {
                        return GcLoc.Get("gclb_hotbar_one");
                    }
                }
            }

            return null;
        }

        /// <summary>Wendet die Todesregeln der Welt auf die Leiste an und merkt sich den Spieler fürs Grab.</summary>
        internal static void BeforeGrave(Player player)
        {
            // Does nothing, not even recording the player, when the bar is empty, no world is
            // loaded, or the NoBuildCost global key is set.
            var world = ZoneSystem.instance;
            var inventory = Of(player);
            if (inventory == null || inventory.NrOfItems() == 0 || world == null || world.GetGlobalKey(GlobalKeys.NoBuildCost))
            {
                return;
            }

            var keepEquipped = world.GetGlobalKey(GlobalKeys.DeathKeepEquip);
            var deleteUnequipped = world.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped);
            // With neither keep key set, deletion also takes equipped leashes. For example,
            // DeathDeleteItems alone removes every non-quest leash, while DeathDeleteUnequipped
            // keeps the equipped ones.
            var deleteAll = !keepEquipped && !deleteUnequipped;

            if (world.GetGlobalKey(GlobalKeys.DeathDeleteItems) | deleteUnequipped)
            {
                // Iterates over a copy because RemoveItem changes the bar's item list.
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (item.m_shared.m_questItem || (!deleteAll && item.m_equipped))
                    {
                        continue;
                    }

                    if (item.m_equipped)
                    {
                        player.UnequipItem(item, false);
                    }

                    inventory.RemoveItem(item);
                }
            }

            var holder = player.GetInventory();
            // Only when the player's own inventory is empty does the bar hand its unequipped
            // leashes over to it. Equipped ones are unequipped and moved too unless DeathKeepEquip
            // is set, in which case they stay in the bar.
            if (holder.NrOfItems() == 0)
            {
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (item.m_equipped && !keepEquipped)
                    {
                        player.UnequipItem(item, false);
                    }

                    // An item is removed from the bar only if AddItem accepted it, so nothing is
                    // lost when the backpack is full.
                    if (!item.m_equipped && holder.AddItem(item))
                    {
                        inventory.RemoveItem(item);
                    }
                }
            }

            // Read and cleared by IntoGrave.
            pendingGrave = player;
        }

        /// <summary>
        /// Schiebt eine Leine aus der Leiste in den offenen Behälter oder sonst in den Rucksack.
        /// </summary>
        internal static void QuickMove(InventoryGui gui, ItemDrop.ItemData item)
        {
            // Acts only on items that are in the local player's bar.
            var player = Player.m_localPlayer;
            if (player == null || !(Of(player)?.ContainsItem(item) ?? false))
            {
                return;
            }

            // The item is unequipped before the room check, so a full target leaves the leash in
            // the bar but unequipped.
            player.RemoveEquipAction(item);
            player.UnequipItem(item, true);

            // An open container takes precedence over the player's own inventory.
            var target = gui.m_currentContainer != null ? gui.m_currentContainer.GetInventory() : player.GetInventory();
            if (!target.HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_no_room"));
                return;
            }

            target.MoveItemToThis(bar, item);
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f);
        }

        internal static bool IsBar(Inventory inventory)
        {
            return inventory != null && inventory == bar;
        }

        /// <summary>Die Leinen landen mit im Grab, ohne in den Rucksack des Reiters zurückzukehren.</summary>
        internal static void IntoGrave(Inventory grave, Inventory original)
        {
            // The recorded player is used once. A grave for any other inventory clears the record
            // without moving anything.
            var player = pendingGrave;
            pendingGrave = null;
            if (player == null || original != player.GetInventory())
            {
                return;
            }

            var inventory = Of(player);
            if (inventory == null)
            {
                return;
            }

            // Equipped and quest leashes stay in the bar. Every other leash goes into the grave,
            // and a leash leaves the bar only when the grave accepted it.
            foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (item.m_equipped || item.m_shared.m_questItem)
                {
                    continue;
                }

                if (!grave.HaveEmptySlot())
                {
                    // Adds a row when the grave is full, so AddItem has a free slot to use.
                    grave.m_height++;
                }

                if (grave.AddItem(item))
                {
                    inventory.RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// An iterator, so the check runs only when a caller enumerates it. It yields bar items
        /// lying in unlocked columns.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> OpenItems(Player player)
        {
            var inventory = Of(player);
            if (inventory == null)
            {
                yield break;
            }

            var open = Unlocked(player);
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_gridPos.x < open)
                {
                    yield return item;
                }
            }
        }

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // The row is hidden when there is no player, the player is dead, the plugin is off, or
            // nothing is unlocked and the bar is empty.
            var show = player != null && !player.IsDead() && Plugin.On && Of(player) != null && (Unlocked(player) > 0 || Of(player).NrOfItems() > 0);
            if (!show || player == null)
            {
                if (hud != null)
                {
                    hud.gameObject.SetActive(false);
                }

                return;
            }

            if (!EnsureHud())
            {
                return;
            }

            var dialog = InventoryGui.IsVisible();
            // While the inventory dialog is open, the panel grid from UpdateGrid shows the bar
            // instead, so the HUD row is hidden and not refreshed.
            hud.gameObject.SetActive(!dialog);
            if (!dialog)
            {
                UpdateHud(player);
            }
        }

        private static HotkeyBar Hotkeys()
        {
            if (hotkeysCache == null && Hud.instance != null)
            {
                // The true flag includes inactive children, so the bar is found even while the HUD
                // is hidden.
                hotkeysCache = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            }

            return hotkeysCache;
        }

        private static Vector2 Position(HotkeyBar hotkeys)
        {
            // Places the row just past the eight hotbar elements. For example, an element space of
            // 70 puts it 8 × 70 + 18 = 578 units to the right of the hotbar's anchored position.
            return ((RectTransform)hotkeys.transform).anchoredPosition + new Vector2(8f * hotkeys.m_elementSpace + Gap, 0f);
        }

        /// <summary>
        /// Builds the HUD once, as a sibling of the hotbar with the same anchors and pivot, so the
        /// offset from Position lines up with it.
        /// </summary>
        private static bool EnsureHud()
        {
            if (hud != null)
            {
                return true;
            }

            var hotkeys = Hotkeys();
            if (hotkeys == null || hotkeys.m_elementPrefab == null)
            {
                return false;
            }

            var parent = (RectTransform)hotkeys.transform;
            var root = new GameObject("GC_LeashBar", typeof(RectTransform));
            root.transform.SetParent(parent.parent, false);
            hud = (RectTransform)root.transform;
            hud.anchorMin = parent.anchorMin;
            hud.anchorMax = parent.anchorMax;
            hud.pivot = parent.pivot;
            hud.sizeDelta = new Vector2(Slots * hotkeys.m_elementSpace, parent.sizeDelta.y);
            hud.anchoredPosition = Position(hotkeys);

            HudSlots.Clear();
            for (var i = 0; i < Slots; i++)
            {
                var go = UnityEngine.Object.Instantiate(hotkeys.m_elementPrefab, hud);
                go.name = "GC_LeashSlot" + (i + 1);
                go.transform.localPosition = new Vector3(i * hotkeys.m_elementSpace, 0f, 0f);

                var button = go.GetComponent<Button>();
                if (button != null)
                {
                    // The cloned prefab's click listeners are removed, so the copies do not run
                    // any listeners carried over from the prefab.
                    button.onClick.RemoveAllListeners();
                }

                var slot = new HudSlot
                {
                    Go = go,
                    Icon = go.transform.Find("icon").GetComponent<Image>(),
                    Durability = go.transform.Find("durability").GetComponent<GuiBar>(),
                    Amount = go.transform.Find("amount").GetComponent<TMP_Text>(),
                    Equiped = go.transform.Find("equiped").gameObject,
                    Queued = go.transform.Find("queued").gameObject,
                    Back = go.transform.Find("bkg")?.GetComponent<Image>()
                };
                // Slot i shows key label Alt+(i+1).
                StyleBinding(go.transform.Find("binding").GetComponent<TMP_Text>(), i + 1);
                go.transform.Find("selected")?.gameObject.SetActive(false);
                HudSlots.Add(slot);
            }

            return true;
        }

        private static void UpdateHud(Player player)
        {
            var hotkeys = Hotkeys();
            var inventory = Of(player);
            if (hud == null || hotkeys == null || inventory == null)
            {
                return;
            }

            // The position is reapplied on each update, so the row follows the hotbar if the
            // hotbar moves.
            hud.anchoredPosition = Position(hotkeys);
            var open = Unlocked(player);
            for (var x = 0; x < HudSlots.Count; x++)
            {
                var slot = HudSlots[x];
                var locked = x >= open;
                var item = inventory.GetItemAt(x, 0);
                if (slot.Back != null)
                {
                    // Locked slots get a faded background, and a locked item also gets a greyed
                    // icon below.
                    slot.Back.color = locked ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
                }

                slot.Icon.gameObject.SetActive(item != null);
                slot.Durability.gameObject.SetActive(false);
                slot.Equiped.SetActive(item != null && item.m_equipped);
                slot.Queued.SetActive(item != null && player.IsEquipActionQueued(item));

                var text = "";
                if (item != null)
                {
                    slot.Icon.sprite = item.GetIcon();
                    slot.Icon.color = locked ? new Color(0.5f, 0.5f, 0.5f, 0.8f) : Color.white;

                    // The durability bar shows only for items that use durability and are below
                    // maximum.
                    var durability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                    slot.Durability.gameObject.SetActive(durability);
                    if (durability)
                    {
                        if (item.m_durability <= 0)
                        {
                            slot.Durability.SetValue(1f);
                            // A broken item makes the bar flash: red while sin(10·t) is positive,
                            // transparent otherwise, which is about a 0.63 second cycle.
                            slot.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
                        }
                        else
                        {
                            slot.Durability.SetValue(item.GetDurabilityPercentage());
                            slot.Durability.ResetColor();
                        }
                    }

                    var link = Links.ForItem(item);
                    if (link != null && link.Tame != null)
                    {
                        text = Short(link.Tame.GetHoverName());
                    }
                }

                if (locked)
                {
                    // The unlock level replaces the tame's name on locked slots.
                    text = GcLoc.Get("gclb_from", Levels[x]);
                }

                slot.Amount.gameObject.SetActive(text.Length > 0);
                slot.Amount.text = text;
            }
        }

        /// <summary>Beschriftet den Platz mit seiner Taste, ohne Umbruch und oben links.</summary>
        private static void StyleBinding(TMP_Text binding, int slot)
        {
            binding.enabled = true;
            binding.text = "Alt+" + slot;
            binding.textWrappingMode = TextWrappingModes.NoWrap;
            binding.overflowMode = TextOverflowModes.Overflow;
            // The font size is capped at 15 but never enlarged.
            binding.fontSize = Mathf.Min(binding.fontSize, 15f);
            binding.alignment = TextAlignmentOptions.TopLeft;
            var rect = binding.rectTransform;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(4f, -2f);
            rect.sizeDelta = new Vector2(56f, Gap);
        }

        private static string Short(string name)
        {
            var text = Localization.instance != null ? Localization.instance.Localize(name) : name;
            // Localized names longer than 9 characters are cut to 8 plus an ellipsis. For example,
            // an 11-character name becomes its first 8 characters followed by "…", while a
            // 9-character name stays whole.
            return text.Length > 9 ? text.Substring(0, 8) + "…" : text;
        }

        internal static void UpdateGrid(InventoryGui gui, Player player)
        {
            var inventory = Plugin.On ? Of(player) : null;
            // The grid is hidden when the plugin is off, the player is not the local one, or
            // nothing is unlocked and the bar is empty.
            if (inventory == null || (Unlocked(player) == 0 && inventory.NrOfItems() == 0))
            {
                if (grid != null)
                {
                    grid.gameObject.SetActive(false);
                }

                return;
            }

            if (!EnsureGrid(gui))
            {
                return;
            }

            grid.gameObject.SetActive(true);
            var hotkeys = Hotkeys();
            if (hotkeys != null)
            {
                ((RectTransform)grid.transform).anchoredPosition = Position(hotkeys);
            }

            // UpdateInventory may rebuild grid.m_elements. A changed element count is taken as a
            // rebuild, and the new elements then need their key labels styled again.
            grid.UpdateInventory(inventory, player, gui.m_dragItem);

            var open = Unlocked(player);
            var elements = grid.m_elements;
            var rebuild = elements.Count != gridElements;
            gridElements = elements.Count;
            foreach (var element in elements)
            {
                var x = element.Position.x;

                if (rebuild)
                {
                    var binding = element.transform.Find("binding")?.GetComponent<TMP_Text>();
                    if (binding != null)
                    {
                        StyleBinding(binding, x + 1);
                    }
                }

                var locked = x >= open;
                if (element.m_button != null && element.m_button.image != null)
                {
                    element.m_button.image.color = locked ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
                }

                if (locked)
                {
                    element.m_icon.color = new Color(0.5f, 0.5f, 0.5f, 0.8f);
                    // The locked tooltip is set only on empty slots, so a stored leash in a locked
                    // slot keeps its own tooltip.
                    if (!element.m_used)
                    {
                        element.m_tooltip.m_topic = GcLoc.Get("gclb_tooltip_topic");
                        element.m_tooltip.m_text = GcLoc.Get("gclb_tooltip_locked", Levels[Mathf.Clamp(x, 0, Slots - 1)]);
                    }
                }
            }
        }

        private static bool EnsureGrid(InventoryGui gui)
        {
            if (grid != null)
            {
                return true;
            }

            if (gui.m_playerGrid == null || gui.m_inventoryRoot == null)
            {
                return false;
            }

            // Clones the player's grid to reuse its layout and prefab, then destroys the cloned
            // element children, so UpdateInventory builds fresh elements for the bar.
            var root = UnityEngine.Object.Instantiate(gui.m_playerGrid.gameObject, gui.m_inventoryRoot);
            root.name = "GC_LeashBarGrid";
            var secondary = root.GetComponent<InventoryGrid>();
            foreach (Transform child in secondary.m_gridRoot)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            var rect = (RectTransform)root.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(Slots * secondary.m_elementSpace, 64f);

            var own = new GameObject("GC_LeashBarGroup", typeof(RectTransform));
            own.transform.SetParent(root.transform, false);
            // The grid gets its own inactive group with a very low priority.
            var group = own.AddComponent<UIGroupHandler>();
            group.m_groupPriority = -1000;
            group.SetActive(false);
            secondary.m_uiGroup = group;

            // Selecting and releasing go through the inventory GUI's own handlers, so drags
            // between the bar and other grids use the normal move logic. A right click toggles
            // equipping instead.
            secondary.m_onSelected = (g, item, pos, mod) => gui.OnSelectedItem(g, item, pos, mod);
            secondary.m_onReleased = (g, item, pos) => gui.OnReleasedItem(g, item, pos);
            secondary.m_onRightClick = (g, item, pos) =>
            {
                if (item != null && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.ToggleEquipped(item);
                }
            };
            // Navigation and touch callbacks are set to empty actions.
            secondary.m_onEnter = (g, pos) => { };
            secondary.OnMoveToLowerInventoryGrid = pos => { };
            secondary.OnMoveToUpperInventoryGrid = pos => { };
            secondary.OnSetTouchSelection = g => { };
            secondary.CanDropDragOntoItem = gui.CanDropDragOntoItem;

            grid = secondary;
            // -1 never equals a real element count, so the first UpdateGrid always styles the key
            // labels.
            gridElements = -1;
            return true;
        }

        internal static void Forget(Player player)
        {
            // Clears the cache when the player is the cached owner or the local player. The next
            // Of call then reloads the bar from custom data with a new Inventory.
            if (owner == player || player == Player.m_localPlayer)
            {
                owner = null;
                bar = null;
            }
        }
    }
}
