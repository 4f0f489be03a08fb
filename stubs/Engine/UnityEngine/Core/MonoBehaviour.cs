// Engine stand-in: UnityEngine.MonoBehaviour, the base of the game's scripts, with coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void print(object message)
        {
            Debug.Log(message);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(this, routine, null);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo method = PlayerLoop.FindMethod(GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            Coroutine coroutine = StartCoroutine((IEnumerator)method.Invoke(this, null));
            if (coroutine != null)
            {
                coroutine.methodName = methodName;
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.Where(c => c.Runs(routine)).ToList())
            {
                c.Stop();
            }
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in coroutines.Where(c => c.methodName == methodName).ToList())
            {
                c.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                c.Stop();
            }
        }

        public void Invoke(string methodName, float time)
        {
            if (gameObject.activeInHierarchy)
            {
                // Here Invoke runs as a coroutine tagged "Invoke:" plus the method name, so
                // StopAllCoroutines, or StopCoroutine with that tagged name, also cancels it; in
                // Unity, Invoke is kept apart from coroutines and only CancelInvoke stops it.
                StartCoroutine(InvokeLater(methodName, time)).methodName = "Invoke:" + methodName;
            }
        }

        public void CancelInvoke(string methodName)
        {
            StopCoroutine("Invoke:" + methodName);
        }

        public bool IsInvoking(string methodName)
        {
            return coroutines.Any(c => c.methodName == "Invoke:" + methodName);
        }

        IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            PlayerLoop.Send(this, methodName);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    /// <summary>A running coroutine: a stack of enumerators, resumed by the player loop when what it waits for is over.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal string methodName;
        internal bool done;
        /// <summary>Ended by an exception: the coroutines waiting on it end too.</summary>
        bool failed;
        Coroutine awaited;
        Func<bool> waiting;
        internal System.Threading.Tasks.Task pendingTask;
        internal bool atEndOfFrame;
        int yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner;
            this.methodName = methodName;
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine)
        {
            return stack.Contains(routine);
        }

        internal bool Ready
        {
            get { return !done && !atEndOfFrame && yieldFrame < Time.frameCount && (waiting == null || !waiting()); }
        }

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
        }

        /// <summary>Runs the coroutine up to its next yield.</summary>
        internal void Step()
        {
            waiting = null;
            pendingTask = null;
            atEndOfFrame = false;
            if (awaited != null && awaited.failed)
            {
                failed = true;
                Stop();
                return;
            }
            awaited = null;
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    failed = true;
                    Stop();
                    return;
                }
                if (done)
                {
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    stack.Push(nested);
                    continue;
                }
                Wait(current);
                return;
            }
        }

        void Wait(object current)
        {
            yieldFrame = Time.frameCount;
            switch (current)
            {
                case WaitForSeconds w:
                    float until = Time.time + w.seconds;
                    waiting = () => Time.time < until;
                    break;
                case WaitForEndOfFrame _:
                    atEndOfFrame = true;
                    break;
                case Coroutine other:
                    awaited = other;
                    waiting = () => !other.done;
                    break;
                case CustomYieldInstruction custom:
                    waiting = () => custom.keepWaiting;
                    break;
                // Waiting on a Task until it completes is particular to this stub; Unity has no
                // special case for a yielded Task and resumes the coroutine on the next frame, as
                // for any unknown object.
                case System.Threading.Tasks.Task task:
                    // A web request: the player loop waits for it before the next frame.
                    pendingTask = task;
                    waiting = () => !task.IsCompleted;
                    break;
                default:
                    // null or anything else: the next frame.
                    waiting = null;
                    break;
            }
        }
    }
}
