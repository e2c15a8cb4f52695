namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// The kind of content a mod patch or override targets.
/// </summary>
public enum ArenaModDomainV01
{
    Textures,
    Audio,
    Quests,
    PortraitsAndUi
}
