namespace TesArenaRemake.Foundation;

/// <summary>
/// The result of one building access check: the outcome id (ArenaBuildingAccessOutcomeV01) and
/// whether it lets the player in.
/// </summary>
public sealed record ArenaBuildingAccessDecisionV01(string PolicyId, string Outcome)
{
    public bool AllowsEntry => Outcome == ArenaBuildingAccessOutcomeV01.OpenAndEnterable;
}
