/*
 * Turns player input into game intents and attack directions. DefaultBindings builds a fresh
 * case-insensitive table from input names to intents for a control profile. The classic path turns
 * one frame's mouse movement into an attack family only once the movement passes a distance scaled
 * to the window. The modern selector picks a family from analog axes and cycles through a fixed
 * sequence when the stick is centred; it is the only type here with state, an index that carries
 * over between Select calls until Reset. The remaining types carry profile, intent, slot and
 * binding values for overriding, clearing or reporting bindings.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Stateless helpers: the per-profile binding tables and the classic mouse-gesture classification.
/// </summary>
public static class ArenaInputIntentRuntimeV01
{
    /// <summary>
    /// Fraction of the smaller window side that one frame's mouse movement must reach to start a
    /// classic attack. On a 1920x1080 window the distance is 1080 * 0.06 = 64.8, in the same units
    /// as the deltas.
    /// </summary>
    public const float ClassicAttackMouseDeltaThresholdFraction = 0.06f;

    public static IReadOnlyDictionary<string, ArenaInputIntentV01> DefaultBindings(
        ArenaControlProfileV01 profile)
    {
        // The fallback arm serves every profile value other than the two named ones, and holds the
        // ModernMorrowindStyle entries with the gamepad block listed first. ClassicArena turns
        // with the arrow keys, strafes with Alt+arrow, attacks through MouseGesture names, and
        // uses S and L for Save and Load. Entries are set through the indexer, so a repeated name
        // would silently keep its last value instead of throwing. Suffixes such as .Gameplay and
        // .Menu let one button mean different things in play and in menus.
        return profile switch
        {
            ArenaControlProfileV01.ModernMorrowindStyle => new Dictionary<string, ArenaInputIntentV01>(
                StringComparer.OrdinalIgnoreCase)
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
                ["MouseWheelUp"] = ArenaInputIntentV01.IncreaseMovementSpeed,
                ["MouseWheelDown"] = ArenaInputIntentV01.DecreaseMovementSpeed,
                ["Escape"] = ArenaInputIntentV01.Pause,
                ["Enter"] = ArenaInputIntentV01.MenuConfirm,
                ["Backspace"] = ArenaInputIntentV01.MenuBack,
                ["LeftStickUp"] = ArenaInputIntentV01.MoveForward,
                ["LeftStickDown"] = ArenaInputIntentV01.MoveBackward,
                ["LeftStickLeft"] = ArenaInputIntentV01.StrafeLeft,
                ["LeftStickRight"] = ArenaInputIntentV01.StrafeRight,
                ["RightStick"] = ArenaInputIntentV01.Look,
                ["South.Gameplay"] = ArenaInputIntentV01.Interact,
                ["RightShoulder"] = ArenaInputIntentV01.Inspect,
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
                ["East.Gameplay"] = ArenaInputIntentV01.Inventory,
                ["LeftStickButton"] = ArenaInputIntentV01.ToggleStealMode,
                ["RightStickButton"] = ArenaInputIntentV01.Rest,
                ["Menu"] = ArenaInputIntentV01.Pause,
                ["South.Menu"] = ArenaInputIntentV01.MenuConfirm,
                ["East.Menu"] = ArenaInputIntentV01.MenuBack
            },
            ArenaControlProfileV01.ClassicArena => new Dictionary<string, ArenaInputIntentV01>(
                StringComparer.OrdinalIgnoreCase)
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
                ["J"] = ArenaInputIntentV01.Journal,
                ["R"] = ArenaInputIntentV01.Rest,
                ["L"] = ArenaInputIntentV01.Load,
                ["B"] = ArenaInputIntentV01.Bargain,
                ["Escape"] = ArenaInputIntentV01.Pause,
                ["Enter"] = ArenaInputIntentV01.MenuConfirm,
                ["Backspace"] = ArenaInputIntentV01.MenuBack
            },
            _ => new Dictionary<string, ArenaInputIntentV01>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["LeftStickUp"] = ArenaInputIntentV01.MoveForward,
                ["LeftStickDown"] = ArenaInputIntentV01.MoveBackward,
                ["LeftStickLeft"] = ArenaInputIntentV01.StrafeLeft,
                ["LeftStickRight"] = ArenaInputIntentV01.StrafeRight,
                ["RightStick"] = ArenaInputIntentV01.Look,
                ["South.Gameplay"] = ArenaInputIntentV01.Interact,
                ["RightShoulder"] = ArenaInputIntentV01.Inspect,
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
                ["East.Gameplay"] = ArenaInputIntentV01.Inventory,
                ["LeftStickButton"] = ArenaInputIntentV01.ToggleStealMode,
                ["RightStickButton"] = ArenaInputIntentV01.Rest,
                ["Menu"] = ArenaInputIntentV01.Pause,
                ["South.Menu"] = ArenaInputIntentV01.MenuConfirm,
                ["East.Menu"] = ArenaInputIntentV01.MenuBack,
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
                ["MouseWheelUp"] = ArenaInputIntentV01.IncreaseMovementSpeed,
                ["MouseWheelDown"] = ArenaInputIntentV01.DecreaseMovementSpeed,
                ["Escape"] = ArenaInputIntentV01.Pause,
                ["Enter"] = ArenaInputIntentV01.MenuConfirm,
                ["Backspace"] = ArenaInputIntentV01.MenuBack
            }
        };
    }

    /// <summary>
    /// Returns false while the frame's movement is too short to count as an attack. Otherwise it
    /// classifies the movement with ClassicAttackFamily and returns true.
    /// </summary>
    public static bool TryClassicAttackFamilyFromFrameDelta(
        float deltaX,
        float deltaY,
        int windowWidth,
        int windowHeight,
        out ArenaAttackFamilyV02 family)
    {
        // A zero size would make the threshold zero, so every movement, even (0, 0), would count
        // as a thrust.
        if (windowWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(windowWidth));
        if (windowHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(windowHeight));
        // The threshold is taken from the smaller side, so wide and tall windows need the same
        // movement relative to their short edge.
        var threshold = Math.Min(windowWidth, windowHeight) * ClassicAttackMouseDeltaThresholdFraction;
        // Squared lengths are compared to avoid a square root. For example, delta (30, 50) gives
        // 3400, which is below 64.8² ≈ 4199 on a 1080-high window, so no attack starts.
        if (deltaX * deltaX + deltaY * deltaY < threshold * threshold)
        {
            // An out parameter must be assigned on every path; callers should ignore this value
            // when the method returns false.
            family = ArenaAttackFamilyV02.HorizontalLeft;
            return false;
        }
        // For example, delta (60, 30) gives 4500, which passes the threshold. Since 60 >= 30 * 2,
        // the movement classifies as HorizontalRight.
        family = ClassicAttackFamily(deltaX, deltaY);
        return true;
    }

    /// <summary>
    /// Runs the same classification with no window threshold and converts the result to the older
    /// ArenaAttackIntent through the registry's ToLegacy.
    /// </summary>
    public static ArenaAttackIntent ClassicGesture(float deltaX, float deltaY)
        => ArenaAttackFamilyRegistryV02.ToLegacy(ClassicAttackFamily(deltaX, deltaY));

    /// <summary>
    /// Sorts a movement into a dead zone, mainly vertical, mainly horizontal or diagonal, in that
    /// order. An axis counts as dominant once it is at least twice the other.
    /// </summary>
    public static ArenaAttackFamilyV02 ClassicAttackFamily(float deltaX, float deltaY)
    {
        var absX = Math.Abs(deltaX);
        var absY = Math.Abs(deltaY);
        // Both axes under 0.1 count as no real movement and give a thrust. This check also ensures
        // the branches below never see (0, 0).
        if (absX < 0.1f && absY < 0.1f)
            return ArenaAttackFamilyV02.ForwardThrust;
        // Positive Y selects the thrust and negative Y the chop. Y cannot be zero here, because
        // that would require X to be zero as well, which the dead zone has already caught.
        if (absY >= absX * 2)
            return deltaY > 0
                ? ArenaAttackFamilyV02.ForwardThrust
                : ArenaAttackFamilyV02.VerticalChop;
        // Zero X counts as a rightward swing. It can only reach here if Y is also zero, which the
        // dead zone excludes.
        if (absX >= absY * 2)
            return deltaX < 0
                ? ArenaAttackFamilyV02.HorizontalLeft
                : ArenaAttackFamilyV02.HorizontalRight;
        // What remains is diagonal, with neither axis at least twice the other. For example, (-3,
        // -4) fails both dominance tests, and its negative Y and X give DiagonalDownLeft.
        if (deltaY < 0)
            return deltaX < 0
                ? ArenaAttackFamilyV02.DiagonalDownLeft
                : ArenaAttackFamilyV02.DiagonalDownRight;
        // Diagonals with positive Y fall back to a horizontal swing chosen by the sign of X. For
        // example, (3, 4) gives HorizontalRight.
        return deltaX < 0
            ? ArenaAttackFamilyV02.HorizontalLeft
            : ArenaAttackFamilyV02.HorizontalRight;
    }
}

/// <summary>
/// Chooses an attack family from analog stick axes. One instance keeps its neutral-cycle position
/// across calls.
/// </summary>
public sealed class ArenaModernAttackSelectionRuntimeV01
{
    /// <summary>
    /// Families handed out in turn when the stick is centred.
    /// </summary>
    private static readonly ArenaAttackFamilyV02[] NeutralSequence =
    [
        ArenaAttackFamilyV02.HorizontalLeft,
        ArenaAttackFamilyV02.HorizontalRight,
        ArenaAttackFamilyV02.ForwardThrust
    ];

    /// <summary>
    /// Next position in NeutralSequence. It always stays in 0..2 because Select wraps it with the
    /// modulus.
    /// </summary>
    public int NeutralSequenceIndex { get; private set; }

    /// <summary>
    /// Vertical input is checked first, so a stick pushed past 0.25 on both axes gives a thrust or
    /// chop, never a diagonal. Values of exactly ±0.25 count as neutral.
    /// </summary>
    public ArenaAttackFamilyV02 Select(float horizontalInput, float verticalInput)
    {
        if (verticalInput > 0.25f)
            return ArenaAttackFamilyV02.ForwardThrust;
        if (verticalInput < -0.25f)
            return ArenaAttackFamilyV02.VerticalChop;
        if (horizontalInput < -0.25f)
            return ArenaAttackFamilyV02.DiagonalDownLeft;
        if (horizontalInput > 0.25f)
            return ArenaAttackFamilyV02.DiagonalDownRight;

        // Only neutral calls advance the index; directional picks leave it unchanged. Three
        // neutral calls give HorizontalLeft, HorizontalRight and ForwardThrust, and the fourth
        // wraps back to HorizontalLeft.
        var selected = NeutralSequence[NeutralSequenceIndex];
        NeutralSequenceIndex = (NeutralSequenceIndex + 1) % NeutralSequence.Length;
        return selected;
    }

    /// <summary>
    /// Makes the next neutral Select return HorizontalLeft again.
    /// </summary>
    public void Reset()
    {
        NeutralSequenceIndex = 0;
    }
}

/// <summary>
/// One replacement binding, identified by profile, intent and slot. Binding starts as an empty
/// string instead of null.
/// </summary>
public sealed class ArenaControlBindingOverrideV01
{
    public ArenaControlProfileV01 Profile { get; set; }
    public ArenaInputIntentV01 Intent { get; set; }
    public ArenaInputBindingSlotV01 Slot { get; set; }
    public string Binding { get; set; } = "";
}

/// <summary>
/// Names the profile, intent and slot whose binding is to be removed, so it carries no binding
/// text.
/// </summary>
public sealed class ArenaControlBindingClearV01
{
    public ArenaControlProfileV01 Profile { get; set; }
    public ArenaInputIntentV01 Intent { get; set; }
    public ArenaInputBindingSlotV01 Slot { get; set; }
}

/// <summary>
/// Immutable result that pairs an intent and slot with the binding string that applies to them.
/// </summary>
public sealed record ArenaResolvedInputBindingV01(
    ArenaInputIntentV01 Intent,
    ArenaInputBindingSlotV01 Slot,
    string Binding);
