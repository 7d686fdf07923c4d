/*
 * Plays background music that is rendered at run time from each song's score, not loaded from
 * audio files, through two looping AudioSources that crossfade with an equal-power curve. Play
 * starts a single background task that renders every song in turn, with the requested song moved
 * to the front. If that song's clip already exists it starts at once; otherwise it is recorded as
 * pending and the current music fades out. Tick, called every frame by BgmDriver, turns finished
 * sample arrays into AudioClips on the main thread, starts a pending song once its clip exists,
 * and moves the fade and duck levels toward their targets. Volume and mute are read lazily from
 * PlayerPrefs and written back on change, except in Sfx silent mode.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DalneLio.Game.Audio
{
    // BGMはクリップを持たず、各曲が持つ楽譜をランタイムで描画したリソースを鳴らす。
    // 2音源＋クロスフェードで切り替える。
    public static class Bgm
    {
        /// <summary>
        /// PlayerPrefs keys for the saved volume (a float) and the mute flag (stored as the int 1
        /// or 0).
        /// </summary>
        private const string PrefVolume = "fc.bgm.volume";
        private const string PrefMuted = "fc.bgm.muted";
        private const float DefaultVolume = 0.6f;
        /// <summary>
        /// Used for every crossfade, and for fading out the old song while the next one is still
        /// rendering.
        /// </summary>
        public const float CrossFadeSeconds = 0.8f;

        private static float volume = DefaultVolume;
        private static bool muted;
        /// <summary>
        /// Makes LoadPrefs read PlayerPrefs once per session; it stays false in silent mode, so the
        /// defaults stay in use there.
        /// </summary>
        private static bool prefsLoaded;

        // 2音源：一つが今までの曲、一つが入ってくる曲。フェードはsinで等パワーにクロスする。
        private const float MixGain = 0.8f;
        /// <summary>
        /// Created once by EnsureHost; it carries both sources and the BgmDriver that calls Tick.
        /// </summary>
        private static GameObject host;
        private static AudioSource[] sources;
        /// <summary>
        /// Parallel per-source arrays of length 2: fade is a 0..1 progress value that Tick maps
        /// through a sine, and fadeTarget and fadeSpeed say where that value is heading and how
        /// fast it moves per second.
        /// </summary>
        private static float[] fade, fadeTarget, fadeSpeed;
        /// <summary>
        /// Index of the source that was last told to fade in; it stays -1 until the first clip
        /// starts, and FadeOutActive does nothing while it is -1.
        /// </summary>
        private static int active = -1;  // 今鳴っている音源
        /// <summary>
        /// Clips that have been built, keyed by song; only the main thread reads or writes this
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<BgmId, AudioClip> clips = new Dictionary<BgmId, AudioClip>();
        // 別スレッドで描き終わった曲も、触るのはメインだけ（APIはスレッド安全ではない）。
        private static readonly ConcurrentDictionary<BgmId, float[]> ready = new ConcurrentDictionary<BgmId, float[]>();
        /// <summary>
        /// Ordered list of songs still to render, guarded by synthLock: the worker takes from the
        /// front and Play moves the wanted song to the front.
        /// </summary>
        private static readonly List<BgmId> synthQueue = new List<BgmId>();
        private static readonly object synthLock = new object();

        /// <summary>
        /// Ducking multiplier applied to both sources; Tick moves duck toward duckTarget at
        /// duckSpeed units per second.
        /// </summary>
        private static float duck = 1f, duckTarget = 1f, duckSpeed = 1f;
        /// <summary>
        /// Ensures only one render task is started per session.
        /// </summary>
        private static bool synthStarted;

        /// <summary>
        /// The song last passed to Play; Stop sets it to null, and Tick then stops the active
        /// source once it has faded to silence.
        /// </summary>
        private static BgmId? current;
        private static BgmId? pending; // クリップ描画中の次曲

        public static float Volume
        {
            // The prefs are loaded before returning, so the first read returns the saved value
            // rather than the default.
            get { LoadPrefs(); return volume; }
            set
            {
                LoadPrefs();
                // The new value is heard from the next Tick, which rebuilds each source's volume
                // from it.
                volume = Mathf.Clamp01(value);
                // In silent mode the value changes in memory only and is not written to
                // PlayerPrefs.
                if (Sfx.IsSilentMode)
                {
                    return;
                }
                PlayerPrefs.SetFloat(PrefVolume, volume);
                PlayerPrefs.Save();
            }
        }

        public static bool Muted
        {
            get { LoadPrefs(); return muted; }
            set
            {
                LoadPrefs();
                // Muting leaves the sources playing; Tick sets the gain to 0, so unmuting resumes
                // at the current position.
                muted = value;
                if (Sfx.IsSilentMode)
                {
                    return;
                }
                PlayerPrefs.SetInt(PrefMuted, muted ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static BgmId? Current { get { return current; } }

        /// <summary>
        /// Creates the host, starts or reorders rendering and restores the duck on every call, but
        /// only switches music when the song differs from the current one.
        /// </summary>
        public static void Play(BgmId id)
        {
            if (Sfx.IsSilentMode)
            {
                return;
            }
            LoadPrefs();
            EnsureHost();
            // 聴きたい曲から作り始める（直列キューの先頭を差し替える）。
            StartSynthesis(id);
            // On the first call StartSynthesis has already put the song first, so this does
            // nothing; later calls move a song that is still waiting to the front of the queue.
            PrioritizeSynthesis(id);
            // ダッキングを戻す。
            SetDuck(1f, 0.5f);
            // Calling again with the current song only restores the duck and render priority;
            // playback is not restarted.
            if (current == id)
            {
                return;
            }
            current = id;
            pending = null;
            // Picks up any render that finished since the last Tick, so a ready song can start in
            // this call instead of a frame later.
            AdoptReady();

            AudioClip clip;
            if (clips.TryGetValue(id, out clip) && clip != null)
            {
                StartClip(clip);
            }
            else
            {
                pending = id; // 描画ができたらStartClipに乗せる（Tickで回収）
                // Silence fills the gap until Tick finds the clip and fades it in from zero.
                FadeOutActive(CrossFadeSeconds);
            }
        }

        /// <summary>
        /// The factor is clamped to 0..1; calls before the host exists are ignored, because Tick
        /// would not be running to apply them.
        /// </summary>
        public static void Duck(float factor, float seconds)
        {
            if (Sfx.IsSilentMode || host == null)
            {
                return;
            }
            SetDuck(Mathf.Clamp01(factor), seconds);
        }

        /// <summary>
        /// Clearing pending as well keeps Tick from starting a song that finishes rendering after
        /// the stop.
        /// </summary>
        public static void Stop(float seconds = 1.0f)
        {
            current = null;
            pending = null;
            if (sources == null)
            {
                return;
            }
            for (int i = 0; i < sources.Length; i++)
            {
                SetFade(i, 0f, seconds);
            }
        }

        private static void SetDuck(float target, float seconds)
        {
            duckTarget = target;
            // The speed is chosen so that the ramp lasts the given time whatever the distance. For
            // example, going from 1 to 0.3 over 0.5 s gives 1.4 per second. The 0.01 floor keeps a
            // zero duration from dividing by zero and turns it into a ramp of about 0.01 s.
            duckSpeed = Mathf.Abs(duck - target) / Mathf.Max(0.01f, seconds);
        }

        private static void SetFade(int i, float target, float seconds)
        {
            fadeTarget[i] = target;
            // Same timing rule as SetDuck, applied to one source's crossfade position.
            fadeSpeed[i] = Mathf.Abs(fade[i] - target) / Mathf.Max(0.01f, seconds);
        }

        private static void FadeOutActive(float seconds)
        {
            if (active >= 0)
            {
                SetFade(active, 0f, seconds);
            }
        }

        /// <summary>
        /// Fades the given clip in and every other source out; a source that is already playing
        /// that clip is reused, so a quick switch back does not restart the song.
        /// </summary>
        private static void StartClip(AudioClip clip)
        {
            // 既に鳴っている（途中のフェード中も含む）ならフェードイン側に戻すだけ。
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource src = sources[i];
                // Only a source that is still playing this same clip can be reused.
                if (src == null || src.clip != clip || !src.isPlaying)
                {
                    continue;
                }
                // A reusable source is one that is active or still audible; a silent leftover
                // falls through and is restarted from the start below.
                if (i == active || fade[i] > 0f)
                {
                    if (i != active) FadeOutActive(CrossFadeSeconds);
                    SetFade(i, 1f, CrossFadeSeconds);
                    active = i;
                    return;
                }
            }
            // 入ってくる方は薄い方の音源を選び、クリップを付け替えて頭から鳴らす。
            int target;
            if (active < 0)
            {
                target = 0;
            }
            else
            {
                int other = 1 - active;
                // The quieter source is overwritten so the louder one can keep fading out. For
                // example, with active = 1 and fades {0, 1}, target becomes 0; but if the active
                // source has only reached 0.2 while the other is still at 0.7, the active one is
                // reused.
                target = fade[active] < fade[other] ? active : other;
            }
            AudioSource src2 = sources[target];
            // The source restarts from time 0 at volume 0, so the new song fades in from its
            // beginning.
            src2.Stop();
            src2.clip = clip;
            src2.time = 0f;
            fade[target] = 0f;
            src2.volume = 0f;
            src2.Play();
            for (int i = 0; i < sources.Length; i++)
            {
                if (i != target) // 入ってくる以外は薄くする
                {
                    SetFade(i, 0f, CrossFadeSeconds);
                }
            }
            SetFade(target, 1f, CrossFadeSeconds);
            active = target;
        }

        /// <summary>
        /// Called by BgmDriver with unscaled frame time, so fades keep running while Time.timeScale
        /// is 0.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (sources == null)
            {
                return;
            }
            AdoptReady();
            AudioClip pendingClip;
            // A pending song starts here, on the first frame after its clip appears, and pending
            // is cleared first so the song starts only once.
            if (pending.HasValue && clips.TryGetValue(pending.Value, out pendingClip) && pendingClip != null)
            {
                pending = null;
                StartClip(pendingClip);
            }
            duck = Mathf.MoveTowards(duck, duckTarget, duckSpeed * dt);
            // 2源のクロスを等パワー（sin）にして中間で落ちないように。
            float gain = muted ? 0f : volume * MixGain;
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource src = sources[i];
                if (src == null)
                {
                    continue;
                }
                fade[i] = Mathf.MoveTowards(fade[i], fadeTarget[i], fadeSpeed[i] * dt);
                // The sine gives equal power: at fade 0.5 each source plays at sin(pi/4) ≈ 0.707,
                // so the summed power stays at 1 through the crossfade.
                float curve = Mathf.Sin(fade[i] * Mathf.PI * 0.5f); // 等パワークロス
                // For example, with volume 0.6, MixGain 0.8, duck 1 and fade 1, the source plays
                // at 0.48.
                src.volume = curve * duck * gain;
                // A silent, non-active source is stopped once its fade target is 0; the active
                // source is stopped only after Stop has cleared current.
                if (fade[i] <= 0f && fadeTarget[i] <= 0f && src.isPlaying && i != active)
                {
                    src.Stop();
                }
                if (fade[i] <= 0f && fadeTarget[i] <= 0f && i == active && current == null && src.isPlaying)
                {
                    src.Stop();
                }
            }
        }

        private static void LoadPrefs()
        {
            // In silent mode nothing is read, and prefsLoaded stays false.
            if (prefsLoaded || Sfx.IsSilentMode)
            {
                return;
            }
            prefsLoaded = true;
            // The saved value is clamped in case the stored float lies outside 0..1.
            volume = Mathf.Clamp01(PlayerPrefs.GetFloat(PrefVolume, DefaultVolume));
            muted = PlayerPrefs.GetInt(PrefMuted, 0) == 1;
        }

        /// <summary>
        /// Queues every song in BgmSongs.All order, with the requested one first and not repeated,
        /// then starts one task that renders them one after another until the queue is empty.
        /// </summary>
        private static void StartSynthesis(BgmId first)
        {
            if (synthStarted)
            {
                return;
            }
            synthStarted = true;
            lock (synthLock)
            {
                synthQueue.Clear();
                synthQueue.Add(first);
                foreach (BgmId id in BgmSongs.All) // 残りの曲も順に用意する（切替待ち時間をなくす）
                {
                    if (id != first)
                    {
                        synthQueue.Add(id);
                    }
                }
            }
            // Once the queue is empty the loop ends; because synthStarted stays true, no second
            // task is started.
            Task.Run(delegate
            {
                while (SynthesizeNext())
                {
                }
            });
        }

        // 作業列から一曲取り出して描画する。
        private static bool SynthesizeNext()
        {
            BgmId id;
            lock (synthLock)
            {
                if (synthQueue.Count == 0)
                {
                    return false;
                }
                id = synthQueue[0];
                synthQueue.RemoveAt(0);
            }
            try
            {
                // The array is only stored here; the main thread turns it into an AudioClip in
                // AdoptReady. Passing null for stats skips the measurements.
                ready[id] = BgmComposer.Render(BgmSongs.Build(id), null);
            }
            catch (System.Exception)
            {
                // 壊れた曲があってもキュー全体を止めない。
            }
            return true;
        }

        // 聴きたい曲を作業列の先頭に持ってくる。
        private static void PrioritizeSynthesis(BgmId id)
        {
            lock (synthLock)
            {
                int at = synthQueue.IndexOf(id);
                if (at <= 0)
                {
                    return;
                }
                synthQueue.RemoveAt(at);
                synthQueue.Insert(0, id);
            }
        }

        /// <summary>
        /// Runs on the main thread only. TryRemove hands each finished array to exactly one caller,
        /// and a song that already has a clip keeps it while the new array is dropped.
        /// </summary>
        private static void AdoptReady()
        {
            if (ready.IsEmpty)
            {
                return;
            }
            foreach (BgmId id in ready.Keys)
            {
                float[] mono;
                if (!ready.TryRemove(id, out mono))
                {
                    continue;
                }
                AudioClip existing;
                if (!clips.TryGetValue(id, out existing) || existing == null)
                {
                    // Creates a one-channel clip at BgmComposer.Rate whose length equals the
                    // rendered array, with streaming off.
                    AudioClip clip = AudioClip.Create("Bgm_" + id, mono.Length, 1, BgmComposer.Rate, false);
                    clip.SetData(mono, 0);
                    clips[id] = clip;
                }
            }
        }

        /// <summary>
        /// Builds the host only once: two looping 2D sources at volume 0, plus the driver.
        /// DontDestroyOnLoad keeps the music going across scene loads.
        /// </summary>
        private static void EnsureHost()
        {
            if (host != null)
            {
                return;
            }
            host = new GameObject("Bgm");
            Object.DontDestroyOnLoad(host);
            sources = new AudioSource[2];
            fade = new float[2];
            fadeTarget = new float[2];
            fadeSpeed = new float[2];
            for (int i = 0; i < 2; i++)
            {
                AudioSource src = host.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = true;
                src.spatialBlend = 0f;
                // In Unity a lower number means higher priority, so 32 ranks these sources above
                // the default of 128 when voices run out.
                src.priority = 32;
                src.volume = 0f;
                sources[i] = src;
            }
            active = -1;
            host.AddComponent<BgmDriver>();
            // A listener is added only when the scene has none, so the music can still be heard.
            if (Object.FindAnyObjectByType<AudioListener>() == null)
            {
                host.AddComponent<AudioListener>();
            }
        }

        /// <summary>
        /// Runs at SubsystemRegistration, before the first scene loads, and puts every static field
        /// back to its initial value.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            prefsLoaded = false;
            volume = DefaultVolume;
            muted = false;
            host = null;
            sources = null;
            fadeSpeed = null;
            fadeTarget = null;
            fade = null;
            active = -1;
            current = null;
            pending = null;
            duckSpeed = duckTarget = duck = 1f;
            clips.Clear();
            ready.Clear();
            lock (synthLock)
            {
                synthQueue.Clear();
            }
            // Resetting this flag lets the next Play start a new render task for the new session.
            synthStarted = false;
        }
    }

    /// <summary>
    /// Added to the host by EnsureHost; its Update is what drives Tick.
    /// </summary>
    internal sealed class BgmDriver : MonoBehaviour
    {
        private void Update()
        {
            Bgm.Tick(Time.unscaledDeltaTime);
        }
    }
}
