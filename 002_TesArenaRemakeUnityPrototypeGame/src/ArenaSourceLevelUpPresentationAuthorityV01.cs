/*
 * Holds fixed level-up presentation values: the status text, its paired numeric constant, and the
 * fanfare sound file name.
 */
namespace TesArenaRemake.UnityPrototype.GameStart;

public static class ArenaSourceLevelUpPresentationAuthorityV01
{
    public const int ReadyStatusPhysical = 330021;
    public const string ReadyStatus = "You have gained a level of experience!";
    public const string FanfareSourceName = "FANFARE1.VOC";
}
