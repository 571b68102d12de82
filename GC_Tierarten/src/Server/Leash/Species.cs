using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash;

/// <summary>
/// Level caps per species, optional tameable species (bear, Neck, deer, hare, seal) with their own foods and
/// settings switch, birth stars for young and eggs, grazing for hungry wild animals of the optional species,
/// bear cubs that grow into bears, and the bear that turns into an unbjørn half an hour after eating rotten meat.
/// </summary>
internal static class Species
{
    private const string TellRpc = "GC_SpeciesTell";

    /// <summary>A settings group: its own level cap, plus a switch when the species is optional.</summary>
    internal sealed class Kind
    {
        public string Key = "";
        public string[] Prefabs = System.Array.Empty<string>();
        public int DefaultMax = 150;
        public bool Optional;
        public string[] Foods = System.Array.Empty<string>();
        public ConfigEntry<int> MaxLevel = null!;
        public ConfigEntry<bool> Tameable = null!;
        public readonly HashSet<string> FoodNames = new();
        // The prefab's own consume list, kept when foods are added.
        public List<ItemDrop> VanillaFood = new();
        public List<ItemDrop> AllFood = new();
    }

    internal const string CubPrefab = "GC_Bjorn_Cub";
    internal const string CubName = "$gc_bjorn_cub";
    internal const string BearName = "$enemy_bjorn";
    internal const string UnbjornName = "$enemy_unbjorn";
    internal const string RottenMeat = "RottenMeat";
    internal const float CubScale = 1f / 3f;
    /// <summary>
    /// This is added to the material's saturation: 1 becomes about 0.67.
    /// </summary>
    internal const float CubSaturation = -1f / 3f;
    /// <summary>
    /// 6000 seconds, which is 100 minutes from birth to bear.
    /// </summary>
    internal const float CubGrowTime = 6000f;
    /// <summary>
    /// 1800 seconds of ZNet time, which is half an hour from eating to transformation.
    /// </summary>
    internal const double TransformSeconds = 1800d;
    /// <summary>
    /// The loot multiplier tops out at 1 + level / 50: level 100 gives up to 3, and level 200 up to
    /// 5.
    /// </summary>
    internal const float LootStep = 50f;

    internal static readonly Kind Wolf = new() { Key = "Wolf", Prefabs = ["Wolf", "Wolf_cub"], DefaultMax = 200 };
    internal static readonly Kind Lox = new() { Key = "Lox", Prefabs = ["Lox", "Lox_Calf"], DefaultMax = 300 };
    internal static readonly Kind Boar = new() { Key = "Boar", Prefabs = ["Boar", "Boar_piggy"] };
    internal static readonly Kind Hen = new() { Key = "Hen", Prefabs = ["Hen", "Chicken"] };
    internal static readonly Kind Asksvin = new() { Key = "Asksvin", Prefabs = ["Asksvin", "Asksvin_hatchling"] };
    internal static readonly Kind Moose = new() { Key = "Moose", Prefabs = ["Moose", "Moose_calf"] };
    internal static readonly Kind Bear = new()
    {
        Key = "Bjorn", Prefabs = ["Bjorn", CubPrefab], DefaultMax = 200, Optional = true,
        Foods = ["Honey", "Raspberry", "Blueberries", "Cloudberry", RottenMeat],
    };
    internal static readonly Kind Unbjorn = new() { Key = "Unbjorn", Prefabs = ["Unbjorn"], DefaultMax = 300 };
    internal static readonly Kind Neck = new() { Key = "Neck", Prefabs = ["Neck"], Optional = true, Foods = ["FishRaw"] };
    internal static readonly Kind Deer = new()
    {
        Key = "Deer", Prefabs = ["Deer"], Optional = true, Foods = ["Raspberry", "Blueberries", "Mushroom"],
    };
    internal static readonly Kind Hare = new()
    {
        Key = "Hare", Prefabs = ["Hare"], Optional = true, Foods = ["Mushroom", "MushroomYellow", "MushroomJotunPuffs"],
    };
    internal static readonly Kind Seal = new() { Key = "Seal", Prefabs = ["Seal"], Optional = true, Foods = ["FishRaw"] };
    internal static readonly Kind Other = new() { Key = "Other" };   // all other animals
    internal static readonly Kind[] All = [Wolf, Lox, Boar, Hen, Asksvin, Moose, Bear, Unbjorn, Neck, Deer, Hare, Seal, Other];

