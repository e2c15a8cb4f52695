namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// What a data patch does to its target record: Add and Replace set it to the payload, Remove
/// deletes it and Merge deep-merges the payload object into it.
/// </summary>
public enum ArenaModPatchOperationV01
{
    Add,
    Replace,
    Remove,
    Merge,
}
