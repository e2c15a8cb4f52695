/*
 * Holds a normal/steal interaction mode plus a version counter that increases on every real mode
 * change.
 */
namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaInteractionModeStateV01
{
    public ArenaInteractionModeV01 Mode { get; private set; }
    public long Version { get; private set; }
    public ArenaInteractionModeV01 ToggleSteal()
    {
        Mode = Mode == ArenaInteractionModeV01.Steal ? ArenaInteractionModeV01.Normal : ArenaInteractionModeV01.Steal;
        Version++;
        return Mode;
    }
    public void Reset()
    {
        // Resetting while already Normal leaves Version unchanged.
        if (Mode != ArenaInteractionModeV01.Normal) Version++;
        Mode = ArenaInteractionModeV01.Normal;
    }
}
