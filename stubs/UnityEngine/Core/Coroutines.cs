// Stands in for the Unity engine: coroutines and the yield instructions the player loop understands.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>Waits in scaled time, so at timeScale 0 it never ends.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Resumes the coroutine once keepWaiting turns false; checked once a frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits in unscaled time, unaffected by timeScale.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledTimeAsDouble + waitTime;
                if (Time.unscaledTimeAsDouble < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        enum Wait : byte { Frame, Seconds, EndOfFrame, Routine }

        internal readonly MonoBehaviour owner;
        /// <summary>Nested IEnumerators run on top of the one that yielded them.</summary>
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        Wait wait;
        int waitFrame;
        double until;
        Coroutine waitOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool WaitsForEndOfFrame => wait == Wait.EndOfFrame;

        /// <summary>Whether the coroutine phase should resume it now.</summary>
        internal bool Ready()
        {
            if (Time.frameCount <= waitFrame) return false;
            switch (wait)
            {
                case Wait.Seconds: return Time.timeAsDouble >= until;
                case Wait.Routine: return waitOn.done;
                case Wait.EndOfFrame: return false;
                default: return true;
            }
        }

        /// <summary>Whether the end-of-frame phase should resume it now.</summary>
        internal bool ReadyAtEndOfFrame() => wait == Wait.EndOfFrame && Time.frameCount >= waitFrame;

        internal void Step()
        {
            while (!done)
            {
                if (stack.Count == 0) { Finish(); return; }
                var e = stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, owner); Finish(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waitFrame = Time.frameCount;
                waitOn = null;
                if (y is WaitForSeconds ws) { wait = Wait.Seconds; until = Time.timeAsDouble + ws.seconds; }
                else if (y is WaitForEndOfFrame)
                {
                    // Yielded during the end-of-frame phase itself, it waits for the next frame's end.
                    wait = Wait.EndOfFrame;
                    if (Loop.inEndOfFrame) waitFrame++;
                }
                else if (y is Coroutine c) { wait = Wait.Routine; waitOn = c; }
                else wait = Wait.Frame;
                return;
            }
        }

        internal void Finish()
        {
            if (done) return;
            done = true;
            stack.Clear();
            owner.routines?.Remove(this);
            Loop.coroutinesDirty = true;
        }
    }
}
