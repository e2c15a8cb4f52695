namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The folder the Arena Rebuilt tool installs under (below Program Files and the like).</summary>
public static class ArenaToolRootRuntimeV01
{
    public const string ToolDirectoryName = "FenviZa";
}
