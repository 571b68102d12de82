using HarmonyLib;

namespace GC.Server.Courier
{
    /// <summary>
    /// Solange die Show ein Wetter vorgibt, gilt dieses statt des Wetters der Welt
    /// (EnvMan.GetEnvironmentOverride). Sagt die Show nichts, bleibt das Ergebnis unverändert.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
    internal static class CourierEnvPatch
    {
        private static void Postfix(ref string __result)
        {
            // Without a local player, as on a dedicated server, any weather the show names
            // applies.
            string env = Show.CurrentEnv();
            // Im Intro (Aufwachen) bleibt das Wetter unangetastet.
            if (env != null && (!Player.m_localPlayer || !Player.m_localPlayer.InIntro()))
            {
                __result = env;
            }
        }
    }

    /// <summary>
    /// Die Musik entscheidet dieselbe Art Abfrage (RandEventSystem.GetMusicOverride): gibt die
    /// Show ein Stück vor, läuft dieses.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "GetMusicOverride")]
    internal static class CourierMusicPatch
    {
        private static void Postfix(ref string __result)
        {
            // A null from the show leaves the game's own music choice in place.
            string music = Show.CurrentMusic();
            if (music != null)
            {
                __result = music;
            }
        }
    }
}
