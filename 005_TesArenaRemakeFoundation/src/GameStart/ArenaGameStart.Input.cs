/*
 * Turns raw input names into game intents and attack families. The static runtime classifies
 * binding strings as mouse or controller, filters them per control profile, builds each profile's
 * default binding table, and decodes mouse movement into attack families, either behind a
 * window-scaled dead zone or directly. The override, clear and resolved types carry rebinding data
 * keyed by profile, intent and slot. A separate stateful selector picks modern attacks from axis
 * input and, when input is neutral, cycles a fixed sequence that Reset returns to its start.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaInputIntentRuntimeV01
{
    /// <summary>
    /// Returned by ClassicAttackMouseButton when no binding names a usable mouse button.
    /// </summary>
    public const int ClassicAttackDefaultMouseButton = 1;
    /// <summary>
    /// Fraction of the smaller window side that one frame's mouse movement must reach before it
    /// counts as an attack gesture.
    /// </summary>
    public const float ClassicAttackMouseDeltaThresholdFraction = 0.06f;

    /// <summary>
    /// Bare part names that IsControllerBinding treats as controller inputs, matched
    /// case-insensitively; names starting with "Joystick" are matched separately there.
    /// </summary>
    private static readonly HashSet<string> ControllerBindingParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "LeftStickUp", "LeftStickDown", "LeftStickLeft", "LeftStickRight",
        "RightStick", "Right", "Left", "Up", "Down", "LeftTrigger", "RightTrigger",
        "DPadUp", "DPadDown", "DPadLeft", "DPadRight", "South", "East", "West",
        "North", "LeftShoulder", "RightShoulder", "View", "LeftStickButton",
        "RightStickButton", "Menu"
    };

    /// <summary>
    /// Scans bindings in order and returns the index of the first one shaped like "Mouse&lt;n&gt;"
    /// with n from 0 to 6; for example ["E", "Mouse0"] gives 0. Entries that are null, lack the
    /// prefix or have no integer suffix are skipped, so ["MouseX", "Mouse9"] falls back to the
    /// default of 1.
    /// </summary>
    public static int ClassicAttackMouseButton(IEnumerable<string> bindings)
    {
        // A null sequence is rejected up front, while null entries inside it are tolerated below.
        if (bindings == null)
            throw new ArgumentNullException(nameof(bindings));

        foreach (var binding in bindings)
        {
            // The prefix test ignores case, so "mouse2" also yields 2.
            if (binding != null
                && binding.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(binding.AsSpan("Mouse".Length), out var index)
                && index >= 0 && index <= 6)
                return index;
        }

        return ClassicAttackDefaultMouseButton;
    }

    /// <summary>
    /// True for any non-blank binding whose trimmed text starts with "Mouse" in any case, which
    /// also covers axis, wheel and gesture names such as "MouseX", "MouseWheelUp" and
    /// "MouseGestureUp".
    /// </summary>
    public static bool IsMouseBinding(string binding)
        => !string.IsNullOrWhiteSpace(binding) && binding.Trim().StartsWith("Mouse", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A binding counts as a controller binding if any one of its "+"-separated parts does, so
    /// "RightTrigger+Right" and "Ctrl+DPadUp" both qualify.
    /// </summary>
    public static bool IsControllerBinding(string binding)
    {
        // Null or blank bindings are never controller bindings.
        if (string.IsNullOrWhiteSpace(binding)) return false;
        foreach (var rawPart in binding.Split('+'))
        {
            var part = rawPart.Trim();
            var dot = part.IndexOf('.');
            // Text from the first dot on is dropped before lookup, so "South.Gameplay" is checked
            // as "South".
            if (dot >= 0) part = part[..dot];
            // Because the set holds plain direction words, "Alt+Left" counts as a controller
            // binding while "Alt+ArrowLeft" does not.
            if (part.StartsWith("Joystick", StringComparison.OrdinalIgnoreCase)
                || ControllerBindingParts.Contains(part))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The Controller profile refuses only mouse bindings, so keyboard keys stay allowed there;
    /// every other profile refuses only controller bindings. For example "Mouse0" is refused under
    /// Controller and "DPadUp" under ClassicArena.
    /// </summary>
    public static bool BindingAllowedForProfile(
        ArenaControlProfileV01 profile,
        string binding)
        => profile == ArenaControlProfileV01.Controller
            ? !IsMouseBinding(binding)
            : !IsControllerBinding(binding);

    /// <summary>
    /// Builds a case-insensitive table from binding string to intent; several bindings may share an
    /// intent, as "Tab" and "I" both map to Inventory. Any profile other than ModernMorrowindStyle
    /// and ClassicArena falls to the last table, which holds the controller buttons plus the modern
    /// keyboard keys but none of the mouse entries.
    /// </summary>
    public static IReadOnlyDictionary<string, ArenaInputIntentV01> DefaultBindings(
        ArenaControlProfileV01 profile)
    {
        // In the controller table "South" and "East" appear twice with ".Gameplay" and ".Menu"
        // suffixes, so one button maps to different intents per context; in the classic table
        // plain arrows turn while "Alt+" arrows strafe.
        Dictionary<string, ArenaInputIntentV01> bindings = profile switch
        {
            ArenaControlProfileV01.ModernMorrowindStyle => new(StringComparer.OrdinalIgnoreCase)
            {
                ["W"] = ArenaInputIntentV01.MoveForward,
                ["S"] = ArenaInputIntentV01.MoveBackward,
                ["A"] = ArenaInputIntentV01.StrafeLeft,
                ["D"] = ArenaInputIntentV01.StrafeRight,
                ["MouseX"] = ArenaInputIntentV01.LookX,
                ["MouseY"] = ArenaInputIntentV01.LookY,
                ["Mouse0"] = ArenaInputIntentV01.AttackCenterOrThrust,
                ["Mouse1"] = ArenaInputIntentV01.Inspect,
                ["1"] = ArenaInputIntentV01.AttackLeftToRight,
                ["2"] = ArenaInputIntentV01.AttackRightToLeft,
                ["3"] = ArenaInputIntentV01.AttackHighToLow,
                ["4"] = ArenaInputIntentV01.AttackLowToHigh,
                ["E"] = ArenaInputIntentV01.Interact,
                ["Space"] = ArenaInputIntentV01.Jump,
                ["LeftShift"] = ArenaInputIntentV01.MaximumMovementSpeedOverride,
                ["RightShift"] = ArenaInputIntentV01.ToggleInteractionCursor,
                ["LeftControl"] = ArenaInputIntentV01.ToggleStealMode,
                ["R"] = ArenaInputIntentV01.ReadySheath,
                ["F"] = ArenaInputIntentV01.CastSpell,
                ["Tab"] = ArenaInputIntentV01.Inventory,
                ["I"] = ArenaInputIntentV01.Inventory,
                ["C"] = ArenaInputIntentV01.CharacterSheet,
                ["P"] = ArenaInputIntentV01.Spellbook,
                ["M"] = ArenaInputIntentV01.Automap,
                ["N"] = ArenaInputIntentV01.WorldMap,
                ["J"] = ArenaInputIntentV01.Journal,
                ["T"] = ArenaInputIntentV01.Rest,
                ["F5"] = ArenaInputIntentV01.QuickSave,
                ["F9"] = ArenaInputIntentV01.QuickLoad,
                ["B"] = ArenaInputIntentV01.Bargain,
                ["H"] = ArenaInputIntentV01.Status,
                ["MouseWheelUp"] = ArenaInputIntentV01.IncreaseMovementSpeed,
                ["MouseWheelDown"] = ArenaInputIntentV01.DecreaseMovementSpeed,
                ["Escape"] = ArenaInputIntentV01.Pause,
                ["Enter"] = ArenaInputIntentV01.MenuConfirm,
                ["Backspace"] = ArenaInputIntentV01.MenuBack
            },
            ArenaControlProfileV01.ClassicArena => new(StringComparer.OrdinalIgnoreCase)
            {
                ["ArrowUp"] = ArenaInputIntentV01.MoveForward,
                ["ArrowDown"] = ArenaInputIntentV01.MoveBackward,
                ["ArrowLeft"] = ArenaInputIntentV01.TurnLeft,
                ["ArrowRight"] = ArenaInputIntentV01.TurnRight,
                ["Alt+ArrowLeft"] = ArenaInputIntentV01.StrafeLeft,
                ["Alt+ArrowRight"] = ArenaInputIntentV01.StrafeRight,
                ["MouseCursor"] = ArenaInputIntentV01.Look,
                ["Mouse1"] = ArenaInputIntentV01.Inspect,
                ["A"] = ArenaInputIntentV01.ReadySheath,
                ["U"] = ArenaInputIntentV01.Interact,
                ["MouseGestureCenter"] = ArenaInputIntentV01.AttackCenterOrThrust,
                ["MouseGestureRight"] = ArenaInputIntentV01.AttackLeftToRight,
                ["MouseGestureLeft"] = ArenaInputIntentV01.AttackRightToLeft,
                ["MouseGestureDown"] = ArenaInputIntentV01.AttackHighToLow,
                ["MouseGestureUp"] = ArenaInputIntentV01.AttackLowToHigh,
                ["C"] = ArenaInputIntentV01.CastSpell,
                ["I"] = ArenaInputIntentV01.Inventory,
                ["P"] = ArenaInputIntentV01.CharacterSheet,
                ["V"] = ArenaInputIntentV01.Spellbook,
                ["M"] = ArenaInputIntentV01.Automap,
                ["S"] = ArenaInputIntentV01.Save,
                ["J"] = ArenaInputIntentV01.Jump,
                ["L"] = ArenaInputIntentV01.Journal,
                ["R"] = ArenaInputIntentV01.Rest,
                ["F6"] = ArenaInputIntentV01.Load,
                ["B"] = ArenaInputIntentV01.Bargain,
                ["H"] = ArenaInputIntentV01.Status,
                ["Escape"] = ArenaInputIntentV01.Pause,
                ["Enter"] = ArenaInputIntentV01.MenuConfirm,
                ["Backspace"] = ArenaInputIntentV01.MenuBack
            },
            _ => new(StringComparer.OrdinalIgnoreCase)
            {
                ["LeftStickUp"] = ArenaInputIntentV01.MoveForward,
                ["LeftStickDown"] = ArenaInputIntentV01.MoveBackward,
                ["LeftStickLeft"] = ArenaInputIntentV01.StrafeLeft,
                ["LeftStickRight"] = ArenaInputIntentV01.StrafeRight,
                ["RightStick"] = ArenaInputIntentV01.Look,
                ["South.Gameplay"] = ArenaInputIntentV01.Interact,
                ["RightShoulder"] = ArenaInputIntentV01.Inspect,
                ["LeftShoulder"] = ArenaInputIntentV01.Status,
                ["West"] = ArenaInputIntentV01.ReadySheath,
                ["RightTrigger"] = ArenaInputIntentV01.AttackCenterOrThrust,
                ["RightTrigger+Right"] = ArenaInputIntentV01.AttackLeftToRight,
                ["RightTrigger+Left"] = ArenaInputIntentV01.AttackRightToLeft,
                ["RightTrigger+Down"] = ArenaInputIntentV01.AttackHighToLow,
                ["RightTrigger+Up"] = ArenaInputIntentV01.AttackLowToHigh,
                ["LeftTrigger"] = ArenaInputIntentV01.CastSpell,
                ["DPadUp"] = ArenaInputIntentV01.Inventory,
                ["DPadDown"] = ArenaInputIntentV01.CharacterSheet,
                ["DPadLeft"] = ArenaInputIntentV01.Spellbook,
                ["DPadRight"] = ArenaInputIntentV01.Automap,
                ["View"] = ArenaInputIntentV01.Journal,
                ["North"] = ArenaInputIntentV01.Jump,
                ["East.Gameplay"] = ArenaInputIntentV01.ToggleInteractionCursor,
                ["LeftStickButton"] = ArenaInputIntentV01.ToggleStealMode,
                ["RightStickButton"] = ArenaInputIntentV01.Rest,
                ["Menu"] = ArenaInputIntentV01.Pause,
                ["South.Menu"] = ArenaInputIntentV01.MenuConfirm,
                ["East.Menu"] = ArenaInputIntentV01.MenuBack,
                ["W"] = ArenaInputIntentV01.MoveForward,
                ["S"] = ArenaInputIntentV01.MoveBackward,
                ["A"] = ArenaInputIntentV01.StrafeLeft,
                ["D"] = ArenaInputIntentV01.StrafeRight,
                ["1"] = ArenaInputIntentV01.AttackLeftToRight,
                ["2"] = ArenaInputIntentV01.AttackRightToLeft,
                ["3"] = ArenaInputIntentV01.AttackHighToLow,
                ["4"] = ArenaInputIntentV01.AttackLowToHigh,
                ["E"] = ArenaInputIntentV01.Interact,
                ["Space"] = ArenaInputIntentV01.Jump,
                ["LeftShift"] = ArenaInputIntentV01.MaximumMovementSpeedOverride,
                ["RightShift"] = ArenaInputIntentV01.ToggleInteractionCursor,
                ["LeftControl"] = ArenaInputIntentV01.ToggleStealMode,
                ["R"] = ArenaInputIntentV01.ReadySheath,
                ["F"] = ArenaInputIntentV01.CastSpell,
                ["Tab"] = ArenaInputIntentV01.Inventory,
                ["I"] = ArenaInputIntentV01.Inventory,
                ["C"] = ArenaInputIntentV01.CharacterSheet,
                ["P"] = ArenaInputIntentV01.Spellbook,
                ["M"] = ArenaInputIntentV01.Automap,
                ["N"] = ArenaInputIntentV01.WorldMap,
                ["J"] = ArenaInputIntentV01.Journal,
                ["T"] = ArenaInputIntentV01.Rest,
                ["F5"] = ArenaInputIntentV01.QuickSave,
                ["F9"] = ArenaInputIntentV01.QuickLoad,
                ["B"] = ArenaInputIntentV01.Bargain,
                ["H"] = ArenaInputIntentV01.Status,
                ["Escape"] = ArenaInputIntentV01.Pause,
                ["Enter"] = ArenaInputIntentV01.MenuConfirm,
                ["Backspace"] = ArenaInputIntentV01.MenuBack
            }
        };
        // A new dictionary is built on every call, so callers never share one table between calls.
        return bindings;
    }

    /// <summary>
    /// Decodes a mouse delta into an attack family once it passes a window-relative threshold.
    /// </summary>
    public static bool TryClassicAttackFamilyFromFrameDelta(
        float deltaX,
        float deltaY,
        int windowWidth,
        int windowHeight,
        out ArenaAttackFamilyV02 family)
    {
        // Both window sides must be positive because the threshold scales with the smaller one.
        if (windowWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(windowWidth));
        if (windowHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(windowHeight));

        // For an 800 by 600 window the threshold is 600 * 0.06 = 36.
        var threshold = Math.Min(windowWidth, windowHeight)
            * ClassicAttackMouseDeltaThresholdFraction;
        // Squared lengths are compared to avoid a square root; a delta of (20, 25) gives 400 + 625
        // = 1025, below 36 * 36 = 1296, so no attack is decoded.
        if (deltaX * deltaX + deltaY * deltaY < threshold * threshold)
        {
            // The out value must be assigned even on failure; the false return is what tells the
            // caller no attack happened.
            family = ArenaAttackFamilyV02.HorizontalLeft;
            return false;
        }

        // Past the threshold only direction matters: (40, 0) gives 1600 >= 1296 and then
        // HorizontalRight.
        family = ClassicAttackFamily(deltaX, deltaY);
        return true;
    }

    /// <summary>
    /// Applies the same direction decoding, with no threshold, and converts the result to the
    /// legacy attack intent through the registry.
    /// </summary>
    public static ArenaAttackIntent ClassicGesture(float deltaX, float deltaY)
        => ArenaAttackFamilyRegistryV02.ToLegacy(ClassicAttackFamily(deltaX, deltaY));

    /// <summary>
    /// Classifies by dominant axis: a component at least twice the other decides, otherwise the
    /// move is diagonal. Negative Y selects the chop and the downward diagonals, so results depend
    /// on the sign convention of the caller's Y axis.
    /// </summary>
    public static ArenaAttackFamilyV02 ClassicAttackFamily(float deltaX, float deltaY)
    {
        var horizontal = Math.Abs(deltaX);
        var vertical = Math.Abs(deltaY);
        // Movement below 0.1 on both axes counts as a thrust.
        if (horizontal < 0.1f && vertical < 0.1f)
            return ArenaAttackFamilyV02.ForwardThrust;

        // Mostly vertical: negative Y chops and positive Y thrusts, so (1, -3) gives VerticalChop
        // since 3 >= 2.
        if (vertical >= horizontal * 2f)
            return deltaY < 0f ? ArenaAttackFamilyV02.VerticalChop : ArenaAttackFamilyV02.ForwardThrust;

        // Mostly horizontal: the sign of X picks the side, so (-5, 1) gives HorizontalLeft.
        if (horizontal >= vertical * 2f)
            return deltaX < 0f ? ArenaAttackFamilyV02.HorizontalLeft : ArenaAttackFamilyV02.HorizontalRight;

        // Diagonal with negative Y: (3, -2), where neither axis doubles the other, gives
        // DiagonalDownRight.
        if (deltaY < 0f)
            return deltaX < 0f ? ArenaAttackFamilyV02.DiagonalDownLeft : ArenaAttackFamilyV02.DiagonalDownRight;

        // Diagonals with positive Y have no family of their own and fall back to the horizontal
        // side chosen by X.
        return deltaX < 0f ? ArenaAttackFamilyV02.HorizontalLeft : ArenaAttackFamilyV02.HorizontalRight;
    }

}

/// <summary>
/// Rebinding override keyed by the runtime profile and semantic intent.
/// </summary>
public sealed class ArenaControlBindingOverrideV01
{
    /// <summary>
    /// Together with Intent and Slot, identifies which binding entry this override targets.
    /// </summary>
    public ArenaControlProfileV01 Profile { get; set; }
    public ArenaInputIntentV01 Intent { get; set; }
    public ArenaInputBindingSlotV01 Slot { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Binding { get; set; } = "";
}

/// <summary>
/// Carries the same profile, intent and slot key as an override, without a binding string.
/// </summary>
public sealed class ArenaControlBindingClearV01
{
    public ArenaControlProfileV01 Profile { get; set; }
    public ArenaInputIntentV01 Intent { get; set; }
    public ArenaInputBindingSlotV01 Slot { get; set; }
}

/// <summary>
/// Immutable pairing of an intent and slot with the binding string chosen for it.
/// </summary>
public sealed record ArenaResolvedInputBindingV01(
    ArenaInputIntentV01 Intent,
    ArenaInputBindingSlotV01 Slot,
    string Binding);

/// <summary>
/// Neutral fallback rotates per attack.
/// </summary>
public sealed class ArenaModernAttackSelectionRuntimeV01
{
    /// <summary>
    /// Order used when no direction is held: left, right, thrust, then back to left.
    /// </summary>
    private static readonly ArenaAttackFamilyV02[] NeutralSequence =
    {
        ArenaAttackFamilyV02.HorizontalLeft,
        ArenaAttackFamilyV02.HorizontalRight,
        ArenaAttackFamilyV02.ForwardThrust
    };

    /// <summary>
    /// Index of the next neutral pick, kept in 0 to 2 by the modulo in Select.
    /// </summary>
    public int NeutralSequenceIndex { get; private set; }

    /// <summary>
    /// Checks run in a fixed order with a 0.25 dead zone, so vertical beats horizontal: (0.5, 0.5)
    /// gives ForwardThrust. Only neutral input advances the rotation; directional picks leave the
    /// index alone.
    /// </summary>
    public ArenaAttackFamilyV02 Select(float horizontalInput, float verticalInput)
    {
        if (verticalInput > 0.25f) return ArenaAttackFamilyV02.ForwardThrust;
        if (verticalInput < -0.25f) return ArenaAttackFamilyV02.VerticalChop;
        if (horizontalInput < -0.25f) return ArenaAttackFamilyV02.DiagonalDownLeft;
        if (horizontalInput > 0.25f) return ArenaAttackFamilyV02.DiagonalDownRight;

        // Three neutral calls return HorizontalLeft, HorizontalRight and ForwardThrust, and the
        // fourth wraps back to HorizontalLeft.
        var selected = NeutralSequence[NeutralSequenceIndex];
        NeutralSequenceIndex = (NeutralSequenceIndex + 1) % NeutralSequence.Length;
        return selected;
    }

    /// <summary>
    /// Restarts the neutral rotation so the next neutral pick is HorizontalLeft.
    /// </summary>
    public void Reset() => NeutralSequenceIndex = 0;
}
