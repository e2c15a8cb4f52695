/*
 * Runs an on-screen controller keyboard for the shell's text prompts, and also builds the labels
 * and rebindable action lists for the control launcher. Each frame, HandleControllerTextEntryInput
 * asks ControllerTextEntryCandidateContext which prompt is open and gets back a context string
 * such as "NAME" or "COUNTER_OFFER". That string then selects the value getter, maximum length,
 * numeric flag, title, setter, and the submit and cancel handlers. Each key press goes through
 * ArenaControllerTextEntryRuntimeV01.ApplyKey, and its result decides whether the text is stored,
 * submitted or cancelled. Across frames the code keeps the current context, whether a controller
 * started it, the selected key, and frame stamps that limit input to one action per frame.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour
    , IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Some intents get a fixed label and the rest fall back to the enum name. The result is then
    /// upper-cased, with a space inserted before each capital that follows a lowercase letter.
    /// </summary>
    public static string LauncherActionDisplayName(ArenaInputIntentV01 intent)
    {
        // The fixed labels are already upper-case, so the spacing rule in the return leaves them
        // unchanged. CenterView, PreviousItem, NextItem and UseItem show labels that differ from
        // their enum names.
        var title = intent switch
        {
            ArenaInputIntentV01.PrimaryAction => "ATTACK / THRUST",
            ArenaInputIntentV01.AttackLeftRight => "ATTACK LEFT-RIGHT",
            ArenaInputIntentV01.AttackRightLeft => "ATTACK RIGHT-LEFT",
            ArenaInputIntentV01.AttackHighLow => "ATTACK HIGH-LOW",
            ArenaInputIntentV01.AttackLowHigh => "ATTACK LOW-HIGH",
            ArenaInputIntentV01.CenterView => "MAXIMUM SPEED",
            ArenaInputIntentV01.PreviousItem => "SPEED UP",
            ArenaInputIntentV01.NextItem => "SPEED DOWN",
            ArenaInputIntentV01.UseItem => "STEAL MODE",
            ArenaInputIntentV01.Crosshair => "INTERACTION CURSOR",
            ArenaInputIntentV01.Character => "CHARACTER SHEET",
            ArenaInputIntentV01.Ready => "READY / SHEATH",
            _ => intent.ToString()
        };
        // Worked example: MoveForward has no fixed label, so title is "MoveForward". The 'F'
        // follows a lowercase 'e', so it gets a leading space, giving "MOVE FORWARD".
        return string.Concat(title.Select((letter, index) => index > 0 && char.IsUpper(letter) &&
            char.IsLower(title[index - 1]) ? $" {char.ToUpperInvariant(letter)}" :
            char.ToUpperInvariant(letter).ToString()));
    }
    /// <summary>
    /// Every profile other than Gamepad gets the same 38 actions, and only Keyboard adds Crosshair
    /// at the end, for 39. Gamepad gets its own 27-action list, which includes Wait but has no
    /// strafing, QuickLoad or Options. The order of the array is the order returned.
    /// </summary>
    private static ArenaInputIntentV01[] RebindableActions(
        ArenaControlProfileV01 profile) => profile != ArenaControlProfileV01.Gamepad
        ? new[]
        {
            ArenaInputIntentV01.MoveForward, ArenaInputIntentV01.MoveBackward,
            ArenaInputIntentV01.TurnLeft, ArenaInputIntentV01.TurnRight,
            ArenaInputIntentV01.StrafeLeft, ArenaInputIntentV01.StrafeRight,
            ArenaInputIntentV01.MoveForwardModifier, ArenaInputIntentV01.QuickLoad,
            ArenaInputIntentV01.QuickSave, ArenaInputIntentV01.Recast,
            ArenaInputIntentV01.TrapPickLock, ArenaInputIntentV01.PrimaryAction,
            ArenaInputIntentV01.AttackLeftRight, ArenaInputIntentV01.AttackRightLeft,
            ArenaInputIntentV01.AttackHighLow, ArenaInputIntentV01.AttackLowHigh,
            ArenaInputIntentV01.Ready, ArenaInputIntentV01.Automap,
            ArenaInputIntentV01.SpellIcon, ArenaInputIntentV01.Character,
            ArenaInputIntentV01.UseMagicItem, ArenaInputIntentV01.Pause,
            ArenaInputIntentV01.AdventurerInformation, ArenaInputIntentV01.ToggleWeapons,
            ArenaInputIntentV01.Journal, ArenaInputIntentV01.Inventory,
            ArenaInputIntentV01.Statistics, ArenaInputIntentV01.CastFavorite,
            ArenaInputIntentV01.Rest, ArenaInputIntentV01.WorldMap,
            ArenaInputIntentV01.UseItem, ArenaInputIntentV01.PreviousItem,
            ArenaInputIntentV01.NextItem, ArenaInputIntentV01.CenterView,
            ArenaInputIntentV01.Options, ArenaInputIntentV01.Confirm,
            ArenaInputIntentV01.Cancel, ArenaInputIntentV01.Interact
        }.Concat(profile == ArenaControlProfileV01.Keyboard
            ? new[] { ArenaInputIntentV01.Crosshair }
            : Array.Empty<ArenaInputIntentV01>()).ToArray()
        : new[]
        {
            ArenaInputIntentV01.MoveForward, ArenaInputIntentV01.MoveBackward,
            ArenaInputIntentV01.TurnLeft, ArenaInputIntentV01.TurnRight,
            ArenaInputIntentV01.Wait, ArenaInputIntentV01.QuickSave,
            ArenaInputIntentV01.Recast, ArenaInputIntentV01.TrapPickLock,
            ArenaInputIntentV01.PrimaryAction, ArenaInputIntentV01.AttackLeftRight,
            ArenaInputIntentV01.AttackRightLeft, ArenaInputIntentV01.AttackHighLow,
            ArenaInputIntentV01.AttackLowHigh, ArenaInputIntentV01.Ready,
            ArenaInputIntentV01.Automap, ArenaInputIntentV01.SpellIcon,
            ArenaInputIntentV01.Character, ArenaInputIntentV01.UseMagicItem,
            ArenaInputIntentV01.Pause, ArenaInputIntentV01.ToggleWeapons,
            ArenaInputIntentV01.Journal, ArenaInputIntentV01.Inventory,
            ArenaInputIntentV01.UseItem, ArenaInputIntentV01.Crosshair,
            ArenaInputIntentV01.Confirm, ArenaInputIntentV01.Cancel,
            ArenaInputIntentV01.Interact
        };
    /// <summary>
    /// This recomputes the candidate context instead of reading the cached
    /// controllerTextEntryContext. A prompt opened by keyboard therefore reports an empty context
    /// here.
    /// </summary>
    private string CurrentControllerTextEntryContext() => controllerTextEntryInitiatedByController
        ? ControllerTextEntryCandidateContext()
        : "";

    private string ControllerTextEntryCandidateContext()
    {
        // Controller text entry exists only under the Gamepad profile and only once vanilla data
        // is loaded. The checks below run in order and the first match wins.
        if (settings.ControlProfile != ArenaControlProfileV01.Gamepad || vanilla == null)
            return "";

        // Name entry waits until the classic dialog is not closing and no input is waiting for
        // release. With pixelation on, it also waits until 0.65 seconds have passed since the
        // state was entered.
        if (ScreenState == ArenaGameStartScreenV01.EnterThyName && draft is not null &&
            !classicDialogClosing && (!settings.PixelationEnabled ||
            Time.realtimeSinceStartup - stateEntered >= 0.65F) && !classicInput.WaitingForRelease)
            return "NAME";
        // The riddle keyboard appears only on the last dialogue page of the riddle text and only
        // while no response is being shown.
        if (activePanel == "RIDDLE" && activeDescriptiveRiddle is not null &&
            descriptiveRiddleResponse.Length == 0 && sourceDialoguePage >=
            vanilla.SourceDialoguePages(activeDescriptiveRiddle.Text).Count - 1)
            return "RIDDLE";
        if (activePanel == "SERVICE" && pendingInnDurationEntry is not null)
            return "INN_DURATION";
        // The counter offer is typed only while the accept-or-counter choice menu is closed.
        if (activePanel == "SERVICE" && activeServiceNegotiation is not null &&
            !activeServiceNegotiationChoiceOpen)
            return "COUNTER_OFFER";
        if (activePanel == "SPELLMAKER" && spellmakerNameEntryActive &&
            activeSpellmakerDraft is not null)
            return "SPELL_NAME";
        if (activePanel == "AUTOMAP" && automapAnnotationEntryActive)
            return "AUTOMAP_NOTE";
        if (activePanel == "WORLDMAP" && game?.Universal.WorldMap.State ==
            ArenaWorldMapStateV01.Search) return "WORLD_SEARCH";
        if (activePanel == "REST" && restDurationEntryActive)
            return "REST_DURATION";
        // Save deletion counts either in the SAVELOAD panel or on the main menu's load list, but
        // not while the DOS import menu is visible.
        if (deleteSavePending && (activePanel == "SAVELOAD" ||
            (ScreenState == ArenaGameStartScreenV01.MainMenu && mainMenuLoadVisible &&
            !dosImportMenuVisible)))
            return "SAVE_DELETE";
        return "";
    }

    /// <summary>
    /// Unknown contexts read as an empty string. NAME and SPELL_NAME also read as empty when their
    /// draft is null.
    /// </summary>
    private string ControllerTextEntryValue(string context) => context switch
    {
        "NAME" => draft?.Choice.Name ?? "",
        "RIDDLE" => descriptiveRiddleAnswer,
        "INN_DURATION" => pendingInnDurationText,
        "COUNTER_OFFER" => activeServiceNegotiationOffer,
        "SPELL_NAME" => activeSpellmakerDraft?.Name ?? "",
        "AUTOMAP_NOTE" => automapAnnotationEntry,
        "WORLD_SEARCH" => game?.Universal.WorldMap.SearchText ?? "",
        "REST_DURATION" => restDurationEntry,
        "SAVE_DELETE" => deleteSaveConfirmation,
        _ => ""
    };

    /// <summary>
    /// Unknown contexts get 0. The limits go to ApplyKey, for example 2 digits for inn and rest
    /// durations.
    /// </summary>
    private static int ControllerTextEntryMaximumLength(string context) => context switch
    {
        "NAME" => 25,
        "RIDDLE" => 80,
        "INN_DURATION" => 2,
        "COUNTER_OFFER" => 5,
        "SPELL_NAME" => 31,
        "AUTOMAP_NOTE" => 40,
        "WORLD_SEARCH" => 40,
        "REST_DURATION" => 2,
        "SAVE_DELETE" => 6,
        _ => 0
    };

    /// <summary>
    /// Numeric contexts also switch the keyboard layout to 5 columns instead of 8.
    /// </summary>
    private static bool ControllerTextEntryIsNumeric(string context) => context is
        "INN_DURATION" or "COUNTER_OFFER" or "REST_DURATION";

    /// <summary>
    /// NAME cannot be cancelled, so Cancel on an empty name does nothing.
    /// </summary>
    private static bool ControllerTextEntryCanCancel(string context) => context != "NAME";

    private static string ControllerTextEntryTitle(string context) => context switch
    {
        "NAME" => "ENTER THY NAME",
        "RIDDLE" => "ANSWER THE RIDDLE",
        "INN_DURATION" => "ROOM DURATION IN DAYS",
        "COUNTER_OFFER" => "ENTER COUNTER OFFER",
        "SPELL_NAME" => "NAME THY SPELL",
        "AUTOMAP_NOTE" => "ENTER MAP NOTE",
        "WORLD_SEARCH" => "SEARCH LOCATIONS",
        "REST_DURATION" => "REST HOURS",
        "SAVE_DELETE" => "TYPE DELETE TO DELETE SAVE",
        _ => "TEXT ENTRY"
    };

    private void SetControllerTextEntryValue(string context, string value)
    {
        switch (context)
        {
            case "NAME":
                if (draft is not null) draft.Choice.Name = value;
                break;
            case "RIDDLE": descriptiveRiddleAnswer = value; break;
            case "INN_DURATION": pendingInnDurationText = value; break;
            case "COUNTER_OFFER":
                // Leading zeros are stripped only when there is more than one character. "007"
                // becomes "7", "00" strips to empty and is stored as "0", and a lone "0" stays
                // "0".
                var normalized = value.Length > 1 ? value.TrimStart('0') : value;
                activeServiceNegotiationOffer = value.Length > 1 && normalized.Length == 0
                    ? "0" : normalized;
                break;
            case "SPELL_NAME":
                if (activeSpellmakerDraft is not null) activeSpellmakerDraft.Name = value;
                break;
            case "AUTOMAP_NOTE": automapAnnotationEntry = value; break;
            case "WORLD_SEARCH":
                if (game is not null)
                {
                    game.Universal.WorldMap.SearchText = value;
                    // The result index goes back to the first entry whenever the search text
                    // changes.
                    game.Universal.WorldMap.SearchResultIndex = 0;
                }

                break;
            case "REST_DURATION": restDurationEntry = value; break;
            case "SAVE_DELETE":
                // The text is stored in lowercase, and any earlier rejection flag is cleared as
                // soon as the text is edited.
                deleteSaveConfirmation = value.ToLowerInvariant();
                deleteSaveRejected = false;
                break;
        }
    }

    private void HandleControllerTextEntryInput()
    {
        // This is called every frame. It works out the prompt anew each time, so closing a prompt
        // elsewhere ends controller entry on the next frame.
        var context = ControllerTextEntryCandidateContext();
        // With no prompt open, all controller-entry state is reset so the next prompt starts
        // fresh.
        if (context.Length == 0)
        {
            controllerTextEntryContext = "";
            controllerTextEntryInitiatedByController = false;
            controllerTextEntrySelection = 0;
            return;
        }
        // On a change of prompt, the controller owns the entry only if the last text input came
        // from a controller, or always for SAVE_DELETE. Selection restarts on the first key.
        if (!string.Equals(controllerTextEntryContext, context, StringComparison.Ordinal))
        {
            controllerTextEntryContext = context;
            controllerTextEntryInitiatedByController = lastTextEntryInputWasController ||
                context == "SAVE_DELETE";
            controllerTextEntrySelection = 0;
        }
        // Keyboard-owned prompts are left alone here. The frame stamp stops a second call in the
        // same frame from acting twice.
        if (!controllerTextEntryInitiatedByController || controllerTextEntryInputFrame == Time.frameCount)
            return;

        controllerTextEntryInputFrame = Time.frameCount;
        var numeric = ControllerTextEntryIsNumeric(context);
        var keys = ArenaControllerTextEntryRuntimeV01.Keys(
            numeric, ControllerTextEntryCanCancel(context));
        // The column count must match the key layout so that MoveSelection wraps rows correctly.
        var columns = numeric ? 5 : 8;
        // Left takes priority over right, and up over down, when both are held. Each axis yields
        // -1, 1 or 0.
        var horizontal = BindingDown("DPadLeft") || BindingDown("LeftStickLeft") ? -1 :
            BindingDown("DPadRight") || BindingDown("LeftStickRight") ? 1 : 0;
        var vertical = BindingDown("DPadUp") || BindingDown("LeftStickUp") ? -1 :
            BindingDown("DPadDown") || BindingDown("LeftStickDown") ? 1 : 0;
        // A move uses up the frame, so Confirm or Cancel pressed in the same frame is ignored.
        if (horizontal != 0 || vertical != 0)
        {
            controllerTextEntrySelection = ArenaControllerTextEntryRuntimeV01.MoveSelection(
                controllerTextEntrySelection, horizontal, vertical, keys.Count, columns);
            return;
        }

        // Cancel first acts as backspace. Only when the value is already empty does it cancel the
        // prompt, and never for NAME.
        if (RawIntentDown(ArenaInputIntentV01.Cancel))
        {
            controllerTextEntryBackFrame = Time.frameCount;
            if (ControllerTextEntryValue(context).Length > 0)
                ApplyControllerTextEntryKey(context, "BACK");
            else if (ControllerTextEntryCanCancel(context)) CancelControllerTextEntry(context);
            return;
        }
        if (!RawIntentDown(ArenaInputIntentV01.Confirm)) return;
        controllerTextEntryConfirmFrame = Time.frameCount;
        // The selection is clamped to a valid index of the current key list before the key is
        // applied.
        ApplyControllerTextEntryKey(context,
            keys[Math.Clamp(controllerTextEntrySelection, 0, keys.Count - 1)]);
    }

    /// <summary>
    /// ApplyKey returns the action along with the edited text. Only a Changed action writes that
    /// text back through the setter.
    /// </summary>
    private void ApplyControllerTextEntryKey(string context, string key)
    {
        // For NAME, only name characters (letters and space) go in.
        var action = ArenaControllerTextEntryRuntimeV01.ApplyKey(
            ControllerTextEntryValue(context), key, ControllerTextEntryMaximumLength(context),
            ControllerTextEntryIsNumeric(context), lettersAndSpaceOnly: context == "NAME",
            out var text);
        // Any other action value leaves the state unchanged.
        switch (action)
        {
            case ArenaControllerTextEntryActionV01.Changed:
                SetControllerTextEntryValue(context, text);
                break;
            case ArenaControllerTextEntryActionV01.Submit: SubmitControllerTextEntry(context); break;
            case ArenaControllerTextEntryActionV01.Cancel: CancelControllerTextEntry(context); break;
        }
    }

    private void SubmitControllerTextEntry(string context)
    {
        switch (context)
        {
            case "NAME":
                var message = "";
                // A valid name moves on to gender selection. Otherwise the validator's message, or
                // a notice that no draft exists, goes to Status and the prompt stays open.
                if (draft is not null && ArenaCharacterCreationRuntimeV01.ValidateName(
                        draft.Choice.Name, out message))
                    SetClassicState(ArenaGameStartScreenV01.Gender, "GENDER SELECTION");
                else Status = draft is null ? "NAME ENTRY UNAVAILABLE" : message;
                break;
            case "RIDDLE": CommitSourceRiddleAnswer(); break;
            case "INN_DURATION":
                // The pending entry and text are captured and cleared before parsing. Because the
                // candidate context depends on pendingInnDurationEntry, the prompt closes whether
                // or not the parse succeeds.
                var entry = pendingInnDurationEntry;
                var duration = pendingInnDurationText;
                pendingInnDurationEntry = null;
                pendingInnDurationText = "";
                if (entry is not null &&
                    ArenaTownServiceAuthorityV01.TryParseInnDurationDays(
                        duration, out var days))
                {
                    entry.DurationDays = days;
                    entry.InnDurationSelected = true;
                    entry.Price = PlayableController.QuoteActiveInnRoom(
                        entry.RoomIndex, days);
                    // The label adds the day count with a plural suffix, for example " - 1 DAY" or
                    // " - 3 DAYS".
                    entry.Label = ArenaSourceServiceMenuAuthorityV01.InnRoomNames[
                            entry.RoomIndex] + $" - {days} DAY{(days == 1 ? "" : "S")}";
                    BeginSourceServiceNegotiation(entry);
                }

                break;
            case "COUNTER_OFFER": SubmitControllerServiceCounterOffer(); break;
            case "SPELL_NAME":
                if (activeSpellmakerDraft is not null)
                {
                    // A blank or whitespace-only name leaves the entry open with a status message.
                    // An accepted name is trimmed.
                    if (string.IsNullOrWhiteSpace(activeSpellmakerDraft.Name))
                        spellmakerStatus = "You must name this spell!\r";
                    else
                    {
                        activeSpellmakerDraft.Name =
                            activeSpellmakerDraft.Name.Trim();
                        spellmakerNameEntryActive = false;
                        spellmakerStatus = "NAME ACCEPTED";
                    }
                }
                break;
            case "AUTOMAP_NOTE": CommitAutomapAnnotation(); break;
            case "WORLD_SEARCH": SubmitControllerWorldMapSearch(); break;
            case "REST_DURATION":
                // A valid entry sets the rest hours, closes the entry and runs the rest. An
                // invalid one only clears the text, so the prompt stays open for another try.
                if (ArenaRestDurationSequenceV01.TryParseSourceEntry(
                    restDurationEntry, out var hours))
                {
                    restHours = hours;
                    selectedRestOption = 0;
                    restDurationEntryActive = false;
                    restDurationEntry = "";
                    ExecuteSourceRest();
                }
                else restDurationEntry = "";
                break;
            case "SAVE_DELETE": CommitDeleteSave(); break;
        }
    }

    private void SubmitControllerServiceCounterOffer()
    {
        var negotiation = activeServiceNegotiation;
        // Nothing happens when no negotiation is active or the service action cannot be consumed.
        if (negotiation is null || !TryConsumeSourceServiceAction()) return;
        // A value outside the ushort range fails to parse, for example "70000" within the 5-digit
        // limit, and the range hint is shown instead.
        if (!ushort.TryParse(activeServiceNegotiationOffer, out var offeredGold))
        {
            selectedItemInformation = "Enter an offer from 0 to 65535.";
            return;
        }
        try
        {
            var outcome = PlayableController.SubmitActiveServiceNegotiation(
                negotiation.NegotiationId, offeredGold);
            // A countered offer shows the new price and attempts left, clears the typed offer, and
            // reopens the choice menu on its first option.
            if (outcome.Disposition == ArenaNegotiationDisposition.Countered)
            {
                selectedItemInformation =
                    $"Offer: {outcome.DisplayedPrice} gold.\nOffers remaining: {outcome.RemainingAttempts}.";
                activeServiceNegotiationOffer = "";
                activeServiceNegotiationChoiceOpen = true;
                activeServiceNegotiationChoice = 0;
            }
            else if (outcome.Disposition == ArenaNegotiationDisposition.Accepted)
            {
                // The entry and id are read before the reset, so the values passed on are those of
                // this negotiation.
                var entry = activeServiceNegotiationEntry;
                var negotiationId = negotiation.NegotiationId;
                ResetSourceServiceNegotiation();
                ExecuteSourceServiceEntry(entry, negotiationId,
                    outcome.TransactionPrice);
            }
            else
            {
                selectedItemInformation = "Your offer was refused.";
                ResetSourceServiceNegotiation();
            }
        }
        catch (InvalidOperationException exception)
        {
            // When the submission fails, the negotiation is abandoned on the controller, the
            // failure is shown and the local negotiation state is reset.
            PlayableController?.AbandonActiveServiceNegotiation(
                negotiation.NegotiationId);
            ShowSourceServiceFailure(exception);
            ResetSourceServiceNegotiation();
        }
    }

    private void SubmitControllerWorldMapSearch()
    {
        if (game is null) return;
        var map = game.Universal.WorldMap;
        // If no province matches the selected id, the search gives no results.
        var province = travelLocations.Provinces.SingleOrDefault(
            value => value.ProvinceId == map.SelectedProvinceId);
        var results = province is null
            ? Array.Empty<ArenaWorldLocationDefinitionV02>()
            : travelLocations.Search(province.ProvinceId, map.SearchText,
                map.RevealedLocationIds);
        // Button focus is cleared only when a result was actually selected.
        if (SelectWorldMapSearchResult(map, results))
            selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
    }

    private void CancelControllerTextEntry(string context)
    {
        switch (context)
        {
            case "RIDDLE": ResetDescriptiveRiddle(); CloseSourcePanel(); break;
            case "INN_DURATION": pendingInnDurationEntry = null;
                pendingInnDurationText = ""; break;
            case "COUNTER_OFFER":
                // Cancelling a counter offer returns to the choice menu with its second option
                // selected.
                activeServiceNegotiationChoiceOpen = true;
                activeServiceNegotiationChoice = 1;
                activeServiceNegotiationOffer = "";
                break;
            case "SPELL_NAME":
                spellmakerNameEntryActive = false;
                spellmakerStatus = "NAME ENTRY CANCELLED";
                break;
            case "AUTOMAP_NOTE": CancelAutomapAnnotation(true); break;
            case "WORLD_SEARCH":
                if (game is not null)
                {
                    // Cancelling the search returns the map to the location results and clears the
                    // search text and index.
                    game.Universal.WorldMap.State =
                        ArenaWorldMapStateV01.LocationResults;
                    game.Universal.WorldMap.SearchText = "";
                    game.Universal.WorldMap.SearchResultIndex = 0;
                    selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
                }

                break;
            case "REST_DURATION": CancelSourceRestDurationEntry(); break;
            case "SAVE_DELETE": ResetDeleteSaveConfirmation(); break;
        }
    }
}
