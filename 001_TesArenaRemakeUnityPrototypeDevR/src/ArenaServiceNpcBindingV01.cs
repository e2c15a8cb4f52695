using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>The service an NPC role offers: its family and service profile.</summary>
    public sealed record ArenaServiceNpcBindingV01(ArenaServiceFamilyV01 Family, string ServiceProfileId);
}
