// Stands in for the Unity engine: audio clips, sources and the listener. Nothing is heard; only playback state is kept.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start >= this.data.Length) return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start >= this.data.Length) return false;
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    /// <summary>
    /// Playback is a clock: audio runs in real time, so the position advances with unscaled time
    /// times |pitch|. A non-looping source stops being "playing" at the clip's end.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        bool playing;
        float pitchValue = 1f;
        float basePos;      // clip position (s) at baseTime
        float baseTime;     // Time.unscaledTime when basePos was taken

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public float pitch
        {
            get => pitchValue;
            set { Rebase(); pitchValue = value; }
        }

        /// <summary>Playback position in seconds; set before Play to start part-way.</summary>
        public float time
        {
            get
            {
                float len = clip != null ? clip.length : 0f;
                float p = basePos + (playing ? (Time.unscaledTime - baseTime) * Math.Abs(pitchValue) : 0f);
                if (len <= 0f) return 0f;
                return loop ? p % len : Math.Min(p, len);
            }
            set { basePos = Math.Max(0f, value); baseTime = Time.unscaledTime; }
        }

        public bool isPlaying
        {
            get
            {
                if (!playing || clip == null) return false;
                if (loop || pitchValue == 0f) return true;
                if (basePos + (Time.unscaledTime - baseTime) * Math.Abs(pitchValue) < clip.length) return true;
                playing = false;
                basePos = 0f;
                return false;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            // Playing again restarts from the top; a stopped source starts where time was set.
            if (playing) basePos = 0f;
            playing = true;
            baseTime = Time.unscaledTime;
        }

        public void Stop()
        {
            playing = false;
            basePos = 0f;
        }

        void Rebase()
        {
            if (!playing) return;
            basePos += (Time.unscaledTime - baseTime) * Math.Abs(pitchValue);
            baseTime = Time.unscaledTime;
        }
    }

    /// <summary>The ears of the scene; <see cref="volume"/> is the master gain.</summary>
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
