namespace TesArenaRemake.UnityPrototype.DevRoom;

using UnityEngine;

/// <summary>
/// Lifecycle-owned access point for the generated Dev Room catalog. No static data bag is used.
/// </summary>
public sealed class DevRoomCatalogRuntimeAccess : MonoBehaviour
{
    private DevRoomCatalogIndex? index;

    /// <summary>
    /// Loaded lazily on first access and cached for this component's lifetime. A loader exception
    /// leaves the field null, so the next access tries again.
    /// </summary>
    public DevRoomCatalogIndex Index => index ??= DevRoomCatalogLoader.LoadFromResources();

    public bool TryResolveStableId(string stableId, out DevRoomAssetRecord? record) =>
        Index.TryResolveAssetOrAlias(stableId, out record);
}
