namespace TesArenaRemake.Foundation;

/// <summary>
/// Metadata IDs associated with a dialogue key: the text, original and revised IDs.
/// </summary>
public sealed record InfKeyMetadata(int TextId, int OriginalId, int RevisedId);
