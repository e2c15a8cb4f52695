// Stand-in for the Unity engine (not Unity's code): UnityEngine.Camera. Renders nothing; its projection and the conversions
// between world, viewport and screen points are computed as Unity does (view space looks down -Z, screen origin bottom-left).
// Camera.main is the first enabled camera on an active GameObject tagged "MainCamera".
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();

        private bool hasCustomProjection;
        private Matrix4x4 customProjection;
        private bool hasCustomAspect;
        private float customAspect;

        public static Camera main
        {
            get
            {
                foreach (var camera in cameras)
                {
                    if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }

                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var active = new List<Camera>();
                foreach (var camera in cameras)
                {
                    if (camera.isActiveAndEnabled)
                    {
                        active.Add(camera);
                    }
                }

                return active.ToArray();
            }
        }

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public float depth { get; set; }

        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Rect pixelRect
        {
            get
            {
                var viewport = rect;
                float width = Screen.width, height = Screen.height;
                return new Rect(viewport.x * width, viewport.y * height, viewport.width * width, viewport.height * height);
            }
        }

        public float aspect
        {
            get
            {
                if (hasCustomAspect)
                {
                    return customAspect;
                }

                var pixels = pixelRect;
                return pixels.height > 0f ? pixels.width / pixels.height : 1f;
            }
            set
            {
                hasCustomAspect = true;
                customAspect = value;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get { return hasCustomProjection ? customProjection : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
            set
            {
                hasCustomProjection = true;
                customProjection = value;
            }
        }

        public void ResetProjectionMatrix()
        {
            hasCustomProjection = false;
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var pixels = pixelRect;
            float ndcX = pixels.width > 0f ? (pos.x - pixels.x) / pixels.width * 2f - 1f : 0f;
            float ndcY = pixels.height > 0f ? (pos.y - pixels.y) / pixels.height * 2f - 1f : 0f;
            var inverse = projectionMatrix.inverse;
            var nearView = inverse.MultiplyPoint(new Vector3(ndcX, ndcY, -1f));
            var farView = inverse.MultiplyPoint(new Vector3(ndcX, ndcY, 1f));
            var nearWorld = ViewToWorld(nearView);
            var farWorld = ViewToWorld(farView);
            return new Ray(nearWorld, (farWorld - nearWorld).normalized);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var clip = projectionMatrix * new Vector4(local.x, local.y, -local.z, 1f);
            if (clip.w == 0f)
            {
                return new Vector3(0.5f, 0.5f, local.z);
            }

            return new Vector3((clip.x / clip.w + 1f) * 0.5f, (clip.y / clip.w + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var viewport = WorldToViewportPoint(position);
            var pixels = pixelRect;
            return new Vector3(pixels.x + viewport.x * pixels.width, pixels.y + viewport.y * pixels.height, viewport.z);
        }

        // ---- stand-in internals ----

        internal override void HandleAttached()
        {
            cameras.Add(this);
        }

        internal override void HandleDestroying()
        {
            cameras.Remove(this);
        }

        internal static void ResetState()
        {
            cameras.Clear();
        }

        // View space (camera looks down -Z) to world space; the camera's scale does not count, as in Unity.
        private Vector3 ViewToWorld(Vector3 view)
        {
            return transform.position + transform.rotation * new Vector3(view.x, view.y, -view.z);
        }
    }
}