    internal static ConfigEntry<float> EffectCap = null!, StarChance1 = null!, StarChance2 = null!;
    private static readonly Dictionary<int, Kind> ByHash = new();
    private static readonly int BearHash = StringExtensionMethods.GetStableHashCode("Bjorn");
    private static readonly int UnbjornHash = StringExtensionMethods.GetStableHashCode("Unbjorn");
    internal static readonly int TransformHash = StringExtensionMethods.GetStableHashCode("gc_unbjorn_at");
    /// <summary>
    /// This is replaced by the real item name in SetupPrefabs when the item exists.
    /// </summary>
    private static string rottenMeatName = "$item_rottenmeat";
    private static EffectList eatEffects;

    internal static void Init(ConfigFile config)
    {
        EffectCap = Gc.BindSynced(config, "14 - Animal Species", "EffectCap", 150f,
            "Höchste wirksame Stufe für die Boni: halbe eigene Stufe + Tierpflege des Pflegers zusammen (Ole: Grenze A, wie bisher 150). Darüber bringt der Pfleger nichts mehr.",
            new AcceptableValueRange<float>(10f, 1000f));
        StarChance1 = Gc.BindSynced(config, "14 - Animal Species", "StarChance1", 1f,
            "Prozent-Chance, dass ein Junges (oder Ei), das ohne Stern wäre, einen Stern bekommt (Ole: 1 %).",
            new AcceptableValueRange<float>(0f, 100f));
        StarChance2 = Gc.BindSynced(config, "14 - Animal Species", "StarChance2", 0.5f,
            "Prozent-Chance, dass ein Junges (oder Ei) mit einem Stern zwei bekommt (Ole: 0,5 %).",
            new AcceptableValueRange<float>(0f, 100f));
        foreach (var kind in All)
        {
            var names = kind == Other ? "alle anderen zahmen Tiere (auch aus anderen Mods)" : string.Join(", ", kind.Prefabs);
            kind.MaxLevel = Gc.BindSynced(config, "14 - Animal Species", "MaxLevel" + kind.Key, kind.DefaultMax,
                "Höchststufe (Zucht und Erfahrung): " + names + ".", new AcceptableValueRange<int>(1, 1000));
            if (kind.Optional)
                kind.Tameable = Gc.BindSynced(config, "14 - Animal Species", "Tameable" + kind.Key, false,
                    "Ole: " + kind.Prefabs[0] + " lässt sich zähmen (Futter: " + string.Join(", ", kind.Foods)
                    + ") und anleinen." + (kind == Bear ? " Dazu: Bärenjunge, Verwandlung in einen Unbjørn mit verrottetem Fleisch, Sättel für Bär und Unbjørn." : ""),
                    null);
            // Loaded animals take the foods of the switch's new state as well.
            if (kind.Optional) kind.Tameable.SettingChanged += (_, _) => Character.GetAllCharacters().ForEach(c => { if (c.GetBaseAI() is MonsterAI ai) SpeciesPatches.Foods(ai); });
            foreach (var prefab in kind.Prefabs) ByHash[StringExtensionMethods.GetStableHashCode(prefab)] = kind;
        }
        PrefabManager.OnVanillaPrefabsAvailable += SetupPrefabs;
    }

    /// <summary>
    /// Prefabs not listed under any species, including those from other mods, use the Other group.
    /// </summary>
    internal static Kind Of(int prefabHash) => ByHash.TryGetValue(prefabHash, out var kind) ? kind : Other;

