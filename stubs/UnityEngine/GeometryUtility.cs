// Stand-in for the Unity engine (not Unity's code): UnityEngine.GeometryUtility. View frustum planes of a perspective
// camera and the plane/box test, computed for real. Plane normals point into the frustum.
using System;

namespace UnityEngine
{
    public static class GeometryUtility
    {
        /// <summary>Fills planes[0..5] with left, right, bottom, top, near and far, as Unity orders them.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            var t = camera.transform;
            var rotation = t.rotation;
            var position = t.position;
            var forward = rotation * Vector3.forward;
            var up = rotation * Vector3.up;
            var right = rotation * Vector3.right;
            var halfV = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            var halfH = MathF.Atan(MathF.Tan(halfV) * camera.aspect);
            float cosH = MathF.Cos(halfH), sinH = MathF.Sin(halfH), cosV = MathF.Cos(halfV), sinV = MathF.Sin(halfV);
            planes[0] = new Plane(right * cosH + forward * sinH, position);
            planes[1] = new Plane(-right * cosH + forward * sinH, position);
            planes[2] = new Plane(up * cosV + forward * sinV, position);
            planes[3] = new Plane(-up * cosV + forward * sinV, position);
            planes[4] = new Plane(forward, position + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, position + forward * camera.farClipPlane);
        }

        /// <summary>True when the box is inside or crosses every plane (may give true for some boxes just outside a corner, as Unity's test).</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            var center = bounds.center;
            var extents = bounds.extents;
            foreach (var plane in planes)
            {
                var n = plane.normal;
                var farthest = new Vector3(
                    center.x + (n.x >= 0f ? extents.x : -extents.x),
                    center.y + (n.y >= 0f ? extents.y : -extents.y),
                    center.z + (n.z >= 0f ? extents.z : -extents.z));
                if (plane.GetDistanceToPoint(farthest) < 0f) return false;
            }
            return true;
        }
    }
}
