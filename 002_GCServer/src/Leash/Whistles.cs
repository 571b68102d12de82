using UnityEngine.Audio;

namespace GC.Server.Leash
{
    internal static class Whistles
    {
        internal static void CreateItems()
        {
        }

        internal static void ApplyRecipes()
        {
        }

        internal static AudioMixerGroup SfxGroup()
        {
            return null;
        }
    }

    internal static class Countdown
    {
        internal static void Tick()
        {
        }
    }
}
