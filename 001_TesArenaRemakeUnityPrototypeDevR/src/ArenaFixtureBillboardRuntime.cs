/*
 * Turns a fixture's surface about the vertical axis to follow the camera. It runs its own
 * LateUpdate unless a batch owner has taken it over and drives it through
 * SynchronizeFacingRotation.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

[DisallowMultipleComponent]
public sealed class ArenaFixtureBillboardRuntime : MonoBehaviour
{
    public string StableFixtureId = "";
    public string SourceRecordId = "";
    public bool BatchOwned;
    /// <summary>
    /// Optional child to turn; when unset, this object's own transform turns.
    /// </summary>
    public Transform? FacingSurface;
    public BoxCollider? SourcePlayerPointCollider;
    private Camera? activeCamera;

    public Transform FacingTransform => FacingSurface != null ? FacingSurface : transform;

    /// <summary>
    /// Looked up on whichever transform turns, so it is null if that object has no renderer.
    /// </summary>
    public Renderer? FixtureRenderer => FacingTransform.GetComponent<Renderer>();

    public void SynchronizeFacingRotation(Quaternion rotation)
    {
        FacingTransform.rotation = rotation;
    }

    private void LateUpdate()
    {
        // The batch sets this flag and supplies the rotation itself, so returning here keeps the
        // two from overwriting each other.
        if (BatchOwned) return;
        var camera = ResolveActiveCamera();
        if (camera == null) return;
        Synchronize(camera);
    }

    public void Synchronize(Camera camera)
    {
        if (camera == null) throw new ArgumentNullException(nameof(camera));
        var towardCamera = camera.transform.position - transform.position;
        towardCamera.y = 0.0f;
        // Forward points away from the camera, so the surface's -Z side faces the viewer; a camera
        // within 0.001 units horizontally, such as directly above, leaves the rotation unchanged.
        if (towardCamera.sqrMagnitude > 0.000001f)
            SynchronizeFacingRotation(Quaternion.LookRotation(-towardCamera.normalized, Vector3.up));
    }

    private Camera? ResolveActiveCamera()
    {
        if (activeCamera == null || !activeCamera.isActiveAndEnabled) activeCamera = Camera.main;
        return activeCamera;
    }
}
