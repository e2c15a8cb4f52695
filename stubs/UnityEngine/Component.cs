// Stand-in for the Unity engine (not Unity's code): UnityEngine.Component, a part attached to a GameObject.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject attachedGameObject;

        public GameObject gameObject
        {
            get { return attachedGameObject; }
        }

        public Transform transform
        {
            get { return attachedGameObject != null ? attachedGameObject.transform : null; }
        }

        public T GetComponent<T>()
        {
            return attachedGameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            attachedGameObject.CollectComponents(found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            attachedGameObject.CollectComponentsInChildren(found, includeInactive, true);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            attachedGameObject.CollectComponentsInChildren(found, includeInactive, false);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var current = attachedGameObject.transform; current != null; current = current.parent)
            {
                if (!current.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var component = current.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }

            return default(T);
        }

        // ---- stand-in internals ----

        internal override string NameCore
        {
            get { return attachedGameObject != null ? attachedGameObject.name : base.NameCore; }
            set
            {
                if (attachedGameObject != null)
                {
                    attachedGameObject.name = value;
                }
                else
                {
                    base.NameCore = value;
                }
            }
        }

        internal override bool IsActiveForFind
        {
            get { return attachedGameObject != null && attachedGameObject.activeInHierarchy; }
        }

        // Called once when AddComponent (or a copy for Instantiate) attaches the component to its GameObject.
        internal virtual void HandleAttached()
        {
        }

        // Called when the GameObject becomes active in the hierarchy (or the component is added to an active one).
        internal virtual void HandleActivated()
        {
        }

        // Called when the GameObject stops being active in the hierarchy.
        internal virtual void HandleDeactivated()
        {
        }

        // Called once when the component (or its GameObject) is destroyed, before it is marked destroyed.
        internal virtual void HandleDestroying()
        {
        }

        internal override void DestroyNow()
        {
            if (isDestroyed)
            {
                return;
            }

            if (this is Transform && attachedGameObject != null && !attachedGameObject.isDestroyed && !attachedGameObject.destroying)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }

            HandleDestroying();
            if (attachedGameObject != null)
            {
                attachedGameObject.RemoveComponent(this);
            }

            base.DestroyNow();
        }

        internal override Object CloneObject(Transform parent)
        {
            var clonedRoot = Object.Instantiate(attachedGameObject, parent);
            int index = attachedGameObject.IndexOfComponent(this);
            return clonedRoot.ComponentAt(index);
        }
    }
}
