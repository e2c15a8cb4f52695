// Stand-in for the Unity engine (not Unity's code): UnityEngine.EventSystems.EventSystem. current is the last enabled one;
// there is no UI to hit, so raycasts find nothing and the pointer is never over a UI object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        public bool IsPointerOverGameObject()
        {
            return false;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        // ---- stand-in internals ----

        internal override void HandleActivated()
        {
            base.HandleActivated();
            if (enableCalled)
            {
                current = this;
            }
        }

        internal override void HandleEnabledChanged()
        {
            base.HandleEnabledChanged();
            if (enableCalled)
            {
                current = this;
            }
            else if (ReferenceEquals(current, this))
            {
                current = null;
            }
        }

        internal override void HandleDeactivated()
        {
            base.HandleDeactivated();
            if (ReferenceEquals(current, this))
            {
                current = null;
            }
        }

        internal override void HandleDestroying()
        {
            base.HandleDestroying();
            if (ReferenceEquals(current, this))
            {
                current = null;
            }
        }
    }
}
