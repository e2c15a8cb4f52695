namespace TesArenaRemake.Foundation.PlayableRuntime
{
    /// <summary>
    /// The static door-key rules. (The file ArenaDoorKeyRuntimeV01.cs beside this one holds only
    /// duplicate copies of the door types and stays out of the build.) There are twelve door keys,
    /// ids 0 to 11; lock levels 1 to 12 are opened by keys 0 to 11, and any other level by none.
    /// </summary>
    public static class ArenaDoorKeyRuntimeV01
    {
        public const int KeyCount = 12;

        public static bool IsValidKeyId(int keyId) => keyId >= 0 && keyId < KeyCount;

        public static int? ResolveKeyId(int lockLevel)
        {
            return lockLevel >= 1 && lockLevel <= KeyCount ? lockLevel - 1 : null;
        }

        /// <summary>
        /// Brings a door's identity to its canonical form before its key is looked up: a key id
        /// outside 0..11 names no key and is dropped, and a blank required item id becomes empty.
        /// </summary>
        public static void ReconcileDoorIdentity(ArenaDoorStateV01 door)
        {
            if (door == null) return;
            if (door.RequiredKeyId is int keyId && !IsValidKeyId(keyId)) door.RequiredKeyId = null;
            if (string.IsNullOrWhiteSpace(door.RequiredItemId)) door.RequiredItemId = "";
        }
    }
}
