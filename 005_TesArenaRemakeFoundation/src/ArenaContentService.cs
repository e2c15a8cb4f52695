
/*
 * Declares map environment categories and a decoder contract that turns a source session and key
 * into content of type T and measures its size in bytes.
 */
namespace TesArenaRemake.Foundation
{
    public enum ArenaMapEnvironmentCategoryV01
    {
        ExteriorSettlement,
        ExteriorWilderness,
        Dungeon,
        Interior,
        OtherExplicitlyProvenCategory
    }

    public interface IArenaContentDecoder<T>
    {
        string Identity { get; }
        T Decode(IArenaSourceSession source, ArenaContentKey key);
        long MeasureBytes(T content);
    }

}
