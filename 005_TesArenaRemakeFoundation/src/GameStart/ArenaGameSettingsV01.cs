using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaGameSettingsV01
{
    public void Validate() { throw new NotImplementedException(); } // TODO {'void': 5}
    public float MouseSensitivity { get; set; }
    public bool InvertMouseY { get; set; }
    public bool InvertMovementSpeedWheel { get; set; }
    public int SelectedMovementSpeedTier { get; set; }
    public int DefaultMovementSpeedTier { get; set; }
    public ArenaRebindingSchemaV01 Rebindings { get; set; }
    public bool PixelationEnabled { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public ArenaDamageNotificationModeV01 DamageNotificationMode { get; set; }
    public bool ShowFrameRate { get; set; }
    public bool CompassVisible { get; set; }
    public ArenaControlProfileV01 ControlProfile { get; set; }
    public ArenaHudProfileV01 HudProfile { get; set; }
    public float ControllerSensitivity { get; set; }
    public float ModernTextScale { get; set; }
    public float UiScale { get; set; }
    public float EffectsVolume { get; set; }
    public float MusicVolume { get; set; }
    public float MasterVolume { get; set; }
    public float FootstepsVolume { get; set; }
    public ArenaMusicOutputModeV01 MusicOutputMode { get; set; }
    public string MidiOutputDeviceId { get; set; } = "";
    public bool SkipIntro { get; set; }
    public bool Fullscreen { get; set; }
    public bool ShowCurrentPosition { get; set; }
}
