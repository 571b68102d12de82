// Stand-in for what leashing reaches in Valheim: E on what the player looks at, a monster AI that fights
// back, doors, portals that teleport the player and take E, and the content for them.
using System.Linq;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public partial class Player
{
    // E on the hovered object: what it offers to do.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead()) return false;
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }
}

public partial class MonsterAI
{
    protected override void Awake()
    {
        base.Awake();
        if (m_character != null) m_character.m_onDamaged += OnDamaged;
    }

    // Who hits it becomes its foe.
    private void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null && m_targetCreature == null) SetTarget(attacker);
    }
}

// E on a tamed creature reaches it.
public partial class Tameable : Interactable { }

public partial class Door : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set("state", m_nview.GetZDO().GetInt("state") == 0 ? 1 : 0);
        return true;
    }
}

public partial class TeleportWorld : Interactable
{
    // E opens the input for the portal's tag, which has no screen here.
    public bool Interact(Humanoid user, bool hold, bool alt) { return !hold; }

    // The player walked into the portal: off to the one with the same tag.
    public void Teleport(Player player)
    {
        TeleportWorld target = Object.FindObjectsOfType<TeleportWorld>().FirstOrDefault(t => t != this && t.GetText() == GetText());
        if (target != null) player.TeleportTo(target.transform.position + target.transform.forward * 2f, target.transform.rotation, true);
    }
}

public static partial class Content
{
    internal static void Leashing()
    {
        Prefab("wood_pole", typeof(ZNetView), typeof(Piece), typeof(BoxCollider)).GetComponent<Piece>().m_name = "$piece_woodpole";
        Prefab("wood_fence_gate", typeof(ZNetView), typeof(Piece), typeof(Door), typeof(BoxCollider)).GetComponent<Piece>().m_name = "$piece_woodgate";
        Prefab("portal_wood", typeof(ZNetView), typeof(Piece), typeof(TeleportWorld), typeof(BoxCollider)).GetComponent<Piece>().m_name = "$piece_portal";
    }
}
