/*
 * Captures the player input and movement setup of a scene: tuning numbers, character controller
 * and camera dimensions, axis and key names, and a flag for each movement, look and interaction
 * path. It has no methods. Numbers default to 0, flags to false and strings to their initializers,
 * and every value is only what was assigned.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing possessed-character input bindings.
    // It does not parse manifest marker files, save files, raw Arena assets, audio samples,
    // texture pixels, mesh vertices, or user/input logs.
    public sealed class ArenaGrayboxPlayerInputDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme identifies this marker kind; each marker class declares a different value.
        /// </summary>
        public string Scheme = "arena-graybox-player-input-diagnostics-v1";
        /// <summary>
        /// Status is free text that no field below is derived from.
        /// </summary>
        public string Status = "Builder-local Unity world prefab player input metadata binds possessed-character WASD/arrow movement, mouse-look, CharacterController physics, eye-height camera, mouse-click knowledge interaction raycasts, trigger-backed item pickup and hazard-damage paths, trigger-backed level-transition tracking, click/key-triggered first-encounter enemy hit/defeat damage, defensive ward-066 spell damage reduction and Counterspell magicka-to-health conversion through generated spell-by-component behavior, timed Chameleon invisibility, Night Eye lighting, Detect Life target overlays, Water Breathing timers, Spell Maker authored-components path, live-shifted Spell selection HUD status, boot-source-loaded Spell cast setup through the Spell Maker family, origin/direction Spell cast-context state, Spell caster effect-state influence including Silence denial, live HUD uncertainty alert feedback, Spell Point mana recovery and reserve use, Spell Point mana-cost defer-on-zero, per-spell cast-cooldown, short blocking contact movement feedback, provisional walk/run stamina model, damage-scaled health cost for oversized strikes, near-zero health collapse defeat, ALT block damage preemption, focus-gated sword hotbar swing input, 8-direction affordance cues, attack-state clamp, post-strike aim matching, corrected Arena sword damage formula, held-attack charge and release scaling, SpecialAttackMode=2 lunge starter, directional Swish/Chop/Thrust strike mapping with multi-direction Lunge, 5-colored hit-zone assertion, sword-family combat-physics metadata, Long Blade first weapon profile with 0.10 stagger coefficient for input/diagnostics visibility, restored fill-only per-archetype MaxHealth, XP per-level cap, UK-English dimensional and unit labels for static boards and settings overlay controls - WASD lateral strafes and A/D turn-in-place sum actor-relative and camera-yaw input, finite-float-safe Unity interaction and input-state values, shared walk and run-gated 5.0 m/s move speed via shared-resolver diagnostics, click-to-attack hold-consistent with Windows-safe Unity resolver usage, hover-only interaction status, aim-aware attack cues, optional threat icon, mouse-port-free held-attack handling, asymmetric diagonal 2/3-facing corridor check, ALT block posture-state model with shield and unarmed weapon-drop source frames, runtime sword weapon viewmodel model with lookSpeed-responsive double-lag, glide-smoothing setup, and fullscreen blood overlay button with sampled and sorted damage thresholds, world-pickup item icons, 16-bit little-endian varint metadata including Pad16and30 material support, focus-gated hotbar-select pose and melee states, recovered hand-side hit-zone alert cue, seed-preserving hotbar draw-order recovery, live melee direction feedback and hit-region damage multipliers via the generated archer/assault/thief source primitive family, three-attempt offensive spell-effect timer state, 67-byte top-column header with 46-byte row headers for observed Arena spell data, later-attempt spell-cast cooldown visibility, live AttackDirection/Aim shift mapping with the live archer-assault-thief primitive, inventory drop-override state, live spell-strike SpellHitSfx/Chop keyframe sequencing, and the first-dungeon combat state. It does not parse manifest marker files, save files, raw Arena assets, audio samples, texture pixels, mesh vertices, input logs, or user/input logs.";

        public bool PlayablePawnRequested;
        public int PlayablePawnCount;
        /// <summary>
        /// These tuning numbers are stored as given, with no units or range rules enforced in this
        /// class.
        /// </summary>
        public float MoveSpeed;
        public float MouseSensitivity;
        public float Gravity;
        public float InteractionRange;
        public float MaxHealth;
        /// <summary>
        /// CharacterControllerCenterY pairs with the height. For example, a capsule of height 2
        /// centered at local Y 1 spans local Y 0 to 2, which is the span to compare CameraLocalY
        /// against.
        /// </summary>
        public float CharacterControllerHeight;
        public float CharacterControllerRadius;
        public float CharacterControllerCenterY;
        public float CameraLocalY;
        public float CameraNearClipPlane;
        /// <summary>
        /// These flags are independent. MovementAxesConfigured is not derived from HorizontalAxis
        /// or VerticalAxis.
        /// </summary>
        public bool MovementAxesConfigured;
        public bool LookAxesConfigured;
        public bool CharacterControllerConfigured;
        public bool CameraConfigured;
        /// <summary>
        /// RaycastCombatConfigured repeats a flag of the same name on
        /// ArenaGrayboxCombatDiagnosticsMarker, and each marker keeps its own copy.
        /// </summary>
        public bool RaycastInteractionConfigured;
        public bool TriggerItemPickupConfigured;
        public bool TriggerHazardDamageConfigured;
        public bool TriggerTransitionTrackingConfigured;
        public bool RaycastCombatConfigured;
        /// <summary>
        /// Axis and key names are text only and are not resolved against an input system here, so a
        /// misspelled name is stored as is.
        /// </summary>
        public string InputBackend = "";
        public string HorizontalAxis = "";
        public string VerticalAxis = "";
        public string MouseXAxis = "";
        public string MouseYAxis = "";
        public string InteractionKey = "";
        /// <summary>
        /// Both fields are free text and are not rebuilt from the flags above.
        /// </summary>
        public string MissingInputChecks = "";
        public string RuntimeStateFields = "";
        /// <summary>
        /// DataBoundary is descriptive text and has no run-time effect.
        /// </summary>
        public string DataBoundary = "Unity-builder-local player input metadata scan only; no manifest parsing, save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
    }
}
