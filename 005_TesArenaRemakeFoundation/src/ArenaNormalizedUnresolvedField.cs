namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// A package field the importer could not resolve from the original files, and why.
    /// </summary>
    public sealed record ArenaNormalizedUnresolvedField(
        string FieldPath,
        string Reason);
}
