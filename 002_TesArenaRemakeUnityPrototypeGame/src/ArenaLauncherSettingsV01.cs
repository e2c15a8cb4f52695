/*
 * Holds the launcher's persisted settings with their defaults and checks them against the schema,
 * the resolution and frame-rate registries, the enum ranges and the volume range. It also copies
 * settings to and from the game settings. Capture builds an instance without checking it, while
 * Apply checks before copying back.
 */
using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// What the launcher keeps between runs: the original game folder, the display choice and the
/// profile, volume and control settings. A new instance holds the defaults loading falls back to.
/// </summary>
public sealed class ArenaLauncherSettingsV01
{
    /// <summary>
    /// Validate rejects any other schema id or version, so a file written under another schema
    /// loads as defaults.
    /// </summary>
    public string SchemaId { get; set; } = "ARENA_LAUNCHER_SETTINGS_V01";
    public int SchemaVersion { get; set; } = 1;
    public string OriginalArenaPath { get; set; } = "";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public ArenaLauncherDisplayModeV01 DisplayMode { get; set; } = ArenaLauncherDisplayModeV01.Windowed;
    public bool VSync { get; set; } = true;
    /// <summary>
    /// Validate accepts this default only while the registry's FrameRateLimits contains -1.
    /// </summary>
    public int FrameRateLimit { get; set; } = -1;
    /// <summary>
    /// HudProfile and ControlProfile start at their enums' zero value and must be defined members
    /// to validate.
    /// </summary>
    public ArenaHudProfileV01 HudProfile { get; set; }
    public ArenaControlProfileV01 ControlProfile { get; set; }
    public bool SkipIntro { get; set; }
    public float UiScale { get; set; } = 1f;
    public float ModernTextScale { get; set; } = 1f;
    public float ControllerSensitivity { get; set; } = 1f;
    public float MasterVolume { get; set; } = 1f;
    public float MusicVolume { get; set; } = 1f;
    public float EffectsVolume { get; set; } = 1f;
    public float FootstepsVolume { get; set; } = 1f;
    public ArenaUserControlSettingsV01 Controls { get; set; } = new();

    public void Validate()
    {
        if (SchemaId != "ARENA_LAUNCHER_SETTINGS_V01" || SchemaVersion is not 1)
            throw new InvalidDataException("Launcher settings schema is incompatible.");
        if (OriginalArenaPath is null) throw new InvalidDataException("Launcher original game path is missing.");
        ArenaLauncherResolutionRegistryV01.Require(Width, Height);
        if (!Enum.IsDefined(typeof(ArenaLauncherDisplayModeV01), DisplayMode))
            throw new InvalidDataException("Launcher display mode is unknown.");
        if (!ArenaLauncherResolutionRegistryV01.FrameRateLimits.Contains(FrameRateLimit))
            throw new InvalidDataException("Launcher frame-rate limit is not offered.");
        if (!Enum.IsDefined(typeof(ArenaHudProfileV01), HudProfile) ||
            !Enum.IsDefined(typeof(ArenaControlProfileV01), ControlProfile))
            throw new InvalidDataException("Launcher profile is unknown.");
        // The explicit NaN test is needed because NaN fails both range comparisons and would
        // otherwise pass. Example: 0 and 1 are accepted, while 1.5 and -0.1 throw.
        foreach (float volume in new[] { MasterVolume, MusicVolume, EffectsVolume, FootstepsVolume })
            if (volume is < 0f or > 1f || float.IsNaN(volume))
                throw new InvalidDataException("Launcher volume is outside 0 to 1.");
        // Controls is checked last and validates itself.
        if (Controls is null) throw new InvalidDataException("Launcher control settings are missing.");
        Controls.Validate();
    }

    /// <summary>
    /// Copies the game settings plus the launcher-only path, display mode, vsync and frame-rate
    /// limit into a new instance. It does not validate, so bad values surface in Save or Apply. A
    /// null path becomes empty.
    /// </summary>
    public static ArenaLauncherSettingsV01 Capture(
        ArenaGameSettingsV01 source,
        string originalArenaPath,
        ArenaLauncherDisplayModeV01 displayMode,
        bool vSync,
        int frameRateLimit)
    {
        return new ArenaLauncherSettingsV01
        {
            OriginalArenaPath = originalArenaPath ?? "",
            Width = source.Width,
            Height = source.Height,
            DisplayMode = displayMode,
            VSync = vSync,
            FrameRateLimit = frameRateLimit,
            HudProfile = source.HudProfile,
            ControlProfile = source.ControlProfile,
            SkipIntro = source.SkipIntro,
            UiScale = source.UiScale,
            ModernTextScale = source.ModernTextScale,
            ControllerSensitivity = source.ControllerSensitivity,
            MasterVolume = source.MasterVolume,
            MusicVolume = source.MusicVolume,
            EffectsVolume = source.EffectsVolume,
            FootstepsVolume = source.FootstepsVolume,
            Controls = ArenaUserControlSettingsV01.Capture(source)
        };
    }

    /// <summary>Transfers the stored values onto the game settings, then validates them.</summary>
    public void Apply(ArenaGameSettingsV01 destination)
    {
        // Validation runs before any assignment, so an invalid instance throws and leaves
        // destination untouched.
        Validate();
        destination.Width = Width;
        destination.Height = Height;
        destination.HudProfile = HudProfile;
        destination.ControlProfile = ControlProfile;
        destination.SkipIntro = SkipIntro;
        destination.UiScale = UiScale;
        destination.ModernTextScale = ModernTextScale;
        destination.ControllerSensitivity = ControllerSensitivity;
        destination.MasterVolume = MasterVolume;
        destination.MusicVolume = MusicVolume;
        destination.EffectsVolume = EffectsVolume;
        destination.FootstepsVolume = FootstepsVolume;
        // Display mode, vsync, frame-rate limit and the original path stay in the launcher
        // settings; the control settings are passed on through their own Apply.
        Controls.Apply(destination);
    }
}
