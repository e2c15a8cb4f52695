namespace TesArenaRemake.Foundation;

/// <summary>
/// How often one 16-bit word occurs in a decoded layer.
/// </summary>
public sealed record WordCountMetadata(int Value, int Count);
