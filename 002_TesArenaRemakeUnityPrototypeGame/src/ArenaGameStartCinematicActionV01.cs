/*
 * Lists follow-up actions for a cinematic: none, entering the Imperial dungeons, or returning to
 * the main menu after death.
 */
namespace TesArenaRemake.UnityPrototype.GameStart;

public enum ArenaGameStartCinematicActionV01
{
    None,
    EnterImperialDungeons,
    ReturnToMainMenuAfterDeath
}
