// Stand-in for the Unity engine (not Unity's code): UnityEngine.Coroutine. Steps an IEnumerator (and the IEnumerators it
// yields, which run first) for StandInPlayerLoop: null or any other object waits one frame, WaitForFixedUpdate waits for the
// next fixed step, a Coroutine waits until that coroutine ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal const int WaitNextFrame = 0;
        internal const int WaitFixedStep = 1;
        internal const int WaitOtherCoroutine = 2;

        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private readonly List<Coroutine> waiters = new List<Coroutine>();
        internal bool finished;
        internal int waitKind;
        internal int waitFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        // Runs the coroutine until its next wait (or its end).
        internal void Step()
        {
            while (!finished && routines.Count > 0)
            {
                var top = routines.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    StandInPlayerLoop.ReportException(exception);
                    Finish();
                    return;
                }

                if (finished)
                {
                    return;
                }

                if (!moved)
                {
                    routines.Pop();
                    continue;
                }

                var yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }

                if (yielded is Coroutine other)
                {
                    if (other.finished)
                    {
                        continue;
                    }

                    waitKind = WaitOtherCoroutine;
                    other.waiters.Add(this);
                    return;
                }

                waitKind = yielded is WaitForFixedUpdate ? WaitFixedStep : WaitNextFrame;
                waitFrame = Time.frameCount;
                return;
            }

            Finish();
        }

        internal void Stop()
        {
            finished = true;
            owner.runningCoroutines.Remove(this);
        }

        private void Finish()
        {
            if (finished)
            {
                return;
            }

            Stop();
            foreach (var waiter in waiters.ToArray())
            {
                if (!waiter.finished && waiter.waitKind == WaitOtherCoroutine)
                {
                    waiter.Step();
                }
            }

            waiters.Clear();
        }
    }
}
