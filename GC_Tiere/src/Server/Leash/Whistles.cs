/*
 * Defines up to four whistle items ranked 1 to 4, each cloned from the first material it needs,
 * and turns a blow into an order for the player's held leashed animals. CreateItems registers the
 * items with Jotunn and records each rank under its display name, which IsWhistle later uses to
 * recognise a whistle and its rank on any item. ApplyRecipes enables or disables the recipes from
 * the settings. Blow locks the used item for five seconds before passing its rank to
 * Orders.Command. Countdown shows a HUD text with either the whistle's lock or the held leash's
 * animal pause, and drives Orders.Tick.
 */
using System.Collections.Generic;
using GC.Shared;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace GC.Server.Leash
{
    /// <summary>Die vier Tierpfeifen, nach Rang: Edelholz, Eisen, Walkürenpfeife, Flammenmetall.</summary>
    internal static class Whistles
    {
        // Seconds a whistle is locked after use, and of its speed.
        internal const float Seconds = 5f;

        // Per rank 12.5 % less pause and 6.25 % more speed: −50 % and +25 % for the fourth.
        internal const float PauseCut = 0.125f;

        internal const float SpeedGain = 0.0625f;

        /// <summary>
        /// Rank of the valkyrie whistle, which the courier also uses; it is the third entry of
        /// Needs.
        /// </summary>
        internal const int Valkyrie = 3;

        // By rank; the first need is the material the whistle is made from.
        private static readonly RequirementConfig[][] Needs =
        {
            new[] { new RequirementConfig("FineWood", 4) },
            new[] { new RequirementConfig("Iron", 2) },
            new[] { new RequirementConfig("BlackMetal", 2), new RequirementConfig("Thunderstone", 1) },
            new[] { new RequirementConfig("FlametalNew", 2) }
        };

        /// <summary>
        /// Indexed by rank − 1; an entry stays null when its material prefab is missing or Jotunn
        /// rejects the item, and ApplyRecipes skips it.
        /// </summary>
        private static readonly CustomItem[] Items = new CustomItem[4];

        /// <summary>
        /// Keyed by the display name, which for all ranks but the valkyrie one includes the
        /// material's item name, so IsWhistle can check any ItemData.
        /// </summary>
        private static readonly Dictionary<string, int> ByName = new Dictionary<string, int>();

        /// <summary>
        /// Keyed by the item instance, so two whistles of one rank lock separately; entries stay
        /// after expiry, when LockLeft simply turns negative.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> Locks = new Dictionary<ItemDrop.ItemData, float>();

        private static AudioMixerGroup sfx;

        internal static void CreateItems()
        {
            for (var rank = 1; rank <= Needs.Length; rank++)
            {
                var material = Needs[rank - 1][0].Item;
                // A missing material skips that rank only; the other ranks keep their numbers.
                var source = PrefabManager.Instance.GetPrefab(material)?.GetComponent<ItemDrop>();
                if (source == null)
                {
                    continue;
                }

                var name = rank == Valkyrie ? "$gc_whistle_valkyrie" : "$gc_whistle_item (" + source.m_itemData.m_shared.m_name + ")";
                // Each whistle is a Jotunn clone of its material's prefab, named GC_Whistle_ plus
                // the material.
                var item = new CustomItem("GC_Whistle_" + material, material, new ItemConfig
                {
                    Name = name,
                    Description = "$gc_whistle_desc",
                    CraftingStation = rank == 1 ? CraftingStations.Workbench : CraftingStations.Forge,
                    Weight = 0.2f,
                    StackSize = 1,
                    Icons = new[] { LeashIcon.Create(new Color(0.8f, 0.6f, 0.4f)) },
                    Requirements = Needs[rank - 1]
                });
                Control.MakeHandItem(item.ItemDrop.gameObject, item.ItemDrop.m_itemData.m_shared, null);
                item.ItemDrop.m_itemData.m_shared.m_teleportable = true;
                if (ItemManager.Instance.AddItem(item))
                {
                    Items[rank - 1] = item;
                    ByName[name] = rank;
                }
            }

            // Runs once all items exist, so their recipes start in the state the settings ask for.
            ApplyRecipes();
        }

        internal static void ApplyRecipes()
        {
            for (var rank = 1; rank <= Items.Length; rank++)
            {
                var recipe = Items[rank - 1]?.Recipe?.Recipe;
                // && binds before ||, so the valkyrie recipe stays enabled while the courier is
                // on, even with the mod or whistles off.
                if (recipe != null)
                {
                    // The valkyrie whistle is the courier's too.
                    recipe.m_enabled = Plugin.On && Plugin.WhistlesEnabled.Value || rank == Valkyrie && GcHooks.IsCourierOn();
                }
            }
        }

        internal static AudioMixerGroup SfxGroup()
        {
            // Found once the game's audio is there.
            if (sfx == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
            {
                // The first mixer group matching "SFX" is used; until the master mixer exists sfx
                // stays null, and the search repeats on the next call.
                var groups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
                sfx = groups.Length > 0 ? groups[0] : null;
            }

            return sfx;
        }

        internal static bool IsWhistle(ItemDrop.ItemData item, out int rank)
        {
            rank = 0;
            // A null item or one without shared data gives false with rank 0.
            return item?.m_shared != null && ByName.TryGetValue(item.m_shared.m_name, out rank);
        }

        internal static float LockLeft(ItemDrop.ItemData item)
        {
            // 0 for a whistle never blown.
            return Locks.TryGetValue(item, out var until) ? until - Time.time : 0f;
        }

        /// <summary>Ein Pfiff an alle Tiere an den Leinen des Spielers.</summary>
        internal static void Blow(Player player, ItemDrop.ItemData item, int rank, bool attack)
        {
            // True from the courier means it has taken the whistle.
            if (rank == Valkyrie && GcHooks.IsCourierOn() && GcHooks.CourierWhistle != null && GcHooks.CourierWhistle(player, item) || !Plugin.On || !Plugin.WhistlesEnabled.Value)
            {
                // A valkyrie whistle taken by the courier sets no lock and orders no animals;
                // neither does any whistle while the mod or whistles are off.
                return;
            }

            if (LockLeft(item) > 0f)
            {
                // Whole seconds rounded up, so 2.3 s left shows 3.
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcl_whistle_locked", Mathf.CeilToInt(LockLeft(item))));
                return;
            }

            // The lock starts before Command, so it holds even if every animal refuses.
            Locks[item] = Time.time + Seconds;
            // Only links this player holds, with a tame present and accepted by Links.Held, are
            // ordered, all with the whistle's rank.
            Orders.Command(player, Links.Active.FindAll(link => link.Holder == player && link.Tame != null && Links.Held(link)), attack, rank);
        }
    }

    internal static class Countdown
    {
        /// <summary>
        /// Created on the first tick that has a local player and a HUD, as a child of the HUD root,
        /// and reused after that.
        /// </summary>
        private static TMP_Text text;

        /// <summary>Die Pause des Tiers an der Leine in der Hand oder die Sperre der Pfeife; Befehle laufen mit.</summary>
        internal static void Tick()
        {
            // Runs before the checks below, so orders and boosts keep being ticked even with no
            // local player or HUD.
            Orders.Tick();
            var player = Player.m_localPlayer;
            if (player == null || Hud.instance == null)
            {
                return;
            }

            if (text == null)
            {
                text = new GameObject("GC_Countdown", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                text.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            }

            var item = player.GetRightItem();
            var link = Links.ForItem(item);
            // A whistle in hand shows its lock; otherwise a held leash with tame and holder shows
            // its animal's pause. Either is rounded up, e.g. 0.2 s left shows 1.
            var left = Whistles.IsWhistle(item, out _) ? Whistles.LockLeft(item) : link?.Tame != null && link.Holder != null ? Orders.PauseLeft(link.Zdo) : 0f;
            // Hidden whenever nothing is left, including negative values from an ended pause or
            // lock.
            text.gameObject.SetActive(left > 0f);
            text.text = GcLoc.Get("gcl_countdown", Mathf.CeilToInt(left));
        }
    }
}
