/*
 * Runs the save/load screen, the pause menu, inventory item naming and equipping, the translation
 * of status text into message-log entries, the world-camera viewport, and the persistence error
 * dialog. DrawSourceSaveLoad gets its ten slot labels from ReadSaveSlotMetadata, which caches file
 * details per slot in saveSlotMetadata and looks at the disk again at most once per second. The
 * menu handlers share activePanel, overwritePending and classicInput with SwitchSourcePanel and
 * CloseSourcePanel, which reset that state whenever a panel changes. ApplyClassicWorldViewport and
 * RecordAppliedViewport share the appliedViewport fields, so the camera is only reconfigured when
 * the screen, HUD profile or camera settings change.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Handles input in a fixed order on each GUI pass: compose, back, keyboard navigation,
        /// confirm, then pointer. The overwrite prompt (overwritePending) changes how every later
        /// step behaves.
        /// </summary>
        private void DrawSourceSaveLoad()
        {
            // Each label comes from the per-slot metadata cache, so drawing every frame does not
            // read all ten files every frame.
            var slots = Enumerable.Range(0, 10).Select(SourceSlotLabel).ToArray();
            // Pins a stale or out-of-range selection back into slots 0–9 before it is passed to
            // the renderer.
            selectedSaveSlot = Math.Clamp(selectedSaveSlot, 0, 9);
            vanilla.ComposeSaveLoad(slots, selectedSaveSlot, overwritePending);
            // Logs the mapped pointer when a click arrives while the prompt is open; it changes no
            // state.
            if (overwritePending && Event.current.type == EventType.MouseDown)
            {
                var mappedPoint = vanilla.TryPointer(out var savePoint);
                Debug.Log("SAVE_OVERWRITE_POINTER:button=" + Event.current.button + ";mapped=" + mappedPoint
                    + ";point=" + savePoint + ";slot=" + selectedSaveSlot);
            }
            // Back first dismisses an open overwrite prompt; only a second Back closes the panel.
            // Returning here stops later input steps from running in the same pass.
            if (ConsumeSourceMenuBack()) { if (overwritePending) overwritePending = false; else CloseSourcePanel(); return; }
            var direction = ConsumeSourceMenuNavigation(false);
            // Navigation is ignored while the prompt is open, so the slot being confirmed cannot
            // change underneath it.
            if (direction != 0 && !overwritePending)
                selectedSaveSlot = Math.Clamp(selectedSaveSlot + direction, 0, 9);
            // With the prompt open, the Confirm intent acts like clicking Yes.
            if (overwritePending && IntentDown(ArenaInputIntentV01.Confirm)) { SaveGame(); return; }
            if (!TryConsumeSourcePointer(out var point)) return;
            // While the prompt is open, only the Yes and No rectangles act; any other consumed
            // click is dropped.
            if (overwritePending)
            {
                if (ArenaClassicGameStartRendererV01.SaveOverwriteYesRectangle.Contains(point)) SaveGame();
                else if (ArenaClassicGameStartRendererV01.SaveOverwriteNoRectangle.Contains(point)) overwritePending = false;
                return;
            }
            // Clicking a slot row only selects it; saving still needs the Save button below.
            for (var slot = 0; slot < 10; ++slot)
            {
                if (ArenaClassicGameStartRendererV01.SaveSlotRectangle(slot).Contains(point)) { selectedSaveSlot = slot; return; }
            }
            // The bottom strip (y 162–199) holds Save (x 0–104), Load (x 105–209) and Exit (x
            // 210–319). For example, a click at (50,170) on a slot whose file exists opens the
            // overwrite prompt instead of saving.
            if (new RectInt(0, 162, 105, 38).Contains(point))
            {
                if (File.Exists(SlotPath(selectedSaveSlot))) overwritePending = true;
                else SaveGame();
            }
            else if (new RectInt(105, 162, 105, 38).Contains(point)) RequestLoadGame();
            else if (new RectInt(210, 162, 110, 38).Contains(point)) CloseSourcePanel();
        }

        /// <summary>
        /// Uses the left button, 0.
        /// </summary>
        private bool TryConsumeSourcePointer(out Vector2Int point)
        {
            return TryConsumeSourcePointer(0, out point);
        }

        private bool TryConsumeSourcePointer(int button, out Vector2Int point)
        {
            // Without a vanilla renderer, returns (-1,-1) and false, so callers skip pointer
            // handling.
            if (vanilla == null)
            {
                point = new Vector2Int(-1, -1);
                return false;
            }
            return vanilla.TryConsumePointerDown(button, classicInput, out point);
        }

        /// <summary>
        /// The pointer is consumed before the region test, so a click outside the region is still
        /// used up.
        /// </summary>
        private bool TryConsumeSourcePointerIn(RectInt region)
        {
            return TryConsumeSourcePointer(out var point) && region.Contains(point);
        }

        private bool ConsumeSourceConfirmAnywhere()
        {
            // The || short-circuits: if a click is consumed, the Confirm intent is not checked in
            // that call.
            return TryConsumeSourcePointer(out _) || IntentDown(ArenaInputIntentV01.Confirm);
        }

        /// <summary>
        /// Cancels any automap annotation when leaving or entering the automap. Clears the
        /// inventory row, item information and dialogue reveal, then re-enters classicInput with
        /// whether the left mouse button is currently held.
        /// </summary>
        private void SwitchSourcePanel(string panel) { if (activePanel == "AUTOMAP" || panel == "AUTOMAP") CancelAutomapAnnotation(true); activePanel = panel; selectedInventoryRow = 0; selectedItemInformation = ""; ResetSourceDialoguePresentation(); classicInput.EnterState(Input.GetMouseButton(0)); }
        /// <summary>
        /// Tears down service, negotiation, spellmaker, container, citizen and quest dialogue,
        /// notice, rest-entry, journal and overwrite state. It then re-enters input and lifts the
        /// simulation pause.
        /// </summary>
        private void CloseSourcePanel()
        {
            ResetSourceServicePurchaseConfirmation(true);
            ResetSourceServiceNegotiation();
            ResetSourceServiceMenu(null);
            ResetSourceSpellmaker();
            PlayableController?.CloseActiveContainer();
            PlayableController?.CloseActiveService();
            PlayableController?.CloseCitizenDialogue();
            activeQuestDialogue = null;
            activePanel = "";
            sourceBuildingNoticeText = "";
            sourceBuildingNoticeOpenedFrame = -1;
            ResetSourceDialoguePresentation();
            overwritePending = false;
            selectedRestOption = 0;
            restDurationEntryActive = false;
            restDurationEntry = "";
            journalPageIndex = 0;
            CancelAutomapAnnotation(true);
            classicInput.EnterState(Input.GetMouseButton(0));
            ApplyProductSimulationPause(false);
        }
        /// <summary>
        /// Returns reveal progress from 0 to 1 over 0.65 seconds of real time. A new key restarts
        /// the timer; for example, 0.325 s after a key change it returns 0.5. Real time keeps the
        /// reveal moving while the simulation is paused.
        /// </summary>
        private float SourceDialogueOpenProgress(string key)
        {
            if (!string.Equals(
                sourceDialoguePresentationKey,
                key,
                StringComparison.Ordinal))
            {
                sourceDialoguePresentationKey = key;
                sourceDialoguePresentationStarted = Time.realtimeSinceStartup;
            }
            return Mathf.Clamp01(
                (Time.realtimeSinceStartup - sourceDialoguePresentationStarted) / 0.65f);
        }

        /// <summary>
        /// Clearing the key makes the next call with any non-empty key restart. Resetting the start
        /// time also restarts a reveal that is requested with an empty key.
        /// </summary>
        private void RestartSourceDialogueReveal()
        {
            sourceDialoguePresentationKey = "";
            sourceDialoguePresentationStarted = Time.realtimeSinceStartup;
        }

        private void ResetSourceDialoguePresentation()
        {
            sourceDialoguePage = 0;
            sourceQuestDialogueChoicesVisible = false;
            RestartSourceDialogueReveal();
        }

        /// <summary>
        /// Turns spaces into underscores and uppercases before matching, so "mages guild npc"
        /// becomes "MAGES_GUILD_NPC" and maps to MAGES_GUILD. The checks run in order (mages,
        /// temple, ruler), and an unmatched role yields "".
        /// </summary>
        private static string QuestRole(string semanticRole)
        {
            var role = semanticRole.Replace(' ', '_').ToUpperInvariant();
            if (role.Contains("MAGES", StringComparison.Ordinal)
                || role == "MAGE_SERVICE_NPC_ANCHOR")
                return "MAGES_GUILD";
            if (role.Contains("TEMPLE", StringComparison.Ordinal))
                return "TEMPLE";
            if (role.Contains("RULER", StringComparison.Ordinal)
                || role.Contains("PALACE", StringComparison.Ordinal))
                return "RULER";
            return "";
        }

        /// <summary>
        /// Keeps the length but replaces each character that is not a letter or digit with '_';
        /// "Fighters' Hall" becomes "FIGHTERS__HALL".
        /// </summary>
        private static string QuestSlug(string value)
        {
            var upper = value.ToUpperInvariant();
            return new string(upper.Select(character =>
                char.IsLetterOrDigit(character) ? character : '_').ToArray());
        }

        private void EquipOrUnequipSelectedItem()
        {
            // Does nothing without a game or with an empty inventory.
            if (game == null || game.Rpg.Items.Count == 0) return;
            // Clamping lets a stale row pick the last item after the inventory shrinks, instead of
            // indexing out of range.
            var item = game.Rpg.Items[Math.Clamp(selectedInventoryRow, 0, game.Rpg.Items.Count - 1)];
            var name = SourceItemDisplayName(item);
            if (item.Equipped)
            {
                item.Equipped = false;
                // Clears the player's weapon only when it is this item, so unequipping armor
                // leaves the wielded weapon alone.
                if (game.Dungeon.Player.EquippedWeaponId == item.ItemId)
                    game.Dungeon.Player.EquippedWeaponId = "";
                AddMessage(name + " unequipped.", ArenaPlayerMessageTypeV03.System, 0);
            }
            else if (ArenaEquipmentRuntimeV01.Equip(registry, game.Rpg, item, out var status))
            {
                // After a successful Equip, a weapon is also registered on the dungeon player so
                // combat uses it.
                if (item.OriginalCategory == ArenaRpgItemCategoryV01.Weapon)
                    game.Dungeon.Player.EquipWeapon(item.ItemId);
                AddMessage(name + " equipped.", ArenaPlayerMessageTypeV03.System, 0);
            }
            else
            {
                // On failure, shows the status text that Equip reported.
                AddMessage(status, ArenaPlayerMessageTypeV03.System, 0);
            }
        }

        private string SourceItemLine(ArenaRpgItemStateV01 item)
        {
            // Omits the condition suffix when the maximum is 0 and the charge suffix when charges
            // are 0. An equipped item at 30/40 with 3 charges reads "*Name 30/40 Ch 3"; the
            // leading space or '*' keeps rows aligned.
            var conditionSuffix = item.MaximumCondition == 0
                ? "" : $" {item.CurrentCondition}/{item.MaximumCondition}";
            var chargeSuffix = item.Charges == 0 ? "" : $" Ch {item.Charges}";
            return (item.Equipped ? "*" : " ")
                + SourceItemDisplayName(item) + conditionSuffix + chargeSuffix;
        }

        private string SourceItemDisplayName(ArenaRpgItemStateV01 item)
        {
            // Names are resolved in order: artifact, weapon, shield, then a generic name. A weapon
            // or shield with no registry match falls back to "Weapon" or "Shield", and
            // SingleOrDefault throws if more than one entry matches.
            if (item.ArtifactId.HasValue)
                return registry.Artifact(item.ArtifactId.Value).OriginalName;
            if (item.OriginalCategory == ArenaRpgItemCategoryV01.Weapon)
                return registry.Weapons.SingleOrDefault(value => value.OriginalId == item.OriginalTypeId)?.OriginalName ?? "Weapon";
            if (item.ShieldType.HasValue)
                return registry.Shields.SingleOrDefault(value => value.OriginalType == item.ShieldType.Value)?.OriginalName ?? "Shield";
            // The quality prefix only appears on armor; light sources display as "Potion" and
            // everything else as "Item".
            var qualityPrefix = item.ExplicitQualityId.HasValue ? registry.Quality(item.ExplicitQualityId.Value).OriginalName + " " : "";
            var baseName = item.OriginalCategory == ArenaRpgItemCategoryV01.Armor
                ? qualityPrefix + "Armor"
                : item.OriginalCategory == ArenaRpgItemCategoryV01.LightSource
                    ? "Potion" : "Item";
            return baseName;
        }

        private static string SourceItemCategory(ArenaRpgItemStateV01 item)
        {
            // A weapon with Hands == 2 is "Heavy Weapon"; armor that has a shield type is
            // "Shield".
            return item.OriginalCategory == ArenaRpgItemCategoryV01.Weapon
                ? item.Hands == 2 ? "Heavy Weapon" : "Light Weapon"
                : item.OriginalCategory == ArenaRpgItemCategoryV01.Armor
                    ? item.ShieldType.HasValue ? "Shield" : "Armor"
                    : item.OriginalCategory == ArenaRpgItemCategoryV01.LightSource
                        ? "Potion" : "Item";
        }

        private string SourceWeaponDisplayName(string itemId)
        {
            // A blank id or no game means bare hands; an id missing from the inventory shows as
            // "Weapon".
            if (string.IsNullOrWhiteSpace(itemId) || game == null) return "Hands";
            var item = game.Rpg.Items.FirstOrDefault(value => value.ItemId == itemId);
            return item == null ? "Weapon" : SourceItemDisplayName(item);
        }

        /// <summary>Converts stable gameplay/status wording into the bounded
        /// message-log category.</summary>
        private static bool TrySourceGameplayMessage(string status, out ArenaPlayerMessageTypeV03 type,
            out string message, out string sourceActor, out string targetActor)
        {
            // Defaults are System type, empty text and SYSTEM→PLAYER actors. Tests run in order
            // and the first match wins, so the ruby-key branches must stay ahead of the general
            // key-accepted and PICKED_UP branches, which would also match.
            type = ArenaPlayerMessageTypeV03.System;
            message = "";
            sourceActor = "SYSTEM";
            targetActor = "PLAYER";
            if (string.Equals(status, "Critical strike...", StringComparison.Ordinal))
            {
                type = ArenaPlayerMessageTypeV03.CriticalStrike; message = "Critical strike...";
                sourceActor = "PLAYER"; targetActor = "ENEMY"; return true;
            }
            // A case-insensitive substring match: any status containing LOCKED becomes the key
            // hint.
            if (status.Contains("LOCKED", StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.InteractionHint; message = "A key is required."; return true;
            }
            if (status.Contains("RUBY KEY ACCEPTED", StringComparison.OrdinalIgnoreCase)
                && status.Contains("DOOR OPEN", StringComparison.OrdinalIgnoreCase))
            { type = ArenaPlayerMessageTypeV03.Interaction; message = "The ruby key unlocks the door."; return true; }
            if (status.Contains("KEY ACCEPTED", StringComparison.OrdinalIgnoreCase)
                && status.Contains("DOOR OPEN", StringComparison.OrdinalIgnoreCase))
            { type = ArenaPlayerMessageTypeV03.Interaction; message = "The key unlocks the door."; return true; }
            // "KEY PICKED UP" with spaces is a separate pattern from the underscored "PICKED_UP"
            // checked below.
            if (string.Equals(status, "KEY PICKED UP", StringComparison.OrdinalIgnoreCase)
                || status.StartsWith("KEY PICKED UP:", StringComparison.OrdinalIgnoreCase))
            { type = ArenaPlayerMessageTypeV03.ItemPickup; message = "You have found a key."; return true; }
            if (status.Contains("PICKED_UP", StringComparison.OrdinalIgnoreCase)
                && status.Contains("RUBY", StringComparison.OrdinalIgnoreCase))
            { type = ArenaPlayerMessageTypeV03.ItemPickup; message = "You have found a ruby key."; return true; }
            if (status.Contains("PICKED_UP", StringComparison.OrdinalIgnoreCase))
            { type = ArenaPlayerMessageTypeV03.System; message = "You have acquired an item."; return true; }
            if (string.Equals(status, "WEAPON READY", StringComparison.OrdinalIgnoreCase))
            { message = "Weapon ready."; return true; }
            if (string.Equals(status, "WEAPON SHEATHED", StringComparison.OrdinalIgnoreCase))
            { message = "Weapon sheathed."; return true; }
            if (status.Contains("ENEMY IMPACT", StringComparison.OrdinalIgnoreCase)
                || status.Contains("PLAYER DEAD", StringComparison.OrdinalIgnoreCase))
            {
                // A status containing both phrases is treated as death.
                type = status.Contains("PLAYER DEAD", StringComparison.OrdinalIgnoreCase)
                    ? ArenaPlayerMessageTypeV03.Death : ArenaPlayerMessageTypeV03.PlayerHit;
                message = type == ArenaPlayerMessageTypeV03.Death ? "You have died." : "Your foe strikes you.";
                sourceActor = "ENEMY"; targetActor = "PLAYER"; return true;
            }
            if (status.Contains("PLAYER IMPACT", StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.CriticalStrike; message = "You strike your foe.";
                sourceActor = "PLAYER"; targetActor = "ENEMY"; return true;
            }
            // Replaces the em-dash prefix case-insensitively, so "EXPERIENCE GAINED — 50" becomes
            // "You gain 50 experience."
            if (status.Contains("EXPERIENCE GAINED", StringComparison.OrdinalIgnoreCase))
            { message = status.Replace("EXPERIENCE GAINED — ", "You gain ", StringComparison.OrdinalIgnoreCase) + " experience."; return true; }
            if (status.Contains("LEVEL ADVANCED", StringComparison.OrdinalIgnoreCase))
            { message = "You have gained a level."; return true; }
            // False tells the caller that no log message applies to this status.
            return false;
        }

        private void ApplyClassicWorldViewport(bool force = false)
        {
            var playerCamera = Camera.main;
            if (playerCamera == null) return;
            var cameraId = playerCamera.GetInstanceID();
            // Returns early unless forced, or unless the camera, screen size, HUD profile, field
            // of view or clip planes differ from the last recorded state.
            if (!force && appliedViewportCameraId == cameraId
                && appliedViewportWidth == Screen.width
                && appliedViewportHeight == Screen.height
                && appliedViewportHudProfile == settings.HudProfile
                && Mathf.Approximately(appliedViewportFieldOfView, playerCamera.fieldOfView)
                && Mathf.Approximately(appliedViewportNearClip, playerCamera.nearClipPlane)
                && Mathf.Approximately(appliedViewportFarClip, playerCamera.farClipPlane)) return;
            var presentation = GameplayPresentation();
            var world = presentation.WorldRect;
            playerCamera.aspect = presentation.WorldAspect;
            // Resetting first means the row-1 edit below starts from Unity's default perspective,
            // instead of building on earlier edits.
            playerCamera.ResetProjectionMatrix();
            // With side gutters, the camera fills the screen and only clip-space y is changed: y'
            // = scale·y + lift·w. Because row 3 carries w, lift becomes a constant offset in
            // normalized device coordinates; scale 1 with lift 0.1 raises the image by 0.1.
            if (presentation.HasClassicHudSideGutters)
            {
                playerCamera.rect = new Rect(0f, 0f, 1f, 1f);
                var coefficients = presentation.FullscreenWorldProjectionCoefficients();
                var verticalScale = coefficients.Item1;
                var lift = coefficients.Item2;
                var projection = playerCamera.projectionMatrix;
                for (var column = 0; column < 4; ++column)
                    projection[1, column] = verticalScale * projection[1, column] + lift * projection[3, column];
                playerCamera.projectionMatrix = projection;
                RecordAppliedViewport(playerCamera, cameraId);
                return;
            }

            // Otherwise the world rectangle, in top-left-origin pixels, becomes a
            // bottom-left-origin normalized viewport. On 1280×800 with the world at y 0 and height
            // 640, rect.y = (800−640)/800 = 0.2 and height = 0.8.
            var pixelViewport = new Rect(world.X, world.Y, world.Width, world.Height);
            playerCamera.rect = new Rect(
                pixelViewport.x / Screen.width,
                (Screen.height - pixelViewport.yMax) / Screen.height,
                pixelViewport.width / Screen.width,
                pixelViewport.height / Screen.height);
            RecordAppliedViewport(playerCamera, cameraId);
        }

        /// <summary>
        /// Stores the snapshot that ApplyClassicWorldViewport compares against to skip redundant
        /// reconfiguration.
        /// </summary>
        private void RecordAppliedViewport(Camera playerCamera, int cameraId)
        {
            appliedViewportCameraId = cameraId;
            appliedViewportWidth = Screen.width;
            appliedViewportHeight = Screen.height;
            appliedViewportHudProfile = settings.HudProfile;
            appliedViewportFieldOfView = playerCamera.fieldOfView;
            appliedViewportNearClip = playerCamera.nearClipPlane;
            appliedViewportFarClip = playerCamera.farClipPlane;
        }

        private ArenaGameplayPresentationGeometryV01 GameplayPresentation()
        {
            // Built fresh on each call from the current screen size and HUD profile, so it never
            // goes stale after a resize.
            return new ArenaGameplayPresentationGeometryV01(Screen.width, Screen.height, settings.HudProfile);
        }

        private bool PointerOverClassicHud()
        {
            // Input.mousePosition has a bottom-left origin; y is flipped to GUI coordinates before
            // the HUD hit test.
            var guiPoint = new Vector2(
                Input.mousePosition.x,
                Screen.height - Input.mousePosition.y);
            return GameplayPresentation().ContainsClassicHud(guiPoint.x, guiPoint.y);
        }

        private void ShowPersistenceError(string message)
        {
            // Mirrors the message into Status, drops any overwrite prompt and pauses the
            // simulation.
            persistenceError = message;
            Status = message;
            overwritePending = false;
            ApplyProductSimulationPause(true);
        }

        private void DrawPersistenceError()
        {
            vanilla?.Present(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The box is at most 640 px wide with a 12 px margin on each side, 220 px tall, and
            // centred.
            var width = Mathf.Min(Screen.width - 24f, 640f);
            var rect = new Rect((Screen.width - width) * .5f, (Screen.height - 220f) * .5f, width, 220f);
            GUI.Box(rect, "SAVE / LOAD");
            GUI.Label(new Rect(rect.x + 16f, rect.y + 30f, rect.width - 32f, 135f), persistenceError, wrapStyle);
            var escape = Event.current.type == EventType.KeyDown
                && (Event.current.keyCode is KeyCode.Escape or KeyCode.Return or KeyCode.KeypadEnter);
            // Escape, Return or KeypadEnter is used up so no later GUI handler sees it in the same
            // pass. On dismissal the pause stays on unless the ray-caster gameplay screen is
            // active with no panel open.
            if (GUI.Button(new Rect(rect.x + 16f, rect.yMax - 42f, rect.width - 32f, 28f), "Return") || escape)
            {
                if (escape) Event.current.Use();
                persistenceError = "";
                classicInput.EnterState(Input.GetMouseButton(0));
                ApplyProductSimulationPause(ScreenState != ArenaGameStartScreenV01.GameplayRayCasterPrototype || activePanel.Length != 0);
            }
        }

        private string SourceSlotLabel(int slot)
        {
            return ReadSaveSlotMetadata(slot).Label;
        }

        private static string CompactSaveSlotField(string value)
        {
            var text = string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
            // Blank text shows "Unknown". Text longer than 14 characters keeps its first 11 plus
            // "...", e.g. "Wanderer of the Hills" becomes "Wanderer of...", 14 characters.
            return text.Length <= 14 ? text : text.Substring(0, 11) + "...";
        }

        private string FormatSaveSlotLabel(int slot, ArenaGameStartSavePayloadV01 metadata, string locationName)
        {
            // Slot numbers are shown 1-based. The date is formatted with the invariant culture, so
            // it reads MM/dd/yy on every system locale.
            return $"{slot + 1}. {CompactSaveSlotField(metadata.CharacterName)} "
                + $"L{metadata.DisplayLevel} "
                + CompactSaveSlotField(locationName) + " "
                + metadata.TimestampUtc.ToString("MM/dd/yy", CultureInfo.InvariantCulture);
        }

        private SaveSlotMetadata ReadSaveSlotMetadata(int slot)
        {
            var path = SlotPath(slot);
            var now = Time.realtimeSinceStartupAsDouble;
            saveSlotMetadata.TryGetValue(slot, out var cached);
            // Within one second of the last check, the cached entry is returned without touching
            // the disk.
            if (cached != null && cached.Path == path && now < cached.NextCheckAt)
                return cached;

            var next = new SaveSlotMetadata { Path = path, Label = $"{slot + 1}. Empty", NextCheckAt = now + 1.0 };
            try
            {
                var file = new FileInfo(path);
                next.Exists = file.Exists;
                if (next.Exists)
                {
                    next.Length = file.Length;
                    next.LastWriteUtc = file.LastWriteTimeUtc;
                }
                // If the file's existence, size and write time are unchanged and no retry is
                // pending, only the check deadline is moved forward; the file is not parsed again.
                if (cached != null && !cached.RetryRead && cached.Path == path
                    && cached.Exists == next.Exists && cached.Length == next.Length && cached.LastWriteUtc == next.LastWriteUtc)
                {
                    cached.NextCheckAt = next.NextCheckAt;
                    return cached;
                }
                if (next.Exists)
                {
                    // Only a successful Inspect marks the slot Compatible; a missing file keeps
                    // the "N. Empty" label.
                    var metadata = ArenaGameStartPersistenceV01.Inspect(File.ReadAllText(path));
                    // Uses the travel location's source name when the id matches ordinally,
                    // otherwise the raw location id.
                    var locationName = travelLocations.Locations
                        .FirstOrDefault(value => string.Equals(value.LocationId, metadata.LocationId, StringComparison.Ordinal))
                        ?.SourceName ?? metadata.LocationId;
                    next.Label = FormatSaveSlotLabel(slot, metadata, locationName);
                    next.TimestampUtc = metadata.TimestampUtc;
                    next.Compatible = true;
                }
            }
            catch (IOException)
            {
                // An IO failure sets RetryRead, so the next check re-parses even if the file's
                // stats look unchanged.
                next.RetryRead = true;
                next.Label = $"{slot + 1}. Unavailable";
            }
            catch
            {
                // Metadata must never make an otherwise row-selectable slot unusable.
                next.Label = $"{slot + 1}. Unavailable";
            }
            // Failures are cached too, so a bad slot is re-examined at most once per second.
            saveSlotMetadata[slot] = next;
            return next;
        }

        private int LatestCompatibleSlot()
        {
            // Picks the newest compatible save by TimestampUtc, or -1 if there is none.
            // OrderByDescending is stable, so on equal timestamps the lower slot wins.
            return Enumerable.Range(0, 10).Select(slot => (slot, metadata: ReadSaveSlotMetadata(slot)))
                .Where(value => value.metadata.Compatible)
                .OrderByDescending(value => value.metadata.TimestampUtc)
                .Select(value => value.slot)
                .DefaultIfEmpty(-1).First();
        }

        /// <summary>
        /// The slot number is padded to two digits: slot 3 becomes "...-slot-03-v03.json" in
        /// savePath.
        /// </summary>
        private string SlotPath(int slot) => Path.Combine(savePath, $"arena-game-start-save-slot-{slot:D2}-v03.json");

        private void DrawClassicPause()
        {
            // Back toggles the pause panel closed and skips drawing in this pass.
            if (ConsumeSourceMenuBack()) { TogglePanel("PAUSE"); return; }
            if (TryConsumeSourcePointer(out var point))
            {
                var effectsPlus = new RectInt(46, 107, 17, 13);
                var effectsMinus = new RectInt(46, 141, 17, 13);
                var musicPlus = new RectInt(119, 107, 17, 13);
                var musicMinus = new RectInt(119, 141, 17, 13);
                // Volume buttons step by 0.1, clamped to 0–1 (0.95 + 0.1 becomes 1), apply to the
                // runtime and then persist.
                if (effectsPlus.Contains(point))
                {
                    settings.EffectsVolume = Mathf.Clamp01(settings.EffectsVolume + .1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (effectsMinus.Contains(point))
                {
                    settings.EffectsVolume = Mathf.Clamp01(settings.EffectsVolume - .1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (musicPlus.Contains(point))
                {
                    settings.MusicVolume = Mathf.Clamp01(settings.MusicVolume + .1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (musicMinus.Contains(point))
                {
                    settings.MusicVolume = Mathf.Clamp01(settings.MusicVolume - .1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (ArenaClassicGameStartRendererV01.PauseSettingsButtonRectangle.Contains(point))
                {
                    OpenInGameSettings();
                    // Returns so that opening settings does not set the press-highlight timer or
                    // compose the pause screen.
                    return;
                }
                else if (new RectInt(0, 160, 65, 40).Contains(point))
                {
                    activePanel = "";
                    // New Game disables the playable controller and unpauses before starting a new
                    // game. The Save and Load buttons both open the shared SAVELOAD panel.
                    if (PlayableController != null) PlayableController.enabled = false;
                    ApplyProductSimulationPause(false);
                    BeginNewGame();
                }
                else if (new RectInt(65, 160, 64, 40).Contains(point)) SwitchSourcePanel("SAVELOAD");
                else if (new RectInt(129, 160, 64, 40).Contains(point)) SwitchSourcePanel("SAVELOAD");
                else if (new RectInt(193, 160, 64, 40).Contains(point)) Application.Quit();
                else if (new RectInt(257, 160, 63, 40).Contains(point)) TogglePanel("PAUSE");
                else return;
                // Keeps the pressed look for 0.12 s of real time after any handled button.
                pausePressedUntil = Time.realtimeSinceStartup + .12f;
            }
            // Volumes are rounded to whole percentages for display, so 0.7 shows as 70.
            var effectsPercent = Mathf.RoundToInt(settings.EffectsVolume * 100f);
            var musicPercent = Mathf.RoundToInt(settings.MusicVolume * 100f);
            vanilla.ComposePause(effectsPercent, musicPercent, 0);
            vanilla.Present(true);
        }
    }
}
