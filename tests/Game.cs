// Starts the mods once for all tests, the way the example does: BepInEx loads them, Jötunn hands them
// the game's prefabs, and a local world starts hosted by one player.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GC.Tests
{
    internal static class Game
    {
        private static Player player;
        internal static readonly StringWriter Log = new StringWriter();

        // The old settings file that GC_Kern takes over on its first start.
        internal const string OldConfig = "[13 - Boss Progression]\nPercentPerBoss = 7.5\n";

        internal static Player Player
        {
            get
            {
                if (player == null) Start();
                return player;
            }
        }

        private static void Start()
        {
            string root = Path.Combine(Path.GetTempPath(), "gc-tests-" + Guid.NewGuid().ToString("N"));
            Paths.SetRoot(root);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "sollavex.gc_server.cfg"), OldConfig);
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            player = Program.Start();
            Frames.Step();
        }

        // The last message on the player's screen.
        internal static string LastMessage { get { return MessageHud.instance.m_shown.LastOrDefault() ?? ""; } }

        private sealed class Listener : BepInEx.Logging.ILogListener
        {
            public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e) { Log.WriteLine(e.ToString()); }
        }
    }
}
