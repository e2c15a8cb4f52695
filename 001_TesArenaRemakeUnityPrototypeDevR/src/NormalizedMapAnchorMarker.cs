/*
 * Stores anchors as parallel arrays on a Unity component, where one index names the same anchor
 * across ids, roles, families, source records, fixture eligibility and marker objects. Lookups
 * return indexes into these arrays, and ResetPresentation reactivates every marker object.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class NormalizedMapAnchorMarker : MonoBehaviour
    {
        public string[] AnchorIds = Array.Empty<string>();
        public string[] Roles = Array.Empty<string>();
        public string[] Families = Array.Empty<string>();
        public string[] SourceRecordIds = Array.Empty<string>();
        public bool[] FixtureEligibility = Array.Empty<bool>();
        public GameObject[] MarkerObjects = Array.Empty<GameObject>();

        /// <summary>
        /// Counted from AnchorIds alone; the lengths of the other arrays are not checked against
        /// it.
        /// </summary>
        public int AnchorCount
        {
            get { return AnchorIds.Length; }
        }

        /// <summary>
        /// Returns the first index whose role matches, or -1 when none does.
        /// </summary>
        public int IndexOfRole(string role)
        {
            return Array.IndexOf(Roles, role);
        }

        public string AnchorIdAt(int index)
        {
            return AnchorIds[index];
        }

        public void ResetPresentation()
        {
            foreach (GameObject marker in MarkerObjects)
            {
                marker.SetActive(true);
            }
        }
    }
}
