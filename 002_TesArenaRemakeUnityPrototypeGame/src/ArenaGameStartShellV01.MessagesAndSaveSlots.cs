/*
 * Part of the game-start shell that turns gameplay status strings into typed player messages,
 * keeps combat music active briefly after hostility ends, and fits the player camera to the HUD
 * layout. Camera fitting runs through ConfigurePointScaledWorld and ApplyClassicWorldViewport,
 * which cache the last applied screen size, HUD profile and clip values so the projection is
 * rebuilt only when something changes. Save slots are described by ReadSaveSlotMetadata, which
 * caches one entry per slot and re-reads a file only when its size or write time changes. The rest
 * draws the save/load error box, the classic pause and death screens, and routes Escape, panel
 * shortcuts and option hotkeys according to the active panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Maps a raw status string to a message type, text and actors, returning false when no
        /// rule matches. Rules are tried in order and the first match wins, so the more specific
        /// checks must stay ahead of the broader ones. Each out value starts as a system message to
        /// the player, and branches overwrite only what differs.
        /// </summary>
        private bool TrySourceGameplayMessage(
            string status,
            out ArenaPlayerMessageTypeV03 type,
            out string message,
            out string sourceActor,
            out string targetActor)
        {
            type = ArenaPlayerMessageTypeV03.SystemOfficial;
            message = string.Empty;
            sourceActor = "SYSTEM";
            targetActor = "PLAYER";
            if (string.Equals(
                    status,
                    "Critical strike...",
                    StringComparison.Ordinal))
            {
                type = ArenaPlayerMessageTypeV03.CombatAttack;
                message = "Critical strike...";
                sourceActor = "PLAYER";
                targetActor = "ENEMY";
                return true;
            }
            if (string.Equals(status, "LOCKED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    status,
                    "KEY_REQUIRED",
                    StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.KeyRequired;
                message = "A key is required.";
                return true;
            }
            // Checked before the plain key rule below because "RUBY KEY ACCEPTED" also contains
            // "KEY ACCEPTED"; swapping them would lose the ruby wording.
            if (status.Contains("RUBY KEY ACCEPTED", StringComparison.OrdinalIgnoreCase)
                && status.Contains("DOOR OPEN", StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.KeyConsumed;
                message = "The ruby key unlocks the door.";
                return true;
            }
            if (status.Contains("KEY ACCEPTED", StringComparison.OrdinalIgnoreCase)
                && status.Contains("DOOR OPEN", StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.KeyConsumed;
                message = "The key unlocks the door.";
                return true;
            }
            // Uses "KEY PICKED UP" with spaces, so it does not collide with the underscore
            // "PICKED_UP" rules that follow.
            if (string.Equals(
                    status,
                    "KEY PICKED UP",
                    StringComparison.OrdinalIgnoreCase)
                || status.StartsWith(
                    "KEY PICKED UP:",
                    StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.ItemPickup;
                message = "You have found a key.";
                return true;
            }
            // Must run before the general PICKED_UP rule, which would otherwise report a ruby key
            // as a generic item.
            if (status.Contains("PICKED_UP", StringComparison.OrdinalIgnoreCase)
                && status.Contains("RUBY", StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.ItemPickup;
                message = "You have found a ruby key.";
                return true;
            }
            if (status.Contains("PICKED_UP", StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.SystemOfficial;
                string itemName = ResolvePickedUpItemDisplayName(status);
                message = string.IsNullOrWhiteSpace(itemName)
                    ? "You have picked up an item."
                    : $"You have picked up {itemName}.";
                return true;
            }
            // The weapon messages keep the default SystemOfficial type and SYSTEM/PLAYER actors.
            if (string.Equals(
                    status,
                    "WEAPON READY",
                    StringComparison.OrdinalIgnoreCase))
            {
                message = "Weapon ready.";
                return true;
            }
            if (string.Equals(
                    status,
                    "WEAPON SHEATHED",
                    StringComparison.OrdinalIgnoreCase))
            {
                message = "Weapon sheathed.";
                return true;
            }
            // Trailing periods are trimmed and case is folded first, so "You have died." and "YOU
            // HAVE DIED" both become "YOU HAVE DIED" and give "You have died."; an unknown status
            // gives an empty string and falls through.
            message = status.TrimEnd('.').ToUpperInvariant() switch
            {
                "TOO EXHAUSTED TO ATTACK" =>
                    "You are too exhausted to attack.",
                "YOU ARE PARALYZED" => "You are paralyzed.",
                "YOU HAVE CONTRACTED A DISEASE" =>
                    "You have contracted a disease.",
                "WEAPON BROKEN" => "Your weapon has broken.",
                "LAVA BURNS YOU" => "The lava burns you.",
                "YOU HAVE DIED" => "You have died.",
                _ => string.Empty
            };
            if (message.Length > 0)
            {
                // Only the death line changes the type; the other table entries stay
                // SystemOfficial.
                if (message == "You have died.")
                {
                    type = ArenaPlayerMessageTypeV03.PlayerDeath;
                }
                return true;
            }
            // One branch handles both enemy hits and death reports; PLAYER DEAD takes precedence
            // when both words appear. The actor name comes from the controller's last enemy
            // impact, and if there is no adapter or name the source falls back to "ENEMY".
            if (status.Contains("ENEMY IMPACT", StringComparison.OrdinalIgnoreCase)
                || status.Contains("PLAYER DEAD", StringComparison.OrdinalIgnoreCase))
            {
                type = status.Contains(
                        "PLAYER DEAD",
                        StringComparison.OrdinalIgnoreCase)
                    ? ArenaPlayerMessageTypeV03.PlayerDeath
                    : ArenaPlayerMessageTypeV03.EnemyAttack;
                var actorName = gameplayAdapter?.ActorDisplayName(
                    PlayableController.LastEnemyImpactActorTemplateId,
                    PlayableController.LastEnemyImpactOriginalClassId)
                    ?? string.Empty;
                message = type == ArenaPlayerMessageTypeV03.PlayerDeath
                    ? "You have died."
                    : EnemyImpactMessageFor(actorName);
                sourceActor = string.IsNullOrWhiteSpace(actorName)
                    ? "ENEMY"
                    : actorName;
                targetActor = "PLAYER";
                return true;
            }
            if (status.Contains("PLAYER IMPACT", StringComparison.OrdinalIgnoreCase))
            {
                type = ArenaPlayerMessageTypeV03.CombatAttack;
                message = "You strike your foe.";
                sourceActor = "PLAYER";
                targetActor = "ENEMY";
                return true;
            }
            if (status.Contains(
                    "EXPERIENCE GAINED",
                    StringComparison.OrdinalIgnoreCase))
            {
                // A status such as "EXPERIENCE GAINED — 25" becomes "You gain 25 experience."; if
                // the separator differs, Replace changes nothing and the whole status gets "
                // experience." appended.
                message = status.Replace(
                    "EXPERIENCE GAINED — ",
                    "You gain ",
                    StringComparison.OrdinalIgnoreCase) + " experience.";
                return true;
            }
            if (status.Contains(
                    "LEVEL ADVANCED",
                    StringComparison.OrdinalIgnoreCase))
            {
                message = "You have gained a level.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether combat music should play. A hostile frame sets a hold two seconds ahead
        /// in unscaled time, and the result stays true until that moment. For example, hostile at
        /// t=10 holds until 12, so a calm call at 11.5 still returns true and one at 12.1 returns
        /// false.
        /// </summary>
        private bool StabilizeMusicCombat(
            bool hostile,
            string mapId,
            string levelId)
        {
            // A new game, map or level clears the hold, so combat music does not carry over after
            // a transition.
            if (originalAudioCombatGame != game
                || !string.Equals(
                    originalAudioCombatMapId,
                    mapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    originalAudioCombatLevelId,
                    levelId,
                    StringComparison.Ordinal))
            {
                originalAudioCombatGame = game;
                originalAudioCombatMapId = mapId;
                originalAudioCombatLevelId = levelId;
                originalAudioCombatHoldUntil = 0f;
            }
            if (hostile)
            {
                originalAudioCombatHoldUntil = Time.unscaledTime + 2f;
            }
            return hostile || Time.unscaledTime < originalAudioCombatHoldUntil;
        }

        /// <summary>
        /// True only in borderless fullscreen at exactly 320x200 or 640x400; any other size or
        /// window mode uses the normal viewport path.
        /// </summary>
        private bool UsesPointScaledBorderlessOutput =>
            (launcherDisplayMode
                == ArenaLauncherDisplayModeV01.BorderlessFullscreen)
            && ((settings.Width == 320
                && settings.Height == 200)
                || (settings.Width == 640 && settings.Height == 400));

        /// <summary>
        /// Attaches, enables or disables the point-scaled presentation component on the given
        /// camera, and reports whether anything changed so the caller can force a viewport rebuild.
        /// The component is added only when the mode is active, so a camera that never needs it
        /// gets none.
        /// </summary>
        private bool ConfigurePointScaledWorld(Camera camera, out bool active)
        {
            bool cameraChanged = pointScaledWorldCamera != camera;
            if (cameraChanged)
            {
                // When the main camera is swapped, the old camera's component is turned off so two
                // presentations do not run at once.
                if (pointScaledWorldPresentation != null)
                {
                    pointScaledWorldPresentation.enabled = false;
                }
                pointScaledWorldCamera = camera;
                pointScaledWorldPresentation = camera
                    .GetComponent<ArenaPointScaledWorldPresentationV01>();
            }
            active = UsesPointScaledBorderlessOutput;
            if (active && pointScaledWorldPresentation == null)
            {
                pointScaledWorldPresentation = camera.gameObject
                    .AddComponent<ArenaPointScaledWorldPresentationV01>();
                cameraChanged = true;
            }
            if (pointScaledWorldPresentation != null)
            {
                // An enable-state flip also counts as a change, so leaving or entering
                // point-scaled mode forces the projection to be rebuilt.
                cameraChanged |= pointScaledWorldPresentation.enabled != active;
                if (active)
                {
                    pointScaledWorldPresentation.Configure(
                        settings.Width,
                        settings.Height);
                }
                pointScaledWorldPresentation.enabled = active;
            }
            return cameraChanged;
        }

        /// <summary>
        /// Sets the main camera's aspect, projection and viewport rectangle from the HUD geometry.
        /// It returns early when the camera, screen size, HUD profile, field of view and clip
        /// planes all match the last recorded values and nothing forces a rebuild. The audio
        /// listener is re-aimed at the camera on every call, even when the rest is skipped.
        /// </summary>
        private void ApplyClassicWorldViewport(bool force = false)
        {
            var playerCamera = Camera.main;
            if (playerCamera == null) return;
            originalAudio?.ProjectListenerCamera(playerCamera);
            bool pointScaledActive;
            force |= ConfigurePointScaledWorld(playerCamera, out pointScaledActive);
            // The damage camera effect counts only with no panel open, before
            // damagePresentationUntil, and when damage is not shown as a transition overlay.
            var cameraOverlayActive = activePanel.Length == 0
                && Time.unscaledTime < damagePresentationUntil
                && settings.DamageNotificationMode
                    != ArenaDamageNotificationModeV01.TransitionOverlay;
            // ORing in the previous damageCameraActive value forces one more rebuild on the call
            // after the effect ends, so the camera is restored.
            force |= damageCameraActive | cameraOverlayActive;
            damageCameraActive = cameraOverlayActive;
            int cameraId = playerCamera.GetInstanceID();
            if (!force
                && appliedViewportCameraId == cameraId
                && appliedViewportWidth == Screen.width
                && appliedViewportHeight == Screen.height
                && appliedViewportHudProfile == settings.HudProfile
                && Mathf.Approximately(
                    appliedViewportFieldOfView,
                    playerCamera.fieldOfView)
                && Mathf.Approximately(
                    appliedViewportNearClip,
                    playerCamera.nearClipPlane)
                && Mathf.Approximately(
                    appliedViewportFarClip,
                    playerCamera.farClipPlane))
            {
                return;
            }

            var presentation = GameplayPresentation();
            var worldRect = presentation.WorldRect;
            playerCamera.aspect = presentation.WorldAspect;
            // The projection is reset before scaling, so WorldFocalScale is applied to a fresh
            // matrix each time rather than compounding across calls.
            playerCamera.ResetProjectionMatrix();
            var projection = playerCamera.projectionMatrix;
            projection[0, 0] *= presentation.WorldFocalScale;
            projection[1, 1] *= presentation.WorldFocalScale;
            playerCamera.projectionMatrix = projection;
            // With side gutters or point-scaled output, the camera renders to the whole screen,
            // and the world band is placed by rewriting the projection's Y row instead of
            // shrinking the viewport.
            if (presentation.HasClassicHudSideGutters || pointScaledActive)
            {
                playerCamera.rect = new Rect(0f, 0f, 1f, 1f);
                var (worldScaleY, worldCenterY) =
                    presentation.FullscreenWorldProjectionCoefficients();
                var fullScreenProjection = playerCamera.projectionMatrix;
                // Row 1 becomes scaleY*row1 + centerY*row3. Since row 3 yields w, after the
                // perspective divide this maps NDC y to scaleY*y + centerY, which squeezes and
                // shifts the image vertically without changing the camera rect.
                for (int column = 0; column < 4; column++)
                {
                    fullScreenProjection[1, column] =
                        worldScaleY * fullScreenProjection[1, column]
                        + worldCenterY * fullScreenProjection[3, column];
                }
                playerCamera.projectionMatrix = fullScreenProjection;
                RecordAppliedViewport(playerCamera, cameraId);
                return;
            }
            // WorldRect is in pixels measured from the top; Unity's camera rect is normalized from
            // the bottom. On a 640x400 screen, a world area with Y 0 and height 300 gives y = (400
            // - 300) / 400 = 0.25 and height 0.75.
            var screenRect = new Rect(
                worldRect.X,
                worldRect.Y,
                worldRect.Width,
                worldRect.Height);
            playerCamera.rect = new Rect(
                screenRect.x / Screen.width,
                (Screen.height - screenRect.yMax) / Screen.height,
                screenRect.width / Screen.width,
                screenRect.height / Screen.height);
            RecordAppliedViewport(playerCamera, cameraId);
        }

        /// <summary>
        /// Both projection paths end here. It applies the damage presentation to the camera and
        /// then stores every value the early-out in ApplyClassicWorldViewport compares.
        /// </summary>
        private void RecordAppliedViewport(Camera playerCamera, int cameraId)
        {
            ApplyOriginalDamagePresentation(playerCamera);
            appliedViewportCameraId = cameraId;
            appliedViewportWidth = Screen.width;
            appliedViewportHeight = Screen.height;
            appliedViewportHudProfile = settings.HudProfile;
            appliedViewportFieldOfView = playerCamera.fieldOfView;
            appliedViewportNearClip = playerCamera.nearClipPlane;
            appliedViewportFarClip = playerCamera.farClipPlane;
        }

        /// <summary>
        /// Builds new geometry on each call from the live screen size and HUD profile, so callers
        /// always see the current layout.
        /// </summary>
        private ArenaGameplayPresentationGeometryV01 GameplayPresentation()
        {
            return new ArenaGameplayPresentationGeometryV01(
                Screen.width,
                Screen.height,
                settings.HudProfile);
        }

        /// <summary>
        /// Hit-tests the pointer against the HUD in top-left-origin pixels. A virtual pointer is
        /// used when one is active and translates; otherwise the mouse Y is flipped from Unity's
        /// bottom-left origin.
        /// </summary>
        private bool PointerOverGameplayHud()
        {
            var presentation = GameplayPresentation();
            var pointer = vanilla != null
                && vanilla.VirtualPointerActive
                && vanilla.TryVirtualPointerClientPosition(
                    presentation,
                    out var translatedPointer)
                ? translatedPointer
                : new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

            // Non-minimal profiles defer to the geometry's classic HUD test; only ModernMinimal
            // uses the three rectangles below.
            if (settings.HudProfile != ArenaHudProfileV01.ModernMinimal)
            {
                return presentation.ContainsClassicHud(pointer.x, pointer.y);
            }

            float effectiveScale = ModernHudEffectiveScale(
                Screen.width,
                Screen.height,
                settings.ModernTextScale);
            var statusDestination = ArenaClassicGameStartRendererV01
                .ModernMinimalStatusDestination(
                    presentation,
                    settings.UiScale);
            // The status strip sits 26 scaled units above the output area and is 22 tall, at least
            // 72 wide and clamped at the top edge. At scale 2 it starts 52 pixels above the output
            // area and is 44 tall.
            var statusRect = new Rect(
                statusDestination.X,
                Math.Max(0, statusDestination.Y - 26f * effectiveScale),
                Math.Max(72f * effectiveScale, statusDestination.Width),
                22f * effectiveScale);
            if (statusRect.Contains(pointer)) return true;
            var outputRect = new Rect(
                statusDestination.X,
                statusDestination.Y,
                statusDestination.Width,
                statusDestination.Height);
            if (outputRect.Contains(pointer)) return true;
            var messageRect = ModernHudMessagesRectangle(
                Screen.width,
                Screen.height,
                settings.ModernTextScale);
            return messageRect.Contains(pointer);
        }

        /// <summary>
        /// Shows the error text in the status line too, cancels any pending overwrite or delete
        /// confirmation, and pauses the simulation until DrawPersistenceError is dismissed.
        /// </summary>
        private void ShowPersistenceError(string message)
        {
            persistenceError = message;
            Status = message;
            overwritePending = false;
            ResetDeleteSaveConfirmation();
            ApplyProductSimulationPause(true);
        }

        /// <summary>
        /// Draws the centered error box over the presented frame with the cursor unlocked. The box
        /// is 220 tall and at most 640 wide, with at least 12 pixels of margin on each side on
        /// narrow screens.
        /// </summary>
        private void DrawPersistenceError()
        {
            vanilla?.Present();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            float width = Mathf.Min(Screen.width - 24f, 640f);
            var rect = new Rect(
                (Screen.width - width) * 0.5f,
                (Screen.height - 220f) * 0.5f,
                width,
                220f);
            GUI.Box(rect, "SAVE / LOAD");
            GUI.Label(
                new Rect(rect.x + 16f, rect.y + 30f, rect.width - 32f, 135f),
                persistenceError,
                wrapStyle);
            // Escape, Return and keypad Enter dismiss the box like the button. The key event is
            // consumed so it does not also reach other handlers in the same GUI pass.
            bool returnKey = Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Escape
                    || Event.current.keyCode == KeyCode.Return
                    || Event.current.keyCode == KeyCode.KeypadEnter);
            if (GUI.Button(
                    new Rect(
                        rect.x + 16f,
                        rect.yMax - 42f,
                        rect.width - 32f,
                        28f),
                    "Return")
                || returnKey)
            {
                if (returnKey) Event.current.Use();
                persistenceError = string.Empty;
                // Input state is re-entered with the current left-button state so a held click is
                // not read as a new press. The pause stays on only outside the playable screen or
                // while a panel is open.
                classicInput.EnterState(Input.GetMouseButton(0));
                ApplyProductSimulationPause(
                    ScreenState != ArenaGameStartScreenV01.PlayableGame
                    || activePanel.Length != 0);
            }
        }

        private string SourceSlotLabel(int slot)
        {
            return ReadSaveSlotMetadata(slot).Label;
        }

        /// <summary>
        /// Blank values become "Unknown". Anything longer than 14 characters is cut to 11 plus
        /// "...", so a 20-character name displays as exactly 14 characters.
        /// </summary>
        private static string CompactSaveSlotField(string value)
        {
            const int limit = 14;
            string text = string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
            return text.Length <= limit ? text : text.Substring(0, limit - 3) + "...";
        }

        /// <summary>
        /// Produces "number. name Llevel location date", with the zero-based slot shown one higher
        /// and the timestamp in invariant MM/dd/yy form.
        /// </summary>
        private string FormatSaveSlotLabel(
            int slot,
            ArenaGameStartSavePayloadV01 metadata,
            string locationName)
        {
            return string.Format(
                "{0}. {1} L{2} ",
                slot + 1,
                CompactSaveSlotField(metadata.CharacterName),
                metadata.DisplayLevel)
                + CompactSaveSlotField(locationName)
                + " "
                + metadata.TimestampUtc.ToString(
                    "MM/dd/yy",
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resolves a readable place name for a save, trying in order: the saved id as a registry
        /// location; the persistent map entry for that id; the current location if the id is the
        /// current map; the chain of return contexts back to a known source; and finally the world
        /// map's current location. A found location uses its SourceName, then a quest dungeon name
        /// for its id, else "Unknown".
        /// </summary>
        private string SaveSlotLocationName(
            ArenaGameStartSavePayloadV01 metadata)
        {
            string locationId = metadata.LocationId ?? string.Empty;
            var definition = ir(locationId);
            var runtime = metadata.Universal?.WorldRuntime;
            if (definition == null && runtime != null)
            {
                if (runtime.Maps != null
                    && runtime.Maps.TryGetValue(locationId, out var persistentMap))
                {
                    definition = ir(persistentMap?.LocationId);
                }
                if (definition == null
                    && string.Equals(
                        runtime.CurrentMapId,
                        locationId,
                        StringComparison.Ordinal))
                {
                    definition = ir(runtime.CurrentLocationId);
                }
                // Each hop moves locationId to the return context's source map. The set stops the
                // walk when a map id repeats, so a cycle of return contexts ends instead of
                // looping.
                var chain = new HashSet<string>(StringComparer.Ordinal);
                while (definition == null
                    && chain.Add(locationId)
                    && runtime.ReturnContextByDestinationMapId != null
                    && runtime.ReturnContextByDestinationMapId.TryGetValue(
                        locationId,
                        out var returnContext)
                    && returnContext != null)
                {
                    definition = ir(returnContext.SourceLocationId)
                        ?? ir(returnContext.SourceMapId);
                    locationId = returnContext.SourceMapId ?? string.Empty;
                }
            }
            definition ??= ir(
                metadata.Universal?.WorldMap?.CurrentLocationId);
            if (definition == null)
            {
                return "Unknown";
            }
            if (!string.IsNullOrWhiteSpace(definition.SourceName))
            {
                return definition.SourceName;
            }
            var questNames = metadata.Universal?.Engines?.QuestRuntime
                ?.OriginalLocalDungeonNames;
            return questNames != null
                && questNames.TryGetValue(definition.LocationId, out string questName)
                && !string.IsNullOrWhiteSpace(questName)
                    ? questName
                    : "Unknown";

            // The location of this id in the world registry; a blank or unknown id gives null.
            ArenaWorldLocationDefinitionV02 ir(string id) => string.IsNullOrWhiteSpace(id)
                ? null
                : travelLocations?.Locations.FirstOrDefault(value => string.Equals(value.LocationId, id, StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns cached metadata for a slot, checking the file at most once a second. When the
        /// path, existence, size and write time are unchanged and the last read did not hit an IO
        /// error, the cached entry is kept and only its next check time is advanced. Otherwise the
        /// file is parsed again, and Compatible becomes true only after Inspect succeeds.
        /// </summary>
        private SaveSlotMetadata ReadSaveSlotMetadata(int slot)
        {
            string path = SlotPath(slot);
            double now = Time.realtimeSinceStartupAsDouble;
            saveSlotMetadata.TryGetValue(slot, out var cached);
            if (cached != null
                && cached.Path == path
                && now < cached.NextCheckAt)
            {
                return cached;
            }
            // A slot with no file keeps this "N. Empty" label and is not Compatible.
            var result = new SaveSlotMetadata
            {
                Path = path,
                Label = string.Format("{0}. Empty", slot + 1),
                NextCheckAt = now + 1d
            };
            try
            {
                var info = new FileInfo(path);
                result.Exists = info.Exists;
                if (result.Exists)
                {
                    result.Length = info.Length;
                    result.LastWriteUtc = info.LastWriteTimeUtc;
                }
                if (cached != null
                    && !cached.RetryRead
                    && cached.Path == path
                    && cached.Exists == result.Exists
                    && cached.Length == result.Length
                    && cached.LastWriteUtc == result.LastWriteUtc)
                {
                    cached.NextCheckAt = result.NextCheckAt;
                    return cached;
                }
                if (result.Exists)
                {
                    var metadata = ArenaGameStartPersistenceV01.Inspect(File.ReadAllText(path));
                    string locationName = SaveSlotLocationName(metadata);
                    result.Label = FormatSaveSlotLabel(slot, metadata, locationName);
                    result.TimestampUtc = metadata.TimestampUtc;
                    result.Compatible = true;
                }
            }
            catch (IOException)
            {
                // Only IO errors set RetryRead, so the next check re-reads even if the file stats
                // look the same. Other failures, such as a payload Inspect rejects, stay cached as
                // Unavailable until the file changes.
                result.RetryRead = true;
                result.Label = string.Format(
                    "{0}. Unavailable",
                    slot + 1);
            }
            catch
            {
                result.Label = string.Format(
                    "{0}. Unavailable",
                    slot + 1);
            }
            saveSlotMetadata[slot] = result;
            return result;
        }

        /// <summary>
        /// Scans slots 0 through 9 and returns the compatible one with the newest timestamp, or -1
        /// if none. Because the LINQ ordering is stable, equal timestamps resolve to the lowest
        /// slot.
        /// </summary>
        private int LatestCompatibleSlot()
        {
            return Enumerable.Range(0, 10)
                .Select(slot => (Slot: slot, Metadata: ReadSaveSlotMetadata(slot)))
                .Where(value => value.Metadata.Compatible)
                .OrderByDescending(value => value.Metadata.TimestampUtc)
                .Select(value => value.Slot)
                .DefaultIfEmpty(-1)
                .First();
        }

        /// <summary>
        /// Slot numbers are zero-padded to two digits, so slot 3 maps to
        /// "arena-game-start-save-slot-03-v03.json" under savePath.
        /// </summary>
        private string SlotPath(int slot)
        {
            return Path.Combine(
                savePath,
                $"arena-game-start-save-slot-{slot:D2}-v03.json");
        }

        /// <summary>
        /// Handles one frame of the classic pause screen. Keyboard targets are registered each time
        /// it is drawn, menu-back closes the panel, and a pointer click is matched against fixed
        /// rectangles in the coordinate space TryConsumeSourcePointer returns. The screen is then
        /// composed with the current volumes as percentages.
        /// </summary>
        private void DrawClassicPause()
        {
            foreach (var target in KeyboardPauseTargets)
            {
                vanilla.RegisterKeyboardMenuTarget(target);
            }
            if (ConsumeSourceMenuBack())
            {
                TogglePanel("PAUSE");
                return;
            }
            if (TryConsumeSourcePointer(out var pointer))
            {
                var sourceEffectsUp = new RectInt(46, 79, 17, 10);
                var sourceEffectsDown = new RectInt(46, 104, 17, 10);
                var sourceMusicUp = new RectInt(119, 79, 17, 10);
                var sourceMusicDown = new RectInt(119, 104, 17, 10);
                var sourceSettings = ArenaClassicGameStartRendererV01
                    .PauseSettingsButtonRectangle;
                var sourceLoad = new RectInt(65, 118, WildernessSeamArrivalInsetArenaUnits, 29);
                var sourceSave = new RectInt(129, 118, WildernessSeamArrivalInsetArenaUnits, 29);
                var sourceQuit = new RectInt(193, 118, WildernessSeamArrivalInsetArenaUnits, 29);
                var sourceResume = new RectInt(257, 118, 63, 29);
                if (sourceEffectsUp.Contains(pointer))
                {
                    // Volume steps are 0.1 and clamped to 0..1. Each change is pushed to the
                    // running audio and saved to the launcher settings at once.
                    settings.EffectsVolume = Mathf.Clamp01(
                        settings.EffectsVolume + 0.1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (sourceEffectsDown.Contains(pointer))
                {
                    settings.EffectsVolume = Mathf.Clamp01(
                        settings.EffectsVolume - 0.1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (sourceMusicUp.Contains(pointer))
                {
                    settings.MusicVolume = Mathf.Clamp01(
                        settings.MusicVolume + 0.1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (sourceMusicDown.Contains(pointer))
                {
                    settings.MusicVolume = Mathf.Clamp01(
                        settings.MusicVolume - 0.1f);
                    ApplyAudioSettingsToRuntime();
                    PersistLauncherSettings();
                }
                else if (sourceSettings.Contains(pointer))
                {
                    OpenInGameSettings();
                    return;
                }
                else if (new RectInt(0, 118, 65, 29).Contains(pointer))
                {
                    // The new-game area closes the panel, disables the playable controller and
                    // unpauses before starting, so the old session stops receiving input.
                    activePanel = string.Empty;
                    if (PlayableController != null)
                    {
                        PlayableController.enabled = false;
                    }
                    ApplyProductSimulationPause(false);
                    BeginNewGame();
                }
                else if (sourceLoad.Contains(pointer)
                    || sourceSave.Contains(pointer))
                {
                    SwitchSourcePanel("SAVELOAD");
                }
                else if (sourceQuit.Contains(pointer))
                {
                    Application.Quit();
                }
                else if (sourceResume.Contains(pointer))
                {
                    TogglePanel("PAUSE");
                }
                else
                {
                    // A click that hits no control returns before the press timer is set, so stray
                    // clicks give no pressed feedback.
                    return;
                }
                pausePressedUntil = Time.realtimeSinceStartup + 0.12f;
            }
            // Rounding hides float drift from repeated 0.1 steps, for example 0.70000005 becomes
            // 70.
            int effects = Mathf.RoundToInt(settings.EffectsVolume * 100f);
            int music = Mathf.RoundToInt(settings.MusicVolume * 100f);
            vanilla.ComposePause(effects, music);
            vanilla.Present();
        }

        private void DrawDeath()
        {
            GUILayout.Label("YOU HAVE DIED", titleStyle);
            // The load button is disabled when no compatible slot exists (latest is -1). Otherwise
            // it loads the newest save by making it the selected slot before requesting the load.
            int latest = LatestCompatibleSlot();
            GUI.enabled = latest >= 0;
            if (GUILayout.Button(
                    "LOAD LAST SAVE",
                    GUILayout.Height(52)))
            {
                selectedSaveSlot = latest;
                RequestLoadGame();
            }
            GUI.enabled = true;
            if (GUILayout.Button(
                    "RETURN TO MAIN MENU",
                    GUILayout.Height(44)))
            {
                activePanel = string.Empty;
                if (PlayableController != null)
                {
                    PlayableController.enabled = false;
                }
                OpenMainMenu();
            }
        }

        /// <summary>
        /// Handles Escape or menu-back during play. It returns true when the press is consumed, and
        /// false outside the playable screen or on the death and level-up panels, which handle
        /// their own input. Storing the frame number means a second call in the same frame reports
        /// consumed without toggling again.
        /// </summary>
        private bool HandleGameplayEscape(bool pressed, int frame)
        {
            if (!pressed || ScreenState != ArenaGameStartScreenV01.PlayableGame
                || activePanel is "DEATH"
                    or "LEVELUPNOTICE"
                    or "LEVELUP")
                return false;
            if (sourceMenuBackFrame == frame)
                return true;
            sourceMenuBackFrame = frame;
            // With no panel open, cancelling a pending door spell takes priority over opening the
            // pause menu.
            if (activePanel.Length == 0
                && (PlayableController?.CancelPendingDoorSpell() ?? false))
                return true;
            if (activePanel.Length == 0)
            {
                TogglePanel("PAUSE");
            }
            else
            {
                CloseSourcePanel();
            }
            return true;
        }

        /// <summary>
        /// Routes panel hotkeys once Escape has had its turn. It stops early on death and level-up
        /// panels and on panels that claim the gameplay shortcuts.
        /// </summary>
        private void HandlePanelShortcuts()
        {
            if (activePanel is "DEATH" or "LEVELUPNOTICE" or "LEVELUP")
                return;
            if (HandleGameplayEscape(
                    Input.GetKeyDown(KeyCode.Escape) || IntentDown(ArenaInputIntentV01.MenuBack),
                    Time.frameCount))
                return;
            if (SourcePanelOwnsGameplayShortcuts(activePanel))
                return;
            // Shortcut7 closes the world map when it is open and otherwise tries to open it,
            // returning so no other shortcut runs that frame.
            if (IntentDown(ArenaInputIntentV01.Shortcut7))
            {
                if (activePanel == "WORLDMAP")
                {
                    CloseSourcePanel();
                    return;
                }
                TryOpenWorldMap();
                return;
            }
            if (IntentDown(ArenaInputIntentV01.Shortcut1))
            {
                TogglePanel("INVENTORY");
            }
            if (IntentDown(ArenaInputIntentV01.Shortcut2))
            {
                TogglePanel("SPELLBOOK");
            }
            if (IntentDown(ArenaInputIntentV01.Shortcut3))
            {
                TogglePanel("CHARACTER");
            }
            if (IntentDown(ArenaInputIntentV01.CharacterStatus))
            {
                TogglePanel("STATUS");
            }
            if (IntentDown(ArenaInputIntentV01.Shortcut4))
            {
                // Shortcut4 closes either map panel if one is open, so it works as a back key from
                // the world map as well as an automap toggle.
                if (activePanel is "AUTOMAP" or "WORLDMAP") CloseSourcePanel();
                else TogglePanel("AUTOMAP");
            }
            if (IntentDown(ArenaInputIntentV01.Shortcut5))
            {
                TogglePanel("JOURNAL");
            }
            if (IntentDown(ArenaInputIntentV01.Shortcut6))
            {
                TogglePanel("REST");
            }
        }

        /// <summary>
        /// Applies the original option keys pressed this frame, then saves launcher settings once
        /// if any setting changed. F1 and F2 are special cases that never count as setting changes.
        /// </summary>
        private void HandleOriginalOptionHotkeys()
        {
            if (SourcePanelOwnsGameplayShortcuts(activePanel)) return;
            bool changedSetting = false;
            foreach (var key in OriginalOptionKeys)
            {
                if (!Input.GetKeyDown(key)
                    || !OriginalOptionKeyAvailable(settings, key)) continue;
                if (key == KeyCode.F1)
                {
                    // F1 opens the character panel only in the production profile when the review
                    // guide is unavailable; otherwise it does nothing here.
                    if (ProductionProfile && !ReviewGuideAvailable)
                    {
                        TogglePanel("CHARACTER");
                    }
                    continue;
                }
                if (key == KeyCode.F2)
                {
                    if (game != null)
                    {
                        // F2 reports the player's position converted from arena units to cells. It
                        // needs a running game, so it is skipped before one exists.
                        AddMessage(
                            OriginalOptionFeedback(
                                settings,
                                key,
                                ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.X),
                                ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.Y)),
                            ArenaPlayerMessageTypeV03.SystemOfficial,
                            0L,
                            "SYSTEM",
                            "PLAYER");
                    }
                    continue;
                }
                if (!TryApplyOriginalOptionKey(settings, key)) continue;
                changedSetting = true;
                string feedback = OriginalOptionFeedback(settings, key);
                if (feedback.Length != 0)
                {
                    AddMessage(feedback, ArenaPlayerMessageTypeV03.SystemOfficial, 0L, "SYSTEM", "PLAYER");
                }
            }
            if (changedSetting)
            {
                PersistLauncherSettings();
            }
        }

        /// <summary>
        /// A key is usable only outside the Keyboard profile and only when no binding in the active
        /// profile uses its name. For example, KeyCode.F3 is compared as "F3", ignoring case, so
        /// rebinding an action to F3 disables the F3 option key.
        /// </summary>
        private static bool OriginalOptionKeyAvailable(
            ArenaGameSettingsV01 options,
            KeyCode key)
        {
            if (options.ControlProfile == ArenaControlProfileV01.Keyboard) return false;
            return !options.Rebindings.ResolveBindings(options.ControlProfile)
                .Any(binding => string.Equals(
                    binding.Binding,
                    key.ToString(),
                    StringComparison.OrdinalIgnoreCase));
        }
    }
}
