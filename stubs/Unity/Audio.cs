// Stand-in for Unity's audio mixer: its groups, named by path and found by a part of it.
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly AudioMixerGroup[] groups;
        public AudioMixer(params string[] paths) { groups = paths.Select(p => new AudioMixerGroup { name = p }).ToArray(); }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) { return groups.Where(g => g.name.Contains(subPath)).ToArray(); }
    }
}
