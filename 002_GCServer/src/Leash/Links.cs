using System.Collections.Generic;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Ein angeleintes Tier: wer es hält, an welcher Leine, und wen es angreifen soll.</summary>
    internal sealed class Link
    {
        public Player Holder;
        public ItemDrop.ItemData Item;
        public Character Tame;
        public Character AttackTarget;
    }

    internal static class Links
    {
        internal static readonly List<Link> Active = new List<Link>();

        internal static void Tick()
        {
        }

        // Row 0, columns 0 to 7, is the hotbar.
        internal static bool InHotbar(ItemDrop.ItemData item)
        {
            return item.m_gridPos.y == 0 && item.m_gridPos.x < 8;
        }

        internal static Link ForItem(ItemDrop.ItemData item)
        {
            return item == null ? null : Active.Find(link => link.Item == item);
        }

        internal static Link ForAnimal(Character animal)
        {
            return animal == null ? null : Active.Find(link => link.Tame == animal);
        }

        internal static long Session(Player player)
        {
            return 0L;
        }
    }

    internal static class Control
    {
        /// <summary>Die Leine wird ein Stück für die Hand: anlegen wie ein Werkzeug, ohne eigenen Hieb.</summary>
        internal static void MakeHandItem(GameObject go, ItemDrop.ItemData.SharedData shared, Tier tier)
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attack = new Attack { m_attackType = Attack.AttackType.None };
            shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            shared.m_damages = new DamageTypes();
            // The hand holds an item at its "attach" child.
            if (go.transform.Find("attach") == null)
            {
                new GameObject("attach").transform.SetParent(go.transform, false);
            }
        }

        internal static void TickWheel()
        {
        }
    }

    internal static class Posts
    {
        /// <summary>Freie Plätze der Hotbar (Reihe 0, die ersten acht Spalten).</summary>
        internal static int FreeHotbarSlots(Inventory inventory)
        {
            var free = 0;
            for (var x = 0; x < Mathf.Min(8, inventory.GetWidth()); x++)
            {
                if (inventory.GetItemAt(x, 0) == null)
                {
                    free++;
                }
            }

            return free;
        }

        internal static void CreateKnotPrefab()
        {
        }

        internal static void RulesChanged()
        {
        }
    }

    internal static class Rope
    {
        internal static void Tick()
        {
        }
    }

    internal static class Behaviour
    {
        internal static void Cleanup()
        {
        }
    }
}
