/*
 * Runs the gameplay side of quest arrival, attacks and spells, and the start-screen and rebinding
 * screens. Once a map load has committed, DispatchQuestLocationArrivalCore raises a
 * LocationArrived quest event and projects the requested quest items and actors into the active
 * population and playable runtime. It then consumes pickups whose quest item is already held.
 * Attack input passes through the shared attackInputEdge gate, and spell casting keeps
 * game.Universal.FirstPerson in step with the playable controller. Rebinding is a per-frame state
 * machine: BeginRebinding arms it, CaptureRebindingInput waits for a new frame and a full key
 * release before capturing, and a rejected conflict is held until ApplyPendingBindingConflict
 * settles it.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour
        , IArenaMapTransitionActivationSinkV01
        , IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Requires a committed ("PASS") load and returns the quest transaction, which may be null
        /// or uncommitted; callers get the same value whether or not any projection happened.
        /// </summary>
        ArenaQuestTransactionResultV01 DispatchQuestLocationArrivalCore(ArenaProductionMapLoadResultUnityV01 loaded, bool restoringNativeSave)
        {
            // The comparison is ordinal, so any other result, including null or a different letter
            // case, throws before quest state is touched.
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal))
                throw new InvalidOperationException("QUEST_LOCATION_EVENT_REQUIRES_COMMITTED_MAP_LOAD");
            // Generated quest stock is refreshed only on a real arrival; restoring a native save
            // skips it.
            if (!restoringNativeSave)
                RefreshOriginalGeneratedQuestStockOnArrival(loaded);
            var quest = DispatchQuestEvent(ArenaQuestEventKindV01.LocationArrived, questEvent =>
            {
                questEvent.LocationId = loaded.LocationId;
                questEvent.MapId = loaded.MapId;
                questEvent.LevelId = loaded.LevelId;
            });
            // Projection needs a committed transaction with at least one item or actor spawn
            // request; a null quest fails the == true test and skips this block.
            if (quest?.Committed == true && (quest.QuestItemSpawnRequests.Count > 0 || quest.QuestActorSpawnRequests.Count > 0))
            {
                // A missing population compiler or loaded package throws rather than silently
                // dropping committed spawn requests.
                var compiler = MapLoader?.CurrentPopulationCompiler;
                if (compiler == null)
                    throw new InvalidOperationException("QUEST_PROJECTION_ACTIVE_POPULATION_REQUIRED");
                var package = MapLoader.CurrentGenerator?.LoadedPackage ?? throw new InvalidOperationException("QUEST_PROJECTION_ACTIVE_PACKAGE_REQUIRED");
                // Each item request is projected through the active compiler against the loaded
                // package.
                foreach (var item in quest.QuestItemSpawnRequests)
                    compiler.ProjectQuestItem(package, item);
                // Actor requests are projected only when the loaded level counts as a palace
                // quest-actor level, judged from its level index and the package's level count.
                // Single throws if zero or several package levels carry the loaded level id.
                if (quest.QuestActorSpawnRequests.Count > 0
                    && TesArenaRemake.Foundation.Population.ArenaPopulationCompilerV02.IsOriginalPalaceQuestActorLevel(
                        package.Levels.Single(value => value.LevelId == loaded.LevelId).LevelIndex,
                        package.Levels.Count))
                {
                    foreach (var actor in quest.QuestActorSpawnRequests)
                    {
                        // The controller check sits inside the loop, so a missing controller
                        // throws on the first actor and only when there are actor requests.
                        if (PlayableController == null)
                            throw new InvalidOperationException("QUEST_ACTOR_PLAYABLE_RUNTIME_REQUIRED");
                        // Actors with an original static entity index take the NPC projection
                        // path; all others take the generic quest-actor path.
                        if (actor.OriginalStaticEntityIndex.HasValue)
                            PlayableController.ProjectQuestNpc(actor);
                        else
                            PlayableController.ProjectQuestActor(actor);
                    }
                }
            }
            // This pass runs even when nothing was projected. It needs at least one held quest
            // item, and both the loader's current map and the compiler's generated map must equal
            // the loaded map, so a population built for another map is never touched.
            if (game != null && questNarrative != null && game.Universal.Engines.QuestRuntime.QuestItems.Count > 0 &&
                MapLoader?.CurrentPopulationCompiler?.GeneratedRoot is Transform root &&
                string.Equals(MapLoader.CurrentMapId, loaded.MapId, StringComparison.Ordinal) &&
                string.Equals(MapLoader.CurrentPopulationCompiler.GeneratedMapId, loaded.MapId, StringComparison.Ordinal))
            {
                // Passing true also visits inactive children, so disabled pickups are matched as
                // well.
                foreach (var projected in root.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true))
                {
                    // Only quest-event interactions with a blank ItemId are considered; those are
                    // resolved through the narrative registry by their source coordinates.
                    if (projected.Kind != ArenaPopulationInteractionKind.QuestEvent || !string.IsNullOrWhiteSpace(projected.ItemId))
                        continue;
                    var anchor = questNarrative.Registry.ResolveQuestAnchor(
                        loaded.MapId, projected.SourceLevelIndex, projected.SourceCellX, projected.SourceCellY, projected.SourceItemId);
                    // If the anchor's semantic item is already in the quest runtime's item set,
                    // the pickup is consumed so it cannot be collected twice.
                    if (anchor != null && game.Universal.Engines.QuestRuntime.QuestItems.ContainsKey(anchor.SemanticItemId))
                        projected.ConsumeFromAuthority("QUEST_ITEM_ACQUIRED");
                }
            }
            return quest;
        }
        /// <summary>
        /// Converts an arena-unit position to cells and formats "{levelId}:cell:XX:YY" with
        /// two-digit zero padding; for example level "L1" with cells 3 and 12 gives
        /// "L1:cell:03:12". A blank level or a negative coordinate throws.
        /// </summary>
        private static string SourceCellId(string levelId, ArenaMapPositionV01 position)
        {
            if (string.IsNullOrWhiteSpace(levelId) || position.X < 0 || position.Y < 0)
                throw new InvalidOperationException("INTERIOR_RETURN_SOURCE_POSITION_INVALID");
            var cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.X);
            var cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.Y);
            return string.Format("{0}:cell:{1:D2}:{2:D2}", levelId, cellX, cellY);
        }
        /// <summary>
        /// Same id format as SourceCellId, but the caller supplies cell coordinates directly;
        /// values of 100 or more simply print more digits.
        /// </summary>
        private static string TransitionCellId(string levelId, int x, int y)
        {
            if (string.IsNullOrWhiteSpace(levelId) || x < 0 || y < 0)
                throw new InvalidOperationException("INTERIOR_TRANSITION_CELL_INVALID");
            return string.Format("{0}:cell:{1:D2}:{2:D2}", levelId, x, y);
        }
        /// <summary>
        /// The transition id must start with "{levelId}:transition:", and its last two
        /// colon-separated parts are read as x and y. For example "L1:transition:4:7" gives
        /// "L1:cell:04:07"; a non-numeric tail throws.
        /// </summary>
        private static string TransitionCellId(string levelId, string transitionId)
        {
            if (string.IsNullOrWhiteSpace(levelId) || string.IsNullOrWhiteSpace(transitionId)
                || !transitionId.StartsWith(levelId + ":transition:", StringComparison.Ordinal))
                throw new InvalidOperationException("INTERIOR_TRANSITION_ID_INVALID");
            var coordinates = transitionId.Split(':');
            if (coordinates.Length < 2 || !int.TryParse(coordinates[coordinates.Length - 2], out var x)
                || !int.TryParse(coordinates[coordinates.Length - 1], out var y))
                throw new InvalidOperationException("INTERIOR_TRANSITION_COORDINATES_INVALID");
            return TransitionCellId(levelId, x, y);
        }
        private bool AttackInputHeld() { return IntentHeld(ArenaInputIntentV01.Activate); }
        private static RectInt Native(ArenaNativeRectV01 rectangle) { return new RectInt(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height); }
        /// <summary>
        /// The edge gate receives pressed, held, frame and weapon id and returns null when no new
        /// attack may start, so a held button does not retrigger.
        /// </summary>
        private void TryBeginPlayerAttack(float horizontalInput, float verticalInput)
        {
            if (PlayableController == null)
                return;
            var transaction = attackInputEdge.TryBegin(
                IntentDown(ArenaInputIntentV01.Activate),
                AttackInputHeld(),
                Time.frameCount,
                PlayableController.State?.Player.EquippedWeaponId ?? string.Empty);
            if (transaction == null)
                return;
            var weaponId = PlayableController.State?.Player.EquippedWeaponId ?? string.Empty;
            // A weapon change resets the modern direction selection, so selection state is never
            // shared between weapons.
            if (!string.Equals(modernAttackWeaponId, weaponId, StringComparison.Ordinal))
            {
                modernAttackSelection.Reset();
                modernAttackWeaponId = weaponId;
            }
            // The movement axes pick the attack family from the selection state.
            var family = modernAttackSelection.Select(horizontalInput, verticalInput);
            // If the controller refuses the attack, the transaction is completed at once with the
            // held edge settled, so the gate is not left open.
            if (!PlayableController.BeginAttack(family))
                attackInputEdge.Complete(settleHeldEdge: true);
        }

        /// <summary>
        /// Checks explicit intents in the order Slash, Thrust, AimingPull, AimingRelease; the first
        /// one pressed this frame wins, and only when none is pressed does the direction-based
        /// attack run.
        /// </summary>
        private void TryBeginHybridAttack(float horizontalInput, float verticalInput)
        {
            if (IntentDown(ArenaInputIntentV01.Slash))
            {
                BeginExplicitPlayerAttack(ArenaAttackFamilyV02.Slash);
                return;
            }
            if (IntentDown(ArenaInputIntentV01.Thrust))
            {
                BeginExplicitPlayerAttack(ArenaAttackFamilyV02.Thrust);
                return;
            }
            if (IntentDown(ArenaInputIntentV01.AimingPull))
            {
                BeginExplicitPlayerAttack(ArenaAttackFamilyV02.RangedPull);
                return;
            }
            if (IntentDown(ArenaInputIntentV01.AimingRelease))
            {
                BeginExplicitPlayerAttack(ArenaAttackFamilyV02.RangedRelease);
                return;
            }
            TryBeginPlayerAttack(horizontalInput, verticalInput);
        }

        private void BeginExplicitPlayerAttack(ArenaAttackFamilyV02 family)
        {
            if (PlayableController == null)
                return;
            // Entering the boundary as not held, beginning with a forced press, then observing a
            // release within the same frame makes a discrete button act as one clean edge.
            attackInputEdge.EnterBoundary(heldAtCurrentSafetyBoundary: false);
            var transaction = attackInputEdge.TryBegin(
                true,
                safetyBoundaryAllowsBegin: true,
                Time.frameCount,
                PlayableController.State?.Player.EquippedWeaponId ?? string.Empty);
            attackInputEdge.Observe(false, Time.frameCount);
            // A refused begin or a refused attack completes the transaction, just as in the
            // directional path.
            if (transaction == null || !PlayableController.BeginAttack(family))
                attackInputEdge.Complete(settleHeldEdge: true);
        }

        void CastSelectedSpell()
        {
            if (game == null)
            {
                AddMessage("You know no spells.", ArenaPlayerMessageTypeV03.Self);
                return;
            }
            var known = ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg);
            if (known.Count == 0)
            {
                AddMessage("You know no spells.", ArenaPlayerMessageTypeV03.Self);
                return;
            }
            // The stored selection is kept only while it is still a known spell; otherwise the
            // first known spell is used. For example, a stored id of 7 that is no longer known
            // falls back to known[0].
            var selected = game.SelectedSpellId is byte value && known.Any(spell => spell.OriginalId == value)
                ? value : known[0].OriginalId;
            var definition = ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, game.Rpg, selected);
            // An offensive spell while the player is wet returns with no message and no change to
            // first-person state.
            if (ArenaWaterPlayerAuthorityV01.IsOffensiveSpellTarget(definition.Target)
                && !ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(game.Dungeon.Player.Wet, false))
                return;
            // The spell is readied without the ready frame and then switched straight to Casting.
            ReadySelectedSpell(selected, playReadyFrame: false);
            game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.Casting;
            // Without a controller, a Failed outcome with zero values is built so the feedback and
            // status path below still runs.
            var cast = PlayableController == null
                ? new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Failed, 0, 0, 0, "PLAYABLE_CONTROLLER_MISSING")
                : PlayableController.CastProductSpell(selected);
            // A rejected cast drops back to Spellready rather than staying in Casting.
            if (!cast.Accepted)
                game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.Spellready;
            // Health and magicka are copied from the RPG state to the dungeon player after every
            // attempt, whatever the outcome.
            game.Dungeon.Player.Health = game.Rpg.Health;
            game.Dungeon.Player.Magicka = game.Rpg.Magicka;
            var message = SpellCastPlayerFeedback(definition.OriginalName, cast.Resolution);
            AddMessage(message, ArenaPlayerMessageTypeV03.Self);
            // Insufficient energy shows the same text in Status; any other outcome shows "SPELL
            // NAME — Resolution" with the name in upper case.
            Status = cast.Resolution == ArenaEffectResolutionV01.InsufficientEnergy
                ? message
                : string.Format("SPELL {0} — {1}", definition.OriginalName.ToUpperInvariant(), cast.Resolution);
        }
        /// <summary>
        /// Insufficient energy gets a fixed line; anything else gives "name: resolution.", for
        /// example "Heal" with Failed gives "Heal: Failed.".
        /// </summary>
        public static string SpellCastPlayerFeedback(string spellName, ArenaEffectResolutionV01 resolution)
        {
            return resolution == ArenaEffectResolutionV01.InsufficientEnergy
                ? "Not enough spell points..."
                : string.Format(
                    "{0}: {1}.",
                    spellName,
                    resolution);
        }
        /// <summary>
        /// Does nothing without a game. Otherwise it stores the id on both the game and the
        /// first-person state, switches to the spell hand in Spellready, and re-enters the attack
        /// boundary with the current held state so a held Activate does not fire at once.
        /// </summary>
        void ReadySelectedSpell(byte spellId, bool playReadyFrame = true)
        {
            if (game == null)
                return;
            game.SelectedSpellId = spellId;
            game.Universal.FirstPerson.SelectedSpellId = spellId;
            game.Universal.FirstPerson.Family = ArenaFirstPersonFamilyV01.Spellhand;
            game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.Spellready;
            attackInputEdge.EnterBoundary(AttackInputHeld());
            if (playReadyFrame)
                PlayableController?.EnterSpellReadyPresentation();
        }
        void ToggleReadyOrDismissSpell()
        {
            if (PlayableController == null || game == null)
                return;
            // The spell counts as up if the controller shows a spell presentation or the
            // first-person action is Spellready or Casting; any of these dismisses it.
            var dismiss = PlayableController.SpellPresentationActive
                || game.Universal.FirstPerson.Action is ArenaFirstPersonActionV01.Spellready or ArenaFirstPersonActionV01.Casting;
            if (dismiss)
            {
                // Dismissing cancels any pending world spell, then restores the weapon family
                // resolved from the equipped weapon id, sets Ready, and resets the attack
                // boundary.
                PlayableController.CancelPendingWorldSpell();
                PlayableController.ExitSpellPresentationAndReadyWeapon();
                game.Universal.FirstPerson.Family =
                    ArenaFirstPersonEquipmentResolverV01.Resolve(PlayableController.State.Player.EquippedWeaponId);
                game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.Ready;
                attackInputEdge.EnterBoundary(AttackInputHeld());
            }
            else
            {
                PlayableController.ToggleReady();
            }
        }
        /// <summary>
        /// Draws a three-column grid, clamping a negative selection to the first entry, and calls
        /// assign on every draw with the grid value, even when nothing changed.
        /// </summary>
        void DrawRegistrySelection(string label, string[] names, int selected, Action<int> assign) { GUILayout.Label(label, headingStyle); int value = GUILayout.SelectionGrid(Math.Max(0, selected), names, 3); assign(value); }
        void Nav(ArenaGameStartScreenV01 next)
        {
            GUILayout.Space(16);
            GUILayout.BeginHorizontal();
            // BACK from Provenance leaves for the main menu; from any other screen it steps back
            // through Previous.
            if (GUILayout.Button("BACK", GUILayout.Height(42))) { if (ScreenState == ArenaGameStartScreenV01.Provenance) OpenMainMenu(); else ScreenState = Previous(ScreenState); }
            // Only Provenance checks anything before advancing: an invalid character name stays on
            // the screen and shows the validation error in Status.
            if (GUILayout.Button("CONTINUE", GUILayout.Height(42))) { if (ScreenState != ArenaGameStartScreenV01.Provenance || ArenaCharacterCreationRuntimeV01.ValidateName(draft.Choice.Name, out var error)) ScreenState = next; else Status=error; }
            GUILayout.EndHorizontal();
        }
        void Back(ArenaGameStartScreenV01 previous) { if (GUILayout.Button("BACK", GUILayout.Height(40))) ScreenState = previous; }
        /// <summary>
        /// Maps a screen to the one before it; any screen not listed here goes back to Gender.
        /// </summary>
        static ArenaGameStartScreenV01 Previous(ArenaGameStartScreenV01 value)
        {
            return value == ArenaGameStartScreenV01.ControlProfile ? ArenaGameStartScreenV01.LegacyOptions
                : value == ArenaGameStartScreenV01.Validation ? ArenaGameStartScreenV01.Provenance
                : value == ArenaGameStartScreenV01.RebindConflict ? ArenaGameStartScreenV01.ControlProfile
                : ArenaGameStartScreenV01.Gender;
        }
        void BeginRebinding(ArenaInputIntentV01 intent, ArenaInputBindingSlotV01 slot)
        {
            // The start frame and wait-for-release flag keep the click or key that opened capture
            // from being taken as the new binding; any pending conflict is discarded.
            rebindingIntent = intent; rebindingSlot = slot; rebindingStartedFrame = Time.frameCount;
            rebindingWaitForRelease = true; ClearPendingBindingConflict();
        }

        /// <summary>
        /// Priority is scroll up, scroll down, keys in RebindingKeys order (skipping None and
        /// Escape), then analog controller inputs; returns null when nothing is pressed.
        /// </summary>
        static string SelectRebindingInput(Func<KeyCode, bool> keyDown, float scrollDelta, Func<string, bool> controllerDown)
        {
            if (scrollDelta > 0f) return "MouseWheelUp";
            if (scrollDelta < 0f) return "MouseWheelDown";
            foreach (var key in RebindingKeys)
                if (key != KeyCode.None && key != KeyCode.Escape && keyDown(key))
                    return CanonicalControllerBindingName(key);
            foreach (var candidate in AnalogControllerBindings)
                if (controllerDown(candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// Keys outside JoystickButton0–19 use their enum name. Joystick buttons map to
        /// face-position names, and the PlayStation layout differs: JoystickButton1 is "South"
        /// there and "East" otherwise. Unmapped indices, such as JoystickButton12, fall back to the
        /// enum name.
        /// </summary>
        private static string CanonicalControllerBindingName(KeyCode key)
        {
            if (key < KeyCode.JoystickButton0 || key > KeyCode.JoystickButton19)
                return key.ToString();
            var index = (int)key - (int)KeyCode.JoystickButton0;
            if (DetectControllerHardwareKind() == ControllerHardwareKind.WindowsPlayStation)
            {
                switch (index)
                {
                    case 1: return "South";
                    case 2: return "East";
                    case 0: return "West";
                    case 3: return "North";
                    case 4: return "LeftShoulder";
                    case 5: return "RightShoulder";
                    case 8: return "View";
                    case 9: return "Menu";
                    case 10: return "LeftStickButton";
                    case 11: return "RightStickButton";
                    default: return key.ToString();
                }
            }
            switch (index)
            {
                case 0: return "South";
                case 1: return "East";
                case 2: return "West";
                case 3: return "North";
                case 4: return "LeftShoulder";
                case 5: return "RightShoulder";
                case 6: return "View";
                case 7: return "Menu";
                case 8: return "LeftStickButton";
                case 9: return "RightStickButton";
                default: return key.ToString();
            }
        }

        /// <summary>
        /// Blank input shows "UNBOUND". The text before the first '.' is matched case-insensitively
        /// to a device label chosen by detected hardware; for example "south" shows "CROSS (SOUTH)"
        /// on PlayStation and "A (SOUTH)" otherwise. Unmatched input returns the trimmed binding
        /// unchanged.
        /// </summary>
        static string FormatBindingDisplayName(string binding)
        {
            if (string.IsNullOrWhiteSpace(binding)) return "UNBOUND";
            var value = binding.Trim(); var dot = value.IndexOf('.');
            var device = dot >= 0 ? value.Substring(0, dot) : value;
            var playstation = DetectControllerHardwareKind() == ControllerHardwareKind.WindowsPlayStation;
            switch (device.ToUpperInvariant())
            {
                case "SOUTH": return playstation ? "CROSS (SOUTH)" : "A (SOUTH)";
                case "EAST": return playstation ? "CIRCLE (EAST)" : "B (EAST)";
                case "WEST": return playstation ? "SQUARE (WEST)" : "X (WEST)";
                case "NORTH": return playstation ? "TRIANGLE (NORTH)" : "Y (NORTH)";
                case "LEFTSHOULDER": return playstation ? "L1" : "LB";
                case "RIGHTSHOULDER": return playstation ? "R1" : "RB";
                case "LEFTTRIGGER": return playstation ? "L2" : "LT";
                case "RIGHTTRIGGER": return playstation ? "R2" : "RT";
                case "VIEW": return playstation ? "SHARE" : "VIEW";
                case "MENU": return playstation ? "OPTIONS" : "MENU";
                case "LEFTSTICKBUTTON": return "L3";
                case "RIGHTSTICKBUTTON": return "R3";
                case "LEFTSTICKUP": return "L-STICK UP";
                case "LEFTSTICKDOWN": return "L-STICK DOWN";
                case "LEFTSTICKLEFT": return "L-STICK LEFT";
                case "LEFTSTICKRIGHT": return "L-STICK RIGHT";
                case "RIGHTSTICK": return "R-STICK";
                case "DPADUP": return "D-PAD UP";
                case "DPADDOWN": return "D-PAD DOWN";
                case "DPADLEFT": return "D-PAD LEFT";
                case "DPADRIGHT": return "D-PAD RIGHT";
                case "RIGHTTRIGGER+RIGHT": return playstation ? "R2+R-STICK RIGHT" : "RT+R-STICK RIGHT";
                case "RIGHTTRIGGER+LEFT": return playstation ? "R2+R-STICK LEFT" : "RT+R-STICK LEFT";
                case "RIGHTTRIGGER+UP": return playstation ? "R2+R-STICK UP" : "RT+R-STICK UP";
                case "RIGHTTRIGGER+DOWN": return playstation ? "R2+R-STICK DOWN" : "RT+R-STICK DOWN";
                default: return value;
            }
        }
        void CaptureRebindingInput()
        {
            // Called each frame and does nothing unless a capture is armed.
            if (rebindingIntent is not ArenaInputIntentV01 intent) return;
            // Pushed forward on every call during capture, so the UI ignores input until the frame
            // after capture stops.
            rebindingUiBlockedUntilFrame = Time.frameCount + 1;
            // Nothing is taken in the frame that started capture, then nothing until every key is
            // released.
            if (Time.frameCount <= rebindingStartedFrame)
                return;
            if (rebindingWaitForRelease)
            {
                if (!Input.anyKey) rebindingWaitForRelease = false;
                return;
            }
            // Escape cancels capture; this is also why SelectRebindingInput never offers Escape as
            // a binding.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                rebindingIntent = null; rebindingFinishWaitForRelease = true;
                Status = "BINDING CAPTURE CANCELLED"; return;
            }
            var selected = SelectRebindingInput(Input.GetKeyDown, Input.mouseScrollDelta.y, BindingDown);
            if (selected == null) return;
            // An input not allowed for the active control profile keeps capture armed and shows
            // which input kind is expected.
            if (!ArenaInputIntentRuntimeV01.BindingAllowedForProfile(settings.ControlProfile, selected))
            {
                Status = settings.ControlProfile == ArenaControlProfileV01.Controller
                    ? "MOUSE INPUT DISABLED - SELECT A CONTROLLER INPUT"
                    : "CONTROLLER INPUT DISABLED - SELECT A KEYBOARD OR MOUSE INPUT";
                return;
            }
            // Capture is cleared before Rebind runs, so it ends whether the binding succeeds or
            // conflicts, and the finish flag waits for release.
            var sourceIntent = rebindingIntent.Value; var sourceSlot = rebindingSlot;
            rebindingIntent = null; rebindingFinishWaitForRelease = true;
            // Rebinding with Reject leaves existing bindings alone on a conflict; the attempt is
            // kept as pending for the conflict screen, and only a successful bind saves settings
            // at this point.
            if (!settings.Rebindings.Rebind(settings.ControlProfile, sourceIntent, sourceSlot, selected,
                ArenaBindingConflictDispositionV01.Reject, out var message))
            {
                pendingConflictIntent = sourceIntent; pendingConflictSlot = sourceSlot; pendingConflictBinding = selected;
                Status = "BINDING CONFLICT — " + selected;
            }
            else { SavePersistentControlSettings(); Status = string.Format("BOUND {0} {1} TO {2} — {3}", sourceIntent, sourceSlot, selected, message); }
        }
        void ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01 disposition)
        {
            // Does nothing unless a conflict is pending with a non-empty binding. Otherwise it
            // re-runs the rebind with the chosen disposition, reports Rebind's message, clears the
            // pending state and saves.
            if (pendingConflictIntent is not ArenaInputIntentV01 sourceIntent || pendingConflictBinding.Length == 0) return;
            settings.Rebindings.Rebind(settings.ControlProfile, sourceIntent, pendingConflictSlot,
                pendingConflictBinding, disposition, out var message);
            Status = string.Format("BOUND {0} {1} TO {2} — {3}", sourceIntent, pendingConflictSlot, pendingConflictBinding, message);
            ClearPendingBindingConflict();
            SavePersistentControlSettings();
        }
        /// <summary>
        /// Returns the pending conflict to its empty state: no intent, an empty binding and the
        /// Primary slot.
        /// </summary>
        void ClearPendingBindingConflict()
        {
            pendingConflictIntent = null; pendingConflictBinding = string.Empty;
            pendingConflictSlot = ArenaInputBindingSlotV01.Primary;
        }
    }
}
