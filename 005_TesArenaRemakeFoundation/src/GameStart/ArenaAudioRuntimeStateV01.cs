/*
 * Holds the volumes and music output choice the game plays with, copied from the game settings by
 * Apply; until Apply runs, every volume is 1 and the device id is empty.
 */
namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The audio mix the game runs with, taken from the settings.
/// </summary>
public sealed class ArenaAudioRuntimeStateV01
{
    public float MasterVolume { get; set; } = 1f;
    public float MusicVolume { get; set; } = 1f;
    public float EffectsVolume { get; set; } = 1f;
    public float FootstepsVolume { get; set; } = 1f;
    public ArenaMusicOutputModeV01 MusicOutputMode { get; set; }
    public string MidiOutputDeviceId { get; set; } = "";

    public void Apply(ArenaGameSettingsV01 settings)
    {
        MasterVolume = settings.MasterVolume;
        MusicVolume = settings.MusicVolume;
        EffectsVolume = settings.EffectsVolume;
        FootstepsVolume = settings.FootstepsVolume;
        MusicOutputMode = settings.MusicOutputMode;
        // A null device id in the settings becomes an empty string, so this state never holds null
        // here.
        MidiOutputDeviceId = settings.MidiOutputDeviceId ?? "";
    }
}
