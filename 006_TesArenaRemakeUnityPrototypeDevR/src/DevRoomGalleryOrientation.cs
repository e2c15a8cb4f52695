/*
 * Three gallery orientations with fixed values; Floor, at 0, is the default value.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom;

public enum DevRoomGalleryOrientation
{
    Floor = 0,
    Wall = 1,
    Diagnostic = 2,
}
