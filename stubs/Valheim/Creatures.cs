// Stand-in for Valheim's creatures and players: health through Damage and RPC_Damage, factions, taming,
// skills and the local player with an inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public partial class DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    public void Modify(float f)
    {
        m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
        m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
    }
    public DamageTypes Clone() { return (DamageTypes)MemberwiseClone(); }
}

public partial class HitData
{
    public DamageTypes m_damage = new DamageTypes();
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.GetZDO() != null ? attacker.m_nview.GetZDO().m_uid : ZDOID.None; }
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        ZNetView view = ZNetScene.instance?.FindInstance(m_attacker);
        return view != null ? view.GetComponent<Character>() : null;
    }
    public HitData Clone() { HitData h = (HitData)MemberwiseClone(); h.m_damage = m_damage.Clone(); return h; }

    internal void Serialize(ZPackage pkg)
    {
        foreach (float f in new[] { m_damage.m_damage, m_damage.m_blunt, m_damage.m_slash, m_damage.m_pierce, m_damage.m_chop, m_damage.m_pickaxe, m_damage.m_fire, m_damage.m_frost, m_damage.m_lightning, m_damage.m_poison, m_damage.m_spirit }) pkg.Write(f);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_pushForce); pkg.Write(m_attacker); pkg.Write((int)m_skill); pkg.Write((int)m_hitType);
    }
    internal void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle(); m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle(); m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle(); m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_pushForce = pkg.ReadSingle(); m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_hitType = (HitType)pkg.ReadInt();
    }
}

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    protected static readonly List<Character> s_characters = new List<Character>();
    public static readonly int s_tamedHash = "tamed".GetStableHashCode();
    public static readonly int s_healthHash = "health".GetStableHashCode();
    public static readonly int s_levelHash = "level".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 2f, m_runSpeed = 4f, m_walkSpeed = 1.6f;
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;
    public Character m_lastHitBy;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            if (m_nview.GetZDO().GetFloat(s_healthHash, -1f) < 0f) m_nview.GetZDO().Set(s_healthHash, GetMaxHealth());
        }
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    /// <summary>
    /// Returns a new list with destroyed characters dropped. The game hands out its live list, so
    /// callers here can change the result without touching the registry.
    /// </summary>
    public static List<Character> GetAllCharacters() { return s_characters.Where(c => c).ToList(); }
    public virtual bool IsPlayer() { return false; }
    public Faction GetFaction() { return m_faction; }
    public bool IsBoss() { return m_boss; }
    public virtual string GetHoverName() { return Localization.instance.Localize(m_name); }
    public virtual bool IsTamed() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_tamedHash); }
    public void SetTamed(bool tamed) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_tamedHash, tamed); }
    public int GetLevel() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_levelHash, 1) : 1; }
    public void SetLevel(int level) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_levelHash, level); SetupMaxHealth(); }
    public float GetMaxHealth() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealthHash, m_health * GetLevel()) : m_health * GetLevel(); }
    public float GetHealth() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_healthHash, GetMaxHealth()) : m_health; }
    public void SetHealth(float health) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_healthHash, Mathf.Max(0f, health)); if (health <= 0f) OnDeath(); }
    public bool IsDead() { return GetHealth() <= 0f; }
    public BaseAI GetBaseAI() { return m_baseAI; }
    /// <summary>
    /// Center point and radius are fixed here, at one unit above the transform and at 0.5. The game
    /// takes both from the creature's collider.
    /// </summary>
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public float GetRadius() { return 0.5f; }

    // A hit reaches the owner of the creature, which applies it.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>
    /// Any peer that receives the call applies it, and the total comes off health unchanged. The
    /// game applies a hit only on the owner, and only after blocking and the creature's damage
    /// modifiers.
    /// </summary>
    protected virtual void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null) m_lastHitBy = attacker;
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, attacker);
    }

    public virtual void OnDeath()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_onDeath?.Invoke();
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    public ItemDrop.ItemData m_utilityItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_ammoItem, m_trinketItem;
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;

    public override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        base.Awake();
    }
    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    /// <summary>
    /// With the right hand empty, the left item counts, a shield included. The game returns only
    /// items that are weapons, and otherwise the unarmed weapon.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && (item == m_rightItem || item == m_leftItem || item == m_utilityItem); }

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        // Every item that is neither utility nor shield goes to the right hand here, armor and
        // ammo included. The game gives those items their own slots.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) { UnequipItem(m_utilityItem, false); m_utilityItem = item; }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { UnequipItem(m_leftItem, false); m_leftItem = item; }
        else { UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; }
        item.m_equipped = true;
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        item.m_equipped = false;
    }
    public void UnequipAllItems() { UnequipItem(m_rightItem); UnequipItem(m_leftItem); UnequipItem(m_utilityItem); }
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) { UnequipItem(item); return true; }
        return EquipItem(item);
    }
    /// <summary>
    /// Only toggles equipping. The game's UseItem also eats food and uses consumables.
    /// </summary>
    public virtual bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { return ToggleEquipped(item); }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_hovering;
    public Skills m_skills;
    private long playerID;
    private string playerName = "Spieler";

    public override void Awake()
    {
        m_faction = Faction.Players;
        m_health = 25f;
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }
    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public override bool IsPlayer() { return true; }
    /// <summary>
    /// Likewise a filtered copy, where the game returns its live list of players.
    /// </summary>
    public static List<Player> GetAllPlayers() { return s_players.Where(p => p).ToList(); }
    public long GetPlayerID() { return playerID; }
    public string GetPlayerName() { return playerName; }
    public override string GetHoverName() { return GetPlayerName(); }
    public void SetPlayerID(long id, string name) { playerID = id; playerName = name; }
    public Skills GetSkills() { return m_skills; }
    public override float GetSkillLevel(Skills.SkillType skill) { return m_skills.GetSkillLevel(skill); }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    // Messages for this player's screen.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { return base.EquipItem(item, triggerEquipEffects); }
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed = 11, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < need) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> data = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!data.TryGetValue(type, out Skill s))
        {
            SkillDef def = m_skills.FirstOrDefault(d => d.m_skill == type) ?? new SkillDef { m_skill = type };
            s = data[type] = new Skill(def);
        }
        return s;
    }
    public float GetSkillLevel(SkillType type) { return data.TryGetValue(type, out Skill s) ? s.m_level : 0f; }
    public void RaiseSkill(SkillType type, float factor = 1f) { if (type != SkillType.None) GetSkill(type).Raise(factor); }
}

