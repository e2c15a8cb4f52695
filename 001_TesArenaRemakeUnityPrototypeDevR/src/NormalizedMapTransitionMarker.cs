/*
 * Keeps parallel per-transition arrays of ids, destinations, authorities and marker objects, where
 * one index names the same transition in each array.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class NormalizedMapTransitionMarker : MonoBehaviour
    {
        public string[] TransitionIds = Array.Empty<string>();
        public string[] DestinationIds = Array.Empty<string>();
        public string[] Authorities = Array.Empty<string>();
        public GameObject[] MarkerObjects = Array.Empty<GameObject>();

        /// <summary>
        /// Counted from TransitionIds alone; the other arrays are not checked against it.
        /// </summary>
        public int TransitionCount
        {
            get { return TransitionIds.Length; }
        }
    }
}
