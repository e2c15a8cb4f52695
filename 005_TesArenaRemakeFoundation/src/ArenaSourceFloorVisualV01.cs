/*
 * Holds a texture's source identities, SHA-256 string, dimensions and pixel bytes; record equality
 * compares the array by reference.
 */
namespace TesArenaRemake.Foundation
{
    public sealed record ArenaSourceFloorVisualV01(
        string SourceSessionIdentity,
        string TextureIdentity,
        string SourceSha256,
        int Width,
        int Height,
        byte[] Rgba32);
}
