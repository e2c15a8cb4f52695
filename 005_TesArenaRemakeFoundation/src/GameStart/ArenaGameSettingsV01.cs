using System;
using System.IO;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The game's settings: display, HUD and control profiles, scales, volumes, mouse and controller
/// handling, movement speed tiers, key rebindings and the display toggles. A new instance holds
/// the defaults (the launcher's defaults for the shared values).
/// </summary>
public sealed class ArenaGameSettingsV01
{
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool Fullscreen { get; set; }
    public bool PixelationEnabled { get; set; }
    public ArenaHudProfileV01 HudProfile { get; set; }
    public ArenaControlProfileV01 ControlProfile { get; set; }
    public bool SkipIntro { get; set; }
    public float UiScale { get; set; } = 1f;
    public float ModernTextScale { get; set; } = 1f;
    public float ControllerSensitivity { get; set; } = 1f;
    public float MouseSensitivity { get; set; } = 1f;
    public bool InvertMouseY { get; set; }
    public bool InvertMovementSpeedWheel { get; set; }
    public int SelectedMovementSpeedTier { get; set; } = 8;
    public int DefaultMovementSpeedTier { get; set; } = 8;
    public float MasterVolume { get; set; } = 1f;
    public float MusicVolume { get; set; } = 1f;
    public float EffectsVolume { get; set; } = 1f;
    public float FootstepsVolume { get; set; } = 1f;
    public ArenaMusicOutputModeV01 MusicOutputMode { get; set; }
    public string MidiOutputDeviceId { get; set; } = "";
    public ArenaDamageNotificationModeV01 DamageNotificationMode { get; set; }
    public bool CompassVisible { get; set; } = true;
    public bool ShowCurrentPosition { get; set; }
    public bool ShowFrameRate { get; set; }
    public ArenaRebindingSchemaV01 Rebindings { get; set; } = new();

    /// <summary>
    /// The same rules the launcher and the control-settings file apply: known profiles and modes,
    /// positive size and scales, volumes from 0 to 1, mouse sensitivity above 0 and at most 10,
    /// valid speed tiers and valid rebindings.
    /// </summary>
    public void Validate()
    {
        if (Width <= 0 || Height <= 0) throw new InvalidDataException("Settings resolution is invalid.");
        if (!Enum.IsDefined(typeof(ArenaHudProfileV01), HudProfile) || !Enum.IsDefined(typeof(ArenaControlProfileV01), ControlProfile)
            || !Enum.IsDefined(typeof(ArenaMusicOutputModeV01), MusicOutputMode) || !Enum.IsDefined(typeof(ArenaDamageNotificationModeV01), DamageNotificationMode))
            throw new InvalidDataException("Settings profile or mode is unknown.");
        foreach (float scale in new[] { UiScale, ModernTextScale, ControllerSensitivity })
            if (!(scale > 0f) || float.IsInfinity(scale)) throw new InvalidDataException("Settings scale is invalid.");
        foreach (float volume in new[] { MasterVolume, MusicVolume, EffectsVolume, FootstepsVolume })
            if (volume is < 0f or > 1f || float.IsNaN(volume)) throw new InvalidDataException("Settings volume is outside 0 to 1.");
        if (MouseSensitivity is <= 0 or > 10 || float.IsNaN(MouseSensitivity)) throw new InvalidDataException("Mouse sensitivity is outside the supported range.");
        ArenaMovementSpeedTierRuntimeV01.Validate(SelectedMovementSpeedTier);
        ArenaMovementSpeedTierRuntimeV01.Validate(DefaultMovementSpeedTier);
        if (MidiOutputDeviceId is null) throw new InvalidDataException("Settings MIDI device is missing.");
        if (Rebindings is null) throw new InvalidDataException("Settings bindings are missing.");
        Rebindings.Validate();
    }
}
