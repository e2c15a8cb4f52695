/*
 * Immutable record that pairs a weapon's id and name with its hand count.
 */
namespace TesArenaRemake.Foundation.RpgSystems
{
    public sealed record ArenaWeaponDefinitionV01(
        byte OriginalId,
        string OriginalName,
        byte Hands);
}
