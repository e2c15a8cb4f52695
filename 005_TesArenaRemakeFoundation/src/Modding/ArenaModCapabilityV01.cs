namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// Capabilities a mod manifest declares; the script context refuses any call whose capability is
/// missing.
/// </summary>
public enum ArenaModCapabilityV01
{
    GameplayEvents,
    RulesOverride,
    UiOverride,
    SaveNamespace,
}
