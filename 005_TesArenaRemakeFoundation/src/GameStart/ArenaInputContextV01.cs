/*
 * Lists the input contexts as an int enum whose zero default is Gameplay.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaInputContextV01
{
    Gameplay,
    Menu,
    Dialogue,
    Service,
    Inventory,
    Automap,
    WorldMap,
    KeybindCapture,
    TextInput,
    Paused,
}
