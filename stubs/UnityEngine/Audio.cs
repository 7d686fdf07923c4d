// Stand-in for the Unity engine: audio clips keep their samples; sources keep their playing state.
// There is no sound device.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream flag is ignored here, so the clip always keeps all its samples in memory,
        /// whereas in Unity a streamed clip is filled through a PCM reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(values.Length, data.Length - start);
            if (n <= 0) return false;
            Array.Copy(values, 0, data, start, n);
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(values.Length, data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, start, values, 0, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> playing = new List<AudioSource>();
        private bool m_Playing;
        private float delay;
        private float m_Time;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool isPlaying => m_Playing;

        public float time
        {
            get => m_Time;
            set => m_Time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
        }

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delaySeconds)
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (clip == null) return;
            delay = Math.Max(0f, delaySeconds);
            if (!m_Playing && m_Time >= clip.length) m_Time = 0f;
            m_Playing = true;
            if (!playing.Contains(this)) playing.Add(this);
        }

        public void Stop()
        {
            m_Playing = false;
            m_Time = 0f;
            delay = 0f;
            playing.Remove(this);
        }

        internal override void EngineAwake()
        {
            if (playOnAwake && clip != null) Play();
        }

        internal override void EngineDisable() => Stop();
        internal override void EngineDestroy() => Stop();

        /// <summary>Moves every playing source on by a frame of real time.</summary>
        internal static void AdvanceAll(float dt)
        {
            foreach (var s in playing.ToArray())
            {
                if (s.m_Destroyed || s.clip == null) { s.m_Playing = false; playing.Remove(s); continue; }
                float step = dt;
                if (s.delay > 0f)
                {
                    float d = Math.Min(s.delay, step);
                    s.delay -= d;
                    step -= d;
                }
                // A negative pitch still moves the time forward here, whereas Unity plays the clip
                // backwards.
                s.m_Time += step * Math.Abs(s.pitch);
                float len = s.clip.length;
                if (s.m_Time >= len)
                {
                    if (s.loop && len > 0f) s.m_Time %= len;
                    else s.Stop();
                }
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>
        /// This stub only stores the value and nothing is mixed, unlike Unity, where it scales all
        /// audio output.
        /// </summary>
        public static float volume { get; set; } = 1f;
    }
}
