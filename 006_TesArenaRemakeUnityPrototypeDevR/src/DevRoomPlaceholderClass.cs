/*
 * Ten placeholder classes numbered 0 to 9; NONE is 0 and so the default, and DevRoomStableIdentity
 * stores these member names as text.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom;

public enum DevRoomPlaceholderClass
{
    NONE = 0,
    MISSING_UNITY_READY_ASSET = 1,
    MISSING_DECODED_ASSET = 2,
    PRIVATE_SOURCE_ONLY = 3,
    FORMAT_BOUNDED = 4,
    RUNTIME_BEHAVIOR_REQUIRED = 5,
    RENDER_VALIDATION_REQUIRED = 6,
    ANIMATION_VALIDATION_REQUIRED = 7,
    AUDIO_VALIDATION_REQUIRED = 8,
    MISSING_OR_BROKEN = 9,
}
