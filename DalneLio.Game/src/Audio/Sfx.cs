/*
 * Plays synthesized one-shot sound effects through a fixed pool of 2D AudioSources on a persistent
 * host object. Play, PlayFlip and PlayGacha pass a cache key and a sample builder to Start. Start
 * gates on silent mode and prefs, drops near-duplicate triggers, fetches or creates the clip, and
 * assigns it to a voice. Clips are cached by integer key, and a one-time background task fills a
 * concurrent sample store that the main thread turns into clips on later plays. Volume and mute
 * persist in PlayerPrefs except in silent mode, and ResetStatics clears per-session state when
 * play mode starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;


namespace DalneLio.Game.Audio
{
    public static class Sfx
    {
        const string PrefVolume = "fc.sfx.volume";
        const string PrefMuted = "fc.sfx.muted";
        const float DefaultVolume = 0.8f;
        /// <summary>
        /// Size of the voice pool; when every voice is busy, PickVoice steals the one that ends
        /// soonest.
        /// </summary>
        const int Voices = 12;
        /// <summary>
        /// Seconds within which a second trigger of the same key, compared by scheduled start time,
        /// is dropped.
        /// </summary>
        const float MinInterval = 0.035f;

        static float volume = DefaultVolume;
        static bool prefsLoaded;
        static bool muted;
        /// <summary>
        /// Cached result of IsSilentMode: -1 means not yet computed, 1 means silent, 0 means
        /// audible.
        /// </summary>
        static int silentMode = -1;
        static GameObject host;
        static AudioSource[] sources;
        /// <summary>
        /// Per-voice time, in Time.unscaledTime seconds, at which its current clip should end; 0
        /// means idle.
        /// </summary>
        static float[] busyUntil;
        static AudioListener listener;
        static readonly Dictionary<int, AudioClip> clips = new Dictionary<int, AudioClip>();
        /// <summary>
        /// Scheduled start time of the last accepted trigger per key, used for the MinInterval
        /// check.
        /// </summary>
        static readonly Dictionary<int, float> lastPlayed = new Dictionary<int, float>();
        /// <summary>
        /// Sample arrays produced by the background prebuild, keyed like clips and waiting for the
        /// main thread to wrap them.
        /// </summary>
        static readonly ConcurrentDictionary<int, float[]> prebuilt = new ConcurrentDictionary<int, float[]>();
        static bool prebuildStarted;

        public static float Volume
        {
            get
            {
                LoadPrefs();
                return volume;
            }
            set
            {
                // Loading first keeps a later lazy LoadPrefs from overwriting the value set here.
                LoadPrefs();
                volume = Mathf.Clamp01(value);
                // In silent mode the value changes only in memory and is not written to
                // PlayerPrefs.
                if (IsSilentMode)
                    return;
                PlayerPrefs.SetFloat(PrefVolume, volume);
                PlayerPrefs.Save();
            }
        }

        public static bool Muted
        {
            get
            {
                LoadPrefs();
                return muted;
            }
            set
            {
                LoadPrefs();
                muted = value;
                // Muting also cuts sounds already playing, not just future ones.
                if (muted)
                    StopAll();
                if (IsSilentMode)
                    return;
                PlayerPrefs.SetInt(PrefMuted, muted ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool IsSilentMode
        {
            get
            {
                if (!Application.isPlaying)  // edit mode
                    return true;
                // The play-mode answer is computed once: batch mode, or a capture output directory
                // given on the command line, makes all playback silent.
                if (silentMode < 0)
                    silentMode = Application.isBatchMode
                        || DalneLio.Game.CaptureDirector.GetOutputDirFromArgs() != null ? 1 : 0;
                return silentMode == 1;
            }
        }

        /// Plays one-shot SFX. `delay` schedules it ahead; `volume`/`pitch` scale/shift it.
        public static void Play(SfxId id, float volume = 1f, float pitch = 1f, float delay = 0f)
        {
            if (!CanPlay()) return;
            // The builder lambda only runs if neither the clip cache nor the prebuilt store has
            // this key.
            Start((int)id, () => SfxLibrary.Build(id), volume, pitch, delay);
        }

        /// <summary>
        /// Card-flip ring for `count` flipped cards: level escalates at 2 / 4 / 7 cards,
        /// and the pitch rises slightly with each extra card.
        /// </summary>
        public static void PlayFlip(int count, float volume = 1f, float delay = 0f)
        {
            if (!CanPlay() || count <= 0) return;
            // Example: count 1 gives level 1, 2–3 give 2, 4–6 give 3, and 7 or more give 4.
            int level = count <= 1 ? 1 : count <= 3 ? 2 : count <= 6 ? 3 : 4;
            // Pitch rises 1.5% per extra card, capped after ten extra: count 5 gives 1.06, and
            // count 11 or more gives 1.15.
            float pitch = 1f + 0.015f * Mathf.Min(count - 1, 10);
            // Flip levels use their own keys (1001–1004), so each level is cached and deduplicated
            // separately.
            Start(FlipKey(level), () => SfxLibrary.Flip(level), volume, pitch, delay);
        }

        public static void PlayGacha(int rarity, float delay = 0f)
        {
            Play(GachaId(rarity), 1f, 1f, delay);
        }

        public static SfxId GachaId(int rarity)
        {
            // Out-of-range rarity is clamped first, so -1 plays the N sound and 5 plays SSR.
            switch (Mathf.Clamp(rarity, 0, 3))
            {
                case 1: return SfxId.GachaR;
                case 2: return SfxId.GachaSR;
                case 3: return SfxId.GachaSSR;
                default: return SfxId.GachaN;
            }
        }

        public static void StopAll()
        {
            // There is nothing to stop before EnsureHost has built the pool.
            if (sources == null)
                return;
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] != null)
                    sources[i].Stop();
                // Zeroing the end time marks the voice idle, so PickVoice reuses it at once.
                busyUntil[i] = 0f;
            }
        }

        static bool CanPlay()
        {
            // Silent in batch mode and capture runs.
            if (IsSilentMode) return false;
            LoadPrefs();
            // A volume of zero counts as muted, so no host or clip is created for it.
            return !muted && volume > 0f;
        }

        static void LoadPrefs()
        {
            if (prefsLoaded)
                return;
            // prefsLoaded stays false here, so once play mode is audible the prefs still load on
            // the next access.
            if (IsSilentMode)
                return;
            prefsLoaded = true;
            volume = Mathf.Clamp01(PlayerPrefs.GetFloat(PrefVolume, DefaultVolume));
            muted = PlayerPrefs.GetInt(PrefMuted, 0) == 1;
        }

        // Statics survive entering play mode without a domain reload, so reset them here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            prefsLoaded = false;
            volume = DefaultVolume;
            muted = false;
            silentMode = -1;
            // Clearing host makes the next EnsureHost build a new pool and voice table.
            host = null;
            sources = null;
            busyUntil = null;
            listener = null;
            lastPlayed.Clear();
        }

        /// <summary>
        /// Fills the clip cache off-thread, so no clip's first use pays the synthesis on the
        /// main thread. Safe to race with GetClip(): both do the identical pure computation,
        /// prebuilt holds the result until the main thread wraps it into a clip.
        /// </summary>
        static void StartPrebuild()
        {
            // The flag makes the prebuild run at most once; ResetStatics does not clear it.
            if (prebuildStarted)
                return;
            prebuildStarted = true;
            // Jobs are listed on the calling thread: one per SfxId value plus flip levels 1–4,
            // each paired with its cache key.
            var jobs = new List<KeyValuePair<int, Func<float[]>>>();
            foreach (SfxId captured in Enum.GetValues(typeof(SfxId)))
                jobs.Add(new KeyValuePair<int, Func<float[]>>((int)captured, () => SfxLibrary.Build(captured)));
            for (int level = 1; level <= 4; level++)
            {
                int captured = level;
                jobs.Add(new KeyValuePair<int, Func<float[]>>(FlipKey(captured), () => SfxLibrary.Flip(captured)));
            }
            // A single thread-pool task runs the jobs one after another, producing only float
            // arrays and no Unity objects.
            Task.Run(() =>
            {
                foreach (KeyValuePair<int, Func<float[]>> job in jobs)
                    TryPrebuild(job);
            });
        }

        static void TryPrebuild(KeyValuePair<int, Func<float[]>> job)
        {
            try { prebuilt[job.Key] = job.Value(); }
            catch (Exception) { }   // best effort: GetClip falls back to building on the main thread
        }

        /// <summary>Main thread only: wraps ready samples into clips so Start() finds them cached.</summary>
        static void AdoptPrebuilt()
        {
            if (prebuilt.IsEmpty)
                return;
            // TryRemove guards each key, so an entry already taken by GetClip is skipped.
            foreach (int key in prebuilt.Keys)
                if (prebuilt.TryRemove(key, out float[] data))
                {
                    AudioClip existing;
                    // If a clip for the key already exists, the prebuilt samples are dropped.
                    if (!(clips.TryGetValue(key, out existing) && existing != null))
                        clips[key] = CreateClip(key, data);
                }
        }

        static int FlipKey(int level)
        {
            // CreateClip treats keys at or above 1000 as flip levels; for example, level 3 gives
            // key 1003 and clip name Sfx_Flip3.
            return 1000 + level;
        }

        static void Start(int key, Func<float[]> build, float vol, float pitch, float delay)
        {
            // EnsureHost also revalidates the audio listener on every play.
            if (!EnsureHost())
                return;
            // Prebuild starts on the first play that passes CanPlay, and each play then adopts
            // whatever samples are ready.
            StartPrebuild();
            AdoptPrebuilt();

            float now = Time.unscaledTime;
            delay = Mathf.Max(0f, delay);
            float start = now + delay;
            float last;
            // Example: a key played with delay 0 at t=10.00 and again at t=10.02 has a start gap
            // of 0.02 < 0.035, so the second is dropped; a call with delay 0.1 would play.
            if (lastPlayed.TryGetValue(key, out last) && Mathf.Abs(start - last) < MinInterval)
                return;  // same sound already starting at nearly the same time
            // This is recorded before the clip lookup, so a trigger counts toward deduplication
            // even if no clip results.
            lastPlayed[key] = start;

            AudioClip clip = GetClip(key, build);
            if (clip == null)
                return;

            pitch = Mathf.Clamp(pitch, 0.5f, 2f);
            // Voice choice uses the current time, not the delayed start.
            int slot = PickVoice(now);
            AudioSource src = sources[slot];
            // Stopping first matters when the chosen voice is stolen mid-playback.
            src.Stop();
            src.clip = clip;
            // Per-call volume is scaled by the master volume: 0.8 × 0.5 = 0.4.
            src.volume = Mathf.Clamp01(volume * vol);
            src.pitch = pitch;
            // Playback time shrinks with pitch: a 0.5 s clip at pitch 2 keeps the voice busy for
            // 0.25 s after its start.
            busyUntil[slot] = start + clip.length / pitch;
            if (delay > 0f)
                src.PlayDelayed(delay);
            else
                src.Play();
        }

        static int PickVoice(float now)
        {
            int best = 0;
            for (int i = 0; i < sources.Length; i++)
            {
                // Example: with end times [3, 1, 2] at now 0.5, no voice is idle and slot 1 is
                // stolen; at now 1.5, slot 1 is returned as idle.
                if (busyUntil[i] <= now)
                    return i;   // idle voice
                if (busyUntil[i] < busyUntil[best])
                    best = i;   // otherwise steal the one that frees up soonest
            }
            return best;
        }

        static AudioClip GetClip(int key, Func<float[]> build)
        {
            AudioClip clip;
            if (clips.TryGetValue(key, out clip) && clip != null)
                return clip;
            float[] data;
            // On a cache miss, prebuilt samples are used if present; otherwise the builder runs
            // synchronously on this thread.
            clip = CreateClip(key, prebuilt.TryRemove(key, out data) ? data : build());
            clips[key] = clip;
            return clip;
        }

        static AudioClip CreateClip(int key, float[] data)
        {
            string name = key >= FlipKey(0) ? "Flip" + (key - FlipKey(0)) : ((SfxId)key).ToString();
            // Creates a mono, non-streamed clip at SfxSynth.Rate whose length in samples equals
            // the array length.
            AudioClip clip = AudioClip.Create("Sfx_" + name, data.Length, 1, SfxSynth.Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static bool EnsureHost()
        {
            // Unity's null check is also true for a destroyed host, which triggers a rebuild of
            // the pool.
            if (host == null)
            {
                host = new GameObject("Sfx");
                UnityEngine.Object.DontDestroyOnLoad(host);
                sources = new AudioSource[Voices];
                busyUntil = new float[Voices];
                for (int i = 0; i < Voices; i++)
                {
                    AudioSource src = host.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    src.loop = false;
                    src.spatialBlend = 0f;  // 2D: UI + FX only, never positional
                    sources[i] = src;
                }
                // Forces EnsureListener to search again for the new host.
                listener = null;
            }
            EnsureListener();
            return true;
        }

        /// <summary>
        /// Makes sure an active AudioListener exists: reuses one the scene already has, otherwise
        /// adds one to the persistent host. Revalidated on every play.
        /// </summary>
        static void EnsureListener()
        {
            if (listener != null && listener.enabled && listener.gameObject.activeInHierarchy)
                return;
            // Prefers an existing listener in the scene, and adds one to the host only if none is
            // found.
            listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            if (listener == null)
                listener = host.AddComponent<AudioListener>();
        }
    }

    sealed class SfxDriver : MonoBehaviour
    {
    }
}
