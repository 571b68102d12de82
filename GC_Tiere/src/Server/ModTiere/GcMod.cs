/*
 * Holds the mod's identity constants and builds the GcModInfo that Plugin passes to
 * GcKern.Register. The same Guid, Name and Version also fill the BepInPlugin attribute.
 */
using GC.Server;
using GC.Shared;

namespace GC.Server.ModTiere;

/// <summary>Beschreibung des Mods, GC kennt ihn von hier.</summary>
internal static class GcMod
{
    public const string Id      = "tiere";
    public const string Guid    = "sollavex.gc.tiere";
    public const string Name    = "GC_Tiere";
    public const string Version = "1.8.1";
    public const int    Stufe   = 5;

    /// <summary>
    /// Each read builds a new GcModInfo. Fremd names the id that Plugin also declares as a soft
    /// dependency.
    /// </summary>
    public static GcModInfo Info => new()
    {
        Id      = Id,
        Guid    = Guid,
        Name    = Name,
        Version = Version,
        Stufe   = Stufe,
        Seite   = GcSeite.Server,
        Braucht = [],
        Partner = [],
        Fremd   = ["randyknapp.mods.epicloot"],
        AlteConfig = "sollavex.gc_server.cfg",
        Ausgleich  = 5f,
    };
}
