using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The signed bonuses the character screens show beside an attribute: one point for every full
/// ten percent the attribute stands above or below 50.
/// </summary>
public static class ArenaDerivedStatPresentationV05
{
    public static int HealModifier(byte enduranceEncoded) => Bonus(enduranceEncoded);

    public static int MagicDefense(byte willpowerEncoded) => Bonus(willpowerEncoded);

    public static int ToHit(byte agilityEncoded) => Bonus(agilityEncoded);

    public static int ToDefend(byte agilityEncoded) => Bonus(agilityEncoded);

    public static int Charisma(byte personalityEncoded) => Bonus(personalityEncoded);

    private static int Bonus(byte encoded) => (ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(encoded) - 50) / 10;
}
