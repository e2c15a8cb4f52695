/*
 * Immutable record that describes one artifact. Equality compares every field, and OriginalSpellId
 * may be null.
 */
namespace TesArenaRemake.Foundation.RpgSystems
{
    public sealed record ArenaArtifactDefinitionV01(
        string StableId,
        byte ArtifactId,
        string OriginalName,
        int SemanticItemType,
        int? OriginalSpellId,
        string AuthorityStatus);
}
