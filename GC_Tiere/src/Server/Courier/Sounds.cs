/*
 * Embedded Ogg resources are written to a cache folder and then read back as AudioClips, stored by
 * file name without extension. Load starts the LoadAll coroutine on the runner from Show.Runner,
 * one file at a time. At its end, RegisterMusic adds three named tracks to MusicMan. HasMusic
 * repeats that registration, so tracks loaded before MusicMan existed are added later. Play spawns
 * a short-lived AudioSource for a loaded clip. Clips and Failed are shared static state, and a
 * name found in either is skipped on any later load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace GC.Server.Courier
{
    /// <summary>
    /// Geräusche: mit dem Mod verschickt, auf der Platte im Cache abgelegt und von dort
    /// geladen – der Spieler muss keine Sound-Datei irgendwo hinkopieren. Wird der Cache
    /// gelöscht, legt der Mod sie beim nächsten Laden wieder ab.
    /// </summary>
    internal static class Sounds
    {
        /// <summary>
        /// These are keys into Clips, i.e. embedded file names without ".ogg"; such a name only
        /// plays if a resource with that name was embedded and decoded.
        /// </summary>
        internal const string ValkyrieScreech = "valk_screech";
        internal const string ScreamWail = "scream_wail";
        internal const string Quake = "quake_rumble";
        internal const string BoomBig = "boom_big";
        internal const string Heartbeat = "heartbeat";
        internal const string Choir = "choir_doom";

        // Was Valheim selbst mitbringt.
        internal const string ValheimThunder = "sfx_thunder";
        internal const string ValheimThunderFar = "sfx_distant thunder";
        internal const string ValheimThunderMist = "sfx_mistlands_thunder";
        internal const string ValheimHowl = "sfx_fenring_howl";
        internal const string ValheimGull = "sfx_seagull_idle";
        internal const string ValheimSummon = "fx_bossstone_activate_Eikthyr";
        internal const string ValheimRoar = "fx_Fader_Roar";

        /// <summary>
        /// These are the names registered with MusicMan, not keys into Clips; Add maps each one to
        /// a clip named music_*.
        /// </summary>
        internal const string MusicValkyrie = "gc_music_valkyrie";
        internal const string MusicBattle = "gc_music_battle";
        internal const string MusicEaster = "gc_music_easter";

        /// <summary>
        /// Failed holds names whose extraction or decoding went wrong. Neither collection is
        /// cleared here, so a failed name is not retried on a later Load.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();

        private static bool loading;
        private static CourierRunner loader;

        /// <summary>
        /// Load returns early only while a load is marked running and a runner is held.
        /// </summary>
        internal static void Load()
        {
            if (loading && loader != null)
            {
                return;
            }
            loading = true;
            loader = Show.Runner();
            loader.StartCoroutine(LoadAll());
        }

        private static IEnumerator LoadAll()
        {
            Assembly assembly = typeof(Sounds).Assembly;
            // Only resources whose name contains ".Sounds." and ends in ".ogg" (any case) are
            // taken, e.g. "Asm.Sounds.heartbeat.ogg".
            string[] resources = assembly.GetManifestResourceNames()
                .Where(r => r.Contains(".Sounds.") && r.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            string folder = Path.Combine(Paths.CachePath, "GC_Server", "sounds");
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                ServerPlugin.Log.LogWarning("Walküren-Transport: Ordner für Geräusche nicht angelegt: " + e.Message);
                // Clearing the flag on this early exit lets a later Load try again.
                loading = false;
                yield break;
            }
            int loaded = 0;
            foreach (string resource in resources)
            {
                // The text after the last ".Sounds." is kept, e.g. "Asm.Sounds.music_battle.ogg"
                // gives "music_battle.ogg" and the name "music_battle".
                string file = resource.Substring(resource.LastIndexOf(".Sounds.", StringComparison.Ordinal) + ".Sounds.".Length);
                string name = Path.GetFileNameWithoutExtension(file);
                // Names that are already loaded or have failed are skipped, so a repeated Load
                // only reads what is still missing.
                if (Clips.ContainsKey(name) || Failed.Contains(name))
                {
                    continue;
                }
                string path = Path.Combine(folder, file);
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    {
                        if (stream == null)
                        {
                            // The continue leaves the using block, so the stream is still
                            // disposed.
                            continue;
                        }
                        // Files are compared by length only: a cached file of the same size is
                        // reused as it is, and otherwise it is rewritten.
                        if (!File.Exists(path) || new FileInfo(path).Length != stream.Length)
                        {
                            using (FileStream output = File.Create(path))
                            {
                                stream.CopyTo(output);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ServerPlugin.Log.LogWarning("Walküren-Transport: " + file + " nicht entpackt: " + e.Message);
                    Failed.Add(name);
                    continue;
                }
                // UnityWebRequest needs a URI, and new Uri(path).AbsoluteUri turns the local path
                // into a file URI.
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    DownloadHandlerAudioClip handler = request.downloadHandler as DownloadHandlerAudioClip;
                    if (handler != null)
                    {
                        // Clips whose name starts with "music_" stay compressed in memory and
                        // other clips are decoded. With streamAudio off, the whole file is loaded
                        // before GetContent.
                        handler.compressed = name.StartsWith("music_", StringComparison.Ordinal);
                        handler.streamAudio = false;
                    }
                    // The coroutine waits here until this request finishes, so files are read one
                    // after another.
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        ServerPlugin.Log.LogWarning("Walküren-Transport: " + file + " nicht gelesen: " + request.error);
                        Failed.Add(name);
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null)
                    {
                        Failed.Add(name);
                        continue;
                    }
                    clip.name = "GC_" + name;
                    Clips[name] = clip;
                    ++loaded;
                }
            }
            // Clips.Count also includes clips from earlier loads, while loaded counts only the
            // clips decoded in this run.
            loading = false;
            RegisterMusic();
            ServerPlugin.Log.LogInfo(string.Format(
                "Walküren-Transport: {0} Geräusche und Musikstücke bereit ({1} neu geladen).",
                Clips.Count, loaded));
        }

        /// <summary>Der Musikspeicher (MusicMan) lernt die eigenen Stücke, sobald das Spiel läuft.</summary>
        internal static void RegisterMusic()
        {
            MusicMan music = MusicMan.instance;
            // Without a MusicMan nothing is registered; HasMusic calls this again later.
            if (music == null)
            {
                return;
            }
            // The valkyrie track plays once, while the battle and easter tracks loop.
            Add(music, MusicValkyrie, "music_valkyrie", false, 0.9f);
            Add(music, MusicBattle, "music_battle", true, 0.85f);
            Add(music, MusicEaster, "music_easter", true, 1.0f);
        }

        private static void Add(MusicMan man, string musicName, string clipName, bool loop, float volume)
        {
            int hash = musicName.GetStableHashCode();
            AudioClip clip;
            // The track is skipped if its clip is not loaded or its hash is already known, so
            // RegisterMusic can run any number of times without duplicates.
            if (!Clips.TryGetValue(clipName, out clip) || man.m_musicHashes.ContainsKey(hash))
            {
                return;
            }
            MusicMan.NamedMusic music = new MusicMan.NamedMusic
            {
                m_name = musicName,
                m_clips = new AudioClip[] { clip },
                m_volume = volume,
                m_fadeInTime = 1.5f,
                m_alwaysFadeout = true,
                m_loop = loop,
                m_resume = false,
                m_enabled = true,
                m_ambientMusic = false
            };
            // The track goes both into the list and into the hash table, so a lookup by name finds
            // it.
            man.m_music.Add(music);
            man.m_musicHashes[hash] = music;
        }

        internal static bool HasMusic(string musicName)
        {
            MusicMan music = MusicMan.instance;
            if (!music || string.IsNullOrEmpty(musicName))
            {
                return false;
            }
            // Registering first lets a check succeed once the clips have arrived.
            RegisterMusic();
            return music.m_musicHashes.ContainsKey(musicName.GetStableHashCode());
        }

        /// <summary>Spielt ein Geräusch an einer Stelle der Welt, auf Wunsch an einem Objekt hängend.</summary>
        internal static void Play(string name, Vector3 position, float volume, float range, bool global = false, Transform follow = null)
        {
            AudioClip clip;
            // Unknown or not yet loaded names are silently ignored.
            if (!Clips.TryGetValue(name, out clip) || clip == null)
            {
                return;
            }
            GameObject source = new GameObject("GC_Courier_" + name);
            source.transform.position = position;
            if (follow != null)
            {
                // Because worldPositionStays is true, the given position is kept, and from then on
                // the sound moves with follow.
                source.transform.SetParent(follow, true);
            }
            AudioSource player = source.AddComponent<AudioSource>();
            player.clip = clip;
            player.volume = Mathf.Clamp01(volume);
            player.outputAudioMixerGroup = Leash.Whistles.SfxGroup();
            // A global sound is 25 % flat 2D, so it is still heard beyond its 3D falloff.
            player.spatialBlend = global ? 0.25f : 1f;
            player.rolloffMode = AudioRolloffMode.Linear;
            // For example, with range 100: global gives 50, otherwise max(5, 12) = 12. With range
            // 20 and not global, the 2.4 is raised to 5.
            player.minDistance = global ? range * 0.5f : Mathf.Max(5f, range * 0.12f);
            player.maxDistance = range;
            player.dopplerLevel = 0f;
            player.priority = 16;
            player.Play();
            // The object is destroyed half a second after the clip ends. With follow set,
            // destroying the parent earlier takes the sound with it.
            UnityEngine.Object.Destroy(source, clip.length + 0.5f);
        }
    }
}