    internal static Kind Of(Character character)
    {
        var nview = character != null ? character.m_nview : null;
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // An invalid network view, or no network view at all, falls back to the Other settings.
        return zdo == null ? Other : Of(zdo.GetPrefab());
    }

    internal static float MaxLevel(int prefabHash) => Mathf.Max(1, Of(prefabHash).MaxLevel.Value);

    internal static float MaxLevel(Character character) => Mathf.Max(1, Of(character).MaxLevel.Value);

    /// <summary>Optional species count only when their settings switch is on; the unbjørn follows the bear's switch.</summary>
    internal static bool Enabled(Kind kind) => kind == Unbjorn ? Bear.Tameable != null && Bear.Tameable.Value
        : kind.Tameable == null || kind.Tameable.Value;

    // Bear and its cub are the same match: the whole bear clause also covers the cub.
    private static bool IsBear(Character c) => c.m_name == BearName || c.m_name == CubName;

    private static bool IsWild(Character c) => !c.IsPlayer() && !c.IsTamed()
        && c.GetFaction() is not (Character.Faction.Players or Character.Faction.PlayerSpawned or Character.Faction.TrainingDummy);

    /// <summary>
    /// Prepares the optional species: their food items, a Tameable with the wolf's effects, the bear's cub
    /// and the bear's breeding.
    /// </summary>
    private static void SetupPrefabs()
    {
        // Unsubscribing first makes this setup run only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= SetupPrefabs;
        try
        {
            var wolf = PrefabManager.Instance.GetPrefab("Wolf")?.GetComponent<Tameable>();
            var lox = PrefabManager.Instance.GetPrefab("Lox");
            // The lox's eating effects are reused when a wild animal grazes.
            eatEffects = lox != null ? lox.GetComponent<Humanoid>()?.m_consumeItemEffects : null;
            var meatItem = PrefabManager.Instance.GetPrefab(RottenMeat)?.GetComponent<ItemDrop>();
            if (meatItem != null) rottenMeatName = meatItem.m_itemData.m_shared.m_name;
            // The unbjørn has no foods, so here it only gets a Tameable.
            foreach (var kind in new[] { Bear, Unbjorn, Neck, Deer, Hare, Seal })
            {
                // Food by its prefab name, matched later by its item name.
                foreach (var food in kind.Foods)
                {
                    var drop = PrefabManager.Instance.GetPrefab(food)?.GetComponent<ItemDrop>();
                    if (drop == null) ServerPlugin.Log.LogInfo("Tierarten: Futter " + food + " gibt es im Spiel nicht.");
                    else { kind.FoodNames.Add(drop.m_itemData.m_shared.m_name); kind.AllFood.Add(drop); }
                }
                foreach (var prefab in kind.Prefabs)
                {
                    // The cub is cloned from the bear later and takes its Tameable along.
                    if (prefab == CubPrefab) continue;
                    var go = PrefabManager.Instance.GetPrefab(prefab);
                    if (go == null) { ServerPlugin.Log.LogInfo("Tierarten: " + prefab + " gibt es im Spiel nicht."); continue; }
                    AddTameable(go, wolf);
                    var monsterAi = go.GetComponent<MonsterAI>();
                    if (monsterAi != null && kind.AllFood.Count > 0)
                    {
                        // The prefab's own foods stay first in the list, and the added foods
                        // follow without duplicates. This happens only when a MonsterAI exists and
                        // at least one food was found.
                        kind.VanillaFood = new List<ItemDrop>(monsterAi.m_consumeItems ?? new List<ItemDrop>());
                        var foods = new List<ItemDrop>(kind.VanillaFood);
                        foreach (var food in kind.AllFood)
                            if (!foods.Contains(food)) foods.Add(food);
                        kind.AllFood = foods;
                    }
                }
            }
            var bear = PrefabManager.Instance.GetPrefab("Bjorn");
            if (bear != null)
            {
                // The cub grows up into a bear; bears breed cubs.
                CreateCub(bear);
                AddProcreation(bear);
            }
            ServerPlugin.Log.LogInfo("Tierarten: Nixe, Hirsch, Hase, Robbe und Bär vorbereitet (zähmbar nur, wenn im Menü an), Bärenjunges angelegt.");
        }
        catch (System.Exception e) { ServerPlugin.Log.LogWarning($"Tierarten: Vorbereitung fehlgeschlagen: {e}"); }
    }

