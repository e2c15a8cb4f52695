namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// The state of the prepared on-demand session in the package: none yet, ready to reuse, or
/// present but stale or broken and to be rebuilt.
/// </summary>
internal enum LauncherPreparedStatePhaseV01
{
    Unprepared,
    Ready,
    RepairRequired
}
