namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Folders inside the tool folder: the Arena Rebuilt install itself, and the game installations
/// the tool sets up beside it (the launcher looks for the original game in both).
/// </summary>
public static class ArenaToolArtifactContractV01
{
    public const string ArenaToolDirectory = "ArenaRebuilt";
    public const string PairedGameInstallationsDirectory = "Games";
}
