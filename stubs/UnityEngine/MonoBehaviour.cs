// Stand-in for the Unity engine (not Unity's code): UnityEngine.MonoBehaviour. Its messages (Awake, OnEnable, Start, Update,
// LateUpdate, OnGUI, OnDisable, OnDestroy, ...) are found by reflection and called by StandInPlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized]
        internal bool awakeCalled;

        [NonSerialized]
        internal bool enableCalled;

        [NonSerialized]
        internal bool startCalled;

        [NonSerialized]
        internal List<Coroutine> runningCoroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (isDestroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }

            var coroutine = new Coroutine(this, routine);
            runningCoroutines.Add(coroutine);
            StandInPlayerLoop.RegisterCoroutine(coroutine);
            coroutine.Step();
            return coroutine;
        }

        /// <summary>
        /// Only the Coroutine-handle overload exists here; Unity also has StopCoroutine overloads
        /// taking the IEnumerator or a method name, and a StartCoroutine taking a method name.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, this))
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (var coroutine in runningCoroutines.ToArray())
            {
                coroutine.Stop();
            }
        }

        // ---- stand-in internals ----

        internal override void HandleAttached()
        {
            StandInPlayerLoop.RegisterBehaviour(this);
        }

        internal override void HandleActivated()
        {
            if (!awakeCalled)
            {
                awakeCalled = true;
                StandInPlayerLoop.SendUnityMessage(this, "Awake");
                if (isDestroyed || !gameObject.activeInHierarchy)
                {
                    return;
                }
            }

            if (enabled && !enableCalled)
            {
                enableCalled = true;
                StandInPlayerLoop.SendUnityMessage(this, "OnEnable");
            }
        }

        internal override void HandleDeactivated()
        {
            if (enableCalled)
            {
                enableCalled = false;
                StandInPlayerLoop.SendUnityMessage(this, "OnDisable");
            }

            StopAllCoroutines();
        }

        internal override void HandleEnabledChanged()
        {
            if (isDestroyed || gameObject == null || !gameObject.activeInHierarchy || !awakeCalled)
            {
                return;
            }

            if (enabled && !enableCalled)
            {
                enableCalled = true;
                StandInPlayerLoop.SendUnityMessage(this, "OnEnable");
            }
            else if (!enabled && enableCalled)
            {
                enableCalled = false;
                StandInPlayerLoop.SendUnityMessage(this, "OnDisable");
            }
        }

        internal override void HandleDestroying()
        {
            if (enableCalled)
            {
                enableCalled = false;
                StandInPlayerLoop.SendUnityMessage(this, "OnDisable");
            }

            StopAllCoroutines();
            if (awakeCalled)
            {
                StandInPlayerLoop.SendUnityMessage(this, "OnDestroy");
            }

            StopAllCoroutines();
            StandInPlayerLoop.UnregisterBehaviour(this);
        }
    }
}
