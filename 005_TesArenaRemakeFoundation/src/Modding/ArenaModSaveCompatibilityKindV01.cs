namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// How a save's mod list compares with the active mods.
/// </summary>
public enum ArenaModSaveCompatibilityKindV01
{
    Compatible,
    ZeroModSaveWithActiveMods,
    MissingRequiredMods,
    VersionMismatch,
    ContentHashChanged,
}
