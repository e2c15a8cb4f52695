namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// One finding of mod discovery or load-order resolution: a code such as MISSING_DEPENDENCY, its
/// severity (ERROR or WARNING), the mod it concerns and a readable message.
/// </summary>
public sealed record ArenaModDiagnosticV01(string Code, string Severity, string ModId, string Message);
