using Jotunn.Entities;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Eine Stufe der Tierleine: Material, Werkbank, Längen und Farbe.</summary>
    internal sealed class Tier
    {
        public int Level;
        public int Rank;
        public string Material = "";
        public int Amount;
        // Empty for the tiers whose recipe takes no bar.
        public string Bar = "";
        public int BarAmount;
        public int Station;
        public float MinLength;
        public float MaxLength;
        public Color Color;

        // Set by CreateItems once the tier's item is registered; null for a tier that was skipped.
        public ItemDrop Prefab;
        public CustomItem Item;

        // The names RetiredPrefabs maps old prefabs to.
        public string PrefabName => "GC_Leash_" + Material;
    }
}
