namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// What the prepared-state policy decided: the phase, the disposition reported for it, and
/// whether Prepare has to (re)build the session before a launch.
/// </summary>
internal sealed record LauncherPreparedStateDecisionV01(
    LauncherPreparedStatePhaseV01 Phase,
    string Disposition,
    bool PreparationRequired);
