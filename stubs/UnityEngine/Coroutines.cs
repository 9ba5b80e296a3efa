// Part of the stand-in for Unity's engine: coroutines (an IEnumerator Start) and WaitForSecondsRealtime.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Waits on the unscaled clock, so it runs on while Time.timeScale is 0. Like a nested routine, it is
    // stepped once a frame until it is done.
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        readonly float seconds;
        float until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }

        public object Current { get { return null; } }

        public bool MoveNext()
        {
            if (until < 0f) until = Time.realtimeSinceStartup + seconds;
            return Time.realtimeSinceStartup < until;
        }

        public void Reset()
        {
            until = -1f;
        }
    }

    // A running coroutine: a stack of routines, each yielding null (next frame) or a routine to run to its end first.
    sealed class Coroutine
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

        Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs the routine up to its first yield at once, then once a frame.
        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            if (c.Step()) running.Add(c);
        }

        // Those of a destroyed behaviour or an inactive object stop.
        internal static void StepAll()
        {
            int count = running.Count;
            for (int i = 0; i < count; i++)
            {
                Coroutine c = running[i];
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy || !c.Step()) running[i] = null;
            }
            running.RemoveAll(c => c == null);
        }

        internal static void Reset()
        {
            running.Clear();
        }

        // False when the coroutine has ended (or thrown, which is logged).
        bool Step()
        {
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    IEnumerator inner = top.Current as IEnumerator;
                    if (inner == null) return true;
                    stack.Push(inner);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return false;
        }
    }
}
