/*
 * Each LateUpdate, turns the object to face the camera's horizontal viewing direction and sets the
 * sign of its X scale from MirrorX. The camera is cached and looked up again from Camera.main when
 * it is missing or disabled.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Orients a baked final-sprite actor toward the active camera.
    /// Mirroring uses explicit local scale rather than shifting UVs.
    /// </summary>
    public sealed class ArenaPopulationBillboardRuntime : MonoBehaviour
    {
        public bool MirrorX;
        public Transform FacingAnchor;

        private Camera activeCamera;

        /// <summary>
        /// LateUpdate runs after every Update, so the rotation follows the camera's pose for this
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            Camera selectedCamera = ResolveActiveCamera();
            if (selectedCamera == null)
            {
                return;
            }
            FaceCamera(selectedCamera);
        }

        private Camera ResolveActiveCamera()
        {
            if (activeCamera == null || !activeCamera.isActiveAndEnabled)
            {
                // If Camera.main is also null, the object is left unrotated this frame.
                activeCamera = Camera.main;
            }
            return activeCamera;
        }

        public static Quaternion CameraFacingRotation(Camera camera)
        {
            Vector3 toCamera = camera.transform.forward;
            // Dropping the vertical part keeps the sprite upright and turns it only about the Y
            // axis.
            toCamera.y = 0f;
            // When the camera looks nearly straight up or down, the flattened vector is almost
            // zero, so the camera's yaw angle is used instead.
            if (!(toCamera.sqrMagnitude > 0.000001f))
            {
                return Quaternion.Euler(0f, camera.transform.eulerAngles.y, 0f);
            }
            return Quaternion.LookRotation(toCamera.normalized, Vector3.up);
        }

        public void FaceCamera(Camera camera)
        {
            transform.rotation = CameraFacingRotation(camera);
            Vector3 scale = transform.localScale;
            // Taking the absolute value first means repeated calls never toggle the mirroring;
            // only MirrorX decides the sign.
            float width = Mathf.Abs(scale.x);
            scale.x = MirrorX ? -width : width;
            transform.localScale = scale;
        }
    }
}