public partial class BaseAI : MonoBehaviour
{
    public Character m_character;
    protected ZNetView m_nview;
    public float m_viewRange = 50f;
    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }
    public Character GetCharacter() { return m_character; }
}

public partial class MonsterAI : BaseAI
{
    protected GameObject m_follow;
    public Character m_targetCreature;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() { return m_follow; }
    public Character GetTargetCreature() { return m_targetCreature; }
    public void SetTarget(Character target) { m_targetCreature = target; }
}

public partial class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public Character m_character;
    public ZNetView m_nview;
    private void Awake()
    {
        m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }
    public void Tame() { if (m_character != null && !m_character.IsTamed()) m_character.SetTamed(true); }
}

public partial class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public float m_updateInterval = 10f, m_totalCheckRange = 10f, m_partnerCheckRange = 3f, m_pregnancyChance = 0.5f, m_pregnancyDuration = 10f;
    public int m_maxCreatures = 4, m_minOffspringLevel;
    protected ZNetView m_nview;
    protected Character m_character;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; public bool m_levelMultiplier = true; }
    public List<Drop> m_drops = new List<Drop>();
    internal void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++) UnityEngine.Object.Instantiate(drop.Key, transform.position, Quaternion.identity);
    }
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = GetComponent<Character>()?.GetLevel() ?? 1;
        foreach (Drop d in m_drops)
        {
            if (UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
}
