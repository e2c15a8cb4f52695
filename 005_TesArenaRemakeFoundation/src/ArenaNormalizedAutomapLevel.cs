namespace TesArenaRemake.Foundation;

/// <summary>
/// The automap topology of one level of a normalized map.
/// </summary>
public sealed record ArenaNormalizedAutomapLevel
{

}
