/*
 * Declares the private data shapes of a binding plan: a root Plan with header fields and an array
 * of Entry records. Each Entry describes one placed object through identifiers, indices, a floor
 * position, scales, rotation values and optional matrix arrays. The types hold no logic, only
 * settable properties that a JSON reader can fill. String and non-nullable array members start
 * empty, so a field left unset reads as empty rather than null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

internal static partial class ArenaExactRuntimeMapBindingPlanV01
{
    [Serializable]
    private sealed class Plan
    {
        public string schema_version { get; set; } = "";
        public string route_kind { get; set; } = "";
        /// <summary>
        /// Stored as read; nothing here compares it with the length of entries.
        /// </summary>
        public int entry_count { get; set; }
        public Entry[] entries { get; set; } = Array.Empty<Entry>();
    }

    [Serializable]
    private sealed class Entry
    {
        public string canonical_id { get; set; } = "";
        public string prefab_id { get; set; } = "";
        public string model_content_id { get; set; } = "";
        public int flat_index { get; set; }
        public string purpose { get; set; } = "";
        public int interior { get; set; }
        /// <summary>
        /// Defaults to an empty array, not null, when the field is never set.
        /// </summary>
        public double[] exterior_floor_cm { get; set; } = Array.Empty<double>();
        public int city_province { get; set; }
        public int city_block_x { get; set; }
        public int city_block_z { get; set; }
        public double Q_mm { get; set; }
        public double R_mm { get; set; }
        public double S_mm { get; set; }
        public double prefab_scale_as_placed { get; set; }
        public double model_visual_scale { get; set; }
        public double interactive_collider_size_percent { get; set; }
        public double instance_scale { get; set; }
        public double z_rotation_degrees { get; set; }
        /// <summary>
        /// Nullable, unlike exterior_floor_cm, so an absent rotation stays null and readers must
        /// check for it before use.
        /// </summary>
        public double[]? rotation_quaternion_wxyz { get; set; }
        public double factory_transform_object_offset_x_units { get; set; }
        public double factory_transform_object_offset_y_units { get; set; }
        public double factory_transform_object_offset_z_units { get; set; }
        /// <summary>
        /// Each matrix form is optional and stays null when not supplied; nothing here checks that
        /// row-major and column-major variants agree.
        /// </summary>
        public double[]? verified_exterior_formula_matrix_row_major { get; set; }
        public double[]? verified_exterior_formula_matrix_column_major { get; set; }
        public double[]? verified_exterior_formula_column_order_xyzw { get; set; }
        public double[]? planned_forward_model_local_matrix_row_major { get; set; }
        public double[]? planned_forward_model_local_matrix_column_major { get; set; }
        public double[]? planned_forward_model_column_order_xyzw { get; set; }
        /// <summary>
        /// A flag carried from the data; it is not computed from rotation_quaternion_wxyz here.
        /// </summary>
        public bool rotation_is_unit { get; set; }
    }
}
