/*
 * Drives the global Unity render state for one loaded map: ambient light, camera clear colour and
 * far clip, the exterior sun, a classic sky child, weather surfaces, a GUI rain or snow overlay,
 * and distance fog published as shader globals. Configure copies a policy and, for outdoor maps,
 * creates a disabled sun; Activate then claims a static owner slot and writes either the exterior
 * or the interior state. While it owns that slot, ApplyWorldClock runs each tick: it compares the
 * projection with the cached weather fields, reapplies palette and surfaces only on a change, and
 * reruns the fog decision. Deactivate, OnDisable and OnDestroy hand the slot back, and Deactivate
 * zeroes the shared shader globals only when this instance still holds it.
 */
using System;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Applies a map's environment policy to Unity render state: ambient light,
    /// camera clear colour and far clip, exterior sun, classic sky, weather
    /// surfaces, precipitation overlay and distance fog. Only one instance owns
    /// the global render state at a time.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaMapEnvironmentRuntimeV01 : MonoBehaviour
    {
        /// <summary>
        /// Public identifiers and shader property names; the renderer settings below only take
        /// effect in materials whose shaders read these global names.
        /// </summary>
        public const string RuntimeId = "ARENA_MAP_ENVIRONMENT_RUNTIME_V01";
        public const string EnvironmentRootName = "ARENA_MAP_ENVIRONMENT_ROOT_V01";
        public const string ExteriorSunName = "ARENA_EXTERIOR_SUN_V01";
        /// <summary>
        /// Each property is written through Shader.SetGlobalFloat or SetGlobalColor, so every
        /// material that reads it sees one process-wide value, whichever instance wrote it last.
        /// </summary>
        public const string ExteriorFullBrightShaderProperty
            = "_ArenaExteriorFullBright";
        public const string PlayerSpellLightEndShaderProperty
            = "_ArenaPlayerSpellLightEnd";
        public const string ExteriorHorizonFogBlendShaderProperty
            = "_ArenaExteriorHorizonFogBlend";
        public const string ExteriorDistanceFogEnabledShaderProperty
            = "_ArenaExteriorDistanceFogEnabled";
        public const string SettlementSkyFogEnabledShaderProperty
            = "_ArenaSettlementSkyFogEnabled";
        public const string ExteriorDistanceFogColorShaderProperty
            = "_ArenaExteriorDistanceFogColor";
        public const string ExteriorDistanceFogStartShaderProperty
            = "_ArenaExteriorDistanceFogStart";
        public const string ExteriorDistanceFogEndShaderProperty
            = "_ArenaExteriorDistanceFogEnd";

        /// <summary>
        /// Exterior ambient and clear colours for the ordinary palette; the
        /// dreary colours replace them while the weather uses the dreary palette.
        /// </summary>
        public static readonly Color ExteriorAmbientColor = new(0.72f, 0.72f, 0.72f, 1f);
        /// <summary>
        /// Sky background doubles as the exterior camera clear colour and the Unity fog colour set
        /// on activation.
        /// </summary>
        public static readonly Color ExteriorSkyBackgroundColor = new(0.42f, 0.58f, 0.78f, 1f);
        public static readonly Color ExteriorSunColor = Color.white;
        public const int DrearyAmbientTranslationIndex = 32;
        public const int DrearySkyTranslationIndex = 182;
        /// <summary>
        /// Color32 values convert implicitly to Color wherever they are assigned to RenderSettings
        /// or a camera; 0xff alpha becomes 1.
        /// </summary>
        public static readonly Color32 DrearyAmbientColor
            = new(0x3b, 0x42, 0x3f, 0xff);
        public static readonly Color32 DrearySkyBackgroundColor
            = new(0x46, 0x4a, 0x4e, 0xff);
        /// <summary>
        /// Target colour of wilderness night fog; distances move toward ExteriorNightFogStart and
        /// ExteriorNightFogEnd as night deepens.
        /// </summary>
        public static readonly Color ExteriorNightFogColor = Color.black;
        public static readonly Color MorrowindDayHazeColor
            = new(0.38f, 0.39f, 0.40f, 1f);
        public static readonly Color MorrowindCityAshFogColor
            = new(0.26f, 0.26f, 0.26f, 1f);
        /// <summary>
        /// Clear colour and fog colour for interior maps flagged with SourceOutdoorDungeonSky.
        /// </summary>
        private static readonly Color32 OutdoorDungeonFogColor
            = new(139, 139, 150, 255);
        /// <summary>
        /// GUI tint colours for the precipitation overlay drawn in OnGUI.
        /// </summary>
        public static readonly Color32 OriginalRainColor = new(79, 79, 91, 255);
        public static readonly Color32 OriginalSnowColor = new(212, 232, 248, 255);
        /// <summary>
        /// Fixed rotation given to the exterior sun on each exterior activation.
        /// </summary>
        public static readonly Vector3 ExteriorSunEuler = new(48f, -32f, 0f);
        public const float ExteriorSunIntensity = 0.9f;
        /// <summary>
        /// Wilderness far clip is also the "no fog" distance that night fog lerps away from;
        /// ModernOutdoorFarClip is simply the settlement value.
        /// </summary>
        public const float ModernSettlementFarClip = 128f;
        public const float ModernWildernessFarClip = 2048f;
        public const float ModernOutdoorFarClip = ModernSettlementFarClip;
        /// <summary>
        /// At nightBlend 1 the wilderness fog starts at 16 units and is full by 48.
        /// </summary>
        public const float ExteriorNightFogStart = 16f;
        public const float ExteriorNightFogEnd = 48f;
        /// <summary>
        /// Inspector-visible copies of the policy; Configure overwrites them, and the fog and
        /// far-clip code reads MapFamilyId from here, not from the policy.
        /// </summary>
        public string MapId = "";
        public bool IsOutdoor;
        public string MapFamilyId = "";
        public string EnvironmentProfileId = "";
        public string EnvironmentCategory = "";
        public string CameraClearPolicy = "";
        public string SkyPolicy = "";
        public string FogPolicy = "";
        public string PlayerLightPolicy = "";
        /// <summary>
        /// Not set by Configure; when true, the interior path uses the grey outdoor-dungeon clear
        /// colour, full-bright shading and player-light-radius fog.
        /// </summary>
        public bool SourceOutdoorDungeonSky;
        public string WeatherHookPolicy = "";
        public string WorldClockHookPolicy = "";
        /// <summary>
        /// Runtime flags; IsEnvironmentActive with activeOwner == this is the gate every per-tick
        /// method checks before touching global state.
        /// </summary>
        public bool IsEnvironmentActive;
        public bool WorldClockHookBound;
        public bool WeatherHookBound;
        /// <summary>
        /// Cached projection values from the last ApplyWorldClock; -1 and "UNBOUND" guarantee the
        /// first tick counts as a weather change.
        /// </summary>
        public long LastWorldMinutes = -1;
        public string LastDayPhase = "UNBOUND";
        public string LastWeatherHookId = "UNBOUND";
        public string LastWeatherVisual = "UNBOUND";
        public string ActiveWeatherPaletteResourceId = "NONE";
        public int LastWeatherDisplayCode = -1;
        public int ActiveWeatherPrecipitationCount;
        public int ActiveWeatherPrecipitationPaletteIndex = -1;
        public string ActiveWeatherSurfaceState = "UNBOUND";
        /// <summary>
        /// Diagnostics of the last fog decision; only ApplyExteriorFog writes them, and they are
        /// not reset by Deactivate.
        /// </summary>
        public bool ExteriorFogActive;
        public float ExteriorFogBlend;
        public float ExteriorHorizonFogBlend;
        public string LastProvinceId = "";
        public string ExteriorFogReason = "NONE";
        /// <summary>
        /// Counters for inspection: surfaces found on the last weather apply, and activations and
        /// deactivations including forced replacement.
        /// </summary>
        public int WeatherSurfaceBindingCount;
        public int ActivationCount;
        public int DeactivationCount;
        /// <summary>
        /// Records the outcome of the last classic sky creation attempt, including the exception
        /// type and message on failure.
        /// </summary>
        public string ClassicSkyResult = "NOT_CONFIGURED";
        public Light? ExteriorSun;
        public ArenaOutdoorHorizonRuntimeV01? OutdoorHorizon;
        public ArenaClassicSkyRuntimeV01? ClassicSky;

        /// <summary>
        /// Null until Configure runs; Activate refuses to run without it.
        /// </summary>
        private ArenaMapEnvironmentPolicyV01? policy;
        /// <summary>
        /// Static, so one slot is shared by every instance in the process; Activate, Deactivate and
        /// ResetActiveOwnerForTests are the only writers.
        /// </summary>
        private static ArenaMapEnvironmentRuntimeV01? activeOwner;
        /// <summary>
        /// Cached weather surfaces found under the surface owner root; rescanned when that root
        /// changes or a cached entry has been destroyed.
        /// </summary>
        private ArenaWeatherSurfaceRuntimeV01[] weatherSurfaces
            = Array.Empty<ArenaWeatherSurfaceRuntimeV01>();
        private Transform? weatherSurfaceOwnerRoot;
        /// <summary>
        /// Set on outdoor activation because ApplyExteriorEnvironment overwrites ambient and clear
        /// colours with the ordinary palette; forces the next tick to reapply weather even if the
        /// projection is unchanged.
        /// </summary>
        private bool weatherPresentationNeedsReapply;

        /// <summary>
        /// ActiveMapId is empty when no instance owns the render state.
        /// </summary>
        public static ArenaMapEnvironmentRuntimeV01? ActiveOwner => activeOwner;
        public static string ActiveMapId => activeOwner == null
            ? ""
            : activeOwner.MapId;

        /// <summary>
        /// Throws for any family other than the four listed below; ApplyExteriorEnvironment reads
        /// this inside its camera loop, so an outdoor map with another family throws there after
        /// ambient, fog and sky state are already written.
        /// </summary>
        public float EffectiveOutdoorFarClip
            => ResolveOutdoorFarClip(MapFamilyId);

        /// <summary>
        /// Exact, case-sensitive match: "SETTLEMENT_TOWN" gives 128, "WILDERNESS_COMPOSITION_BASE"
        /// gives 2048, and null throws with "&lt;null&gt;" in the message.
        /// </summary>
        public static float ResolveOutdoorFarClip(string mapFamilyId)
            => mapFamilyId switch
            {
                "WILDERNESS_COMPOSITION_BASE" =>
                    ModernWildernessFarClip,
                "SETTLEMENT_CITY" or "SETTLEMENT_TOWN"
                    or "SETTLEMENT_VILLAGE" => ModernSettlementFarClip,
                _ => throw new InvalidOperationException(
                    "OUTDOOR_FAR_CLIP_MAP_FAMILY_INVALID:"
                    + (mapFamilyId ?? "<null>")),
            };

        /// <summary>
        /// Creates the outdoor horizon once for an outdoor map.
        /// </summary>
        public void ConfigureOutdoorHorizon(
            ArenaNormalizedMapPackage package,
            ArenaPresentationAssetCatalogV01 catalog,
            ArenaMapPresentationProfileV01 profile)
        {
            // IsOutdoor is only set by Configure, so calling this first silently does nothing; the
            // null checks also run only for outdoor maps.
            if (!IsOutdoor)
            {
                return;
            }

            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }

            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            // A second call throws instead of stacking a second horizon object.
            if (OutdoorHorizon != null)
            {
                throw new InvalidOperationException(
                    "OUTDOOR_HORIZON_ALREADY_CONFIGURED");
            }

            var horizonObject = new GameObject(
                "ARENA_OUTDOOR_HORIZON_ROOT_V01");
            // Parented with worldPositionStays false so the horizon sits at this object's local
            // origin and is destroyed with it.
            horizonObject.transform.SetParent(transform, false);
            OutdoorHorizon = horizonObject.AddComponent<
                ArenaOutdoorHorizonRuntimeV01>();
            OutdoorHorizon.Configure(package, catalog, profile);
        }

        /// <summary>
        /// Copies the environment policy and, for outdoor maps, creates the
        /// disabled exterior sun.
        /// </summary>
        public void Configure(
            string mapId,
            ArenaMapEnvironmentPolicyV01 environmentPolicy)
        {
            // Map id feeds ActiveMapId and the particle seed, so blank ids are rejected before any
            // field is touched.
            if (string.IsNullOrWhiteSpace(mapId))
            {
                throw new ArgumentException(
                    "MAP_ENVIRONMENT_MAP_ID_REQUIRED",
                    nameof(mapId));
            }

            // The policy reference is kept; the category string is upper-cased so later
            // comparisons are ordinal.
            policy = environmentPolicy ?? throw new ArgumentNullException(
                nameof(environmentPolicy));
            MapId = mapId;
            MapFamilyId = policy.MapFamilyId;
            EnvironmentProfileId = policy.EnvironmentProfileId;
            EnvironmentCategory = policy.Category.ToString().ToUpperInvariant();
            CameraClearPolicy = policy.CameraClearPolicy;
            SkyPolicy = policy.SkyPolicy;
            FogPolicy = policy.FogPolicy;
            PlayerLightPolicy = policy.PlayerLightPolicy;
            WeatherHookPolicy = policy.WeatherHookPolicy;
            WorldClockHookPolicy = policy.WorldClockHookPolicy;
            IsOutdoor = policy.IsOutdoor;
            // Repeat calls reuse an existing sun; only the first outdoor configuration creates
            // one.
            if (IsOutdoor && ExteriorSun == null)
            {
                var sunObject = new GameObject(ExteriorSunName);
                sunObject.transform.SetParent(transform, false);
                ExteriorSun = sunObject.AddComponent<Light>();
                ExteriorSun.type = LightType.Directional;
                ExteriorSun.intensity = ExteriorSunIntensity;
                ExteriorSun.color = ExteriorSunColor;
                ExteriorSun.shadows = LightShadows.None;
                // Left disabled here; ApplyExteriorEnvironment enables it and interior or
                // deactivation paths disable it again.
                ExteriorSun.enabled = false;
            }
        }

        /// <summary>
        /// Takes ownership of the global render state, releasing any previous
        /// owner, and applies the exterior or interior environment.
        /// </summary>
        public void Activate(ArenaMapPresentationProfileV01 classicProfile)
        {
            // The profile is required even for outdoor maps, although only the interior path reads
            // it.
            if (classicProfile == null)
            {
                throw new ArgumentNullException(nameof(classicProfile));
            }

            if (policy == null)
            {
                throw new InvalidOperationException("MAP_ENVIRONMENT_NOT_CONFIGURED");
            }

            // The previous owner is disabled but its shader globals are left for this instance to
            // overwrite below.
            if (activeOwner != null && activeOwner != this)
            {
                activeOwner.RelinquishForReplacement();
            }

            activeOwner = this;
            IsEnvironmentActive = true;
            ActivationCount++;
            // Clears any leftover spell-light radius; ApplyPlayerSpellLight republishes it for
            // interiors.
            Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, 0f);
            if (IsOutdoor)
            {
                weatherPresentationNeedsReapply = true;
                ApplyExteriorEnvironment();
            }
            else
            {
                // Interior maps take every value from the presentation profile and never get a
                // world-clock pass, since ApplyWorldClock returns early for them.
                ApplyClassicInteriorEnvironment(classicProfile);
            }
        }

        /// <summary>
        /// Publishes the player's light-spell radius for interiors; exteriors
        /// and inactive spells publish zero.
        /// </summary>
        public void ApplyPlayerSpellLight(ArenaGlobalRpgStateV01 player)
        {
            // Calls from an inactive or replaced instance are ignored so they cannot overwrite the
            // current owner's global.
            if (!ReferenceEquals(activeOwner, this) || !IsEnvironmentActive)
            {
                return;
            }

            // Radius converts source units to world units at 128 per unit; for example 384 source
            // units publish 3. Exteriors always publish 0.
            var radius = !IsOutdoor
                && ArenaLightRuntimeV01.IsActive(player)
                ? ArenaLightRuntimeV01.EndRadiusSourceUnits(player)
                    / 128f
                : 0f;
            Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, radius);
        }

        /// <summary>
        /// Applies the world clock and weather to an exterior: the classic sky
        /// follows every tick, the weather palette and surfaces only when the
        /// weather or day phase changed, and the distance fog is re-evaluated.
        /// </summary>
        public void ApplyWorldClock(ArenaWorldClockProjectionV02 projection)
        {
            // The null check precedes the ownership check, so a null projection throws even on an
            // inactive instance.
            if (projection == null)
            {
                throw new ArgumentNullException(nameof(projection));
            }

            if (!ReferenceEquals(activeOwner, this) || !IsEnvironmentActive)
            {
                return;
            }

            if (!IsOutdoor)
            {
                return;
            }

            // Enum names are upper-cased and compared ordinally against the cached strings below.
            var dayPhase = projection.DayPhase.ToString().ToUpperInvariant();
            var weatherVisual = projection.WeatherPresentation.Visual.ToString()
                .ToUpperInvariant();
            // Computed against the cached values before they are overwritten below; moving the
            // assignments above this line would make every tick look unchanged.
            var weatherChanged = !WorldClockHookBound
                || !WeatherHookBound
                || weatherPresentationNeedsReapply
                || !string.Equals(LastDayPhase, dayPhase,
                    StringComparison.Ordinal)
                || !string.Equals(LastWeatherHookId,
                    projection.WeatherHookId, StringComparison.Ordinal)
                || !string.Equals(LastWeatherVisual, weatherVisual,
                    StringComparison.Ordinal)
                || !string.Equals(ActiveWeatherPaletteResourceId,
                    projection.WeatherPresentation.PaletteResourceId,
                    StringComparison.Ordinal)
                || LastWeatherDisplayCode
                    != projection.WeatherPresentation.DisplayCode
                || ActiveWeatherPrecipitationCount
                    != projection.WeatherPresentation.PrecipitationCount
                || ActiveWeatherPrecipitationPaletteIndex
                    != projection.WeatherPresentation.PrecipitationPaletteIndex;
            // The cache is refreshed unconditionally, including LastWorldMinutes, which also
            // reseeds the precipitation particles in OnGUI.
            LastWorldMinutes = projection.WorldMinutes;
            LastDayPhase = dayPhase;
            LastWeatherHookId = projection.WeatherHookId;
            LastWeatherVisual = weatherVisual;
            ActiveWeatherPaletteResourceId
                = projection.WeatherPresentation.PaletteResourceId;
            LastWeatherDisplayCode = projection.WeatherPresentation.DisplayCode;
            ActiveWeatherPrecipitationCount
                = projection.WeatherPresentation.PrecipitationCount;
            ActiveWeatherPrecipitationPaletteIndex
                = projection.WeatherPresentation.PrecipitationPaletteIndex;
            WorldClockHookBound = true;
            WeatherHookBound = true;
            weatherPresentationNeedsReapply = false;

            // Retries sky creation each tick if an earlier attempt failed, then hands the sun to
            // the sky every tick regardless of weatherChanged.
            EnsureClassicSky();
            ClassicSky?.ApplyWorldClock(projection, ExteriorSun);
            // Palette and surface work is skipped on ticks where nothing in the cache changed; fog
            // below is re-evaluated every tick because daylight can change within a phase.
            if (weatherChanged)
            {
                ApplyWeatherPresentation(projection.WeatherPresentation,
                    projection.DayPhase);
                ApplyWeatherSurfaces(projection.WeatherPresentation.Visual);
            }
            ApplyExteriorFog(projection);
        }

        /// <summary>
        /// Releases this environment; the global shader state is cleared only
        /// when this instance is the active owner.
        /// </summary>
        public void Deactivate()
        {
            // Returns only when already inactive and not the owner, so OnDisable followed by
            // OnDestroy counts one deactivation.
            if (!IsEnvironmentActive && !ReferenceEquals(activeOwner, this))
            {
                return;
            }

            IsEnvironmentActive = false;
            DeactivationCount++;
            // Zeroing the count stops OnGUI from drawing precipitation on the next repaint.
            ActiveWeatherPrecipitationCount = 0;
            ActiveWeatherPrecipitationPaletteIndex = -1;
            ClassicSky?.SetEnvironmentActive(false);
            if (ExteriorSun != null)
            {
                ExteriorSun.enabled = false;
            }

            // A replaced instance no longer owns the slot, so its deactivation leaves the new
            // owner's globals intact.
            if (ReferenceEquals(activeOwner, this))
            {
                activeOwner = null;
                Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, 0f);
                Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty, 0f);
                Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0f);
                ClearExteriorDistanceFog();
            }
        }

        /// <summary>
        /// Resets the process-global owner and shader values between tests.
        /// </summary>
        public static void ResetActiveOwnerForTests()
        {
            // Deactivate clears the globals only for the owner; the writes below repeat them so
            // the reset holds even when there is no owner.
            if (activeOwner != null)
            {
                activeOwner.Deactivate();
            }

            activeOwner = null;
            Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, 0f);
            Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty, 0f);
            Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0f);
            ClearExteriorDistanceFog();
        }

        /// <summary>
        /// Resets exterior render state to the ordinary palette with distance fog off; the first
        /// ApplyWorldClock afterwards applies weather and fog.
        /// </summary>
        private void ApplyExteriorEnvironment()
        {
            // The sky is created before SetEnvironmentActive below so a successful creation is
            // enabled in the same pass.
            EnsureClassicSky();
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ExteriorAmbientColor;
            // Unity's built-in fog stays off for exteriors; distance fog reaches materials only
            // through the shader globals.
            RenderSettings.fog = false;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = ExteriorSkyBackgroundColor;
            // Full-bright flag is 1 for exteriors; interiors write 0 unless they use the
            // outdoor-dungeon sky.
            Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty, 1f);
            // Only the exterior fog path arms this value.
            Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0f);
            ClearExteriorDistanceFog();
            RenderSettings.skybox = null; // NOT_APPLICABLE in current TESArena.
            ClassicSky?.SetEnvironmentActive(true);
            // Camera.allCameras lists only enabled cameras, so a camera enabled later keeps its
            // own clear colour and far clip until the next apply.
            foreach (var camera in Camera.allCameras)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = ExteriorSkyBackgroundColor;
                camera.farClipPlane = EffectiveOutdoorFarClip;
            }

            // The sun is only created for outdoor maps, so the null check covers maps configured
            // as interiors.
            if (ExteriorSun != null)
            {
                ExteriorSun.transform.rotation = Quaternion.Euler(ExteriorSunEuler);
                ExteriorSun.enabled = true;
            }
        }

        private void ApplyWeatherPresentation(
            ArenaOriginalWeatherPresentationV01 weather,
            ArenaDayPhaseV02 dayPhase)
        {
            // UsesDrearyPalette selects the dreary pair for both ambient light and camera clear
            // colour.
            var dreary = weather.UsesDrearyPalette;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = dreary ? DrearyAmbientColor : ExteriorAmbientColor;
            RenderSettings.fog = false; // NOT_APPLICABLE in current TESArena.
            RenderSettings.fogColor = dreary ? DrearySkyBackgroundColor : ExteriorSkyBackgroundColor;
            foreach (var camera in Camera.allCameras)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = dreary
                    ? DrearySkyBackgroundColor
                    : ExteriorSkyBackgroundColor;
            }
            // With a classic sky present the sun is passed to the sky each tick instead; this
            // fallback lights it only for clear weather outside the Night phase.
            if (ExteriorSun != null && ClassicSky == null)
            {
                ExteriorSun.enabled = weather.Visual
                    == ArenaOriginalWeatherVisualV01.Clear
                    && dayPhase != ArenaDayPhaseV02.Night;
            }
        }

        private void ApplyWeatherSurfaces(
            ArenaOriginalWeatherVisualV01 visual)
        {
            // Surfaces are searched from the parent, when there is one, so sibling map objects are
            // included, not just this object's children.
            var surfaceOwner = transform.parent == null
                ? transform
                : transform.parent;
            // A Unity-destroyed surface compares equal to null, which triggers a full rescan;
            // GetComponentsInChildren with true also finds inactive surfaces.
            if (!ReferenceEquals(weatherSurfaceOwnerRoot, surfaceOwner)
                || System.Linq.Enumerable.Any(weatherSurfaces,
                    surface => surface == null))
            {
                weatherSurfaceOwnerRoot = surfaceOwner;
                weatherSurfaces
                    = surfaceOwner.GetComponentsInChildren<
                        ArenaWeatherSurfaceRuntimeV01>(true);
            }
            foreach (var surface in weatherSurfaces)
            {
                surface.Apply(visual);
            }
            WeatherSurfaceBindingCount = weatherSurfaces.Length;
            // Rain maps to "RAIN", Snow and HeavySnow to "SNOW", and every other visual to
            // "NORMAL".
            ActiveWeatherSurfaceState = visual is ArenaOriginalWeatherVisualV01.Rain
                ? "RAIN"
                : visual is ArenaOriginalWeatherVisualV01.Snow
                    or ArenaOriginalWeatherVisualV01.HeavySnow
                ? "SNOW"
                : "NORMAL";
        }

        /// <summary>
        /// Draws the precipitation overlay with immediate-mode GUI over the camera viewport of the
        /// highest-depth enabled camera.
        /// </summary>
        private void OnGUI()
        {
            // OnGUI runs for several event types per frame; drawing only on Repaint avoids work
            // during layout and input events.
            if (!IsEnvironmentActive
                || !IsOutdoor
                || ActiveWeatherPrecipitationCount == 0
                || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // The enabled camera with the greatest depth is treated as the one the player sees;
            // ties keep the first found.
            Camera? presentationCamera = null;
            foreach (var camera in Camera.allCameras)
            {
                if (camera.enabled
                    && (presentationCamera == null
                        || camera.depth > presentationCamera.depth))
                {
                    presentationCamera = camera;
                }
            }
            if (presentationCamera == null)
            {
                return;
            }

            // Camera pixel rects have a bottom-left origin; this converts the
            // viewport to GUI's top-left convention.
            var viewport = presentationCamera.pixelRect;
            // For example, a 1080-pixel-high screen with a viewport at y 0 and height 540 gives a
            // GUI top of 540.
            var guiViewport = new Rect(
                viewport.x,
                Screen.height - viewport.y - viewport.height,
                viewport.width,
                viewport.height);
            if (guiViewport.width <= 0f || guiViewport.height <= 0f)
            {
                return;
            }

            // Data approximation (DA): the 320x200 CLIMATE particle lattice is
            // scaled to the active camera viewport without changing its shape.
            // Source facts: SkyFile.cs:1905-1917; ClimateFile.cs:549-578.
            float scale = Mathf.Max(1f, Mathf.Min(
                guiViewport.width / 320f,
                guiViewport.height / 200f));
            // GUI colour and depth are saved and restored so later OnGUI callers are not tinted by
            // the overlay.
            int originalGuiDepth = GUI.depth;
            var originalGuiColor = GUI.color;
            GUI.depth = 1000;
            // Palette index 103 draws rain and 16 draws snow; any other index with a non-zero
            // count draws nothing.
            if (ActiveWeatherPrecipitationPaletteIndex == 103)
            {
                DrawOriginalRain(guiViewport, scale);
            }
            else if (ActiveWeatherPrecipitationPaletteIndex == 16)
            {
                DrawOriginalSnow(guiViewport, scale);
            }
            GUI.color = originalGuiColor;
            GUI.depth = originalGuiDepth;
        }

        /// <summary>
        /// Sixty streaks fall at 96 pixels per second of unscaled time, so pausing the game does
        /// not freeze them.
        /// </summary>
        private void DrawOriginalRain(
            Rect viewport,
            float scale)
        {
            GUI.color = OriginalRainColor;
            // Travel wraps over viewport height plus one streak length, letting each streak leave
            // the bottom fully before reappearing above the top.
            float travel = Mathf.Repeat(
                Time.unscaledTime * 96f,
                viewport.height + 8f * scale);
            for (int i = 0; i < 60; i++)
            {
                // The same index and salt give the same seed until MapId or LastWorldMinutes
                // changes, so streak positions stay stable between repaints.
                uint seed = StableParticleSeed(i, 103u);
                float x = viewport.x + Unit(seed) * viewport.width;
                // The -8 * scale offset starts each streak one streak length above the viewport;
                // at scale 2 a streak spans 16 pixels.
                float y = viewport.y
                    + Mathf.Repeat(
                        Unit(Mix(seed)) * viewport.height + travel,
                        viewport.height + 8f * scale)
                    - 8f * scale;
                // Each streak is eight square cells; offsets are 0 for cells 0-1, -1 for cells 2-4
                // and -2 for cells 5-7, in scaled pixels.
                for (int j = 0; j < 8; j++)
                {
                    // Each streak slants one pixel left after its upper
                    // segments while falling downward.
                    int dx = j < 2 ? 0 : (j < 5 ? -1 : -2);
                    GUI.DrawTexture(
                        new Rect(x + dx * scale, y + j * scale, scale, scale),
                        Texture2D.whiteTexture);
                }
            }
        }

        /// <summary>
        /// One hundred flakes fall at 28 pixels per second and also drift sideways, wrapping
        /// horizontally within the viewport.
        /// </summary>
        private void DrawOriginalSnow(
            Rect viewport,
            float scale)
        {
            GUI.color = OriginalSnowColor;
            float travel = Mathf.Repeat(
                Time.unscaledTime * 28f,
                viewport.height + 4f * scale);
            for (int i = 0; i < 100; i++)
            {
                uint seed = StableParticleSeed(i, 16u);
                // Bit 0x20 of the seed splits flakes into right and left drifters at 2 scaled
                // pixels per second.
                float drift = (seed & 0x20u) == 0 ? 2f : -2f;
                float y = viewport.y
                    + Mathf.Repeat(
                        Unit(Mix(seed)) * viewport.height + travel,
                        viewport.height + 4f * scale)
                    - 4f * scale;
                float x = viewport.x
                    + Mathf.Repeat(
                        Unit(seed) * viewport.width
                            + drift * Time.unscaledTime * scale,
                        viewport.width);
                // The first 49 flakes are one scaled pixel square and the remaining 51 are two.
                float size = i < 49 ? scale : 2f * scale;
                GUI.DrawTexture(new Rect(x, y, size, size),
                    Texture2D.whiteTexture);
            }
        }

        /// <summary>
        /// Session-deterministic derived presentation seed from the map id and
        /// world minutes; it never changes saved state.
        /// </summary>
        private uint StableParticleSeed(int index, uint salt)
        {
            // Character codes of MapId are folded into the hash by xor then multiply, after
            // seeding it with the salt so rain and snow differ.
            uint hash = 2166136261u ^ salt;
            for (int i = 0; i < MapId.Length; i++)
            {
                hash = (hash ^ MapId[i]) * 16777619u;
            }
            // The cast keeps only the low 32 bits of the minute count; positions reshuffle
            // whenever the world minute changes.
            hash ^= (uint)LastWorldMinutes;
            // The index is spread by multiplication before the final mix so neighbouring indices
            // land far apart.
            return Mix(hash ^ unchecked((uint)index * 0x9e3779b9u));
        }

        /// <summary>
        /// Bijective 32-bit mixer: alternating xor-shifts and odd multiplications spread every
        /// input bit across the output.
        /// </summary>
        private static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 0x7feb352du;
            value ^= value >> 15;
            value *= 0x846ca68bu;
            value ^= value >> 16;
            return value;
        }

        /// <summary>
        /// Low 24 bits over 2^24 give a value in [0, 1); 0x800000 maps to 0.5 and the maximum stays
        /// below 1.
        /// </summary>
        private static float Unit(uint value)
            => (value & 0x00ffffff) / 16777216f;

        /// <summary>
        /// Creates the classic sky child on demand for outdoor maps; a failure is logged and
        /// recorded, and ClassicSky stays null so the next call retries.
        /// </summary>
        private void EnsureClassicSky()
        {
            if (ClassicSky != null || !IsOutdoor)
            {
                return;
            }
            try
            {
                var skyObject = new GameObject("ARENA_CLASSIC_SKY_ROOT_V01");
                skyObject.transform.SetParent(transform, false);
                ClassicSky = skyObject.AddComponent<
                    ArenaClassicSkyRuntimeV01>();
                ClassicSky.Configure();
                ClassicSkyResult = "PASS_SOURCE_DERIVED";
            }
            catch (Exception ex)
            {
                // The message is kept in ClassicSkyResult so the failure is visible on the
                // component without reading the log.
                ClassicSkyResult = "FAILED:" + ex.GetType().Name
                    + ":" + ex.Message;
                Debug.LogError("ARENA_CLASSIC_SKY_CONFIGURATION_FAILED "
                    + ClassicSkyResult);
                // A sky object created before Configure threw is removed; Destroy is deferred to
                // end of frame in play mode, DestroyImmediate is used in edit mode.
                if (ClassicSky != null)
                {
                    if (Application.isPlaying)
                    {
                        Destroy(ClassicSky.gameObject);
                    }
                    else
                    {
                        DestroyImmediate(ClassicSky.gameObject);
                    }
                }
                ClassicSky = null;
            }
        }

        /// <summary>
        /// Exterior distance fog: night absorption toward black in the
        /// wilderness, ash haze in Morrowind and white haze during snowfall in
        /// settlements or Skyrim. Clear Skyrim wilderness stays unfogged.
        /// </summary>
        private void ApplyExteriorFog(
            ArenaWorldClockProjectionV02 projection)
        {
            // Province and family matching is case-insensitive, unlike the exact matches in
            // ResolveOutdoorFarClip.
            LastProvinceId = projection.ProvinceId ?? "";
            bool isWilderness = string.Equals(MapFamilyId,
                "WILDERNESS_COMPOSITION_BASE", StringComparison.OrdinalIgnoreCase);
            bool isSettlement = MapFamilyId.StartsWith("SETTLEMENT_",
                StringComparison.OrdinalIgnoreCase);
            if (!isWilderness && !isSettlement)
            {
                ExteriorFogActive = false;
                ExteriorFogReason = "NON_EXTERIOR";
                ExteriorFogBlend = 0f;
                ExteriorHorizonFogBlend = 0f;
                Shader.SetGlobalFloat(
                    ExteriorHorizonFogBlendShaderProperty,
                    ExteriorHorizonFogBlend);
                return;
            }

            // Without a classic sky, daylight is a hard switch: hour 5 or 18 gives 0, hour 12
            // gives 1.
            float daylight = ClassicSky != null
                ? ClassicSky.LastDaylightFactor
                : projection.Hour < 6 || projection.Hour >= 18 ? 0f : 1f;
            float nightBlend = 1f - Mathf.Clamp01(daylight);
            bool morrowind = string.Equals(
                LastProvinceId, "MORROWIND", StringComparison.OrdinalIgnoreCase);
            bool skyrim = string.Equals(
                LastProvinceId, "SKYRIM", StringComparison.OrdinalIgnoreCase);
            // Only the Snow visual with precipitation counts; HeavySnow never enables snow haze
            // here.
            bool snowing = projection.WeatherPresentation.Visual
                    == ArenaOriginalWeatherVisualV01.Snow
                && projection.WeatherPresentation.HasPrecipitation;
            bool snowPrecipitation = snowing && (isSettlement || skyrim);
            bool alwaysHazy = morrowind || snowPrecipitation;
            // Exits unfogged for settlements that are neither Morrowind nor snowing, and for
            // Skyrim wilderness without snow; a clear Skyrim settlement also reports
            // "SKYRIM_CLEAR".
            if ((!alwaysHazy && !isWilderness)
                || (isWilderness && skyrim && !snowing))
            {
                RenderSettings.fog = false;
                ExteriorFogActive = false;
                ExteriorFogReason = skyrim && !snowing ? "SKYRIM_CLEAR" : "NONE";
                ExteriorFogBlend = nightBlend;
                ExteriorHorizonFogBlend = 0f;
                Shader.SetGlobalFloat(
                    ExteriorHorizonFogBlendShaderProperty,
                    ExteriorHorizonFogBlend);
                ClearExteriorDistanceFog();
                return;
            }
            // Remaining unhazed case is wilderness; it stays clear while nightBlend is at most
            // 0.001, i.e. full daylight.
            if (!alwaysHazy && nightBlend <= 0.001f)
            {
                RenderSettings.fog = false;
                ExteriorFogActive = false;
                ExteriorFogReason = "WILDERNESS_DAY_CLEAR";
                ExteriorFogBlend = 0f;
                ExteriorHorizonFogBlend = 0f;
                Shader.SetGlobalFloat(
                    ExteriorHorizonFogBlendShaderProperty,
                    ExteriorHorizonFogBlend);
                ClearExteriorDistanceFog();
                return;
            }

            // Unity fog values are still set below for inspection, but the enabled flag stays
            // false; rendering uses the shader globals.
            RenderSettings.fog = false;
            RenderSettings.fogMode = FogMode.Linear;
            Color targetColor;
            float start;
            float end;
            // Morrowind wins over snow, so a snowing Morrowind settlement still gets ash fog with
            // reason "MORROWIND_CITY_ASH".
            if (morrowind)
            {
                targetColor = isSettlement ? MorrowindCityAshFogColor
                    : MorrowindDayHazeColor;
                start = 1.171875f;
                end = 2.5f;
            }
            else if (snowPrecipitation)
            {
                targetColor = Color.white;
                start = 1.171875f;
                end = 2.5f;
            }
            else
            {
                targetColor = ExteriorNightFogColor;
                // Night fog slides in from the wilderness far clip; at nightBlend 0.5 start is
                // 1032 and end 1048, and at 1 they are 16 and 48.
                start = Mathf.Lerp(ModernWildernessFarClip,
                    ExteriorNightFogStart, nightBlend);
                end = Mathf.Lerp(ModernWildernessFarClip,
                    ExteriorNightFogEnd, nightBlend);
            }
            RenderSettings.fogColor = targetColor;
            RenderSettings.fogStartDistance = start;
            RenderSettings.fogEndDistance = end;
            ApplyExteriorDistanceFog(targetColor, start, end);
            Shader.SetGlobalFloat(SettlementSkyFogEnabledShaderProperty,
                isSettlement ? 1f : 0f);
            ExteriorFogActive = true;
            ExteriorFogBlend = nightBlend;
            // Horizon blend rises from a daytime base toward 0.55 at full night; a settlement at
            // nightBlend 0.5 gets 0.32 + 0.23 * 0.5 = 0.435.
            float dayHorizonBase = isSettlement || morrowind ? 0.32f
                : snowPrecipitation ? 0.28f : 0f;
            ExteriorHorizonFogBlend = Mathf.Lerp(dayHorizonBase,
                0.55f, nightBlend);
            Shader.SetGlobalFloat(
                ExteriorHorizonFogBlendShaderProperty,
                ExteriorHorizonFogBlend);
            ExteriorFogReason = morrowind ? (isSettlement
                    ? "MORROWIND_CITY_ASH"
                    : "MORROWIND_HAZE")
                : snowPrecipitation ? (isSettlement ? "SETTLEMENT_SNOW"
                    : "SKYRIM_SNOW") : "WILDERNESS_NIGHT";
            // Logged on every fogged tick, since ApplyWorldClock calls this each time.
            Debug.Log("ARENA_EXTERIOR_DISTANCE_FOG reason=" + ExteriorFogReason
                + ";province=" + LastProvinceId
                + ";map_family=" + MapFamilyId
                + ";weather=" + projection.WeatherPresentation.Visual
                + ";daylight=" + daylight.ToString("F3")
                + ";start=" + start.ToString("F1")
                + ";end=" + end.ToString("F1"));
        }

        /// <summary>
        /// Writes colour and distances before the enabled flag, so shaders never see the flag on
        /// with stale distances from this call.
        /// </summary>
        private static void ApplyExteriorDistanceFog(
            Color color,
            float start,
            float end)
        {
            Shader.SetGlobalColor(ExteriorDistanceFogColorShaderProperty, color);
            Shader.SetGlobalFloat(ExteriorDistanceFogStartShaderProperty, start);
            Shader.SetGlobalFloat(ExteriorDistanceFogEndShaderProperty, end);
            Shader.SetGlobalFloat(ExteriorDistanceFogEnabledShaderProperty, 1f);
        }

        /// <summary>
        /// Turns off both the distance fog and the settlement sky fog flags; the stored colour and
        /// distances are left as they were.
        /// </summary>
        private static void ClearExteriorDistanceFog()
        {
            Shader.SetGlobalFloat(ExteriorDistanceFogEnabledShaderProperty, 0f);
            Shader.SetGlobalFloat(SettlementSkyFogEnabledShaderProperty, 0f);
        }

        /// <summary>
        /// Interior activation path; also used for outdoor dungeons, which get sky grey,
        /// full-bright shading and a player-light fog band.
        /// </summary>
        private void ApplyClassicInteriorEnvironment(
            ArenaMapPresentationProfileV01 classicProfile)
        {
            // Overlays the existing interior profile onto the render state.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = classicProfile.AmbientColor;
            RenderSettings.fog = classicProfile.UseUnityFogForInterior;
            RenderSettings.fogMode = FogMode.Linear;
            // Interiors clear to a dark blue; ordinary outdoor dungeons clear
            // to a sky grey.
            Color fogColor = SourceOutdoorDungeonSky
                ? (Color)OutdoorDungeonFogColor
                : new Color(0.055f, 0.09f, 0.13f, 1f);
            // Ordinary interiors use the profile fog colour for Unity fog while clearing cameras
            // to the fixed dark blue.
            RenderSettings.fogColor = SourceOutdoorDungeonSky
                ? fogColor
                : classicProfile.FogColor;
            // Unity fog distances come from the profile even when UseUnityFogForInterior is false.
            RenderSettings.fogStartDistance = classicProfile.FogStart;
            RenderSettings.fogEndDistance = classicProfile.FogEnd;
            Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty,
                SourceOutdoorDungeonSky ? 1f : 0f);
            Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0f);
            if (SourceOutdoorDungeonSky)
            {
                Shader.SetGlobalFloat(SettlementSkyFogEnabledShaderProperty, 0f);
                // Ordinary outdoor dungeons use the player light radii for
                // the visibility band.
                ApplyExteriorDistanceFog(fogColor,
                    classicProfile.PlayerLightStartRadius,
                    classicProfile.PlayerLightEndRadius);
            }
            else
            {
                ClearExteriorDistanceFog();
            }
            // Far clip comes from the profile, so interiors never read EffectiveOutdoorFarClip and
            // any family id is accepted here.
            foreach (var camera in Camera.allCameras)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = fogColor;
                camera.farClipPlane = classicProfile.FarClip;
            }
            // An interior map never creates a sun, but an instance reconfigured from outdoor to
            // interior may still hold one.
            if (ExteriorSun != null)
            {
                ExteriorSun.enabled = false;
            }
        }

        /// <summary>
        /// Disables this instance when another one calls Activate; unlike Deactivate it does not
        /// clear activeOwner, since the caller overwrites it immediately.
        /// </summary>
        private void RelinquishForReplacement()
        {
            IsEnvironmentActive = false;
            DeactivationCount++;
            ActiveWeatherPrecipitationCount = 0;
            ActiveWeatherPrecipitationPaletteIndex = -1;
            ClassicSky?.SetEnvironmentActive(false);
            if (ExteriorSun != null)
            {
                ExteriorSun.enabled = false;
            }
            // Static globals intentionally remain until the new owner re-applies
            // them.
        }

        /// <summary>
        /// Disabling the component releases ownership so a hidden map cannot keep driving the
        /// global render state.
        /// </summary>
        private void OnDisable()
        {
            Deactivate();
        }

        /// <summary>
        /// Covers destruction without a prior disable; Deactivate's early return makes the second
        /// call harmless.
        /// </summary>
        private void OnDestroy()
        {
            Deactivate();
        }
    }
}
