namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// How a building entrance is approached: the transition's source cell, the facade cell the
    /// player faces, the walkable approach cell in front of it, the compass side (N, E, S, W)
    /// and the one-cell step (DeltaX, DeltaY) from the approach cell to the facade.
    /// </summary>
    public sealed class ArenaBuildingEntranceApproachV01
    {
        public string TransitionId { get; init; } = "";
        /// <summary>The building-entry transition the approach leads into (the same id as TransitionId).</summary>
        public string SourceTransitionId => TransitionId;
        public string LevelId { get; init; } = "";
        public string Direction { get; init; } = "";
        public int DeltaX { get; init; }
        public int DeltaY { get; init; }
        public int SourceX { get; init; }
        public int SourceY { get; init; }
        public int FacadeX { get; init; }
        public int FacadeY { get; init; }
        public int ApproachX { get; init; }
        public int ApproachY { get; init; }
        public int SourceToApproachDistance { get; init; }
        public string FacadeCellId { get; init; } = "";
        public string ApproachCellId { get; init; } = "";
        public string Authority { get; init; } = "";
    }
}
