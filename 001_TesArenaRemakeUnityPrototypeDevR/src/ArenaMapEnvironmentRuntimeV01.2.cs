/*
 * Drives scene-wide lighting, sky, fog and weather presentation for one imported Arena map, and at
 * most one instance owns the global RenderSettings and shader globals at a time. A caller runs
 * Configure with a policy, may run ConfigureOutdoorHorizon, and then runs Activate, which takes
 * ownership from any previous owner and applies either an exterior or a classic interior setup.
 * While the instance is active outdoors, each ApplyWorldClock projection updates the lazily built
 * classic sky. It reapplies the weather palette, sun and weather surfaces only when the weather or
 * day phase changed, and recomputes province-specific distance fog, which shaders receive through
 * global properties. OnGUI draws rain or snow as a screen overlay from hashed, time-driven
 * particle positions, while Deactivate, OnDisable and OnDestroy release ownership and zero the
 * shader globals.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One component per GameObject. Its child objects (sun, horizon, classic sky) are created
    /// under this transform, so destroying this object takes them with it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaMapEnvironmentRuntimeV01 : MonoBehaviour
    {
        public const string RuntimeId = "ARENA_MAP_ENVIRONMENT_RUNTIME_V01";
        public const string EnvironmentRootName = "ARENA_MAP_ENVIRONMENT_ROOT_V01";
        public const string ExteriorSunName = "ARENA_EXTERIOR_SUN_V01";
        /// <summary>
        /// Names of global shader properties that this runtime writes with Shader.SetGlobalFloat or
        /// SetGlobalColor. Each stays in force for every material until it is written again, which
        /// is why deactivation zeroes them.
        /// </summary>
        public const string ExteriorFullBrightShaderProperty = "_ArenaExteriorFullBright";
        public const string PlayerSpellLightEndShaderProperty = "_ArenaPlayerSpellLightEnd";
        public const string ExteriorHorizonFogBlendShaderProperty = "_ArenaExteriorHorizonFogBlend";
        public const string ExteriorDistanceFogEnabledShaderProperty = "_ArenaExteriorDistanceFogEnabled";
        public const string ExteriorDistanceFogColorShaderProperty = "_ArenaExteriorDistanceFogColor";
        public const string ExteriorDistanceFogStartShaderProperty = "_ArenaExteriorDistanceFogStart";
        public const string ExteriorDistanceFogEndShaderProperty = "_ArenaExteriorDistanceFogEnd";
        public const int DrearyAmbientTranslationIndex = 32;
        public const int DrearySkyTranslationIndex = 182;

        /// <summary>
        /// Camera far clip distances chosen by map family in ResolveOutdoorFarClip. The wilderness
        /// value also serves as the daytime fog start and end for wilderness, which puts daytime
        /// fog out at the far plane.
        /// </summary>
        public const float ModernSettlementFarClip = 128.0f;
        public const float ModernWildernessFarClip = 2048.0f;
        public const float ModernOutdoorFarClip = ModernSettlementFarClip;
        /// <summary>
        /// Fog start/end distances: the day values are blended toward the night values by the night
        /// factor in ApplyExteriorFog.
        /// </summary>
        public const float ExteriorNightFogStart = 16.0f;
        public const float ExteriorNightFogEnd = 48.0f;
        public const float MorrowindDayFogStart = 32.0f;
        public const float MorrowindDayFogEnd = 96.0f;
        public const float SkyrimSnowDayFogStart = 24.0f;
        public const float SkyrimSnowDayFogEnd = 72.0f;
        public static readonly Color ExteriorAmbientColor = new Color(0.72f, 0.72f, 0.72f, 1.0f);
        public static readonly Color ExteriorSkyBackgroundColor = new Color(0.42f, 0.58f, 0.78f, 1.0f);
        public static readonly Color ExteriorSunColor = Color.white;
        /// <summary>
        /// Color32 values are cast to Color where used, so each channel becomes byte/255; for
        /// example, 59 gives about 0.231.
        /// </summary>
        public static readonly Color32 DrearyAmbientColor = new Color32(59, 66, 63, 255);
        public static readonly Color32 DrearySkyBackgroundColor = new Color32(70, 74, 78, 255);
        public static readonly Color ExteriorNightFogColor = Color.black;
        public static readonly Color MorrowindDayHazeColor = new Color(0.38f, 0.39f, 0.40f, 1.0f);
        public static readonly Color SkyrimSnowDayFogColor = new Color(0.54f, 0.57f, 0.61f, 1.0f);
        /// <summary>
        /// Tint of the IMGUI rain and snow overlays drawn in DrawOriginalRain and DrawOriginalSnow.
        /// </summary>
        public static readonly Color32 OriginalRainColor = new Color32(79, 79, 91, 255);
        public static readonly Color32 OriginalSnowColor = new Color32(212, 232, 248, 255);
        /// <summary>
        /// Fixed sun rotation applied on exterior activation; the world clock does not rotate the
        /// sun here, only the classic sky gets the sun reference.
        /// </summary>
        public static readonly Vector3 ExteriorSunEuler = new Vector3(48.0f, -32.0f, 0.0f);
        public const float ExteriorSunIntensity = 0.9f;

        public string MapId = "";
        public string MapFamilyId = "";
        public string EnvironmentProfileId = "";
        public string EnvironmentCategory = "";
        public string CameraClearPolicy = "";
        public string SkyPolicy = "";
        public string FogPolicy = "";
        public string PlayerLightPolicy = "";
        public string WeatherHookPolicy = "";
        public string WorldClockHookPolicy = "";
        /// <summary>
        /// Copied from the policy in Configure; chooses the exterior or interior path in Activate
        /// and gates sky, fog and overlay work.
        /// </summary>
        public bool IsOutdoor;
        public bool IsEnvironmentActive;
        public bool WorldClockHookBound;
        public bool WeatherHookBound;
        /// <summary>
        /// Stays -1 until the first ApplyWorldClock. The value also feeds the particle seed, so
        /// overlay particle layout changes whenever the world minute changes.
        /// </summary>
        public long LastWorldMinutes = -1;
        /// <summary>
        /// The "UNBOUND" sentinels never equal real projection values, so the first comparison in
        /// ApplyWorldClock detects a change.
        /// </summary>
        public string LastDayPhase = "UNBOUND";
        public string LastWeatherHookId = "UNBOUND";
        public string LastWeatherVisual = "UNBOUND";
        public string ActiveWeatherPaletteResourceId = "NONE";
        public int LastWeatherDisplayCode = -1;
        public int ActiveWeatherPrecipitationCount;
        /// <summary>
        /// -1 means no precipitation overlay. OnGUI draws only for the exact values it checks, and
        /// any other value draws nothing.
        /// </summary>
        public int ActiveWeatherPrecipitationPaletteIndex = -1;
        public string ActiveWeatherSurfaceState = "UNBOUND";
        public bool ExteriorFogActive;
        public string LastProvinceId = "";
        public string ExteriorFogReason = "NONE";
        public float ExteriorFogBlend;
        public float ExteriorHorizonFogBlend;
        public string ClassicSkyResult = "NOT_CONFIGURED";
        public int WeatherSurfaceBindingCount;
        public int ActivationCount;
        public int DeactivationCount;
        public Light ExteriorSun;
        public ArenaOutdoorHorizonRuntimeV01 OutdoorHorizon;
        public ArenaClassicSkyRuntimeV01 ClassicSky;

        /// <summary>
        /// Set only by Configure; Activate refuses to run while it is null.
        /// </summary>
        private ArenaMapEnvironmentPolicyV01 policy;
        /// <summary>
        /// Cached surface components found under weatherSurfaceOwnerRoot; refreshed when the root
        /// changes or a cached entry has been destroyed.
        /// </summary>
        private ArenaWeatherSurfaceRuntimeV01[] weatherSurfaces = Array.Empty<ArenaWeatherSurfaceRuntimeV01>();
        /// <summary>
        /// The single instance currently allowed to write global render state. It is static, so it
        /// is shared across all maps and scenes.
        /// </summary>
        private static ArenaMapEnvironmentRuntimeV01 activeOwner;
        private Transform weatherSurfaceOwnerRoot;
        /// <summary>
        /// Set by Activate so the first ApplyWorldClock after activation reapplies weather even if
        /// the stored values still match.
        /// </summary>
        private bool weatherPresentationNeedsReapply;

        public static ArenaMapEnvironmentRuntimeV01 ActiveOwner => activeOwner;
        public static string ActiveMapId => activeOwner == null ? "" : activeOwner.MapId;

        public float EffectiveOutdoorFarClip => ResolveOutdoorFarClip(MapFamilyId);

        /// <summary>
        /// Maps a family id to a far clip by exact, case-sensitive match: "SETTLEMENT_TOWN" gives
        /// 128 and "WILDERNESS_COMPOSITION_BASE" gives 2048. Any other value, including null,
        /// throws, and null shows as "&lt;null&gt;" in the message.
        /// </summary>
        public static float ResolveOutdoorFarClip(string mapFamilyId)
        {
            switch (mapFamilyId)
            {
                case "WILDERNESS_COMPOSITION_BASE":
                    return ModernWildernessFarClip;
                case "SETTLEMENT_CITY":
                case "SETTLEMENT_TOWN":
                case "SETTLEMENT_VILLAGE":
                    return ModernSettlementFarClip;
                default:
                    throw new InvalidOperationException(
                        $"OUTDOOR_FAR_CLIP_MAP_FAMILY_INVALID:{mapFamilyId ?? "<null>"}");
            }
        }

        /// <summary>
        /// Copies the policy into inspectable fields and must run before Activate. Calling it again
        /// overwrites the fields but reuses an existing sun.
        /// </summary>
        public void Configure(string mapId, ArenaMapEnvironmentPolicyV01 environmentPolicy)
        {
            if (string.IsNullOrWhiteSpace(mapId))
            {
                throw new ArgumentException("MAP_ENVIRONMENT_MAP_ID_REQUIRED", nameof(mapId));
            }

            policy = environmentPolicy ?? throw new ArgumentNullException(nameof(environmentPolicy));
            MapId = mapId;
            MapFamilyId = policy.MapFamilyId;
            EnvironmentProfileId = policy.EnvironmentProfileId;
            // Enum name in upper case; for example, a category named Exterior is stored as
            // "EXTERIOR".
            EnvironmentCategory = policy.Category.ToString().ToUpperInvariant();
            CameraClearPolicy = policy.CameraClearPolicy;
            SkyPolicy = policy.SkyPolicy;
            FogPolicy = policy.FogPolicy;
            PlayerLightPolicy = policy.PlayerLightPolicy;
            WeatherHookPolicy = policy.WeatherHookPolicy;
            WorldClockHookPolicy = policy.WorldClockHookPolicy;
            IsOutdoor = policy.IsOutdoor;

            // The sun is created disabled; ApplyExteriorEnvironment and ApplyWeatherPresentation
            // decide when it shines. Shadows are off.
            if (IsOutdoor && ExteriorSun == null)
            {
                var sunObject = new GameObject(ExteriorSunName);
                sunObject.transform.SetParent(transform, false);
                ExteriorSun = sunObject.AddComponent<Light>();
                ExteriorSun.type = LightType.Directional;
                ExteriorSun.intensity = ExteriorSunIntensity;
                ExteriorSun.color = ExteriorSunColor;
                ExteriorSun.shadows = LightShadows.None;
                ExteriorSun.enabled = false;
            }
        }

        /// <summary>
        /// Builds the horizon child once for outdoor maps. It does nothing indoors, so Configure
        /// must have set IsOutdoor first, and a second call throws instead of stacking horizons.
        /// </summary>
        public void ConfigureOutdoorHorizon(
            ArenaNormalizedMapPackage package,
            ArenaPresentationAssetCatalogV01 catalog,
            ArenaMapPresentationProfileV01 profile)
        {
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
            if (OutdoorHorizon != null)
            {
                throw new InvalidOperationException("OUTDOOR_HORIZON_ALREADY_CONFIGURED");
            }

            var horizonObject = new GameObject("ARENA_OUTDOOR_HORIZON_ROOT_V01");
            horizonObject.transform.SetParent(transform, false);
            OutdoorHorizon = horizonObject.AddComponent<ArenaOutdoorHorizonRuntimeV01>();
            OutdoorHorizon.Configure(package, catalog, profile);
        }

        /// <summary>
        /// Takes global ownership and applies the environment. Throws if Configure has not run, and
        /// the profile is required even outdoors, where it is not used.
        /// </summary>
        public void Activate(ArenaMapPresentationProfileV01 classicProfile)
        {
            if (classicProfile == null)
            {
                throw new ArgumentNullException(nameof(classicProfile));
            }
            if (policy == null)
            {
                throw new InvalidOperationException("MAP_ENVIRONMENT_NOT_CONFIGURED");
            }

            // The previous owner is only marked inactive; its shader globals are not cleared,
            // because this instance overwrites them right after.
            if (activeOwner != null && activeOwner != this)
            {
                activeOwner.RelinquishForReplacement();
            }

            activeOwner = this;
            IsEnvironmentActive = true;
            ActivationCount++;
            // Clears any spell light left by the previous owner; ApplyPlayerSpellLight sets it
            // again for interiors.
            Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, 0.0f);

            if (IsOutdoor)
            {
                // Forces the next ApplyWorldClock to push weather presentation even when its
                // values equal those stored before deactivation.
                weatherPresentationNeedsReapply = true;
                ApplyExteriorEnvironment();
            }
            else
            {
                ApplyClassicInteriorEnvironment(classicProfile);
            }
        }

        /// <summary>
        /// Sets the spell light radius global only while this instance owns the environment.
        /// Outdoors, or when no light effect is active, it writes 0.
        /// </summary>
        public void ApplyPlayerSpellLight(ArenaGlobalRpgStateV01 player)
        {
            if (activeOwner != this || !IsEnvironmentActive)
            {
                return;
            }

            // Source units are divided by 128 to get meters; for example, a 640-unit end radius
            // becomes 5.0.
            float endMeters = !IsOutdoor && ArenaLightRuntimeV01.IsActive(player)
                ? ArenaLightRuntimeV01.EndRadiusSourceUnits(player)
                  / 128.0f
                : 0.0f;
            Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, endMeters);
        }

        /// <summary>
        /// Per-tick entry point for time and weather. A null projection throws even when the call
        /// would otherwise be ignored; an interior map or a non-owning instance returns without
        /// storing anything.
        /// </summary>
        public void ApplyWorldClock(ArenaWorldClockProjectionV02 projection)
        {
            if (projection == null)
            {
                throw new ArgumentNullException(nameof(projection));
            }
            if (activeOwner != this || !IsEnvironmentActive)
            {
                return;
            }
            if (!IsOutdoor)
            {
                return;
            }

            string dayPhase = projection.DayPhase.ToString().ToUpperInvariant();
            string visual = projection.WeatherPresentation.Visual
                .ToString()
                .ToUpperInvariant();
            // If either hook was never bound, or Activate requested a reapply, the weather counts
            // as changed no matter what is stored.
            bool hadHooks = WorldClockHookBound && WeatherHookBound && !weatherPresentationNeedsReapply;
            weatherPresentationNeedsReapply = false;
            // Any difference in day phase, hook id, visual, palette id, display code,
            // precipitation count or precipitation palette index triggers a reapply; string
            // comparisons are ordinal.
            bool weatherPresentationChanged = !hadHooks
                || !string.Equals(LastDayPhase, dayPhase, StringComparison.Ordinal)
                || !string.Equals(LastWeatherHookId, projection.WeatherHookId, StringComparison.Ordinal)
                || !string.Equals(LastWeatherVisual, visual, StringComparison.Ordinal)
                || !string.Equals(
                    ActiveWeatherPaletteResourceId,
                    projection.WeatherPresentation.PaletteResourceId,
                    StringComparison.Ordinal)
                || LastWeatherDisplayCode != projection.WeatherPresentation.DisplayCode
                || ActiveWeatherPrecipitationCount
                    != projection.WeatherPresentation.PrecipitationCount
                || ActiveWeatherPrecipitationPaletteIndex
                    != projection.WeatherPresentation.PrecipitationPaletteIndex;
            // Stored before the presentation is applied, so OnGUI and the particle seed use this
            // tick's values.
            LastWorldMinutes = projection.WorldMinutes;
            LastDayPhase = dayPhase;
            LastWeatherHookId = projection.WeatherHookId;
            LastWeatherVisual = visual;
            ActiveWeatherPaletteResourceId = projection.WeatherPresentation.PaletteResourceId;
            LastWeatherDisplayCode = projection.WeatherPresentation.DisplayCode;
            ActiveWeatherPrecipitationCount = projection.WeatherPresentation.PrecipitationCount;
            ActiveWeatherPrecipitationPaletteIndex =
                projection.WeatherPresentation.PrecipitationPaletteIndex;
            WorldClockHookBound = true;
            WeatherHookBound = true;
            // Sky creation is retried here on each tick while it is missing; sky and fog update on
            // every tick, and only palette and surfaces wait for a change.
            EnsureClassicSky();
            ClassicSky?.ApplyWorldClock(projection, ExteriorSun);

            if (weatherPresentationChanged)
            {
                ApplyWeatherPresentation(
                    projection.WeatherPresentation,
                    projection.DayPhase);
                ApplyWeatherSurfaces(
                    projection.WeatherPresentation.Visual);
            }

            ApplyExteriorFog(projection);
        }

        /// <summary>
        /// Returns early only if the instance is already inactive and not the owner, so a second
        /// call from OnDisable then OnDestroy does nothing. Global shader values are reset only
        /// when this instance still owns them.
        /// </summary>
        public void Deactivate()
        {
            if (!IsEnvironmentActive && activeOwner != this)
            {
                return;
            }

            IsEnvironmentActive = false;
            DeactivationCount++;
            // Zeroing the count stops the OnGUI overlay immediately.
            ActiveWeatherPrecipitationCount = 0;
            ActiveWeatherPrecipitationPaletteIndex = -1;
            ClassicSky?.SetEnvironmentActive(false);
            if (ExteriorSun != null)
            {
                ExteriorSun.enabled = false;
            }
            if (activeOwner == this)
            {
                activeOwner = null;
                Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, 0.0f);
                Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty, 0.0f);
                Shader.SetGlobalFloat(
                    ExteriorHorizonFogBlendShaderProperty,
                    0.0f);
                ClearExteriorDistanceFog();
            }
        }

        /// <summary>
        /// Deactivates any owner and then resets the globals even when there was no owner, leaving
        /// shader state at its inactive defaults.
        /// </summary>
        public static void ResetActiveOwnerForTests()
        {
            if (activeOwner != null)
            {
                activeOwner.Deactivate();
            }

            activeOwner = null;
            Shader.SetGlobalFloat(PlayerSpellLightEndShaderProperty, 0.0f);
            Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty, 0.0f);
            Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0.0f);
            ClearExteriorDistanceFog();
        }

        /// <summary>
        /// Exterior baseline applied on activation, before any world clock tick arrives: bright
        /// ambient, built-in fog off, full-bright shader flag on, distance fog off and the sun at
        /// its fixed angle.
        /// </summary>
        private void ApplyExteriorEnvironment()
        {
            EnsureClassicSky();
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientLight = ExteriorAmbientColor;
            RenderSettings.fog = false;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = ExteriorSkyBackgroundColor;
            Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty, 1.0f);
            Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0.0f);
            ClearExteriorDistanceFog();
            // Classic sky silhouettes must live on Arena's fixed sky dome.
            // Rendering them as a Unity Skybox behind unlit terrain lets
            // every unresolved texel fall through to a flat geometry-free
            // color band.
            RenderSettings.skybox = null;
            ClassicSky?.SetEnvironmentActive(true);
            // Camera.allCameras covers only enabled cameras, so a camera enabled later keeps its
            // own settings until the next pass over the cameras.
            foreach (Camera camera in Camera.allCameras)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = ExteriorSkyBackgroundColor;
                // Throws through ResolveOutdoorFarClip if the map family is not one of the four
                // known ids.
                camera.farClipPlane = EffectiveOutdoorFarClip;
            }

            if (ExteriorSun != null)
            {
                ExteriorSun.transform.rotation = Quaternion.Euler(ExteriorSunEuler);
                ExteriorSun.enabled = true;
            }
        }

        /// <summary>
        /// Switches ambient, background and built-in fog color between the normal and dreary
        /// palettes. The sun shines only when there is no precipitation and the day phase is not
        /// Night.
        /// </summary>
        private void ApplyWeatherPresentation(
            ArenaOriginalWeatherPresentationV01 weather,
            ArenaDayPhaseV02 dayPhase)
        {
            bool dreary = weather.UsesDrearyPalette;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientLight = dreary
                ? (Color)DrearyAmbientColor
                : ExteriorAmbientColor;
            // Built-in fog stays off; exterior fog is drawn through the shader globals set in
            // ApplyExteriorDistanceFog instead.
            RenderSettings.fog = false;
            RenderSettings.fogColor = dreary
                ? (Color)DrearySkyBackgroundColor
                : ExteriorSkyBackgroundColor;
            foreach (Camera camera in Camera.allCameras)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = dreary
                    ? (Color)DrearySkyBackgroundColor
                    : ExteriorSkyBackgroundColor;
            }

            if (ExteriorSun != null)
            {
                ExteriorSun.enabled = !weather.HasPrecipitation
                    && dayPhase != ArenaDayPhaseV02.Night;
            }
            ClassicSky?.SetClearWeather(!weather.HasPrecipitation);
        }

        /// <summary>
        /// Pushes the visual to every weather surface under the map root, meaning the parent of
        /// this object, or this object when it has no parent, inactive children included.
        /// </summary>
        private void ApplyWeatherSurfaces(
            ArenaOriginalWeatherVisualV01 visual)
        {
            Transform surfaceRoot = transform.parent == null ? transform : transform.parent;
            // Rescans when the root moved or when a cached component has been destroyed; Unity's
            // overloaded equality makes destroyed components compare equal to null.
            if (weatherSurfaceOwnerRoot != surfaceRoot
                || weatherSurfaces.Any(surface => surface == null))
            {
                weatherSurfaceOwnerRoot = surfaceRoot;
                weatherSurfaces = surfaceRoot
                    .GetComponentsInChildren<ArenaWeatherSurfaceRuntimeV01>(
                        true);
            }
            foreach (ArenaWeatherSurfaceRuntimeV01 weatherSurface in weatherSurfaces)
            {
                weatherSurface.Apply(visual);
            }
            WeatherSurfaceBindingCount = weatherSurfaces.Length;
            // DriftingSnow and BlizzardSnow both report "SNOW"; every visual other than Rain and
            // the two snows reports "NORMAL".
            ActiveWeatherSurfaceState = visual switch
            {
                ArenaOriginalWeatherVisualV01.Rain => "RAIN",
                ArenaOriginalWeatherVisualV01.DriftingSnow
                    or ArenaOriginalWeatherVisualV01.BlizzardSnow => "SNOW",
                _ => "NORMAL"
            };
        }

        /// <summary>
        /// Draws the precipitation overlay over the enabled camera with the highest depth, only in
        /// the Repaint event, and only while this map is an active exterior with precipitation.
        /// </summary>
        private void OnGUI()
        {
            if (!IsEnvironmentActive || !IsOutdoor
                || ActiveWeatherPrecipitationCount == 0
                || Event.current.type != EventType.Repaint)
            {
                return;
            }

            Camera overlayCamera = null;
            foreach (Camera candidate in Camera.allCameras)
            {
                if (candidate.enabled
                    && (overlayCamera == null
                        || candidate.depth > overlayCamera.depth))
                {
                    overlayCamera = candidate;
                }
            }
            if (overlayCamera == null)
            {
                return;
            }

            Rect viewport = overlayCamera.pixelRect;
            // Camera pixel rects start at the bottom left, while IMGUI starts at the top left. For
            // example, with a 1080-pixel screen, y=100 and height=500 become top=480.
            var imguiViewport = new Rect(
                viewport.x,
                Screen.height - viewport.y - viewport.height,
                viewport.width,
                viewport.height);
            if (imguiViewport.width <= 0.0f || imguiViewport.height <= 0.0f)
            {
                return;
            }

            // The overlay uses a whole 320x200 pixel grid scaled to fit: 1280x800 gives 4, 640x480
            // gives 2, and anything smaller than 320x200 stays at 1.
            float scale = Mathf.Max(
                1.0f,
                Mathf.Min(
                    imguiViewport.width / 320.0f,
                    imguiViewport.height / 200.0f));
            int savedDepth = GUI.depth;
            Color savedColor = GUI.color;
            // Saved depth and color are restored below so other OnGUI code is not affected.
            GUI.depth = 1000;

            if (ActiveWeatherPrecipitationPaletteIndex == 103)
            {
                DrawOriginalRain(imguiViewport, scale);
            }
            else if (ActiveWeatherPrecipitationPaletteIndex == 16)
            {
                DrawOriginalSnow(imguiViewport, scale);
            }

            GUI.color = savedColor;
            GUI.depth = savedDepth;
        }

        /// <summary>
        /// Draws 60 slanted streaks falling 96 screen pixels per second. Each streak is eight
        /// stacked squares of size scale, so it is 8*scale tall.
        /// </summary>
        private void DrawOriginalRain(Rect viewport, float scale)
        {
            GUI.color = OriginalRainColor;
            const int particleCount = 60;
            const float pixelsPerSecond = 96.0f;
            float streakLength = 8.0f * scale;
            // Wraps over height plus streak length so that a streak leaves fully at the bottom
            // before it reappears above the top.
            float travel = Mathf.Repeat(
                Time.unscaledTime * pixelsPerSecond,
                viewport.height + streakLength);
            for (int i = 0; i < particleCount; i++)
            {
                uint seed = StableParticleSeed(i, 103);
                float x = viewport.x + Unit(seed) * viewport.width;
                float y = viewport.y
                    + Mathf.Repeat(Unit(Mix(seed)) * viewport.height + travel, viewport.height + streakLength)
                    - streakLength;
                for (int segment = 0; segment < 8; segment++)
                {
                    // Horizontal offset per segment: segments 0-1 stay put, 2-4 shift one square
                    // left and 5-7 shift two, so each streak leans left as it goes down.
                    int targetMinusSource = segment < 2 ? 0 : segment < 5 ? -1 : -2;
                    float segmentX = x + targetMinusSource * scale;
                    GUI.DrawTexture(
                        new Rect(segmentX, y + segment * scale, scale, scale),
                        Texture2D.whiteTexture);
                }
            }
        }

        /// <summary>
        /// Draws 100 flakes falling 28 pixels per second, each drifting sideways at 2*scale pixels
        /// per second and wrapping across the viewport width.
        /// </summary>
        private void DrawOriginalSnow(Rect viewport, float scale)
        {
            GUI.color = OriginalSnowColor;
            const int particleCount = 100;
            const float pixelsPerSecond = 28.0f;
            float travel = Mathf.Repeat(
                Time.unscaledTime * pixelsPerSecond,
                viewport.height + scale * 4.0f);
            for (int i = 0; i < particleCount; i++)
            {
                uint seed = StableParticleSeed(i, 16);
                // Bit 5 of the seed picks leftward or rightward drift, so roughly half the flakes
                // drift each way.
                float drift = (seed & 32U) == 0 ? 2.0f : -2.0f;
                float fallPhase = Unit(Mix(seed));
                float y = viewport.y
                    + Mathf.Repeat(fallPhase * viewport.height + travel, viewport.height + scale * 4.0f)
                    - scale * 4.0f;
                float x = viewport.x + Mathf.Repeat(
                    Unit(seed) * viewport.width + drift * Time.unscaledTime * scale,
                    viewport.width);
                // Flakes 0-48 are one grid pixel, and the remaining 51 are drawn double size.
                float particleScale = i < 49 ? scale : scale * 2.0f;
                GUI.DrawTexture(
                    new Rect(x, y, particleScale, particleScale),
                    Texture2D.whiteTexture);
            }
        }

        /// <summary>
        /// Hashes the map id, salt, last world minute and particle index into a seed. Positions are
        /// therefore identical on every frame within a world minute for a given map, and only the
        /// time-based travel moves them.
        /// </summary>
        private uint StableParticleSeed(int index, uint salt)
        {
            unchecked
            {
                uint hash = 2166136261U ^ salt;
                for (int i = 0; i < MapId.Length; i++)
                {
                    // Each character is XORed in and then multiplied, with wraparound kept by the
                    // unchecked block.
                    hash = (hash ^ MapId[i]) * 16777619U;
                }
                // A LastWorldMinutes of -1 casts to 0xFFFFFFFF, so even an unbound clock yields a
                // defined seed.
                hash ^= unchecked((uint)LastWorldMinutes);
                return Mix(hash ^ unchecked((uint)(index * -1640531527)));
            }
        }

        /// <summary>
        /// Bit mixer made of alternating xor-shift and multiply steps, so nearby inputs such as
        /// consecutive indices give unrelated outputs.
        /// </summary>
        private static uint Mix(uint value)
        {
            unchecked
            {
                value ^= value >> 16;
                value *= 0x7FEB352DU;
                value ^= value >> 15;
                value *= 0x846CA68BU;
                value ^= value >> 16;
                return value;
            }
        }

        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1); for example,
        /// 0x00800000 gives 0.5.
        /// </summary>
        private static float Unit(uint value)
        {
            return (float)(value & 0x00FFFFFFU) / 16777216.0f;
        }

        /// <summary>
        /// Creates the classic sky once for outdoor maps. On failure it records and logs the
        /// exception and removes the partial object, so later calls retry.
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
                ClassicSky = skyObject.AddComponent<ArenaClassicSkyRuntimeV01>();
                ClassicSky.Configure();
                ClassicSkyResult = "PASS_SOURCE_DERIVED";
            }
            catch (Exception exception)
            {
                ClassicSkyResult = $"FAILED:{exception.GetType().Name}:{exception.Message}";
                Debug.LogError($"ARENA_CLASSIC_SKY_CONFIGURATION_FAILED {ClassicSkyResult}");
                if (ClassicSky != null)
                {
                    // Destroy is deferred and only valid in play mode; edit mode needs
                    // DestroyImmediate.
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
        /// Chooses exterior distance fog from map family, province, weather and daylight, and sends
        /// it to shaders; Unity's built-in fog is left off in every branch.
        /// </summary>
        private void ApplyExteriorFog(ArenaWorldClockProjectionV02 projection)
        {
            LastProvinceId = projection.ProvinceId ?? "";
            // Family checks here ignore case and accept any "SETTLEMENT_" prefix, unlike the exact
            // matches in ResolveOutdoorFarClip.
            bool wilderness = string.Equals(
                MapFamilyId,
                "WILDERNESS_COMPOSITION_BASE",
                StringComparison.OrdinalIgnoreCase);
            bool settlement = MapFamilyId.StartsWith(
                "SETTLEMENT_",
                StringComparison.OrdinalIgnoreCase);
            if (!wilderness && !settlement)
            {
                ExteriorFogActive = false;
                ExteriorFogReason = "NON_EXTERIOR";
                ExteriorFogBlend = 0.0f;
                ExteriorHorizonFogBlend = 0.0f;
                Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0.0f);
                return;
            }

            // Without a sky, hours 6 through 17 count as full daylight and every other hour as
            // full night.
            float daylight = ClassicSky != null
                ? ClassicSky.LastDaylightFactor
                : projection.Hour >= 6 && projection.Hour < 18 ? 1.0f : 0.0f;
            float night = 1.0f - Mathf.Clamp01(daylight);
            bool morrowind = string.Equals(
                LastProvinceId,
                "MORROWIND",
                StringComparison.OrdinalIgnoreCase);
            bool skyrim = string.Equals(
                LastProvinceId,
                "SKYRIM",
                StringComparison.OrdinalIgnoreCase);
            ArenaOriginalWeatherVisualV01 visual =
                projection.WeatherPresentation.Visual;
            bool skyrimSnow = visual == ArenaOriginalWeatherVisualV01.DriftingSnow
                || visual == ArenaOriginalWeatherVisualV01.BlizzardSnow;
            // Morrowind always gets haze; Skyrim gets haze only while snowing. Other provinces get
            // fog only in the wilderness at night.
            bool applyDayHaze = morrowind || (skyrim && skyrimSnow);

            // Skyrim without snow never gets fog, even in the wilderness; settlements outside
            // Morrowind and Skyrim also get none.
            if ((!applyDayHaze && !wilderness)
                || (skyrim && !skyrimSnow))
            {
                RenderSettings.fog = false;
                ExteriorFogActive = false;
                ExteriorFogReason = skyrim && !skyrimSnow
                    ? "SKYRIM_CLEAR"
                    : "NONE";
                ExteriorFogBlend = night;
                ExteriorHorizonFogBlend = 0.0f;
                Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0.0f);
                ClearExteriorDistanceFog();
                return;
            }

            // Wilderness with no haze is treated as clear once night is at most 0.001.
            if (!applyDayHaze && night <= 0.001f)
            {
                RenderSettings.fog = false;
                ExteriorFogActive = false;
                ExteriorFogReason = "WILDERNESS_DAY_CLEAR";
                ExteriorFogBlend = 0.0f;
                ExteriorHorizonFogBlend = 0.0f;
                Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0.0f);
                ClearExteriorDistanceFog();
                return;
            }

            // For plain wilderness both day distances are the far clip, so fog closes in only as
            // night rises; at night 0.5, start is 1032 and end is 1048.
            float dayStart = morrowind
                ? MorrowindDayFogStart
                : skyrim ? SkyrimSnowDayFogStart
                : ModernWildernessFarClip;
            float dayEnd = morrowind
                ? MorrowindDayFogEnd
                : skyrim ? SkyrimSnowDayFogEnd
                : ModernWildernessFarClip;
            // Plain wilderness also takes the Skyrim snow color as its day end, although at full
            // night it blends to black in every case.
            Color dayColor = morrowind
                ? MorrowindDayHazeColor
                : SkyrimSnowDayFogColor;
            RenderSettings.fog = false;
            RenderSettings.fogMode = FogMode.Exponential;
            // Worked example for Morrowind at night 0.5: start lerps 32 to 16, giving 24, and end
            // lerps 96 to 48, giving 72.
            Color color = Color.Lerp(dayColor, ExteriorNightFogColor, night);
            float start = Mathf.Lerp(dayStart, ExteriorNightFogStart, night);
            float end = Mathf.Lerp(dayEnd, ExteriorNightFogEnd, night);
            RenderSettings.fogColor = color;
            RenderSettings.fogStartDistance = start;
            RenderSettings.fogEndDistance = end;
            ApplyExteriorDistanceFog(color, start, end);
            ExteriorFogActive = true;
            ExteriorFogBlend = night;
            // Horizon blend goes from a province day value toward 0.55 at full night; at Morrowind
            // night 0.5 it is 0.435.
            float dayHorizonBlend = morrowind ? 0.32f
                : skyrim ? 0.28f : 0.0f;
            ExteriorHorizonFogBlend = Mathf.Lerp(
                dayHorizonBlend,
                0.55f,
                night);
            Shader.SetGlobalFloat(
                ExteriorHorizonFogBlendShaderProperty,
                ExteriorHorizonFogBlend);
            ExteriorFogReason = morrowind
                ? "MORROWIND_HAZE"
                : skyrim ? "SKYRIM_SNOW" : "WILDERNESS_NIGHT";
            Debug.Log(
                "ARENA_EXTERIOR_DISTANCE_FOG reason=" + ExteriorFogReason
                + ";province=" + LastProvinceId
                + ";map_family=" + MapFamilyId
                + ";weather=" + projection.WeatherPresentation.Visual
                + ";daylight=" + daylight.ToString("F3")
                + ";start=" + start.ToString("F1")
                + ";end=" + end.ToString("F1"));
        }

        /// <summary>
        /// Enables the shader distance fog and sets its color and range through global properties.
        /// </summary>
        private static void ApplyExteriorDistanceFog(
            Color color,
            float start,
            float end)
        {
            Shader.SetGlobalColor(ExteriorDistanceFogColorShaderProperty, color);
            Shader.SetGlobalFloat(ExteriorDistanceFogStartShaderProperty, start);
            Shader.SetGlobalFloat(ExteriorDistanceFogEndShaderProperty, end);
            Shader.SetGlobalFloat(ExteriorDistanceFogEnabledShaderProperty, 1.0f);
        }

        /// <summary>
        /// Turning the enabled flag off is enough; color and range stay as they were until the next
        /// apply.
        /// </summary>
        private static void ClearExteriorDistanceFog()
        {
            Shader.SetGlobalFloat(ExteriorDistanceFogEnabledShaderProperty, 0.0f);
        }

        /// <summary>
        /// Interior setup taken from the presentation profile: built-in fog follows the profile
        /// flag, shader exterior effects are turned off, and cameras get a fixed dark background
        /// and the profile far clip.
        /// </summary>
        private void ApplyClassicInteriorEnvironment(ArenaMapPresentationProfileV01 classicProfile)
        {
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientLight = classicProfile.AmbientColor;
            RenderSettings.fog = classicProfile.UseUnityFogForInterior;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = classicProfile.FogColor;
            RenderSettings.fogStartDistance = classicProfile.FogStart;
            RenderSettings.fogEndDistance = classicProfile.FogEnd;
            Shader.SetGlobalFloat(ExteriorFullBrightShaderProperty, 0.0f);
            Shader.SetGlobalFloat(ExteriorHorizonFogBlendShaderProperty, 0.0f);
            ClearExteriorDistanceFog();
            foreach (Camera camera in Camera.allCameras)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.055f, 0.090f, 0.130f, 1.0f);
                camera.farClipPlane = classicProfile.FarClip;
            }
            if (ExteriorSun != null)
            {
                ExteriorSun.enabled = false;
            }
        }

        /// <summary>
        /// Called on the old owner by another instance's Activate. It mirrors Deactivate but leaves
        /// activeOwner and the shader globals to the new owner.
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
        }

        /// <summary>
        /// Disabling the component releases ownership so a hidden map stops driving global render
        /// state.
        /// </summary>
        private void OnDisable()
        {
            Deactivate();
        }

        private void OnDestroy()
        {
            Deactivate();
        }
    }
}
