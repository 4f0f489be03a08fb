// Engine stand-in: AudioClip, AudioSource and UnityEngine.Audio.AudioMixerGroup (nothing is heard; play times follow Time.time).
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup()
        {
        }
    }
}

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed
    }

    public class AudioClip : Object
    {
        // A clip that isn't there is a blank placeholder: a second of silence, so that a source plays it for a while.
        internal AudioClip()
        {
            length = 1f;
        }

        // Seconds.
        public float length { get; private set; }

        public AudioDataLoadState loadState { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.length = (float)lengthSamples / frequency;
            return clip;
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // The game time at which the clip starts and stops sounding; stop before start means silent.
        private float m_StartTime;
        private float m_StopTime = -1f;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public int priority { get; set; } = 128;

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // True from Play until the clip has run its length in real time, as sound plays whatever the
        // time scale (always, when looping), or until Stop.
        public bool isPlaying
        {
            get { return m_StopTime >= m_StartTime && (loop || Time.unscaledTime < m_StopTime); }
        }

        void Awake()
        {
            if (playOnAwake)
            {
                Play();
            }
        }

        public void Play()
        {
            PlayDelayed(0f);
        }

        public void PlayDelayed(float delay)
        {
            if (clip == null)
            {
                Stop();
                return;
            }
            m_StartTime = Time.unscaledTime + delay;
            m_StopTime = m_StartTime + clip.length;
        }

        // The one-shot sounds over what is playing and does not change isPlaying.
        public void PlayOneShot(AudioClip clip)
        {
        }

        public void Stop()
        {
            m_StartTime = 0f;
            m_StopTime = -1f;
        }
    }
}
