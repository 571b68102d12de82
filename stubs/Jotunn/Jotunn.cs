// Stand-in for the Jötunn library (not served here): its plug-in, the prefab, item and localization
// managers with their events, the entity and config classes, and the network compatibility attribute.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        // The game's prefabs are there: Jötunn hands them to the mods and then registers theirs.
        public static void GameLoaded()
        {
            PrefabManager.Instance.VanillaPrefabsAvailable();
            ItemManager.Instance.RegisterAll();
            PrefabManager.Instance.RegisterAll();
            PrefabManager.Instance.PrefabsRegistered();
            LocalizationManager.Instance.Apply();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public static string None { get { return string.Empty; } }
        public static string Workbench { get { return "piece_workbench"; } }
        public static string Forge { get { return "forge"; } }
    }

    public class RequirementConfig
    {
        public string Item = "";
        public int Amount = 1, AmountPerLevel;
        public bool Recover;
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public Piece.Requirement GetRequirement()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Item);
            return new Piece.Requirement { m_resItem = prefab != null ? prefab.GetComponent<ItemDrop>() : null, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class ItemConfig
    {
        public string Name, Description;
        public string CraftingStation = "", RepairStation;
        public int MinStationLevel = 1, Amount = 1;
        public int? StackSize;
        public float? Weight;
        public bool? Enabled;
        public Sprite[] Icons;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
            if (Weight.HasValue) shared.m_weight = Weight.Value;
            if (StackSize.HasValue) shared.m_maxStackSize = StackSize.Value;
        }

        public Recipe GetRecipe(ItemDrop item)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled ?? true;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_craftingStation = Station(CraftingStation);
            recipe.m_repairStation = Station(RepairStation ?? CraftingStation);
            recipe.m_resources = Requirements.Select(r => r.GetRequirement()).ToArray();
            return recipe;
        }

        private static CraftingStation Station(string name)
        {
            return string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; }
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
        private readonly ItemConfig config;

        // A copy of the base item under the new name, with the config's values and recipe.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab?.GetComponent<ItemDrop>();
            config = itemConfig;
            if (ItemPrefab == null) return;
            // The copy drops as itself, not as its base item.
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            itemConfig.Apply(ItemPrefab);
            if (!string.IsNullOrEmpty(itemConfig.CraftingStation) || itemConfig.Requirements.Length > 0)
                Recipe = new CustomRecipe(itemConfig.GetRecipe(ItemDrop));
        }

        public bool IsValid() { return ItemPrefab != null && ItemDrop != null; }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, string key, string value)
        {
            if (!Texts.TryGetValue(language, out Dictionary<string, string> words)) Texts[language] = words = new Dictionary<string, string>();
            words[key] = value;
            LocalizationManager.Instance.Apply();
        }
        public void AddTranslation(string language, Dictionary<string, string> values) { foreach (KeyValuePair<string, string> kv in values) AddTranslation(language, kv.Key, kv.Value); }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;
        private readonly List<CustomPrefab> prefabs = new List<CustomPrefab>();
        private GameObject container;

        // Jötunn keeps its own prefabs under an inactive object, outside the world.
        private Transform Container
        {
            get
            {
                if (container == null) { container = new GameObject("Prefabs"); container.SetActive(false); }
                return container.transform;
            }
        }

        internal void VanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }
        internal void PrefabsRegistered() { OnPrefabsRegistered?.Invoke(); }
        internal void RegisterAll()
        {
            foreach (CustomPrefab p in prefabs) ZNetScene.instance?.AddPrefab(p.Prefab);
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Container, false);
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            return source == null ? null : CreateClonedPrefab(name, source);
        }
        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            GameObject go = UnityEngine.Object.Instantiate(source, Container);
            go.name = name;
            return go;
        }

        public bool AddPrefab(CustomPrefab prefab)
        {
            if (prefab?.Prefab == null || prefabs.Any(p => p.Prefab.name == prefab.Prefab.name)) return false;
            prefabs.Add(prefab);
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab.Prefab.name) == null) ZNetScene.instance.AddPrefab(prefab.Prefab);
            return true;
        }
        public void AddPrefab(GameObject prefab) { AddPrefab(new CustomPrefab(prefab, false)); }

        public GameObject GetPrefab(string name)
        {
            CustomPrefab own = prefabs.FirstOrDefault(p => p.Prefab.name == name);
            if (own != null) return own.Prefab;
            GameObject found = ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);
            return found != null ? found : null;
        }

        /// <summary>
        /// Always null in this stub, whereas Jötunn's PrefabManager.Cache is a nested static class
        /// whose methods look up loaded objects by name and type, not a property that holds a
        /// prefab.
        /// </summary>
        public static GameObject Cache { get { return null; } }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        public readonly List<CustomItem> Items = new List<CustomItem>();
        public readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();

        public bool AddItem(CustomItem item)
        {
            if (item == null || !item.IsValid() || Items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            Items.Add(item);
            if (ObjectDB.instance != null && ZNetScene.instance != null) Register(item);
            return true;
        }
        public CustomItem GetItem(string name) { return Items.FirstOrDefault(i => i.ItemPrefab.name == name); }

        private static void Register(CustomItem item)
        {
            if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ZNetScene.instance.AddPrefab(item.ItemPrefab);
            if (item.Recipe != null && !ObjectDB.instance.m_recipes.Contains(item.Recipe.Recipe)) ObjectDB.instance.m_recipes.Add(item.Recipe.Recipe);
        }

        internal void RegisterAll()
        {
            foreach (CustomItem item in Items) Register(item);
            foreach (CustomRecipe recipe in Recipes) if (!ObjectDB.instance.m_recipes.Contains(recipe.Recipe)) ObjectDB.instance.m_recipes.Add(recipe.Recipe);
            OnItemsRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly Dictionary<string, CustomLocalization> localizations = new Dictionary<string, CustomLocalization>();

        // One localization per calling mod.
        public CustomLocalization GetLocalization()
        {
            string mod = System.Reflection.Assembly.GetCallingAssembly().GetName().Name;
            if (!localizations.TryGetValue(mod, out CustomLocalization loc)) localizations[mod] = loc = new CustomLocalization();
            return loc;
        }

        // The game's language gets the words; English fills what it lacks.
        internal void Apply()
        {
            string language = Localization.instance.GetSelectedLanguage();
            foreach (CustomLocalization loc in localizations.Values)
                foreach (string lang in new[] { "English", language })
                    if (loc.Texts.TryGetValue(lang, out Dictionary<string, string> words))
                        foreach (KeyValuePair<string, string> kv in words) Localization.instance.AddWord(kv.Key, kv.Value);
        }
    }
}

namespace BepInEx.Configuration
{
    // The attributes Jötunn reads from a setting's tags: admin-only settings are synced from the server.
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
    }
}
