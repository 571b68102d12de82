// Stand-in for Valheim's AI of shy animals (deer, hares, seals): they walk where they are sent; for the
// taming, breeding, eating and loot members the species rules read; for the game's player stats and world
// time; and the content: bear, unbjørn, Neck, deer, hare, seal, their foods and rotten meat.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class AnimalAI : BaseAI
{
    protected override bool UpdateAI(float dt) { return true; }

    // Walks towards the point; true once within the given distance, give or take rounding.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        float left = Vector3.Distance(point, transform.position);
        if (left <= dist + 0.01f) return true;
        transform.position = Vector3.MoveTowards(transform.position, point, Mathf.Min((run ? m_character.m_runSpeed : m_character.m_walkSpeed) * dt, left - dist));
        return false;
    }

    public void LookAt(Vector3 point) { transform.rotation = Quaternion.LookRotation(point - transform.position); }

    // There is no terrain here: every point can be reached.
    public bool HavePath(Vector3 target) { return true; }
}

public partial class Humanoid
{
    public EffectList m_consumeItemEffects = new EffectList();
}

public partial class Tameable
{
    public EffectList m_tamedEffect = new EffectList(), m_sootheEffect = new EffectList(), m_petEffect = new EffectList();
    public bool m_commandable;
    public float m_tamingSpeedMultiplierRange = 60f, m_tamingBoostMultiplier = 2f;
    public float GetRemainingTime() { return m_tamingTime - m_tameTime; }
    public void DecreaseRemainingTime(float time) { m_tameTime += time; }
}

public partial class Procreation
{
    public int m_requiredLovePoints = 4;
    public EffectList m_birthEffects = new EffectList(), m_loveEffects = new EffectList();
}

public partial class Growup
{
    public bool m_inheritTame = true;
}

public partial class ItemDrop
{
    // The item's state goes into its world object.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("stack", m_itemData.m_stack);
        m_nview.GetZDO().Set("quality", m_itemData.m_quality);
    }

    // One piece is taken from the stack lying in the world; the last takes the item away.
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1) ZNetScene.instance.Destroy(gameObject);
        else { m_itemData.m_stack--; Save(); }
        return true;
    }
}

public partial class CharacterDrop
{
    public Character m_character;
    private void Awake() { m_character = GetComponent<Character>(); }
}

public enum PlayerStatType { CreatureTamed }

public partial class Game
{
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) { m_playerStats[stat] = (m_playerStats.TryGetValue(stat, out float v) ? v : 0f) + amount; }
}

public partial class ZNet
{
    public DateTime GetTime() { return new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond)); }
}

public static partial class Content
{
    internal static void Animals()
    {
        Host.Main.AddComponent<Game>();
        Item("RottenMeat", ItemDrop.ItemData.ItemType.Consumable, 20);
        foreach (string food in new[] { "Raspberry", "Honey", "Blueberries", "Cloudberry", "FishRaw", "Mushroom", "MushroomYellow", "MushroomJotunPuffs" })
        {
            // Food lying in the world is found by its body on the item layer.
            GameObject go = ZNetScene.instance.GetPrefab(food) ?? Item(food, ItemDrop.ItemData.ItemType.Consumable, 50);
            go.AddComponent<Rigidbody>();
            go.layer = LayerMask.NameToLayer("item");
        }
        GameObject hide = Item("BjornHide", ItemDrop.ItemData.ItemType.Material, 50);
        foreach (string name in new[] { "Bjorn", "Unbjorn" })
        {
            Creature(name, Character.Faction.ForestMonsters, name == "Bjorn" ? 450f : 900f).AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = hide, m_amountMin = 2, m_amountMax = 2 });
        }
        Creature("Neck", Character.Faction.AnimalsVeg, 10f);
        foreach (string name in new[] { "Deer", "Hare", "Seal" })
        {
            GameObject go = Prefab(name, typeof(ZNetView), typeof(Character), typeof(AnimalAI), typeof(CapsuleCollider));
            go.GetComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
        }
    }
}
