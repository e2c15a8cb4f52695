// Stand-in for the Unity engine (not Unity's code): UnityEngine.Behaviour, a component that can be enabled or disabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                {
                    return;
                }

                enabledValue = value;
                HandleEnabledChanged();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return enabledValue && !isDestroyed && gameObject != null && gameObject.activeInHierarchy; }
        }

        // ---- stand-in internals ----

        internal virtual void HandleEnabledChanged()
        {
        }
    }
}
