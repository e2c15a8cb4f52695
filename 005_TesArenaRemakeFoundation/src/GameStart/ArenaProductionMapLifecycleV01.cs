namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Values without explicit numbers take their declaration order, so inserting a member renumbers
/// every member after it.
/// </summary>
public enum ArenaProductionMapLifecycleV01
{
    Unloaded,
    Validating,
    LoadingPresentation,
    ApplyingPersistentState,
    Active,
    Unloading,
    Failed,
    // The loader (001) and the game shell (002) name the active state so too; it is Active.
    ActiveAuthorityLoaded = Active,
    Resident = Active,
    ActiveAuthored = Active,
}
