/*
 * Each late frame, turns the object about the vertical axis to face the active camera and sets the
 * sign of its x scale from MirrorX. Camera.main is cached and fetched again when the cached camera
 * is gone or disabled.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaPopulationBillboardRuntime : MonoBehaviour
    {
        public bool MirrorX;
        public Transform FacingAnchor;

        private Camera activeCamera;

        private void LateUpdate()
        {
            var camera = ResolveActiveCamera();
            if (camera == null) { return; }
            FaceCamera(camera);
        }

        private Camera ResolveActiveCamera()
        {
            if (activeCamera == null || !activeCamera.isActiveAndEnabled)
            {
                activeCamera = Camera.main;
            }
            return activeCamera;
        }

        public void FaceCamera(Camera camera)
        {
            var anchor = FacingAnchor != null ? FacingAnchor.position : transform.position;
            var toCamera = camera.transform.position - anchor;
            // Flattening to the horizontal plane keeps the billboard upright.
            toCamera.y = 0f;
            // This skips the rotation when the camera is directly above or at the anchor, where
            // the direction would be zero.
            if (toCamera.sqrMagnitude > 0.000001f)
            {
                transform.rotation = Quaternion.LookRotation(-toCamera.normalized, Vector3.up);
            }

            var scale = transform.localScale;
            // Only the sign changes. A scale x of 2 becomes -2 when MirrorX is set, and repeated
            // calls keep it at -2.
            var magnitude = Mathf.Abs(scale.x);
            scale.x = MirrorX ? -magnitude : magnitude;
            transform.localScale = scale;
        }
    }
}
