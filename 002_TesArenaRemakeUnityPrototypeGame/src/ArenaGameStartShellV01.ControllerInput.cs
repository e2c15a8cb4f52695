/*
 * Turns keyboard, mouse and controller input into abstract intents for the launcher shell and the
 * running game, draws the controller on-screen keyboard, and drives a controller virtual pointer
 * over the 320x200 classic view. Intent queries resolve the current profile's rebinding table and
 * filter each binding by context: menu or gameplay suffix, quick-menu keys, and F inside inventory
 * panels. They then test the remaining bindings with BindingDown, BindingHeld, BindingStrength or
 * BindingAxis. IntentDown decides who gets a press, in this order: keyboard menu focus, controller
 * text entry, the virtual pointer, and finally the raw bindings. Analog edges and the detected
 * controller hardware are cached once per frame. The trigger touch latches are shared by every
 * hardware path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Grouped launcher shell: the layered classic original launcher is a separate 320x200 camera
/// and the vanilla/settings controls sit in their own pane, outside the playable game viewport.
/// </summary>
public sealed partial class ArenaGameStartShellV01 :
    MonoBehaviour,
    IArenaMapTransitionActivationSinkV01,
    IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Draws the IMGUI on-screen keyboard for controller text entry, and draws nothing when no
    /// text-entry context is open. Numeric entry uses 5 columns and text entry uses 8. The row
    /// count is a ceiling division, so 23 keys at 8 columns give (23+7)/8 = 3 rows.
    /// </summary>
    private void DrawControllerTextEntryOverlay()
    {
        var context = CurrentControllerTextEntryContext();
        if (context.Length == 0)
        {
            return;
        }
        bool numeric = ControllerTextEntryIsNumeric(context);
        var keys = ArenaControllerTextEntryRuntimeV01.Keys(numeric, ControllerTextEntryCanCancel(context));
        int columns = numeric ? 5 : 8;
        int rows = (keys.Count + columns - 1) / columns;
        // The panel is capped at 760 px wide and keeps a 12 px margin on each side of narrow
        // screens.
        float width = Math.Min(Screen.width - 24.0f, 760.0f);
        const float gap = 4.0f;
        // Key height shrinks to fit the screen but stays between 24 and 42. With a 600 px screen
        // and 3 rows, 450/3 = 150 clamps to 42, so the panel height is 78 + 3*(42+4) = 216.
        float keyHeight = Mathf.Clamp((Screen.height - 150.0f) / rows, 24.0f, 42.0f);
        float height = 78.0f + rows * (keyHeight + gap);
        // The panel is centred horizontally and sits 12 px above the bottom edge, but its top
        // never goes above y = 12 on short screens.
        var shell = new Rect((Screen.width - width) * 0.5f, Math.Max(12.0f, Screen.height - height - 12.0f), width, height);
        GUI.Box(shell, GUIContent.none);
        GUI.Label(new Rect(shell.x + 12, shell.y + 8, shell.width - 24, 22), ControllerTextEntryTitle(context));
        string value = ControllerTextEntryValue(context);
        // Long values keep only their last 47 characters after an ellipsis, so the label stays at
        // 48 characters plus the trailing underscore caret.
        if (value.Length > 48)
        {
            value = "…" + value[^47..];
        }
        GUI.Label(new Rect(shell.x + 12, shell.y + 30, shell.width - 24, 22), value + "_");
        float keyWidth = (shell.width - 24 - (columns - 1) * gap) / columns;
        for (int i = 0; i < keys.Count; i++)
        {
            int row = i / columns;
            int column = i % columns;
            var rect = new Rect(shell.x + 12 + column * (keyWidth + gap), shell.y + 56 + row * (keyHeight + gap), keyWidth, keyHeight);
            var previous = GUI.color;
            // Only the selected key is tinted. The previous GUI colour is restored right after, so
            // later keys and other GUI calls are not tinted too.
            if (i == controllerTextEntrySelection)
            {
                GUI.color = new Color(1.0f, 0.72f, 0.20f, 1.0f);
            }
            GUI.Box(rect, keys[i]);
            GUI.color = previous;
        }
    }

    /// <summary>
    /// Controller text entry claims only Confirm and Back, and only under the Controller profile,
    /// so keyboard or mouse profiles keep normal menu handling while text entry is open.
    /// </summary>
    public static bool ControllerTextEntryOwnsMenuIntent(
        bool textEntryActive,
        ArenaControlProfileV01 profile,
        ArenaInputIntentV01 intent)
        => textEntryActive && profile == ArenaControlProfileV01.Controller &&
           (intent == ArenaInputIntentV01.Confirm || intent == ArenaInputIntentV01.Back);

    /// <summary>
    /// True when any binding mapped to the intent in the current profile is allowed in the current
    /// context and went down this frame. It applies no arbitration and plays no audio.
    /// </summary>
    private bool RawIntentDown(ArenaInputIntentV01 intent)
    {
        return settings.Rebindings.Resolve(settings.ControlProfile)
            .Where(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key))
            .Any(value => BindingDown(value.Key));
    }

    private bool IntentDown(ArenaInputIntentV01 intent)
    {
        // The keyboard menu path applies in any menu context (launcher shown, world not running,
        // or a panel open) and only when the intent has a keyboard menu key.
        if ((LauncherVisible || ScreenState != ArenaGameStartScreenV01.WorldRunning ||
             activePanel.Length != 0) &&
            KeyboardMenuKeys.Any(key => KeyboardMenuKeyMatches(key, intent)))
        {
            // Suppresses the intent while a rebinding is being captured, during the post-rebinding
            // block frames, when this intent was already reported this frame, or when the vanilla
            // keyboard focus consumed or owns a pressed key.
            if (rebindingIntent.HasValue || Time.frameCount <= rebindingUiBlockedUntilFrame ||
                keyboardMenuIntentFrame == Time.frameCount ||
                vanilla?.KeyboardMenuFocus.ConsumedFrame == Time.frameCount ||
                vanilla is not null && KeyboardMenuKeys.Any(key =>
                    vanilla.KeyboardMenuFocus.OwnsKey(key) && Input.GetKeyDown(key)))
            {
                return false;
            }
            // Prefers the IMGUI KeyDown event. Calling Use marks it consumed, and the frame stamp
            // stops a second report of the same press within this frame.
            var current = Event.current;
            if (!KeyboardMenuTextEntryActive() && current is not null && current.type == EventType.KeyDown &&
                KeyboardMenuKeyMatches(current.keyCode, intent))
            {
                keyboardMenuIntentFrame = Time.frameCount;
                current.Use();
                ProjectOriginalMenuAudio(intent);
                return true;
            }
            // A keyboard menu key seen only through Input this frame is reported as false, so each
            // press is counted solely through the event path.
            if (KeyboardMenuKeys.Any(key =>
                    KeyboardMenuKeyMatches(key, intent) && Input.GetKeyDown(key)))
            {
                return false;
            }
        }
        // Text entry owns Confirm and Back while its context is open, and also in the frame whose
        // Confirm or Back stamp equals the current frame. This keeps the same press from also
        // being read as a menu intent.
        if (ControllerTextEntryOwnsMenuIntent(
                CurrentControllerTextEntryContext().Length != 0 ||
                intent == ArenaInputIntentV01.Confirm && controllerTextEntryConfirmFrame == Time.frameCount ||
                intent == ArenaInputIntentV01.Back && controllerTextEntryBackFrame == Time.frameCount,
                settings.ControlProfile,
                intent))
        {
            return false;
        }
        // While the virtual pointer is active, Confirm belongs to it, because
        // UpdateControllerVirtualPointer turns the press into a queued primary click.
        if (ControllerVirtualPointerOwnsMenuConfirm(
                vanilla?.VirtualPointerActive == true,
                intent))
        {
            return false;
        }
        // Fallback when no owner claimed the press: the raw bindings decide, and a true result may
        // play the confirm sound.
        bool down = RawIntentDown(intent);
        if (down)
        {
            ProjectOriginalMenuAudio(intent);
        }
        return down;
    }

    /// <summary>
    /// Plays UI_CONFIRM for Confirm only while the world is running with the launcher hidden. The
    /// frame stamp limits it to once per frame even when several IntentDown calls report Confirm.
    /// </summary>
    private void ProjectOriginalMenuAudio(ArenaInputIntentV01 intent)
    {
        if (intent == ArenaInputIntentV01.Confirm && !LauncherVisible &&
            ScreenState == ArenaGameStartScreenV01.WorldRunning && originalAudioConfirmFrame != Time.frameCount)
        {
            originalAudioConfirmFrame = Time.frameCount;
            PlaySemanticAudioEvent("UI_CONFIRM");
        }
    }

    /// <summary>
    /// Only consume keyboard/controller confirmation while the player is actually using
    /// the virtual mouse cursor. Otherwise a real mouse stays independent and focused
    /// keyboard/controller controls retain their existing confirm semantics.
    /// </summary>
    public static bool ControllerVirtualPointerOwnsMenuConfirm(
        bool virtualPointerActive,
        ArenaInputIntentV01 intent)
        => virtualPointerActive && intent == ArenaInputIntentV01.Confirm;

    /// <summary>
    /// Same context filtering as RawIntentDown, but true for as long as any applicable binding is
    /// held.
    /// </summary>
    private bool IntentHeld(ArenaInputIntentV01 intent)
    {
        return settings.Rebindings.Resolve(settings.ControlProfile)
            .Where(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key))
            .Any(value => BindingHeld(value.Key));
    }

    /// <summary>
    /// Adds up every applicable binding's axis value and does not clamp the total here, so two
    /// bindings each reporting 1 give 2. IntentStrength uses the maximum instead.
    /// </summary>
    private float IntentAxis(ArenaInputIntentV01 intent)
    {
        return settings.Rebindings.Resolve(settings.ControlProfile)
            .Where(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key))
            .Sum(value => BindingAxis(value.Key));
    }

    /// <summary>
    /// Checks only whether the named binding is mapped to the intent and allowed in the current
    /// context, matching the name case-insensitively. It does not read any input state.
    /// </summary>
    private bool IntentHasBinding(ArenaInputIntentV01 intent, string binding)
    {
        return settings.Rebindings.Resolve(settings.ControlProfile)
            .Any(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key) &&
                          value.Key.Equals(binding, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Aggregate all gameplay bindings for an intent without summing duplicates.</summary>
    private float IntentStrength(ArenaInputIntentV01 intent)
    {
        // DefaultIfEmpty makes an intent with no applicable binding return 0 instead of throwing
        // on Max. A held key (1) plus a stick at 0.6 gives 1, not 1.6.
        return settings.Rebindings.Resolve(settings.ControlProfile)
            .Where(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key))
            .Select(value => BindingStrength(value.Key))
            .DefaultIfEmpty(0.0f)
            .Max();
    }

    /// <summary>
    /// Decides whether a binding string counts in the current screen context. Most filters reject
    /// outright; only the suffix rules at the end depend on menu versus gameplay.
    /// </summary>
    private bool BindingAppliesToCurrentContext(string binding)
    {
        if (EnhancedQuickMenuInputEnabled())
        {
            // While the enhanced quick menu takes input, its keys are removed from every intent,
            // whether bound alone or as any part of a plus-joined chord.
            if (TryBindingKey(binding, out var exactKey) && EnhancedQuickMenuKey(exactKey))
            {
                return false;
            }
            if (binding.Contains('+') && binding.Split('+').Any(part =>
                    TryBindingKey(part, out var partKey) && EnhancedQuickMenuKey(partKey)))
            {
                return false;
            }
        }
        // In the INVENTORY and SPELLBOOK panels a binding that parses as the single key F is
        // ignored.
        if ((activePanel == "INVENTORY" || activePanel == "SPELLBOOK") &&
            TryBindingKey(binding, out var panelKey) && panelKey == KeyCode.F)
        {
            return false;
        }
        // Menu context uses the same test as the keyboard branch of IntentDown.
        bool menu = LauncherVisible || ScreenState != ArenaGameStartScreenV01.WorldRunning ||
            activePanel.Length != 0;

        // Bindings ending in .Gameplay apply only outside menus, those ending in .Menu apply only
        // inside menus, and any other binding applies everywhere.
        if (binding.EndsWith(".Gameplay", StringComparison.OrdinalIgnoreCase))
        {
            return !menu;
        }
        if (binding.EndsWith(".Menu", StringComparison.OrdinalIgnoreCase))
        {
            return menu;
        }
        return true;
    }

    /// <summary>
    /// Runs the controller-driven virtual cursor for the vanilla view and has nothing to drive
    /// without a vanilla instance.
    /// </summary>
    private void UpdateControllerVirtualPointer()
    {
        if (vanilla is null)
        {
            return;
        }
        // Enhanced mode uses the pointer in the world itself when the modern interaction cursor is
        // active under the Controller profile.
        bool enhanced = ModernInteractionCursorActive &&
                        settings.ControlProfile == ArenaControlProfileV01.Controller;
        // Because && binds tighter than ||, the pointer is disabled when neither menu nor enhanced
        // mode applies, or whenever text entry is open. The last position is pushed as inactive
        // and all initialisation flags are reset, so the next activation recentres the pointer.
        if (!ShouldEnableControllerVirtualPointer(settings.ControlProfile, LauncherVisible,
                ScreenState, activePanel) && !enhanced || CurrentControllerTextEntryContext().Length != 0)
        {
            vanilla.SetVirtualPointer(new Vector2Int(
                Mathf.RoundToInt(controllerVirtualPointer.x), Mathf.RoundToInt(controllerVirtualPointer.y)), false);
            controllerVirtualPointerInitialized = false;
            controllerVirtualPointerActive = false;
            controllerPhysicalPointerInitialized = false;
            return;
        }
        var physicalMouse = Input.mousePosition;
        // Mouse movement needs a previous sample, and counts only beyond a 0.1 px move (squared
        // 0.01). A left or right click, or a scroll, also counts as mouse use.
        bool physicalMouseMoved = controllerPhysicalPointerInitialized &&
            (physicalMouse - controllerPhysicalPointerLastPosition).sqrMagnitude > 0.01f;
        physicalMouseMoved |= Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) ||
                              Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f;
        controllerPhysicalPointerLastPosition = physicalMouse;
        controllerPhysicalPointerInitialized = true;
        if (!controllerVirtualPointerInitialized)
        {
            // The first activation places the pointer at 160,100, the centre of the 320x200 space,
            // or lower at 160,170 in enhanced mode.
            controllerVirtualPointer = enhanced ? new Vector2(160, 170) : new Vector2(160, 100);
            controllerVirtualPointerInitialized = true;
        }
        var lookAxes = ReadControllerLookAxes();
        var pointerDelta = new Vector2(lookAxes.x, -lookAxes.y);
        // Comparing the squared length to 0.04 means the stick must be deflected more than 0.2 to
        // move the pointer.
        bool analogMove = pointerDelta.sqrMagnitude >= 0.04f;
        bool digitalMove = BindingDown("DPadLeft") || BindingDown("DPadRight") ||
                           BindingDown("DPadUp") || BindingDown("DPadDown") ||
                           BindingDown("LeftStickLeft") || BindingDown("LeftStickRight") ||
                           BindingDown("LeftStickUp") || BindingDown("LeftStickDown");
        bool hasRebinding = rebindingIntent.HasValue;
        // Reads the gameplay or menu variant of the South and East buttons to match the mode. Both
        // are ignored while a rebinding is being captured.
        bool confirm = !hasRebinding && (enhanced ? BindingDown("South.Gameplay") : BindingDown("South.Menu"));
        bool back = !hasRebinding && (enhanced ? BindingDown("East.Gameplay") : BindingDown("East.Menu"));
        bool moveActivatesPointer = analogMove || digitalMove || confirm || back;
        // Any controller activity or mouse use drops the vanilla keyboard focus, so only one
        // control scheme drives the menu.
        if (moveActivatesPointer || physicalMouseMoved)
        {
            vanilla.KeyboardMenuFocus.CancelFocus();
        }
        // Records which device was used last: mouse use or a key press unrelated to the controller
        // marks it non-controller, and controller activity marks it controller.
        if (physicalMouseMoved || Input.anyKeyDown && !moveActivatesPointer)
        {
            lastTextEntryInputWasController = false;
        }
        else if (moveActivatesPointer)
        {
            lastTextEntryInputWasController = true;
        }
        // In enhanced mode the pointer stays active unless the physical mouse moved this frame.
        if (enhanced && !physicalMouseMoved)
        {
            controllerVirtualPointerActive = true;
        }

        if (analogMove)
        {
            // The speed is 135 units per second at full deflection and sensitivity 1, which is
            // about 2.25 units per frame at 60 fps. Unscaled time keeps the pointer moving when
            // the time scale is zero.
            controllerVirtualPointer += pointerDelta * 135.0f *
                settings.ControllerSensitivity * Time.unscaledDeltaTime;
            // Clamped to the 0..319 by 0..199 range of the 320x200 view.
            controllerVirtualPointer.x = Mathf.Clamp(controllerVirtualPointer.x, 0, 319);
            controllerVirtualPointer.y = Mathf.Clamp(controllerVirtualPointer.y, 0, 199);
            controllerVirtualPointerActive = true;
        }
        // Checked after the stick, so a physical mouse move always wins over the stick in the same
        // frame.
        if (physicalMouseMoved)
        {
            controllerVirtualPointerActive = false;
        }
        vanilla.SetVirtualPointer(new Vector2Int(
            Mathf.RoundToInt(controllerVirtualPointer.x), Mathf.RoundToInt(controllerVirtualPointer.y)),
            controllerVirtualPointerActive);
        // Confirm becomes a queued primary click only when the pointer is active. IntentDown
        // already withholds Confirm from menus in that state.
        if (confirm && controllerVirtualPointerActive)
        {
            vanilla.QueueVirtualPrimaryPress();
        }
    }

    /// <summary>
    /// Outside enhanced mode, the pointer is used only under the Controller profile in menu
    /// contexts: launcher shown, world not running, or a panel open.
    /// </summary>
    private static bool ShouldEnableControllerVirtualPointer(
        ArenaControlProfileV01 profile,
        bool launcherVisible,
        ArenaGameStartScreenV01 screenState,
        string panel)
        => profile == ArenaControlProfileV01.Controller && (launcherVisible ||
            screenState != ArenaGameStartScreenV01.WorldRunning || !string.IsNullOrEmpty(panel));

    /// <summary>
    /// Turns analog binding strength into a press edge once per frame, using a 0.5 threshold.
    /// Strengths of 0.3, 0.7 and 0.8 over three frames give the edges false, true, false.
    /// BindingDown only reads the stored edges, so this must run before analog bindings are tested
    /// in a frame.
    /// </summary>
    private void RefreshAnalogBindingEdges()
    {
        if (analogBindingSampleFrame == Time.frameCount)
        {
            return;
        }
        analogBindingSampleFrame = Time.frameCount;
        foreach (var binding in AnalogControllerBindings)
        {
            bool down = TryAnalogBindingStrength(binding, out float strength) && strength >= 0.5f;
            bool previous = analogBindingPrevious.GetValueOrDefault(binding);
            analogBindingDown[binding] = down && !previous;
            analogBindingPrevious[binding] = down;
        }
    }

    /// <summary>
    /// Checks run in order: mouse wheel, numbered mouse buttons, chords, analog bindings, Alt, then
    /// a plain key.
    /// </summary>
    private bool BindingDown(string binding)
    {
        if (binding.Equals("MouseWheelUp", StringComparison.OrdinalIgnoreCase))
        {
            return Input.mouseScrollDelta.y > 0.0f;
        }
        if (binding.Equals("MouseWheelDown", StringComparison.OrdinalIgnoreCase))
        {
            return Input.mouseScrollDelta.y < 0.0f;
        }
        // A name such as Mouse1 maps to mouse button 1. The wheel names are handled above because
        // their suffix does not parse as a number.
        if (binding.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(binding.AsSpan()[5..], out var buttonIndex))
        {
            return Input.GetMouseButtonDown(buttonIndex);
        }
        var parts = binding.Split('+');
        if (parts.Length > 1)
        {
            // A chord fires when every part is held and at least one part went down this frame, so
            // Shift+F fires on pressing F with Shift held, or Shift with F held.
            return parts.All(BindingHeld) && parts.Any(BindingDown);
        }
        if (TryAnalogBindingStrength(binding, out _))
        {
            return analogBindingDown.GetValueOrDefault(binding);
        }
        // "Alt" accepts either Alt key going down.
        if (binding.Equals("Alt", StringComparison.OrdinalIgnoreCase))
        {
            return Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt);
        }
        return TryBindingKey(binding, out var key) && Input.GetKeyDown(key);
    }

    /// <summary>
    /// Level-triggered twin of BindingDown: chords need every part held, and analog bindings count
    /// as held at a strength of 0.5 or more.
    /// </summary>
    private static bool BindingHeld(string binding)
    {
        var parts = binding.Split('+');
        if (parts.Length > 1)
        {
            return parts.All(BindingHeld);
        }
        if (TryAnalogBindingStrength(binding, out float strength))
        {
            return strength >= 0.5f;
        }
        if (binding.Equals("Alt", StringComparison.OrdinalIgnoreCase))
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }
        if (binding.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(binding.AsSpan()[5..], out var buttonIndex))
        {
            return Input.GetMouseButton(buttonIndex);
        }
        return TryBindingKey(binding, out var key) && Input.GetKey(key);
    }

    /// <summary>Gameplay-held strength: a digital key is one, an analog binding keeps its own strength.</summary>
    private static float BindingStrength(string binding)
    {
        // A chord is only as strong as its weakest part, so a held Shift (1) with a trigger at 0.4
        // gives 0.4.
        var parts = binding.Split('+');
        if (parts.Length > 1)
        {
            return parts.Select(BindingStrength).DefaultIfEmpty(0.0f).Min();
        }
        if (TryAnalogBindingStrength(binding, out float strength))
        {
            return strength;
        }
        return BindingHeld(binding) ? 1.0f : 0.0f;
    }

    /// <summary>
    /// The result is cached per frame in static fields. Linux and macOS are chosen by platform
    /// alone. Elsewhere, joystick names are matched case-insensitively by substring, the first
    /// recognised name wins, and the fallback is WindowsXInput even when no controller is
    /// connected.
    /// </summary>
    private static ControllerHardwareKind DetectControllerHardwareKind()
    {
        if (cachedControllerHardwareFrame == Time.frameCount)
        {
            return cachedControllerHardware;
        }
        cachedControllerHardwareFrame = Time.frameCount;
        if (Application.platform == RuntimePlatform.LinuxPlayer ||
            Application.platform == RuntimePlatform.LinuxEditor)
        {
            cachedControllerHardware = ControllerHardwareKind.LinuxStandard;
            return cachedControllerHardware;
        }
        if (Application.platform == RuntimePlatform.OSXPlayer ||
            Application.platform == RuntimePlatform.OSXEditor)
        {
            cachedControllerHardware = ControllerHardwareKind.MacStandard;
            return cachedControllerHardware;
        }
        var names = Input.GetJoystickNames();
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            string normalized = name.ToUpperInvariant();
            if (normalized.Contains("WIRELESS CONTROLLER", StringComparison.Ordinal) ||
                normalized.Contains("DUALSENSE", StringComparison.Ordinal) ||
                normalized.Contains("DUALSHOCK", StringComparison.Ordinal) ||
                normalized.Contains("PLAYSTATION", StringComparison.Ordinal) ||
                normalized.Contains("SONY", StringComparison.Ordinal))
            {
                cachedControllerHardware = ControllerHardwareKind.WindowsPlayStation;
                return cachedControllerHardware;
            }
            if (normalized.Contains("XBOX", StringComparison.Ordinal) ||
                normalized.Contains("XINPUT", StringComparison.Ordinal) ||
                normalized.Contains("GPD", StringComparison.Ordinal))
            {
                cachedControllerHardware = ControllerHardwareKind.WindowsXInput;
                return cachedControllerHardware;
            }
        }
        cachedControllerHardware = ControllerHardwareKind.WindowsXInput;
        return cachedControllerHardware;
    }

    /// <summary>
    /// Input.GetAxisRaw throws ArgumentException for an axis name missing from the Input Manager.
    /// Such axes read as 0 here instead.
    /// </summary>
    private static float SafeAxisRaw(string axisName)
    {
        try
        {
            return Input.GetAxisRaw(axisName);
        }
        catch (ArgumentException)
        {
            return 0.0f;
        }
    }

    /// <summary>
    /// Right-stick axes per hardware kind, with Y negated on the PlayStation, Mac and Linux paths.
    /// The default path reads the configured axis names directly with no negation.
    /// </summary>
    private static Vector2 ReadControllerLookAxes()
    {
        switch (DetectControllerHardwareKind())
        {
            case ControllerHardwareKind.WindowsPlayStation:
                return new Vector2(SafeAxisRaw("Arena Joy Axis 3"), -SafeAxisRaw("Arena Joy Axis 6"));
            case ControllerHardwareKind.MacStandard:
                // macOS classifies DualSense as Player Generic with a descriptor-offset
                // standard range: axes 3/4 are right X/Y and 5/6 are L2/R2.
                return new Vector2(SafeAxisRaw("Arena Joy Axis 3"), -SafeAxisRaw("Arena Joy Axis 4"));
            case ControllerHardwareKind.LinuxStandard:
                // Linux layout: right stick X/Y are axes 4/5.
                return new Vector2(SafeAxisRaw("Arena Joy Axis 4"), -SafeAxisRaw("Arena Joy Axis 5"));
            default:
                return new Vector2(Input.GetAxisRaw(ControllerLookHorizontalAxis),
                                    Input.GetAxisRaw(ControllerLookVerticalAxis));
        }
    }

    /// <summary>
    /// Returns left and right trigger pressure in 0..1. (raw+1)*0.5 maps -1, 0 and 1 to 0, 0.5 and
    /// 1. The two touch latches are shared by all three explicit branches and are never cleared
    /// here.
    /// </summary>
    private static (float Left, float Right) ReadControllerTriggers()
    {
        var hardware = DetectControllerHardwareKind();
        // Triggers rest at -1; until an axis has moved it counts as untouched, so a
        // resting trigger reports zero instead of half pressure.
        const float deadzone = 0.01f;
        switch (hardware)
        {
            case ControllerHardwareKind.WindowsPlayStation:
                float windowsLeftRaw = SafeAxisRaw("Arena Joy Axis 4");
                float windowsRightRaw = SafeAxisRaw("Arena Joy Axis 5");
                // A raw value of exactly 0 leaves the latch unset, so the trigger reads 0 rather
                // than 0.5 until the axis first moves.
                if (Mathf.Abs(windowsLeftRaw) > deadzone)
                {
                    linuxLeftTriggerTouched = true;
                }
                if (Mathf.Abs(windowsRightRaw) > deadzone)
                {
                    linuxRightTriggerTouched = true;
                }
                float left = linuxLeftTriggerTouched
                    ? Mathf.Clamp01((windowsLeftRaw + 1.0f) * 0.5f)
                    : 0.0f;
                float right = linuxRightTriggerTouched
                    ? Mathf.Clamp01((windowsRightRaw + 1.0f) * 0.5f)
                    : 0.0f;
                return (left, right);
            case ControllerHardwareKind.LinuxStandard:
                float linuxLeftRaw = SafeAxisRaw("Arena Joy Axis 3");
                float linuxRightRaw = SafeAxisRaw("Arena Joy Axis 6");
                if (Mathf.Abs(linuxLeftRaw) > deadzone)
                {
                    linuxLeftTriggerTouched = true;
                }
                if (Mathf.Abs(linuxRightRaw) > deadzone)
                {
                    linuxRightTriggerTouched = true;
                }
                float linuxLeft = linuxLeftTriggerTouched
                    ? Mathf.Clamp01((linuxLeftRaw + 1.0f) * 0.5f)
                    : 0.0f;
                float linuxRight = linuxRightTriggerTouched
                    ? Mathf.Clamp01((linuxRightRaw + 1.0f) * 0.5f)
                    : 0.0f;
                return (linuxLeft, linuxRight);
            case ControllerHardwareKind.MacStandard:
                // Left L2 is standard axis 5 and Right R2 is standard axis 6.
                // Both also start at -1 and must be latched.
                float macLeftRaw = SafeAxisRaw("Arena Joy Axis 5");
                float macRightRaw = SafeAxisRaw("Arena Joy Axis 6");
                if (Mathf.Abs(macLeftRaw) > deadzone)
                {
                    linuxLeftTriggerTouched = true;
                }
                if (Mathf.Abs(macRightRaw) > deadzone)
                {
                    linuxRightTriggerTouched = true;
                }
                float macLeft = linuxLeftTriggerTouched ? Mathf.Clamp01((macLeftRaw + 1.0f) * 0.5f) : 0.0f;
                float macRight = linuxRightTriggerTouched ? Mathf.Clamp01((macRightRaw + 1.0f) * 0.5f) : 0.0f;
                return (macLeft, macRight);
            default:
                // The default path splits one signed trigger axis, positive to left and negative
                // to right, and combines it with axes 9 and 10, taking the larger value for each
                // side.
                float signedTrigger = Input.GetAxisRaw(ControllerTriggerAxis);
                float windows9 = Mathf.Clamp01(SafeAxisRaw("Arena Joy Axis 9"));
                float windows10 = Mathf.Clamp01(SafeAxisRaw("Arena Joy Axis 10"));
                return (Mathf.Max(windows9, Mathf.Max(0.0f, signedTrigger)),
                        Mathf.Max(windows10, Mathf.Max(0.0f, -signedTrigger)));
        }
    }

    /// <summary>
    /// D-pad axes per hardware kind: Linux negates vertical, while the PlayStation and Mac paths
    /// pass both axes through unchanged. The default path reads the configured axis names.
    /// </summary>
    private static Vector2 ReadControllerDPadAxes()
    {
        switch (DetectControllerHardwareKind())
        {
            case ControllerHardwareKind.WindowsPlayStation:
                return new Vector2(SafeAxisRaw("Arena Joy Axis 7"), SafeAxisRaw("Arena Joy Axis 8"));
            case ControllerHardwareKind.LinuxStandard:
                return new Vector2(SafeAxisRaw("Arena Joy Axis 7"), -SafeAxisRaw("Arena Joy Axis 8"));
            case ControllerHardwareKind.MacStandard:
                // macOS preserves the raw HID hat orientation: Down reports
                // standard Axis8 = +1, Right Axis7 = +1.
                return new Vector2(SafeAxisRaw("Arena Joy Axis 7"), SafeAxisRaw("Arena Joy Axis 8"));
            default:
                return new Vector2(Input.GetAxisRaw(ControllerDPadHorizontalAxis),
                                    Input.GetAxisRaw(ControllerDPadVerticalAxis));
        }
    }
}
