// Stand-in for the Unity engine: coroutine handles and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int lastFrame;
        internal float resumeAt;
        internal bool done;
        internal List<Coroutine> waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    /// <summary>Waits in scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A coroutine runs it as a nested enumerator, one step a frame, while keepWaiting.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits in unscaled (real) time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float waitTime;
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f) waitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { waitUntil = -1f; }
    }

    /// <summary>
    /// Only completion is kept here; Unity's AsyncOperation also has progress, priority and
    /// allowSceneActivation.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;
        private bool m_IsDone;

        public bool isDone => m_IsDone;

        /// <summary>Subscribing after completion calls the handler at once, as Unity does.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) { value?.Invoke(this); return; }
                completedHandlers += value;
            }
            remove { completedHandlers -= value; }
        }

        /// <summary>Marks the operation done and raises completed (main thread).</summary>
        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            var h = completedHandlers;
            completedHandlers = null;
            try { h?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
