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
    ActiveAuthorityLoaded,
    Resident,
}
