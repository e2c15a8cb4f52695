// Stand-in for the Unity engine (not Unity's code): UnityEngine.GameObject with its hierarchy (through Transform),
// components, activation (Awake/OnEnable/OnDisable via StandInPlayerLoop) and copying for Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private readonly Transform ownTransform;
        private bool selfActive = true;
        internal bool destroying;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            ownTransform = new Transform();
            ownTransform.attachedGameObject = this;
            components.Add(ownTransform);
        }

        public Transform transform
        {
            get { return ownTransform; }
        }

        public bool activeSelf
        {
            get { return selfActive; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (isDestroyed)
                {
                    return false;
                }

                for (var current = ownTransform; current != null; current = current.parent)
                {
                    if (!current.gameObject.selfActive)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Always gives the scene that SceneManager reports as active, unlike Unity, where a
        /// GameObject's scene is the one it was created in or moved to.
        /// </summary>
        public Scene scene
        {
            get { return SceneManager.GetActiveScene(); }
        }

        /// <summary>
        /// Any int is stored, unlike Unity, which logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        // Not in the game's calls; the host tags its camera "MainCamera" so that Camera.main finds it.
        public string tag { get; set; } = "Untagged";

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = StandInPrimitiveMeshes.Get(type);
            primitive.AddComponent<MeshRenderer>().sharedMaterial = StandInPrimitiveMeshes.DefaultMaterial();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    primitive.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    primitive.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    primitive.AddComponent<BoxCollider>();
                    break;
                default:
                    primitive.AddComponent<MeshCollider>().sharedMesh = primitive.GetComponent<MeshFilter>().sharedMesh;
                    break;
            }

            return primitive;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            bool fromRoot = name.StartsWith("/", StringComparison.Ordinal);
            var parts = name.Trim('/').Split('/');
            foreach (var candidate in Object.SnapshotLiveObjects())
            {
                if (candidate is GameObject gameObject && !gameObject.isDestroyed && gameObject.activeInHierarchy
                    && gameObject.MatchesPath(parts, fromRoot))
                {
                    return gameObject;
                }
            }

            return null;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponentOfType(typeof(T));
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T typed)
                {
                    return typed;
                }
            }

            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectComponentsInChildren(found, includeInactive, false);
            return found.ToArray();
        }

        public void SetActive(bool value)
        {
            if (selfActive == value || isDestroyed)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            selfActive = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive)
            {
                PropagateActivation(nowActive);
            }
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            bool received = false;
            foreach (var component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.isDestroyed)
                {
                    received |= StandInPlayerLoop.SendUnityMessage(behaviour, methodName);
                }
            }

            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        // ---- stand-in internals ----

        internal override bool IsActiveForFind
        {
            get { return activeInHierarchy; }
        }

        internal Component AddComponentOfType(Type type)
        {
            if (isDestroyed)
            {
                throw new InvalidOperationException("The GameObject has been destroyed but you are still trying to access it.");
            }

            if (type.IsAbstract || type == typeof(Transform))
            {
                Debug.LogError("AddComponent failed: " + type.Name + " cannot be added.");
                return null;
            }

            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && HasComponentOfType(type))
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + name + " because such a component is already added.");
                return null;
            }

            foreach (RequireComponent requirement in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in new[] { requirement.m_Type0, requirement.m_Type1, requirement.m_Type2 })
                {
                    if (required != null && !HasComponentOfType(required))
                    {
                        AddComponentOfType(required);
                    }
                }
            }

            var component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            if (activeInHierarchy)
            {
                component.HandleActivated();
            }

            return component;
        }

        internal void AttachComponent(Component component)
        {
            component.attachedGameObject = this;
            components.Add(component);
            component.HandleAttached();
        }

        internal bool HasComponentOfType(Type type)
        {
            foreach (var component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return true;
                }
            }

            return false;
        }

        internal void RemoveComponent(Component component)
        {
            components.Remove(component);
        }

        internal int IndexOfComponent(Component component)
        {
            return components.IndexOf(component);
        }

        internal Component ComponentAt(int index)
        {
            return index >= 0 && index < components.Count ? components[index] : null;
        }

        internal void CollectComponents<T>(List<T> found)
        {
            foreach (var component in components)
            {
                if (component is T typed)
                {
                    found.Add(typed);
                }
            }
        }

        internal bool CollectComponentsInChildren<T>(List<T> found, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return false;
            }

            foreach (var component in components)
            {
                if (component is T typed)
                {
                    found.Add(typed);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }

            foreach (var child in ownTransform.ChildList)
            {
                if (child.gameObject.CollectComponentsInChildren(found, includeInactive, firstOnly) && firstOnly)
                {
                    return true;
                }
            }

            return false;
        }

        internal void PropagateActivation(bool nowActive)
        {
            foreach (var component in components.ToArray())
            {
                if (component.isDestroyed || activeInHierarchy != nowActive)
                {
                    continue;
                }

                if (nowActive)
                {
                    component.HandleActivated();
                }
                else
                {
                    component.HandleDeactivated();
                }
            }

            foreach (var child in ownTransform.ChildList.ToArray())
            {
                if (child.gameObject.selfActive && !child.isDestroyed)
                {
                    child.gameObject.PropagateActivation(nowActive);
                }
            }
        }

        internal override void DestroyNow()
        {
            if (isDestroyed || destroying)
            {
                return;
            }

            destroying = true;
            foreach (var child in ownTransform.ChildList.ToArray())
            {
                child.gameObject.DestroyNow();
            }

            for (int i = components.Count - 1; i >= 0; i--)
            {
                if (i < components.Count && !(components[i] is Transform))
                {
                    components[i].DestroyNow();
                }
            }

            ownTransform.SetParentInternal(null);
            ownTransform.DestroyNow();
            base.DestroyNow();
        }

        internal override Object CloneObject(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            var copy = CloneHierarchy(map, pairs);
            copy.name = name + "(Clone)";
            foreach (var pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, map);
            }

            copy.ownTransform.SetParentInternal(parent);
            if (selfActive)
            {
                copy.SetActive(true);
            }

            return copy;
        }

        private GameObject CloneHierarchy(Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(name);
            copy.selfActive = false;
            copy.layer = layer;
            copy.tag = tag;
            copy.hideFlags = hideFlags;
            map[this] = copy;
            map[ownTransform] = copy.ownTransform;
            copy.ownTransform.CopyLocalFrom(ownTransform);
            foreach (var component in components)
            {
                if (component is Transform || component.isDestroyed)
                {
                    continue;
                }

                var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.AttachComponent(componentCopy);
                map[component] = componentCopy;
                pairs.Add(new KeyValuePair<Component, Component>(component, componentCopy));
            }

            foreach (var child in ownTransform.ChildList)
            {
                var childCopy = child.gameObject.CloneHierarchy(map, pairs);
                childCopy.ownTransform.SetParentInternal(copy.ownTransform);
                childCopy.selfActive = child.gameObject.selfActive;
            }

            return copy;
        }

        // Unity copies a component's serialized fields (public or [SerializeField]) and points references into the copied
        // hierarchy; the stand-in's own engine components have their plain state copied.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            var engineAssembly = typeof(Object).Assembly;
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }

                    bool engineField = type.Assembly == engineAssembly;
                    if (!engineField && !field.IsPublic && !field.IsDefined(typeof(SerializeField), false))
                    {
                        continue;
                    }

                    if (!engineField && !IsSerializable(field.FieldType))
                    {
                        continue;
                    }

                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        // The field types Unity serializes: primitives, enums, strings, engine objects and value types, [Serializable] types,
        // and arrays/lists of them (other fields keep the value the new component was constructed with).
        private static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }

            // Arrays of arrays and lists of lists pass this test, though Unity does not serialize
            // such nested collections.
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
            }

            if (type.IsGenericType)
            {
                return type.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(type.GetGenericArguments()[0]);
            }

            if (type.IsValueType && type.Assembly == typeof(Object).Assembly)
            {
                return true;
            }

            return !type.IsAbstract && !type.IsInterface && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object engineObject)
            {
                return map.TryGetValue(engineObject, out var mapped) ? mapped : value;
            }

            // Array and list elements that are instances of [Serializable] classes are not cloned,
            // so the copy shares them with the original, unlike Unity's Instantiate, which copies
            // them by value.
            if (value is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                for (int i = 0; i < arrayCopy.Length; i++)
                {
                    if (arrayCopy.GetValue(i) is Object element && map.TryGetValue(element, out var mappedElement))
                    {
                        arrayCopy.SetValue(mappedElement, i);
                    }
                }

                return arrayCopy;
            }

            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var listCopy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var element in list)
                {
                    listCopy.Add(element is Object item && map.TryGetValue(item, out var mappedItem) ? mappedItem : element);
                }

                return listCopy;
            }

            // This copy goes one level deep, so objects that the value refers to stay shared
            // between the original and the copy, unlike Unity, which copies nested serializable
            // data by value.
            if (value != null && !value.GetType().IsValueType && !(value is string) && value.GetType().IsDefined(typeof(SerializableAttribute), false))
            {
                return MemberwiseCloneMethod.Invoke(value, null);
            }

            return value;
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private bool MatchesPath(string[] parts, bool fromRoot)
        {
            var current = ownTransform;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                if (current == null || current.gameObject.name != parts[i])
                {
                    return false;
                }

                current = current.parent;
            }

            return !fromRoot || current == null;
        }
    }
}
