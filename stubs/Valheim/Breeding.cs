// Stand-in for Valheim's tame creatures and breeding: eating food from the ground, following, taming by
// feeding, petting, procreation into young or eggs, growing up, and the content for it.
using System.Linq;
using UnityEngine;

public partial class Player
{
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        return GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, point) <= maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    }
}

public partial class ZDO
{
    public bool GetLong(int hash, out long v) { bool ok = values.TryGetValue(hash, out object o) && o is long; v = ok ? (long)o : 0L; return ok; }
}

public partial class ItemDrop
{
    public void SetQuality(int quality) { m_itemData.m_quality = quality; }
}

public partial class BaseAI
{
    private void FixedUpdate() { if (m_nview != null && m_nview.IsOwner() && m_character != null) UpdateAI(Time.deltaTime); }
    protected virtual bool UpdateAI(float dt) { return true; }

    // Walks after the target, runs when more than 10 m behind, and stands within 3 m.
    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        float speed = distance > 10f ? m_character.m_runSpeed : m_character.m_walkSpeed;
        if (distance >= 3f) transform.position = Vector3.MoveTowards(transform.position, go.transform.position, Mathf.Min(speed * dt, distance - 3f));
    }
}

public partial class MonsterAI
{
    // Hungry, it eats its food lying within 5 m; with a foe it fights where it stands; else it follows.
    protected override bool UpdateAI(float dt)
    {
        Tameable tame = GetComponent<Tameable>();
        ItemDrop food = tame != null && tame.IsHungry() ? ItemDrop.Instances().FirstOrDefault(i => Vector3.Distance(i.transform.position, transform.position) <= 5f
            && m_consumeItems.Any(f => f.m_itemData.m_shared.m_name == i.m_itemData.m_shared.m_name)) : null;
        if (food != null)
        {
            // The game's Destroy waits for the frame's end, so the item is still there when eaten.
            tame.OnConsumedItem(food);
            if (--food.m_itemData.m_stack <= 0) ZNetScene.instance.Destroy(food.gameObject);
        }
        else if (m_targetCreature == null && m_follow != null) Follow(m_follow, dt);
        return true;
    }
}

public partial class Tameable
{
    private float m_lastFed = float.MinValue, m_lastPetTime = float.MinValue, m_tameTime;

    private void Start() { InvokeRepeating("TamingUpdate", 3f, 3f); }
    public bool IsHungry() { return Time.time - m_lastFed > m_fedDuration; }
    public void OnConsumedItem(ItemDrop item) { m_lastFed = Time.time; }

    // A fed wild creature counts down its taming time and is tame at its end.
    private void TamingUpdate()
    {
        if (m_character.IsTamed() || IsHungry()) return;
        m_tameTime += 3f;
        if (m_tameTime >= m_tamingTime) Tame();
    }

    // E on a tamed creature pets it, at most once a second.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_character.IsTamed() || Time.time - m_lastPetTime <= 1f) return false;
        m_lastPetTime = Time.time;
        return true;
    }
}

public partial class Procreation
{
    public float m_spawnOffset = 2f;
    private float m_due = -1f;

    private void Start() { InvokeRepeating("Procreate", m_updateInterval, m_updateInterval); }

    // A tamed creature with a partner near may become pregnant; when due, it gives birth.
    private void Procreate()
    {
        if (!m_character.IsTamed()) return;
        if (m_due < 0f)
        {
            bool partner = ZNetScene.instance.Instances().Any(v => v != m_nview && v.GetPrefabName() == m_nview.GetPrefabName() && Vector3.Distance(v.transform.position, transform.position) <= m_partnerCheckRange);
            if (partner && Random.value <= m_pregnancyChance) m_due = Time.time + m_pregnancyDuration;
            return;
        }
        if (Time.time < m_due) return;
        m_due = -1f;
        int level = Mathf.Max(m_minOffspringLevel, m_character.GetLevel());
        GameObject born = Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset, Quaternion.identity);
        Character young = born.GetComponent<Character>();
        if (young != null) { young.SetTamed(true); young.SetLevel(level); }
        else born.GetComponent<ItemDrop>().SetQuality(level);
    }
}

public partial class Growup
{
    private float m_born;
    private void Start() { m_born = Time.time; InvokeRepeating("GrowUpdate", 1f, 1f); }

    private void GrowUpdate()
    {
        if (Time.time - m_born < m_growTime) return;
        Character young = GetComponent<Character>(), adult = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        adult.SetTamed(young.IsTamed());
        adult.SetLevel(young.GetLevel());
        ZNetScene.instance.Destroy(gameObject);
    }
}

public static partial class Content
{
    internal static void Breeding()
    {
        ItemDrop berries = Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50).GetComponent<ItemDrop>();
        Creature("Hen", Character.Faction.AnimalsVeg, 10f).AddComponent<Tameable>();
        GameObject egg = Item("ChickenEgg", ItemDrop.ItemData.ItemType.Material, 20);
        egg.AddComponent<EggGrow>().m_grownPrefab = Young("Chicken", "Hen", 5f);
        Parent("Hen", egg, berries);
        Parent("Boar", Young("Boar_piggy", "Boar", 5f), berries);
        Parent("Wolf", Young("Wolf_cub", "Wolf", 30f), null);
        Parent("Lox", Young("Lox_Calf", "Lox", 300f), null);
    }

    private static GameObject Young(string name, string adult, float health)
    {
        GameObject go = Creature(name, Character.Faction.AnimalsVeg, health);
        go.AddComponent<Growup>().m_grownPrefab = ZNetScene.instance.GetPrefab(adult);
        return go;
    }

    private static void Parent(string name, GameObject offspring, ItemDrop food)
    {
        GameObject go = ZNetScene.instance.GetPrefab(name);
        go.AddComponent<Procreation>().m_offspring = offspring;
        if (food != null) go.GetComponent<MonsterAI>().m_consumeItems.Add(food);
    }
}

// An egg lying in the world hatches after its grow time into a tamed young of the egg's quality.
public partial class EggGrow
{
    private float laid;
    private void Start() { laid = Time.time; InvokeRepeating("GrowUpdate", 1f, 1f); }
    private void GrowUpdate()
    {
        if (Time.time - laid < m_growTime) return;
        Character young = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        young.SetTamed(true);
        young.SetLevel(GetComponent<ItemDrop>().m_itemData.m_quality);
        ZNetScene.instance.Destroy(gameObject);
    }
}
