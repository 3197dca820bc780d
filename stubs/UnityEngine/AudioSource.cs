// A stand-in for the game engine: AudioSource, AudioClip and AudioListener. Nothing is heard; playback time runs with the frame loop.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Sound data; the stand-in holds its length.</summary>
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>Creates a clip of the given samples at the given rate.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    /// <summary>The listener: a global pause and volume.</summary>
    public sealed class AudioListener : Behaviour
    {
        /// <summary>While true, no source's playback advances.</summary>
        public static bool pause { get; set; }

        /// <summary>The overall volume, 0..1 (held; nothing is heard).</summary>
        public static float volume { get; set; } = 1f;
    }

    /// <summary>Plays a clip: it is playing from Play until its length has passed in real time, unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> playing = new List<AudioSource>();
        private float playedSeconds;
        private bool isPlayingValue;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public bool loop { get; set; }

        public bool isPlaying { get { return isPlayingValue; } }

        public void Play()
        {
            playedSeconds = 0f;
            isPlayingValue = clip != null;
            if (isPlayingValue && !playing.Contains(this))
                playing.Add(this);
        }

        public void Stop()
        {
            isPlayingValue = false;
            playing.Remove(this);
        }

        /// <summary>Advances every playing source by the frame's unscaled time, unless audio is paused.</summary>
        internal static void Tick(float unscaledDeltaTime)
        {
            if (AudioListener.pause)
                return;
            foreach (AudioSource s in playing.ToArray()) {
                if (!s || !s.clip) {
                    playing.Remove(s);
                    continue;
                }
                s.playedSeconds += unscaledDeltaTime;
                if (!s.loop && s.playedSeconds >= s.clip.length)
                    s.Stop();
            }
        }
    }
}
