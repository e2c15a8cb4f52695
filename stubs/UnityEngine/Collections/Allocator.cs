// Stand-in for the Unity engine (not Unity's code): Unity.Collections.Allocator. Kept for signatures; all memory is managed.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}
