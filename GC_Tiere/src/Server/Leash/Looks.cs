using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Das Symbol der Leine: ein Ring in der Farbe ihrer Stufe.</summary>
    internal static class LeashIcon
    {
        private const int Size = 64;

        internal static Sprite Create(Color color)
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            var clear = new Color(0f, 0f, 0f, 0f);
            var centre = (Size - 1) / 2f;
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // A coiled rope: a ring between 60 % and 90 % of the half width.
                    var distance = new Vector2(x - centre, y - centre).magnitude / centre;
                    texture.SetPixel(x, y, distance >= 0.6f && distance <= 0.9f ? color : clear);
                }
            }

            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            sprite.name = "GC_LeashIcon";
            return sprite;
        }
    }

    /// <summary>Das Aussehen der Leine als Seilrolle in der Farbe ihrer Stufe.</summary>
    internal static class RopeLook
    {
        /// <returns>Ein eigenes Symbol, oder null, wenn das bisherige bleibt.</returns>
        internal static Sprite DressLeash(GameObject go, Tier tier)
        {
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                renderer.material = new Material(Shader.Find("Standard")) { color = tier.Color };
            }

            return null;
        }
    }
}
