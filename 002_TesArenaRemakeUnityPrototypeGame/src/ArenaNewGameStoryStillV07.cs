/*
 * Enumerates the new-game story stills: three scroll images, then nine intro images.
 */
namespace TesArenaRemake.UnityPrototype.GameStart;

public enum ArenaNewGameStoryStillV07
{
    Scroll01,
    Scroll02,
    Scroll03,
    Intro01,
    Intro02,
    Intro03,
    Intro04,
    Intro05,
    Intro06,
    Intro07,
    Intro08,
    Intro09
}
