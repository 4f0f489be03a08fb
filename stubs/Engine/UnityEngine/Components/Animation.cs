// Engine stand-in: the legacy Animation component, AnimationClip, AnimationState and WrapMode (nothing is animated on screen).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        ClampForever = 8
    }

    public class AnimationClip : Object
    {
        public AnimationClip()
        {
        }

        // Seconds; a clip made in code is empty.
        public float length { get; internal set; }
    }

    public class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; private set; }

        public string name { get; set; }

        public float length
        {
            get { return clip != null ? clip.length : 0f; }
        }

        public float speed { get; set; } = 1f;

        public float time { get; set; }

        public bool enabled { get; set; }

        public WrapMode wrapMode { get; set; }
    }

    public class Animation : Behaviour, IEnumerable
    {
        private AnimationClip m_Clip;

        // The clips and their state names, as the component stores them.
        private AnimationClip[] m_Animations = new AnimationClip[0];
        private string[] m_Names = new string[0];

        // The play state of each clip, made when first asked for.
        private readonly List<AnimationState> m_States = new List<AnimationState>();

        // The default clip; it is one of the animation's states.
        public AnimationClip clip
        {
            get { return m_Clip; }
            set
            {
                m_Clip = value;
                if (value != null && this[value.name] == null)
                {
                    AddClip(value, value.name);
                }
            }
        }

        public AnimationState this[string name]
        {
            get
            {
                AnimationState state = m_States.Find(s => s.name == name);
                int index = Array.IndexOf(m_Names, name);
                if (state == null && index >= 0)
                {
                    state = new AnimationState(m_Animations[index], name);
                    m_States.Add(state);
                }
                return state;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            int index = Array.IndexOf(m_Names, newName);
            if (index < 0)
            {
                index = m_Names.Length;
                Array.Resize(ref m_Animations, index + 1);
                Array.Resize(ref m_Names, index + 1);
            }
            m_Animations[index] = clip;
            m_Names[index] = newName;
            m_States.RemoveAll(s => s.name == newName);
        }

        // Plays the default clip from its start; false when there is none.
        public bool Play()
        {
            return m_Clip != null && Play(m_Clip.name);
        }

        // Plays the named state from its start and stops the others; false when there is no such state.
        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            if (state == null)
            {
                return false;
            }
            Stop();
            state.enabled = true;
            return true;
        }

        public void Stop()
        {
            foreach (AnimationState state in this)
            {
                state.enabled = false;
                state.time = 0f;
            }
        }

        public IEnumerator GetEnumerator()
        {
            List<AnimationState> states = new List<AnimationState>();
            foreach (string name in m_Names)
            {
                states.Add(this[name]);
            }
            return states.GetEnumerator();
        }
    }
}
