namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    public sealed class ArenaProductionMapLoadRequestV01
    {
    }
}
