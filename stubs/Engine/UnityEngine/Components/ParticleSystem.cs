// Engine stand-in: the ParticleSystem component (it keeps whether it plays; no particles are made).
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        private bool m_Playing;

        // Seconds one cycle of the system lasts.
        public float duration { get; internal set; } = 5f;

        public float startSize { get; set; } = 1f;

        public bool isPlaying
        {
            get { return m_Playing; }
        }

        // Plays this system and the ones below it.
        public void Play()
        {
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                system.m_Playing = true;
            }
        }

        public void Stop()
        {
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                system.m_Playing = false;
            }
        }
    }
}
