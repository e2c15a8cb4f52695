namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// Game events a mod can subscribe to; mods name them in text and the host parses the name
/// ignoring case.
/// </summary>
public enum ArenaModEventKindV01
{
    SaveWriting,
    SaveLoaded,
    PlayerLoaded,
    UiTextOverridden
}
