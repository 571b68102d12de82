// Stand-in for EpicLoot's magic effects (the mod is not served here): a mod's effects, each allowed on
// the items it names, and the effects an enchanted item carries in its custom data.
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot
{
    public static class MagicEffects
    {
        private const string Key = "EpicLoot.Effects";
        private static readonly Dictionary<string, string[]> allowed = new Dictionary<string, string[]>();

        public static void Add(string type, string displayText, string[] itemNames) { allowed[type] = itemNames; }

        public static bool Has(ItemDrop.ItemData item, string type)
        {
            return item.m_customData.TryGetValue(Key, out string list) && list.Split(',').Contains(type);
        }

        // The enchanting table: an effect goes only on an item it is allowed on.
        public static bool Enchant(ItemDrop.ItemData item, string type)
        {
            if (!allowed.TryGetValue(type, out string[] items) || !items.Contains(item.m_shared.m_name)) return false;
            item.m_customData[Key] = item.m_customData.TryGetValue(Key, out string list) ? list + "," + type : type;
            return true;
        }
    }
}
