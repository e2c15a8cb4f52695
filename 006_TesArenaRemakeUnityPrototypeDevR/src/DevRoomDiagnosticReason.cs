/*
 * Eleven diagnostic reason codes with explicit values 0 through 10, so each name keeps its integer
 * even if members are reordered.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom;

public enum DevRoomDiagnosticReason
{
    UNVERIFIED_VISUAL_CANDIDATE = 0,
    NONVISUAL_METADATA = 1,
    COLLISION_OR_INTERACTION_RECORD = 2,
    DECODER_REQUIRED = 3,
    RUNTIME_BEHAVIOR_REQUIRED = 4,
    RENDER_VALIDATION_REQUIRED = 5,
    SEMANTIC_VALIDATION_REQUIRED = 6,
    ANIMATION_VALIDATION_REQUIRED = 7,
    AUDIO_VALIDATION_REQUIRED = 8,
    PRIVATE_SOURCE_ONLY = 9,
    MISSING_OR_BROKEN = 10,
}
