/*
 * Swaps a renderer's materials between normal, rain and snow variants as the weather visual
 * changes. Each bound slot records the material index on the renderer and the three candidate
 * materials with their texture identities. A fixed table maps normal texture identities to their
 * rain and snow counterparts. TryResolveCounterparts lets callers derive the matching identities,
 * which include a frame suffix. BindSlot registers or replaces a slot and immediately applies the
 * clear-weather state. Apply writes the chosen materials back only when something differs and
 * counts those writes.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [Serializable]
    public sealed class ArenaWeatherSurfaceMaterialSlotV01
    {
        /// <summary>
        /// Index into the target renderer's sharedMaterials; BindSlot checks it against the array
        /// length at bind time.
        /// </summary>
        public int MaterialSlot;
        public string NormalTextureIdentity = string.Empty;
        public string RainTextureIdentity = string.Empty;
        public string SnowTextureIdentity = string.Empty;
        public Material NormalMaterial;
        public Material RainMaterial;
        public Material SnowMaterial;
    }

    [DisallowMultipleComponent]
    public sealed class ArenaWeatherSurfaceRuntimeV01 : MonoBehaviour
    {
        public const string RuntimeId = "ARENA_WEATHER_SURFACE_RUNTIME_V01";
        public Renderer TargetRenderer;
        public List<ArenaWeatherSurfaceMaterialSlotV01> MaterialSlots =
            new List<ArenaWeatherSurfaceMaterialSlotV01>();
        /// <summary>
        /// Set to one of "NORMAL", "RAIN" or "SNOW" by Apply.
        /// </summary>
        public string ActiveState = "NORMAL";
        /// <summary>
        /// Increments once per Apply that actually reassigns sharedMaterials, not once per slot
        /// changed.
        /// </summary>
        public int MaterialMutationCount;
        /// <summary>
        /// Keyed by the normal texture name without its frame suffix, compared ordinally, so case
        /// must match. A null entry means the texture has no rain or snow variant.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, (string Rain, string Snow)> Counterparts =
            new Dictionary<string, (string, string)>(StringComparer.Ordinal)
            {
                ["NBRIDGE.IMG"] = ("RBRIDGE.IMG", "SBRIDGE.IMG"),
                ["NBRIDGED.IMG"] = ("RBRIDGED.IMG", null),
                ["NFIELD.IMG"] = ("RFIELD.IMG", "SFIELD.IMG"),
                ["NGRASS.IMG"] = ("RGRASS.IMG", "SGRASS.IMG"),
                ["NGRASSD.IMG"] = ("RGRASSD.IMG", null),
                ["NGRATE.IMG"] = ("RGRATE.IMG", "SGRATE.IMG"),
                ["NGRATED.IMG"] = ("RGRATED.IMG", null),
                ["NHEDGE.IMG"] = (null, "SHEDGE.IMG"),
                ["NROAD.IMG"] = ("RROAD.IMG", "SROAD.IMG"),
                ["NROADD.IMG"] = ("RROADD.IMG", null),
                ["T_NBRIDG.IMG"] = ("T_RBRIDG.IMG", "T_SBRIDG.IMG"),
                ["T_NGRASS.IMG"] = ("T_RGRASS.IMG", "T_SGRASS.IMG"),
                ["T_NGRATE.IMG"] = ("T_RGRATE.IMG", "T_SGRATE.IMG"),
                ["T_NHEDGE.IMG"] = (null, "T_SHEDGE.IMG"),
                ["T_NROAD.IMG"] = ("T_RROAD.IMG", "T_SROAD.IMG"),
                ["T_NSDWLK.IMG"] = ("T_RSDWLK.IMG", "T_SSDWLK.IMG"),
                ["TZNBRIDG.IMG"] = ("TZRBRIDG.IMG", "TZSBRIDG.IMG"),
                ["TZNFIELD.IMG"] = ("TZRFIELD.IMG", "TZSFIELD.IMG"),
                ["TZNGRASS.IMG"] = ("TZRGRASS.IMG", "TZSGRASS.IMG"),
                ["TZNHEDGE.IMG"] = (null, "TZSHEDGE.IMG"),
                ["TZNROAD.IMG"] = ("TZRROAD.IMG", "TZSROAD.IMG"),
                ["XNBRIDGE.IMG"] = ("XRBRIDGE.IMG", null),
                ["XNGRASSD.IMG"] = ("XRGRASSD.IMG", null),
                ["XNROADD.IMG"] = ("XRROADD.IMG", null)
            };

        public static bool TryResolveCounterparts(
            string normalIdentity, out string rainIdentity, out string snowIdentity)
        {
            rainIdentity = string.Empty; snowIdentity = string.Empty;
            // The marker must appear after at least one character; an identity without it, or
            // starting with it, returns false with both outputs empty.
            var marker = normalIdentity.IndexOf("#frame:", StringComparison.Ordinal);
            if (marker <= 0
                || !Counterparts.TryGetValue(
                    normalIdentity.Substring(0, marker), out var identities))
            {
                return false;
            }

            // The suffix keeps the marker, e.g. "NROAD.IMG#frame:3" yields "RROAD.IMG#frame:3" and
            // "SROAD.IMG#frame:3".
            var suffix = normalIdentity.Substring(marker);
            // A missing variant gives an empty string while the method still returns true, e.g.
            // "NHEDGE.IMG#frame:0" gives an empty rain identity.
            rainIdentity = identities.Rain == null
                ? string.Empty : identities.Rain + suffix;
            snowIdentity = identities.Snow == null
                ? string.Empty : identities.Snow + suffix;
            return true;
        }

        public void BindSlot(
            int materialSlot,
            string normalIdentity,
            string rainIdentity,
            string snowIdentity,
            Material normalMaterial,
            Material rainMaterial,
            Material snowMaterial)
        {
            // ReferenceEquals only catches a field that was never assigned. A renderer that was
            // assigned and later destroyed is not replaced and fails the Unity null check below.
            if (ReferenceEquals(TargetRenderer, null)) { TargetRenderer = GetComponent<Renderer>(); }
            if (TargetRenderer == null)
            {
                throw new InvalidOperationException("WEATHER_SURFACE_RENDERER_REQUIRED");
            }

            if (materialSlot < 0 || materialSlot >= TargetRenderer.sharedMaterials.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(materialSlot),
                    "WEATHER_SURFACE_MATERIAL_SLOT_INVALID");
            }

            // At most one entry per material slot: rebinding the same slot replaces its record
            // instead of adding a second.
            var existingIndex = MaterialSlots.FindIndex(
                existing => existing.MaterialSlot == materialSlot);
            var value = new ArenaWeatherSurfaceMaterialSlotV01
            {
                MaterialSlot = materialSlot,
                NormalTextureIdentity = normalIdentity,
                RainTextureIdentity = rainIdentity,
                SnowTextureIdentity = snowIdentity,
                NormalMaterial = normalMaterial,
                RainMaterial = rainMaterial,
                SnowMaterial = snowMaterial
            };

            if (existingIndex < 0) { MaterialSlots.Add(value); }
            else { MaterialSlots[existingIndex] = value; }
            // A new binding shows the normal material at once, and ActiveState returns to
            // "NORMAL".
            Apply(ArenaOriginalWeatherVisualV01.Clear);
        }

        public void Apply(ArenaOriginalWeatherVisualV01 visual)
        {
            // Returns before touching ActiveState, so the recorded state stays unchanged when
            // nothing is bound.
            if (TargetRenderer == null || MaterialSlots.Count == 0) { return; }
            // Both snow intensities share the snow material; Clear and any other visual fall back
            // to normal.
            var state = visual switch
            {
                ArenaOriginalWeatherVisualV01.Rain => "RAIN",
                ArenaOriginalWeatherVisualV01.LightSnow or ArenaOriginalWeatherVisualV01.HeavySnow => "SNOW",
                _ => "NORMAL"
            };
            // Unity returns a copy of the array, so edits only take effect when it is assigned
            // back below.
            var updated = TargetRenderer.sharedMaterials;
            var mutated = false;
            foreach (var slot in MaterialSlots)
            {
                var material = state == "RAIN"
                    ? slot.RainMaterial
                    : state == "SNOW" ? slot.SnowMaterial : slot.NormalMaterial;
                // A missing variant leaves the slot's current material in place rather than
                // reverting it. For example, switching from snow to rain on a slot with no
                // RainMaterial keeps the snow material.
                if (material == null || updated[slot.MaterialSlot] == material) { continue; }
                updated[slot.MaterialSlot] = material;
                mutated = true;
            }
            if (mutated)
            {
                TargetRenderer.sharedMaterials = updated;
                MaterialMutationCount++;
            }
            // Recorded even when no material changed, so ActiveState reflects the requested
            // weather rather than what is visible on every slot.
            ActiveState = state;
        }
    }
}
