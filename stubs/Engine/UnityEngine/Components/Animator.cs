// Engine stand-in: the Animator component (it keeps what it is told; no state machine runs).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private int m_StateHash;
        private float m_NormalizedTime;

        // The triggers set and not yet consumed by a state machine.
        private readonly HashSet<string> m_Triggers = new HashSet<string>();

        public float speed { get; set; } = 1f;

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_StateHash = stateNameHash;
            m_NormalizedTime = normalizedTime;
        }

        public void SetTrigger(string name)
        {
            m_Triggers.Add(name);
        }
    }
}
