/*
 * Lists four cinematic commit points, from before playback to after the destination load.
 */
namespace TesArenaRemake.Foundation.GameStart
{
    public enum ArenaCinematicCommitBoundaryV01
    {
        BeforePlayback,
        AfterPlayback,
        AfterDismissal,
        AfterDestinationLoad
    }
}
