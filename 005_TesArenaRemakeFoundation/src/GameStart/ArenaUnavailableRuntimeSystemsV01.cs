/*
 * Declares two option sets: how music is produced for output, and how the player is shown that
 * they took damage.
 */
namespace TesArenaRemake.Foundation.GameStart
{
    public enum ArenaMusicOutputModeV01
    {
        Pcm,
        Midi,
        BuiltInSynthesis,
        ExternalMidi,
    }

    public enum ArenaDamageNotificationModeV01
    {
        NormalRoll,
        SevereRoll,
        CrossHatch,
        ScreenTilt,
        ScreenTint,
        StrongScreenShake,
        TransitionOverlay,
    }
}
