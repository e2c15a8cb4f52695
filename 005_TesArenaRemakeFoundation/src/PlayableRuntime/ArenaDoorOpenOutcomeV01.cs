/*
 * Immutable result of a door-open attempt, holding its kind plus optional item, lock and key
 * requirements.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime
{
    public sealed record ArenaDoorOpenOutcomeV01(
        ArenaDoorOpenOutcomeKindV01 Kind,
        string RequiredItemId = "",
        int? LockLevel = null,
        string SourceSpecialKind = "",
        int? RequiredKeyId = null)
    {
        /// <summary>
        /// True only for the Opened kind.
        /// </summary>
        public bool Opened => Kind == ArenaDoorOpenOutcomeKindV01.Opened;
    }
}
