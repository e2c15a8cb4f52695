namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// A mod another mod needs, with the lowest version it accepts and an optional highest one.
/// </summary>
public sealed class ArenaModDependencyV01
{
    public string Id { get; set; } = "";
    public string MinVersion { get; set; } = "";
    public string MaxVersion { get; set; }
}
