/*
 * Opens and closes imported map doors, where each door is one index shared by parallel arrays of
 * ids, metadata, leaf objects, colliders and renderers. The closed pose of each leaf is captured
 * from its transform into private arrays. Every state change first restores that pose and then,
 * when opening, applies an offset for the door type, scaled by the presentation profile. Opening
 * disables the door's collider and closing enables it. Open, Close, Toggle and ResetDoor take an
 * index, which IndexOf maps from a door id (-1 if absent).
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class NormalizedMapDoorRuntime : MonoBehaviour
    {
        public ArenaMapPresentationProfileV01 PresentationProfile;
        public string[] DoorIds = Array.Empty<string>();
        public string[] EndpointAs = Array.Empty<string>();
        public string[] EndpointBs = Array.Empty<string>();
        public string[] RegionAs = Array.Empty<string>();
        public string[] RegionBs = Array.Empty<string>();
        public string[] InitialStates = Array.Empty<string>();
        public string[] DoorTypes = Array.Empty<string>();
        public string[] DoorOrientations = Array.Empty<string>();
        public GameObject[] DoorLeaves = Array.Empty<GameObject>();
        public BoxCollider[] DoorColliders = Array.Empty<BoxCollider>();
        public Renderer[] DoorRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// EnsureInitialized sizes this array to DoorLeaves and replaces it with all-false values
        /// whenever its length differs.
        /// </summary>
        public bool[] OpenStates = Array.Empty<bool>();
        /// <summary>
        /// Open poses are always computed from these captured closed poses, never from the current
        /// transform, so repeated opens do not build on each other.
        /// </summary>
        private Vector3[] closedLocalPositions = Array.Empty<Vector3>();
        private Quaternion[] closedLocalRotations = Array.Empty<Quaternion>();
        private Vector3[] closedLocalScales = Array.Empty<Vector3>();

        public int DoorCount
        {
            get { return DoorIds.Length; }
        }

        private void Awake()
        {
            // Captures the closed poses at startup, before any door has been moved.
            EnsureInitialized();
        }

        public int IndexOf(string doorId)
        {
            return Array.IndexOf(DoorIds, doorId);
        }

        public bool IsOpen(int index)
        {
            return OpenStates[index];
        }

        public void Open(int index)
        {
            SetOpen(index, true);
        }

        public void Close(int index)
        {
            SetOpen(index, false);
        }

        public void Toggle(int index)
        {
            SetOpen(index, !OpenStates[index]);
        }

        public void ResetDoor(int index)
        {
            SetOpen(index, false);
        }

        public void ResetAll()
        {
            EnsureInitialized();
            // The loop runs to DoorCount, which comes from DoorIds, while initialization is sized
            // by DoorLeaves, so the two arrays need the same length.
            for (int index = 0; index < DoorCount; index++)
            {
                SetOpen(index, false);
            }
        }

        public void SetOpen(int index, bool value)
        {
            EnsureInitialized();
            OpenStates[index] = value;
            // An open door has no active collider, so it can be passed through; a closed door
            // blocks.
            DoorColliders[index].enabled = !value;
            Transform leaf = DoorLeaves[index].transform;
            // Restoring the closed pose first makes each branch below an offset from closed, and
            // leaves a closing door exactly in its closed pose.
            leaf.localPosition = closedLocalPositions[index];
            leaf.localRotation = closedLocalRotations[index];
            leaf.localScale = closedLocalScales[index];
            // A missing type becomes empty. That throws below when opening but does nothing when
            // closing.
            string doorType = index < DoorTypes.Length ? DoorTypes[index] : string.Empty;
            if (value && PresentationProfile != null && string.Equals(doorType, "Swinging", StringComparison.OrdinalIgnoreCase))
            {
                // The hinge sits half a door width from the leaf centre: along local z for
                // east-west passages, otherwise along x. With DoorWidth 2 it is one unit off
                // centre.
                Vector3 hinge = index < DoorOrientations.Length && string.Equals(DoorOrientations[index], "PASSAGE_EAST_WEST", StringComparison.Ordinal)
                    ? new Vector3(0.0f, 0.0f, -PresentationProfile.DoorWidth * 0.5f)
                    : new Vector3(-PresentationProfile.DoorWidth * 0.5f, 0.0f, 0.0f);
                Quaternion delta = Quaternion.Euler(0.0f, PresentationProfile.SwingDoorDegrees, 0.0f);
                // Rotates the leaf about the hinge so the hinge point stays fixed. With hinge
                // (-1,0,0) and 90 degrees, delta*hinge is (0,0,1), so the centre moves from closed
                // to closed+(-1,0,-1).
                Vector3 hingeWorld = closedLocalPositions[index] + hinge;
                leaf.localRotation = delta * closedLocalRotations[index];
                leaf.localPosition = hingeWorld - delta * hinge;
            }
            else if (value && PresentationProfile != null && string.Equals(doorType, "Sliding", StringComparison.OrdinalIgnoreCase))
            {
                float fraction = PresentationProfile.RaisingDoorVisibleFraction;
                // Narrows the leaf along its own local x and shifts it back by half the hidden
                // width, using the same fraction as raising doors. With DoorWidth 2 and fraction
                // 0.25, x scale is quartered and the centre moves 0.75 along -axis.
                Vector3 axis = closedLocalRotations[index] * Vector3.right;
                leaf.localScale = new Vector3(closedLocalScales[index].x * fraction, closedLocalScales[index].y, closedLocalScales[index].z);
                leaf.localPosition = closedLocalPositions[index] - axis * (PresentationProfile.DoorWidth * (1.0f - fraction) * 0.5f);
            }
            else if (value && PresentationProfile != null && string.Equals(doorType, "Raising", StringComparison.OrdinalIgnoreCase))
            {
                float fraction = PresentationProfile.RaisingDoorVisibleFraction;
                // Shrinks the height and lifts the centre by half the hidden height. With
                // DoorHeight 3 and fraction 0.25, the leaf rises 1.125.
                leaf.localScale = new Vector3(closedLocalScales[index].x, closedLocalScales[index].y * fraction, closedLocalScales[index].z);
                leaf.localPosition = closedLocalPositions[index] + Vector3.up * (PresentationProfile.DoorHeight * (1.0f - fraction) * 0.5f);
            }
            else if (value && PresentationProfile != null && string.Equals(doorType, "SplittingFallback", StringComparison.OrdinalIgnoreCase))
            {
                float fraction = PresentationProfile.RaisingDoorVisibleFraction;
                // Only narrows the leaf around its centre; its position stays at the closed pose.
                leaf.localScale = new Vector3(closedLocalScales[index].x * fraction, closedLocalScales[index].y, closedLocalScales[index].z);
            }
            else if (value)
            {
                // Reached when an unknown type is opened, or any type is opened while
                // PresentationProfile is null. By then the state, the collider and the leaf pose
                // have already been changed.
                throw new InvalidOperationException("UNSUPPORTED_ARENA_DOOR_TYPE:" + doorType);
            }
            // Every call that completes re-enables the renderer, whether the door is open or
            // closed.
            DoorRenderers[index].enabled = true;
        }

        private void EnsureInitialized()
        {
            // Poses are recaptured only when a length differs from DoorLeaves, so repeated calls
            // keep the first captured poses.
            if (closedLocalPositions.Length == DoorLeaves.Length
                && closedLocalRotations.Length == DoorLeaves.Length
                && closedLocalScales.Length == DoorLeaves.Length
                && OpenStates.Length == DoorLeaves.Length)
            {
                return;
            }
            // Reallocating also resets OpenStates to all closed, dropping any open flags held
            // before.
            closedLocalPositions = new Vector3[DoorLeaves.Length];
            closedLocalRotations = new Quaternion[DoorLeaves.Length];
            closedLocalScales = new Vector3[DoorLeaves.Length];
            OpenStates = new bool[DoorLeaves.Length];
            for (int index = 0; index < DoorLeaves.Length; index++)
            {
                // Poses are read from the current transforms, so they only match the closed state
                // if the leaves are still closed at this moment.
                closedLocalPositions[index] = DoorLeaves[index].transform.localPosition;
                closedLocalRotations[index] = DoorLeaves[index].transform.localRotation;
                closedLocalScales[index] = DoorLeaves[index].transform.localScale;
            }
        }
    }
}
