// Stand-in for the Unity engine (not Unity's code): UnityEngine.ScriptableObject. CreateInstance sends Awake and OnEnable;
// destroying it sends OnDisable and OnDestroy.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        [NonSerialized]
        private bool enableCalled;

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            StandInPlayerLoop.SendUnityMessage(instance, "Awake");
            if (!instance.isDestroyed)
            {
                instance.enableCalled = true;
                StandInPlayerLoop.SendUnityMessage(instance, "OnEnable");
            }

            return instance;
        }

        internal override void DestroyNow()
        {
            if (isDestroyed)
            {
                return;
            }

            if (enableCalled)
            {
                enableCalled = false;
                StandInPlayerLoop.SendUnityMessage(this, "OnDisable");
                StandInPlayerLoop.SendUnityMessage(this, "OnDestroy");
            }

            base.DestroyNow();
        }
    }
}
