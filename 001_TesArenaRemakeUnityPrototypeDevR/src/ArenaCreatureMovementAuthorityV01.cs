namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>One creature's movement entry: its template, original dynamic actor type and speed byte.</summary>
    public sealed record ArenaCreatureMovementAuthorityV01(string ActorTemplateId, byte OriginalDynamicActorType, byte SpeedRaw);
}
