/*
 * Tests for the GC_Kern core within the running game: which mods the level a server states admits,
 * the report of mods a client lacks, the takeover of an old settings file, the in-game settings
 * menu and enemy scaling by defeated bosses. The connection tests build both ends of a join in
 * this one process with Join, switching ZNet between client and server as each end is set up.
 * Every test that changes shared state puts it back in finally: the server role, the stated
 * server, settings, global keys and spawned objects, so that later tests start from the usual
 * state.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Kern.Progression;
using GC.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GC.Tests
{
    public class KernTests
    {
        // The server's statement travels over a new connection: the client end registers, then
        // the server end sends; both ends live in this one process.
        private static void Join(string onlyOnServer)
        {
            ZRpc server = new ZRpc(), client = new ZRpc();
            ZRpc.Connect(server, client);
            // The client end must register while ZNet acts as client, and its peer is marked as
            // the server.
            ZNet.instance.m_isServer = false;
            ZNet.instance.OnNewConnection(new ZNetPeer(client, 2L) { m_server = true });
            ZNet.instance.m_isServer = true;
            // A plugin the client lacks is listed only while the server end sends its statement.
            Chainloader.PluginInfos[onlyOnServer] = new PluginInfo();
            try { ZNet.instance.OnNewConnection(new ZNetPeer(server, 3L)); }
            finally { Chainloader.PluginInfos.Remove(onlyOnServer); ZNet.instance.m_peers.Clear(); }
        }

        [Fact]
        public void ModIsAdmittedByTheLevelTheServerStates()
        {
            Assert.NotNull(Game.Player);
            Assert.Contains("GC_Kern 1.1.1 angemeldet: Stufe 0", Game.Log.ToString());
            GcKern.StufeSetting.Value = 3;
            Join("sollavex.gc.fremd");
            // The local setting goes back to 0 at once, so the 3 read below can only come from the
            // server's statement.
            GcKern.StufeSetting.Value = 0;
            ZNet.instance.m_isServer = false;
            try
            {
                Assert.Equal(3, GcKern.ServerStufe);
                // A player mod is admitted up to the stated level; one for all sides is admitted
                // at any level.
                Assert.True(GcKern.Allowed(new GcModInfo { Stufe = 3, Seite = GcSeite.Spieler }));
                Assert.False(GcKern.Allowed(new GcModInfo { Stufe = 4, Seite = GcSeite.Spieler }));
                Assert.True(GcKern.Allowed(new GcModInfo { Stufe = 5, Seite = GcSeite.Alle }));
                // A server-optional mod is admitted only when its Guid is among the server's mods.
                Assert.True(GcKern.Allowed(new GcModInfo { Stufe = 5, Seite = GcSeite.ServerOptional, Guid = "sollavex.gc.fremd" }));
                Assert.False(GcKern.Allowed(new GcModInfo { Stufe = 5, Seite = GcSeite.ServerOptional, Guid = "sollavex.gc.anders" }));
                Assert.True(GcKern.Modules.Single(m => m.Info.Guid == GcKern.Guid).Allowed);
                // A server that states nothing, one without the Kern, admits level 1.
                GcKern.Server = null;
                Assert.Equal(1, GcKern.ServerStufe);
            }
            finally { ZNet.instance.m_isServer = true; GcKern.Server = null; }
        }

        [Fact]
        public void ModCheckReportsMissingModsOnJoinAndOnFailure()
        {
            Assert.NotNull(Game.Player);
            Join("sollavex.gc.fremd");
            try
            {
                Assert.Contains("sollavex.gc.fremd", Game.LastMessage);
                Assert.StartsWith("Der Server nutzt GC-Mods, die dir fehlen", Game.LastMessage);
                // A failed connection for a version mismatch repeats the list of missing mods.
                ZNet.instance.RPC_Error(null, (int)ZNet.ConnectionStatus.ErrorVersion);
                Assert.StartsWith("Verbindung gescheitert. Dir fehlen: sollavex.gc.fremd.", Game.LastMessage);
                // With the join report off, a second join adds no message.
                GC.Kern.ModCheck.Plugin.ShowOnJoinIfMissing.Value = false;
                int shown = MessageHud.instance.m_shown.Count;
                Join("sollavex.gc.fremd");
                Assert.Equal(shown, MessageHud.instance.m_shown.Count);
            }
            finally { GC.Kern.ModCheck.Plugin.ShowOnJoinIfMissing.Value = true; GcKern.Server = null; ZNet.m_connectionStatus = ZNet.ConnectionStatus.Connected; }
        }

        [Fact]
        public void FreshConfigTakesOverTheOldSettingsFile()
        {
            Assert.NotNull(Game.Player);
            // 7.5 came from the old settings file, and the new config file now holds it as well.
            Assert.Equal(7.5f, BossScaling.PercentPerBoss.Value);
            Assert.Contains("Einstellungen aus sollavex.gc_server.cfg übernommen: 1 Werte", Game.Log.ToString());
            Assert.Contains("PercentPerBoss = 7.5", System.IO.File.ReadAllText(KernPlugin.Module.Config.ConfigFilePath));
        }

        [Fact]
        public void MenuShowsEntriesAndChangesAValueByItsStep()
        {
            Assert.NotNull(Game.Player);
            KernPlugin.MenuKey.Value = new KeyboardShortcut(KeyCode.F7);
            Input.Press(KeyCode.F7);
            // A single frame with the key down opens the menu.
            Frames.Step();
            Input.Release(KeyCode.F7);
            GameObject menu = GameObject.Find("GC_Menu");
            try
            {
                Assert.NotNull(menu);
                Transform row = menu.transform.Find("bossscale_percent");
                float before = BossScaling.PercentPerBoss.Value;
                Assert.Equal("  Prozent je Boss", row.Find("name").GetComponent<TMP_Text>().text);
                // The value is shown in the invariant culture, followed by " %".
                Assert.Equal(before.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %", row.Find("value").GetComponent<TMP_Text>().text);
                row.Find("plus").GetComponent<Button>().onClick.Invoke();
                // The plus button adds one step, 1 for this entry.
                Assert.Equal(before + 1f, BossScaling.PercentPerBoss.Value);
                // Without a text of its own an entry shows its setting's key and description.
                Transform key = menu.transform.Find("menukey");
                Assert.Equal("Menü-Taste", key.Find("name").GetComponent<TMP_Text>().text);
                Assert.Equal(KernPlugin.MenuKey.Description.Description, key.Find("desc").GetComponent<TMP_Text>().text);
                Transform order = menu.transform.Find("gc_kern");
                // The Kern's own entry is not the first row.
                Assert.True(order.GetSiblingIndex() > 0);
                BossScaling.PercentPerBoss.Value = before;
            }
            finally
            {
                Input.Press(KeyCode.F7);
                Frames.Step();
                Input.Release(KeyCode.F7);
            }
            Frames.Step();
            Assert.Null(GameObject.Find("GC_Menu"));
            // While the chat has focus the key is typed, not taken.
            Chat.instance.m_focused = true;
            Input.Press(KeyCode.F7);
            Frames.Step();
            Input.Release(KeyCode.F7);
            Chat.instance.m_focused = false;
            Assert.Null(GameObject.Find("GC_Menu"));
        }

        [Fact]
        public void DefeatedBossesScaleDamageAndANewBossIsAnnounced()
        {
            Player player = Game.Player;
            // PercentPerBoss is fixed at 10 with two bosses defeated, so enemies get 20 % more.
            BossScaling.Automatic.Value = false;
            BossScaling.PercentPerBoss.Value = 10f;
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            GameObject foe = Host.Spawn("Greydwarf", new Vector3(2f, 0f, 0f));
            try
            {
                Frames.Run(20f);
                Assert.Equal(2, BossScaling.Count);
                float health = player.GetHealth();
                HitData bite = new HitData(10f);
                bite.SetAttacker(foe.GetComponent<Character>());
                player.Damage(bite);
                // A 10-point bite reaches the player as 10 * 1.2 = 12.
                Assert.Equal(health - 12f, player.GetHealth(), 3);
                Character greydwarf = foe.GetComponent<Character>();
                HitData swing = new HitData(12f);
                swing.SetAttacker(player);
                greydwarf.Damage(swing);
                // The player's 12-point swing reaches the enemy as 12 / 1.2 = 10.
                Assert.Equal(greydwarf.GetMaxHealth() - 10f, greydwarf.GetHealth(), 3);

                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                Frames.Run(3f);
                // A third boss adds 10 %, for 30 % in all.
                Assert.Equal("Die Gegner werden stärker: +10 %, insgesamt 30 %.", Game.LastMessage);
            }
            finally
            {
                foreach (string key in BossScaling.BossKeys) ZoneSystem.instance.RemoveGlobalKey(key);
                if (foe) ZNetScene.instance.Destroy(foe);
                player.SetHealth(player.GetMaxHealth());
                BossScaling.Automatic.Value = true;
                // Gives the scaling time to fall back to no bosses before the next test.
                Frames.Run(3f);
            }
        }

        [Fact]
        public void HooksAnswerFalseOrNullWhileUnsetOrThrowing()
        {
            // Kept so the hook that was set before the test can be put back.
            Func<bool> courier = GcHooks.CourierOn;
            try
            {
                GcHooks.CourierOn = null;
                // An unset hook and a throwing one both answer false, and the mate level answers
                // null, so callers never see the exception.
                Assert.False(GcHooks.IsCourierOn());
                GcHooks.CourierOn = () => throw new InvalidOperationException();
                Assert.False(GcHooks.IsCourierOn());
                GcHooks.DungeonMapLargeOpen = () => throw new InvalidOperationException();
                Assert.False(GcHooks.IsDungeonMapLargeOpen());
                GcHooks.MateLevel = p => throw new InvalidOperationException();
                Assert.Null(GcHooks.GetMateLevel(null));
                GcHooks.MateLevel = null;
                Assert.Null(GcHooks.GetMateLevel(null));
            }
            finally { GcHooks.CourierOn = courier; GcHooks.DungeonMapLargeOpen = null; GcHooks.MateLevel = null; }
        }
    }
}
