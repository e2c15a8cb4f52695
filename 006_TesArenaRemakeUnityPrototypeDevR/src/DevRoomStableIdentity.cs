/*
 * Data-only component tagging an object with asset and exhibit IDs, family, group, zone, page and
 * sort key; PlaceholderClass holds a DevRoomPlaceholderClass member name as text, starting at
 * NONE.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom;

public sealed class DevRoomStableIdentity : MonoBehaviour
{
    public string AssetId = string.Empty;
    public bool IsPlaceholder;
    public string PlaceholderClass = nameof(DevRoomPlaceholderClass.NONE);
    public string ExhibitId = string.Empty;
    public string Family = string.Empty;
    public string FamilyId = string.Empty;
    public string ParentGroupId = string.Empty;
    public string Zone = string.Empty;
    public string Page = string.Empty;
    public string SortKey = string.Empty;
}