    private static void AddTameable(GameObject prefab, Tameable template)
    {
        // An existing Tameable is reused, but its timings are overwritten: fed for 600 s, with a
        // taming time of 1800.
        var tame = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
        tame.m_fedDuration = 600f;
        tame.m_tamingTime = 1800f;
        tame.m_commandable = false;
        if (template != null)
        {
            tame.m_tamedEffect = template.m_tamedEffect;
            tame.m_sootheEffect = template.m_sootheEffect;
            tame.m_petEffect = template.m_petEffect;
            tame.m_tamingSpeedMultiplierRange = template.m_tamingSpeedMultiplierRange;
            tame.m_tamingBoostMultiplier = template.m_tamingBoostMultiplier;
        }
    }

    private static void CreateCub(GameObject bear)
    {
        var cub = PrefabManager.Instance.CreateClonedPrefab(CubPrefab, "Bjorn");
        if (cub == null) { ServerPlugin.Log.LogWarning("Tierarten: Bärenjunges nicht angelegt, Bären bekommen keine Jungen."); return; }
        // The clone carries the bear's breeding, drops and growth. Cubs must not breed, and they
        // get their own Growup below.
        foreach (var component in cub.GetComponents(typeof(Procreation))) Object.DestroyImmediate(component);
        foreach (var component in cub.GetComponents(typeof(CharacterDrop))) Object.DestroyImmediate(component);
        foreach (var component in cub.GetComponents(typeof(Growup))) Object.DestroyImmediate(component);
        cub.transform.localScale = bear.transform.localScale * CubScale;
        var character = cub.GetComponent<Character>();
        var adult = bear.GetComponent<Character>();
        if (character != null)
        {
            character.m_name = CubName;
            // The cub's health is a third of the adult's: an adult with 900 gives a cub with 300.
            character.m_health = (adult != null ? adult.m_health : character.m_health) * CubScale;
        }
        // Grows into a bear and keeps its tame state.
        var growup = cub.AddComponent<Growup>();
        growup.m_growTime = CubGrowTime;
        growup.m_grownPrefab = bear;
        growup.m_inheritTame = true;
        // Desaturated fur for the cub only: copies of the shared materials.
        foreach (var renderer in cub.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            var changed = false;
            for (var i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null || !materials[i].HasProperty("_Saturation")) continue;
                // New materials are made so that only the cub is paler. The bear's shared
                // materials stay unchanged.
                var pale = new Material(materials[i]);
                pale.name = materials[i].name + "_gc_cub";
                pale.SetFloat("_Saturation", pale.GetFloat("_Saturation") + CubSaturation);
                materials[i] = pale;
                changed = true;
            }
            // Renderers whose materials have no saturation property keep their original array.
            if (changed) renderer.sharedMaterials = materials;
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(cub, true));
    }

    private static void AddProcreation(GameObject bear)
    {
        var cub = PrefabManager.Instance.GetPrefab(CubPrefab);
        var lox = PrefabManager.Instance.GetPrefab("Lox")?.GetComponent<Procreation>();
        // Nothing is added if the cub could not be created or if the bear already breeds.
        if (cub == null || bear.GetComponent<Procreation>() != null) return;
        var procreation = bear.AddComponent<Procreation>();
        procreation.m_offspring = cub;
        procreation.m_updateInterval = 30f;
        procreation.m_pregnancyChance = 0.33f;
        procreation.m_pregnancyDuration = 120f;
        procreation.m_requiredLovePoints = 4;
        procreation.m_maxCreatures = 4;
        procreation.m_totalCheckRange = 20f;
        procreation.m_partnerCheckRange = 8f;
        procreation.m_spawnOffset = 2f;
        if (lox != null)
        {
            procreation.m_birthEffects = lox.m_birthEffects;
            procreation.m_loveEffects = lox.m_loveEffects;
        }
    }

    /// <summary>
    /// Birth stars: a young or egg without a star gets one at StarChance1, one with a star gets a second at
    /// StarChance2. The breeder, or else the nearest player, is told.
    /// </summary>
    internal static void Mutate(Care.Spawning birth)
    {
        if (birth == null || !birth.Done) return;
        // Only the owner rolls, so a birth gets one roll and not one per client.
        if (birth.Born != null && birth.Born.m_nview != null && birth.Born.m_nview.IsValid() && birth.Born.m_nview.IsOwner())
        {
            var born = birth.Born;
            var level = born.GetLevel();
            var rolled = Roll(level);
            if (rolled > level)
            {
                born.SetLevel(rolled);
                // Refilling health must come after SetLevel, because the maximum health depends on
                // the level.
                born.SetHealth(born.GetMaxHealth());   // the health tier reads the level
                // A result of 2 means the first star was gained, and 3 means the second.
                Tell(birth.Breeder, born.transform.position, rolled == 2 ? "gcs_star_born1" : "gcs_star_born2", born.GetHoverName());
            }
            return;
        }
        var egg = birth.Egg;
        if (egg != null && egg.m_nview != null && egg.m_nview.IsValid() && egg.m_nview.IsOwner())
        {
            var star = egg.m_itemData.m_quality;
            var rolled = Roll(star);
            if (rolled > star)
            {
                egg.SetQuality(rolled);
                egg.Save();
                Tell(birth.Breeder, egg.transform.position, rolled == 2 ? "gcs_star_egg1" : "gcs_star_egg2",
                    Localization.instance.Localize(egg.m_itemData.m_shared.m_name));
            }
        }
    }

    private static int Roll(int level)
    {
        var roll = Random.value * 100f;
        // No star: one at StarChance1. One star: a second at StarChance2.
        if (level == 1 && roll < StarChance1.Value) return 2;
        if (level == 2 && roll < StarChance2.Value) return 3;
        return level;
    }

    internal static void RegisterRpcs() => ZRoutedRpc.instance?.Register<string, string>(TellRpc, RPC_Tell);

    private static void Tell(long session, Vector3 position, string key, string name)
    {
        var local = Player.m_localPlayer;
        // A session of 0 means no breeder is known, so the message goes to the nearest player
        // within 30 m, or to nobody.
        if (session == 0)
        {
            var player = Player.GetClosestPlayer(position, 30f);
            if (player == null) return;   // nobody there hears it
            session = Links.Session(player);
        }
        // The local player is messaged directly. Every other session is reached through a routed
        // RPC.
        if (local != null && Links.Session(local) == session) local.Message(MessageHud.MessageType.Center, GcLoc.Get(key, name));
        else ZRoutedRpc.instance?.InvokeRoutedRPC(session, TellRpc, key, name);
    }

    private static void RPC_Tell(long sender, string key, string name)
    {
        // Only keys with the gcs_ prefix are shown, so a routed call cannot display arbitrary
        // localisation keys.
        if (!key.StartsWith("gcs_", System.StringComparison.Ordinal)) return;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, GcLoc.Get(key, name));
    }

    private static readonly Dictionary<AnimalAI, Graze> Grazing = new();

    /// <summary>One wild animal's grazing plan: the food item it walks to (or nothing) and when to look again.</summary>
    private sealed class Graze
    {
        public ItemDrop Target;
        public float NextSearch;
    }

    /// <summary>
    /// A hungry wild animal of an enabled optional species looks for fitting food on the ground within 10 m,
    /// at most every two seconds, walks there and eats it.
    /// </summary>
    internal static void GrazeUpdate(AnimalAI ai, float dt)
    {
        var character = ai.m_character;
        if (character == null || character.IsTamed()) return;
        var kind = Of(character);
        // An alerted animal does not graze, and neither does one whose food list is empty.
        if (!kind.Optional || !Enabled(kind) || kind.FoodNames.Count == 0 || ai.IsAlerted()) return;
        var tame = character.GetComponent<Tameable>();
        if (tame == null || !tame.IsHungry()) return;
        if (!Grazing.TryGetValue(ai, out var plan)) Grazing[ai] = plan = new Graze();
        var now = Time.time;
        // A chosen target is kept until it is eaten or disappears. A new search happens only after
        // the two-second pause.
        if (plan.Target == null && now >= plan.NextSearch)
        {
            plan.NextSearch = now + 2f;
            plan.Target = FindFood(ai, kind);
        }
        var item = plan.Target;
        if (item == null) return;
        // The item was picked up or destroyed, so the animal gives up on it.
        if (item.m_nview == null || !item.m_nview.IsValid()) { plan.Target = null; return; }
        if (ai.MoveTo(dt, item.transform.position, 1.2f, false))
        {
            ai.LookAt(item.transform.position);
            // The target is dropped whether or not a piece could be taken.
            if (item.RemoveOne())
            {
                tame.OnConsumedItem(item);
                eatEffects?.Create(character.transform.position, Quaternion.identity);
            }
            plan.Target = null;
        }
    }

    private static int itemMask;

    private static ItemDrop FindFood(AnimalAI ai, Kind kind)
    {
        if (itemMask == 0) itemMask = LayerMask.GetMask("item");
        ItemDrop best = null;
        var bestDistance = float.MaxValue;
        foreach (var collider in Physics.OverlapSphere(ai.transform.position, 10f, itemMask))
        {
            var item = collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_nview == null || !item.m_nview.IsValid() || !kind.FoodNames.Contains(item.m_itemData.m_shared.m_name)) continue;
            var distance = Vector3.Distance(item.transform.position, ai.transform.position);
            if (distance >= bestDistance) continue;
            best = item;
            bestDistance = distance;
        }
        // Only the nearest item gets a path check. If it cannot be reached, the animal finds
        // nothing and searches again two seconds later.
        return best != null && ai.HavePath(best.transform.position) ? best : null;
    }

    /// <summary>
    /// Taming progress: a fed, calm animal counts down its taming time; at zero it is tame, the nearest
    /// player is told and the caretaker earns taming experience.
    /// </summary>
    internal static void AnimalTamingUpdate(Tameable tame, Character character)
    {
        var nview = tame.m_nview;
        var baseAi = character.GetBaseAI();
        // Progress pauses while the animal is hungry or alerted, or on a client that does not own
        // it.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || tame.IsHungry() || baseAi == null || baseAi.IsAlerted()) return;
        // This takes 3 per call, so a taming time of 1800 needs 600 calls while the animal is fed
        // and calm.
        tame.DecreaseRemainingTime(3f);
        if (tame.GetRemainingTime() > 0f)
        {
            tame.m_sootheEffect.Create(character.transform.position, character.transform.rotation);
            return;
        }
        character.SetTamed(true);
        tame.m_tamedEffect.Create(character.transform.position, character.transform.rotation);
        Game.instance.IncrementPlayerStat(PlayerStatType.CreatureTamed, 1f);
        Player.GetClosestPlayer(character.transform.position, 30f)?.Message(MessageHud.MessageType.Center, character.m_name + " $hud_tamedone");
        Care.Grant(Care.CaretakerOf(character, nview.GetZDO(), 30f), Care.TameXp.Value);
    }

    /// <summary>
    /// A tame unbjørn is hostile to every wild creature. A wild and a tame bear leave each other alone, unless
    /// the tame one's owner set the other as its attack target or an order check is running.
    /// </summary>
    internal static void EnemyRules(Character a, Character b, ref bool result)
    {
        if (a == null || b == null || a == b) return;
        // A tame unbjørn returns here whatever the outcome, so the bear peace below never applies
        // to it. Against a non-wild creature the incoming result is left as it was.
        if (a.m_name == UnbjornName && a.IsTamed()) { if (IsWild(b)) result = true; return; }
        if (b.m_name == UnbjornName && b.IsTamed()) { if (IsWild(a)) result = true; return; }
        // The bear peace can only turn an enemy verdict into no enemy. It never applies when both
        // bears are wild or both are tame, or while an attack order is being checked.
        if (!result || bypassPeace || !IsBear(a) || !IsBear(b) || a.IsTamed() == b.IsTamed()) return;
        var beast = a.IsTamed() ? a : b;
        var other = a.IsTamed() ? b : a;
        var link = Links.ForAnimal(beast);
        // The wild bear stays an enemy only when it is the tame bear's current attack target.
        if (link == null || link.AttackTarget != other) result = false;
    }

    /// <summary>
    /// An animal with a care level drops more: on a coin flip every stack is multiplied by a roll up to
    /// 1 + level/50, never below its vanilla amount. Animals without a level keep their vanilla drops.
    /// </summary>
    internal static void LevelLoot(CharacterDrop drop, List<KeyValuePair<GameObject, int>> loot)
    {
        var character = drop.m_character;
        var nview = character != null ? character.m_nview : null;
        if (loot == null || loot.Count == 0 || nview == null || !nview.IsValid()) return;
        var level = nview.GetZDO().GetFloat(Care.LevelHash, 0f);
        // A level of 0 means no care level. Even a levelled animal gets the bonus on only about
        // half of its deaths.
        if (level <= 0f || Random.value >= 0.5f) return;
        var maxRoll = 1f + level / LootStep;
        // Below level 50 the range collapses to a single value: level 25 gives exactly 1.5. From
        // level 50 up it spans 2 to maxRoll: level 100 rolls between 2 and 3.
        var roll = Random.Range(Mathf.Min(2f, maxRoll), maxRoll);
        for (var i = 0; i < loot.Count; i++)
        {
            var vanilla = loot[i].Value * roll;
            var floor = Mathf.FloorToInt(vanilla);
            // Rounds randomly instead of down, so 3 × 1.5 = 4.5 gives 4 or 5 with even odds and
            // the expected amount stays 4.5.
            if (Random.value < vanilla - floor) floor++;   // odds of an extra piece: the fraction
            // never below vanilla
            loot[i] = new KeyValuePair<GameObject, int>(loot[i].Key, Mathf.Max(loot[i].Value, floor));
        }
    }

    private static float nextTick;

    /// <summary>Bear rot: feeding a bear rotten meat starts a half hour countdown to the unbjørn.</summary>
    internal static void OnBearAte(Tameable tame, ItemDrop item)
    {
        var character = tame.m_character;
        var nview = tame.m_nview;
        if (item == null || character == null || nview == null || !nview.IsValid() || !nview.IsOwner()
            || !Enabled(Bear) || ZNet.instance == null) return;
        // The check is on the prefab hash, not the name, so a cub eating rotten meat starts no
        // countdown.
        if (nview.GetZDO().GetPrefab() != BearHash || item.m_itemData.m_shared.m_name != rottenMeatName) return;
        var zdo = nview.GetZDO();
        // The deadline is set only if none is running, so feeding more rotten meat does not push
        // it back. It is stored as ZNet time ticks, and 0 means no countdown.
        if (zdo.GetLong(TransformHash, 0) == 0) zdo.Set(TransformHash, ZNet.instance.GetTime().AddSeconds(TransformSeconds).Ticks);
    }

    /// <summary>
    /// Every five seconds: grazing plans of destroyed animals are dropped, and an owned bear whose timer
    /// ran out turns into an unbjørn.
    /// </summary>
    internal static void Tick()
    {
        var now = Time.time;
        if (now < nextTick || ZNet.instance == null || ZNetScene.instance == null) return;
        nextTick = now + 5f;
        if (Grazing.Count > 0)
        {
            var gone = new List<AnimalAI>();
            foreach (var plan in Grazing)
                if (plan.Key == null) gone.Add(plan.Key);
            foreach (var ai in gone) Grazing.Remove(ai);
        }
        if (!Enabled(Bear)) return;
        var time = ZNet.instance.GetTime().Ticks;
        // This works on a copy because Transform spawns and destroys characters while the loop is
        // still running.
        foreach (var character in new List<Character>(Character.GetAllCharacters()))
        {
            var nview = character != null ? character.m_nview : null;
            // Only the owner transforms, so each bear is replaced once and not once per client.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || character.IsDead()) continue;
            var zdo = nview.GetZDO();
            if (zdo.GetPrefab() != BearHash) continue;
            var at = zdo.GetLong(TransformHash, 0);
            if (at == 0 || time < at) continue;
            Transform(character);
        }
    }

    /// <summary>The bear becomes an unbjørn: level, tame state, care data and links follow, a saddle drops off.</summary>
    private static void Transform(Character bear)
    {
        var unbjornPrefab = ZNetScene.instance.GetPrefab("Unbjorn");
        var zdo = bear.m_nview.GetZDO();
        // The timer is cleared before anything can fail, so a bear whose unbjørn cannot be spawned
        // is not tried again every five seconds.
        zdo.Set(TransformHash, 0L);
        if (unbjornPrefab == null) return;
        var position = bear.transform.position;
        var unbjorn = Object.Instantiate(unbjornPrefab, position, bear.transform.rotation).GetComponent<Character>();
        if (unbjorn == null || unbjorn.m_nview == null || !unbjorn.m_nview.IsValid()) return;
        var tame = bear.IsTamed();
        unbjorn.SetLevel(bear.GetLevel());
        if (tame) unbjorn.SetTamed(true);
        var newZdo = unbjorn.m_nview.GetZDO();
        newZdo.Set(Care.LevelHash, zdo.GetFloat(Care.LevelHash, 0f));
        newZdo.Set(AnimalExperience.XpHash, zdo.GetFloat(AnimalExperience.XpHash, 0f));
        Young.CopyState(bear, unbjorn);
        Young.Relink(bear, unbjorn, "gcls_transformed");
        if (zdo.GetBool(ZDOVars.s_haveSaddleHash, false))
        {
            var saddlePrefab = ZNetScene.instance.GetPrefab(BearSaddles.BearSaddle);
            if (saddlePrefab != null)
            {
                // The carried saddle data is available only while the saddle is being
                // instantiated. The finally block clears it even if the spawn throws, so a later
                // saddle cannot pick up stale data.
                Saddles.Dropping = zdo.GetString(Saddles.DataHash, "") is { Length: > 0 } carried ? carried : null;
                try { Object.Instantiate(saddlePrefab, position + Vector3.up * 1.5f, Quaternion.identity); }
                finally { Saddles.Dropping = null; }
            }
        }
        foreach (var effectName in new[] { "fx_unbjorn_hit", "vfx_spawn_large" })
        {
            var effect = ZNetScene.instance.GetPrefab(effectName);
            if (effect != null) Object.Instantiate(effect, position, Quaternion.identity);
        }
        var oldName = bear.GetHoverName();
        foreach (var player in Player.GetAllPlayers())
            if (player != null && Vector3.Distance(player.transform.position, position) < 40f)
                Tell(Links.Session(player), position, "gcs_unbjorn", oldName);
        // The bear is destroyed last, after its ZDO data, hover name and links have been copied to
        // the unbjørn.
        ZNetScene.instance.Destroy(bear.gameObject);
        ServerPlugin.Log.LogInfo($"Tierarten: {oldName} hat sich in einen Unbjørn verwandelt (zahm: {tame}).");
    }

    private static bool bypassPeace;

    /// <summary>
    /// Enemy check for an owner's attack order: the peace between wild and tame bears is skipped for that
    /// one check.
    /// </summary>
    internal static bool EnemyForOrder(Character animal, Character target)
    {
        // The flag is raised only for this one IsEnemy call. The finally block lowers it again
        // even if the check throws, so the peace is never left switched off.
        bypassPeace = true;
        try { return BaseAI.IsEnemy(animal, target); }
        finally { bypassPeace = false; }
    }
}
