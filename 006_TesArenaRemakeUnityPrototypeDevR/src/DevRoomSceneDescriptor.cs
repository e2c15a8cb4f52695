/*
 * Data-only component holding a scene's stable ID, kind, contract ID and registry hash, plus its
 * record, page, exhibit, placeholder and resolved-asset counts; it has no behaviour.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom;

public sealed class DevRoomSceneDescriptor : MonoBehaviour
{
    public string StableSceneId = string.Empty;
    public string SceneKind = string.Empty;
    public string ContractId = string.Empty;
    public string RegistrySha256 = string.Empty;
    public int DeclaredRecordCount;
    public int BoundedPageSize;
    public int BoundedPageCount;
    public string PageKey = string.Empty;
    public int GeneratedExhibitCount;
    public int PlaceholderCount;
    public int ResolvedAssetCount;
}
