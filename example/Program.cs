// The host's part: BepInEx loads the mods, Jötunn hands them the game's prefabs, a local world starts
// hosted by one player, and frames run. The log goes to the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    private static void Main()
    {
        Paths.SetRoot(Path.Combine(AppContext.BaseDirectory, "game"));
        Player player = Start();
        Frames.Run(10f);
        System.Console.WriteLine(string.Format("{0} Bilder gelaufen, {1} spielt.", Time.frameCount, player.GetPlayerName()));
    }

    // Loads the mods found beside this program, hands them the game and starts the world; the tests
    // start the same way.
    public static Player Start()
    {
        Assembly[] mods = new[] { "GC_Kern", "GC_Tiere", "GC_Felder", "GC_Tierarten" }
            .Where(name => File.Exists(Path.Combine(AppContext.BaseDirectory, name + ".dll")))
            .Select(Assembly.Load).ToArray();
        Chainloader.Load(new[] { typeof(Jotunn.Main).Assembly }.Concat(mods).ToArray());
        Host.LoadGame();
        Jotunn.Main.GameLoaded();
        return Host.StartWorld();
    }
}
