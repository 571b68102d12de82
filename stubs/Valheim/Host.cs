// Stand-in for the game itself: its content (only the prefabs that jobs look up by name, no art) and the
// start of a local world hosted by one player.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Host
{
    public static GameObject Main { get; private set; }

    // The main menu: the game's prefabs and item database are there.
    public static void LoadGame()
    {
        if (Main != null) return;
        Main = new GameObject("_GameMain");
        Main.AddComponent<ZNetScene>();
        Main.AddComponent<ObjectDB>();
        Main.AddComponent<Console>();
        Content.Create();
    }

    // A local world, hosted by one player who is both the server and the local player.
    public static Player StartWorld(long playerId = 1001L, string playerName = "Spieler")
    {
        LoadGame();
        new ZDOMan(ZNet.m_sessionUid);
        GameObject world = new GameObject("_ZNet");
        world.AddComponent<ZNet>();
        new ZRoutedRpc(true);
        world.AddComponent<ZoneSystem>();
        Content.World(world);
        world.AddComponent<MessageHud>();
        world.AddComponent<Hud>();
        world.AddComponent<Chat>();
        world.AddComponent<InventoryGui>();
        return SpawnPlayer(playerId, playerName, Vector3.zero);
    }

    public static Player SpawnPlayer(long playerId, string playerName, Vector3 position)
    {
        Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(playerId, playerName);
        // Only the first player spawned becomes the local player; later ones stand in for other
        // players, which the game would get over the network, not spawn locally.
        if (Player.m_localPlayer == null) Player.m_localPlayer = player;
        return player;
    }

    // A creature or object from its prefab, as the game spawns it into the world.
    public static GameObject Spawn(string prefab, Vector3 position)
    {
        return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
    }
}

// The game's content, made as plain prefabs.
public static partial class Content
{
    private static GameObject root;

    internal static void Create()
    {
        root = new GameObject("_Prefabs");
        // Unlike the game's prefabs, which are assets outside any scene, these are scene objects;
        // the inactive root keeps their components from waking, while copies from Instantiate,
        // made without a parent, start active.
        root.SetActive(false);
        Prefab("Player", typeof(ZNetView), typeof(Player), typeof(CapsuleCollider));
        Station("piece_workbench", "$piece_workbench");
        Station("forge", "$piece_forge");
        foreach (string m in new[] { "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide", "AskHide", "MooseHide", "LeatherScraps",
            "Iron", "BlackMetal", "FlametalNew", "Gold", "Wood", "FineWood", "Thunderstone", "Resin", "Stone", "LoxMeat", "YmirRemains" })
            Item(m, ItemDrop.ItemData.ItemType.Material, 50);
        Creature("Greydwarf", Character.Faction.ForestMonsters, 40f);
        Creature("Boar", Character.Faction.AnimalsVeg, 10f).AddComponent<Tameable>();
        Creature("Wolf", Character.Faction.MountainMonsters, 80f).AddComponent<Tameable>();
        Creature("Lox", Character.Faction.PlainsMonsters, 1000f).AddComponent<Tameable>();
        Farming();
        Gear();
        Breeding();
        Leashing();
        Orders();
        Riding();
        Courier();
        Animals();
    }

    internal static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    internal static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(ItemDrop), typeof(BoxCollider));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { new Sprite { name = name } };
        go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    internal static GameObject Creature(string name, Character.Faction faction, float health)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CapsuleCollider));
        Character c = go.GetComponent<Character>();
        c.m_name = "$enemy_" + name.ToLowerInvariant();
        c.m_faction = faction;
        c.m_health = health;
        return go;
    }

    internal static GameObject Station(string name, string title)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(CraftingStation), typeof(BoxCollider));
        go.GetComponent<CraftingStation>().m_name = title;
        go.GetComponent<Piece>().m_name = title;
        return go;
    }
}
