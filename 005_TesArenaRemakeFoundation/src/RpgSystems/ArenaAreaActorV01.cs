namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// One candidate for an area spell: its RPG state and position in arena units, whether it is the
/// caster, whether it comes from the map's source roster, and its original dynamic actor type.
/// </summary>
public sealed class ArenaAreaActorV01
{
    public ArenaAreaActorV01(
        ArenaGlobalRpgStateV01 state,
        ushort x,
        ushort y,
        bool caster = false,
        bool sourceRoster = false,
        byte originalDynamicActorType = 0)
    {
        State = state;
        X = x;
        Y = y;
        Caster = caster;
        SourceRoster = sourceRoster;
        OriginalDynamicActorType = originalDynamicActorType;
    }

    public ArenaGlobalRpgStateV01 State { get; }
    public ushort X { get; }
    public ushort Y { get; }
    public bool Caster { get; }
    public bool SourceRoster { get; }
    public byte OriginalDynamicActorType { get; }
}
