// Stand-in for the Unity engine (not Unity's code): UnityEngine.Object, the base of every engine object.
// Keeps Unity's rule that a destroyed object compares equal to null, and a registry of live objects for the Find* calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static readonly object registryLock = new object();
        private static readonly SortedDictionary<int, Object> liveObjects = new SortedDictionary<int, Object>();
        private static readonly List<KeyValuePair<Object, double>> pendingDestroy = new List<KeyValuePair<Object, double>>();
        private static int lastInstanceId;

        private int instanceId;
        private string objectName = string.Empty;
        internal bool isDestroyed;

        public Object()
        {
            Register();
        }

        public string name
        {
            get { return NameCore; }
            set { NameCore = value ?? string.Empty; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (other is Object otherObject)
            {
                return this == otherObject;
            }

            return other == null && isDestroyed;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.isDestroyed;
            bool yNull = ReferenceEquals(y, null) || y.isDestroyed;
            if (xNull || yNull)
            {
                return xNull && yNull && (ReferenceEquals(x, null) || ReferenceEquals(y, null) || ReferenceEquals(x, y));
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.isDestroyed;
        }

        // Unity destroys at the end of the current frame (StandInPlayerLoop.Tick ends with it).
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.isDestroyed)
            {
                return;
            }

            lock (registryLock)
            {
                pendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + Math.Max(0f, t)));
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.isDestroyed)
            {
                return;
            }

            obj.DestroyNow();
        }

        /// <summary>
        /// Only these two overloads exist here; Unity also has Instantiate overloads taking a
        /// position and rotation, and one taking an instantiateInWorldSpace flag with the parent.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (ReferenceEquals(original, null))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            return (T)original.CloneObject(null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (ReferenceEquals(original, null))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            return (T)original.CloneObject(parent);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        /// <summary>
        /// The sort mode is never read: results always come in rising instance-ID order because
        /// liveObjects is a SortedDictionary keyed by ID, even for FindObjectsSortMode.None, which
        /// Unity leaves unsorted.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var candidate in SnapshotLiveObjects())
            {
                if (candidate is T typed && !candidate.isDestroyed
                    && (findObjectsInactive == FindObjectsInactive.Include || candidate.IsActiveForFind))
                {
                    found.Add(typed);
                }
            }

            return found.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            var found = FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>
        /// Gives the same object as FindFirstObjectByType, the active match with the lowest
        /// instance ID; Unity makes no promise about which match it returns.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>();
        }

        // ---- stand-in internals (used by GameObject, Component and StandInPlayerLoop) ----

        // A component's name is its GameObject's name.
        internal virtual string NameCore
        {
            get { return objectName; }
            set { objectName = value; }
        }

        internal virtual bool IsActiveForFind
        {
            get { return true; }
        }

        // Destroys this object now; GameObject and Component extend it (children, components, OnDisable/OnDestroy).
        internal virtual void DestroyNow()
        {
            isDestroyed = true;
            lock (registryLock)
            {
                liveObjects.Remove(instanceId);
            }
        }

        // Makes the copy Instantiate returns; GameObject extends it to copy its hierarchy.
        internal virtual Object CloneObject(Transform parent)
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.objectName = objectName + "(Clone)";
            return copy;
        }

        internal static List<Object> SnapshotLiveObjects()
        {
            lock (registryLock)
            {
                return new List<Object>(liveObjects.Values);
            }
        }

        // Runs the Destroy calls that are due (end of frame); returns how many objects it destroyed.
        internal static int ProcessPendingDestroy(double now)
        {
            var due = new List<Object>();
            lock (registryLock)
            {
                for (int i = 0; i < pendingDestroy.Count; i++)
                {
                    if (pendingDestroy[i].Value <= now)
                    {
                        due.Add(pendingDestroy[i].Key);
                        pendingDestroy.RemoveAt(i);
                        i--;
                    }
                }
            }

            foreach (var obj in due)
            {
                if (!obj.isDestroyed)
                {
                    obj.DestroyNow();
                }
            }

            return due.Count;
        }

        internal static void ResetRegistry()
        {
            lock (registryLock)
            {
                foreach (var obj in liveObjects.Values)
                {
                    obj.isDestroyed = true;
                }

                liveObjects.Clear();
                pendingDestroy.Clear();
            }
        }

        private void Register()
        {
            isDestroyed = false;
            instanceId = Interlocked.Increment(ref lastInstanceId);
            lock (registryLock)
            {
                liveObjects[instanceId] = this;
            }
        }
    }
}
