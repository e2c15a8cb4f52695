/*
 * Names the two startup still images, the title and the quote, as enum values.
 */
namespace TesArenaRemake.UnityPrototype.GameStart;

public enum ArenaApplicationStartupStillV07
{
    Title,
    Quote
}
