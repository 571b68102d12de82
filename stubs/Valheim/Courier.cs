// Stand-in for the game's content and world parts the courier reaches: the cart with its container, the
// valkyrie and the gull as plain objects, the greydwarf kinds, the music player, and in each world the
// weather, the enemy huds and the random events with the world's own raids.
using UnityEngine;

public static partial class Content
{
    internal static void Courier()
    {
        Container cart = Prefab("Cart", typeof(ZNetView), typeof(Container), typeof(Vagon), typeof(BoxCollider)).GetComponent<Container>();
        cart.m_name = "$tool_cart";
        cart.m_width = 6;
        cart.m_height = 3;
        Prefab("Valkyrie");
        Prefab("Seagal");
        Creature("Greydwarf_Elite", Character.Faction.ForestMonsters, 150f);
        Creature("Greydwarf_Shaman", Character.Faction.ForestMonsters, 60f);
        Host.Main.AddComponent<MusicMan>();
    }

    // The raids come once their boss has fallen.
    internal static void World(GameObject world)
    {
        world.AddComponent<EnvMan>();
        world.AddComponent<EnemyHud>();
        RandEventSystem events = world.AddComponent<RandEventSystem>();
        events.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_duration = 90f, m_requiredGlobalKeys = { "defeated_eikthyr" } });
        events.m_events.Add(new RandomEvent { m_name = "foresttrolls", m_duration = 80f, m_requiredGlobalKeys = { "defeated_gdking" } });
    }
}
