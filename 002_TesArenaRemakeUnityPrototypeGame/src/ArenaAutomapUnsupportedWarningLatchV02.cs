namespace TesArenaRemake.Foundation;

/// <summary>
/// Per-session latch of the automap's "unsupported map" warning; the shell makes a new one for
/// every session so the warning can be given again.
/// </summary>
public sealed class ArenaAutomapUnsupportedWarningLatchV02
{
}
