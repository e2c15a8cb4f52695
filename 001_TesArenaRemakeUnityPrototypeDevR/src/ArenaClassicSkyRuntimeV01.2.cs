/*
 * Builds and animates a camera-centred classic sky. Configure loads indexed source frames through
 * ArenaRuntimeVisualContentProviderV01, turns them into point-filtered textures, and creates a
 * gradient dome, a sun quad, eight star batches and two moon quads as children of this object.
 * ApplyWorldClock only has an effect after Configure has finished. Each call derives a seasonal
 * dawn and dusk window and a daylight factor from the projection, repaints the gradient when the
 * world minute changes, and places, fades and shows or hides the sun, stars, moons and an optional
 * scene light. LateUpdate recentres and rescales the whole rig around the highest-depth camera
 * every frame. OnDestroy destroys every mesh, texture and material created here through the
 * tracking lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Classic Arena sky runtime. It owns the 8x100 gradient textures,
    /// eight star textures, and two animated moon textures from the
    /// original game-data files while the host scene owns lifetime and cleanup.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaClassicSkyRuntimeV01 : MonoBehaviour
    {
        public const string RuntimeId = "ARENA_CLASSIC_SKY_RUNTIME_V01";

        public const string RootName = "ARENA_CLASSIC_SKY_ROOT_V01"
            ;
        /// <summary>
        /// Horizontal repeat count applied as mainTextureScale.x. With Repeat wrapping, the
        /// 8-pixel-wide gradient is tiled 150 times around the dome's full 0..1 u range.
        /// </summary>
        public const int OriginalGradientTileCount = 150;

        /// <summary>
        /// Total stars shared across all star batches. Each batch keeps the stars whose loop index
        /// modulo the batch count equals its own index, so eight batches get 20 stars each.
        /// </summary>
        public const int ClassicStarCount = 160;
        /// <summary>
        /// Frames loaded per moon in Configure. ResolveMoonFrame only yields indices 0..31, so the
        /// per-day animation uses the first 32 of these frames.
        /// </summary>
        public const int ClassicMoonFrameCount = 37;
        /// <summary>
        /// Modulus for the per-day moon frame cycle. It is also passed as the dome's longitude
        /// segment count.
        /// </summary>
        public const int ClassicMoonPhaseCount = 32;
        /// <summary>
        /// Status gate. It is "NOT_CONFIGURED" until Configure completes and "PASS_SOURCE_DERIVED"
        /// afterwards. A second Configure call throws, and ApplyWorldClock returns early unless the
        /// value is the success string.
        /// </summary>
        public string Result = "NOT_CONFIGURED";
        public bool EnvironmentActive;
        public int SourceStarTextureCount;
        public bool SunVisible;
        public bool StarsVisible;
        public int VisibleMoonCount;
        /// <summary>
        /// The -1 sentinel forces the first ApplyWorldClock call to repaint the gradient, provided
        /// a projection never reports -1 world minutes.
        /// </summary>
        public long LastWorldMinutes = -1;
        public float LastDaylightFactor;
        public float LastDawnStartHour;
        public float LastDawnEndHour;
        public float LastDuskStartHour;
        public float LastDuskEndHour;
        public int LastDayOfYear;
        public string LastGradientSource = "UNBOUND";
        public bool ClearWeather = true;
        /// <summary>
        /// Both moon frame caches start at -1 so the first ApplyWorldClock always assigns moon
        /// textures. Afterwards the materials are only retextured when a frame index changes.
        /// </summary>
        public int LastMoonFrameIndex = -1;
        public int LastSecondMoonFrameIndex = -1;

        private ArenaOriginalSkyIndexedFrameV01 gradientAm;
        private ArenaOriginalSkyIndexedFrameV01 gradientPm;
        private Texture2D gradientTexture;
        private Material gradientMaterial;
        private MeshRenderer gradientRenderer;
        /// <summary>
        /// Two byte arrays read from the same palette source. UpdateGradient indexes them as RGB
        /// triples and blends between them by daylight, so each must hold at least 768 bytes.
        /// </summary>
        private byte[] daytimePalette = Array.Empty<byte>();
        private byte[] daytimeRawPalette = Array.Empty<byte>();
        private Transform sunVisual;
        private Material sunMaterial;
        private Transform starRoot;
        private readonly List<Material> starMaterials = new List<Material>();
        private readonly List<Transform> moonVisuals = new List<Transform>();
        private readonly List<Material> moonMaterials = new List<Material>();
        /// <summary>
        /// One array of ClassicMoonFrameCount textures per moon, in the same order as moonMaterials
        /// and moonVisuals.
        /// </summary>
        private readonly List<Texture2D[]> moonFrameTextures =
            new List<Texture2D[]>();
        /// <summary>
        /// Every mesh and texture created by the helpers below is recorded here so OnDestroy can
        /// release it.
        /// </summary>
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        private readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        /// <summary>
        /// Holds the last logged hour so the clock log line is written at most once per hour
        /// change.
        /// </summary>
        private int lastLoggedHour = -1;

        /// <summary>
        /// Loads and validates all source art, then builds the renderers. Any missing frame, shader
        /// or invalid gradient throws before Result changes, so the component stays unusable rather
        /// than half-ready.
        /// </summary>
        public void Configure()
        {
            if (!string.Equals(Result, "NOT_CONFIGURED", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("CLASSIC_SKY_ALREADY_CONFIGURED");
            }

            gradientAm = ArenaRuntimeVisualContentProviderV01
                .RequireActiveOriginalSkyFrame("DITHER.IMG");
            gradientPm = ArenaRuntimeVisualContentProviderV01
                .RequireActiveOriginalSkyFrame("DITHER2.IMG");
            daytimePalette = ArenaRuntimeVisualContentProviderV01
                .RequireActiveOriginalSkyPalette("DAYTIME.COL");
            daytimeRawPalette = ArenaRuntimeVisualContentProviderV01
                .RequireActiveOriginalSkyPaletteRaw("DAYTIME.COL");
            // Both gradient frames are validated before the shared gradient texture is sized from
            // gradientAm. UpdateGradient swaps between them and assumes identical 8x100
            // dimensions.
            RequireGradientAuthority(gradientAm, "DITHER.IMG");
            RequireGradientAuthority(gradientPm, "DITHER2.IMG");

            // A single texture is reused for both gradient sources and rewritten in place by
            // UpdateGradient. Repeat wrapping is what lets the 150x tiling work.
            gradientTexture = NewTexture(
                gradientAm.Width,
                gradientAm.Height,
                "ARENA_CLASSIC_SKY_GRADIENT_V01",
                TextureWrapMode.Repeat);
            // Shader.Find returns null for a missing shader, which is turned into an exception
            // here instead of producing a pink or invisible dome.
            var gradientShader = Shader.Find("TES Arena/Classic Sky Gradient")
                ?? throw new InvalidOperationException("CLASSIC_SKY_OPAQUE_SHADER_MISSING");
            gradientMaterial = new Material(gradientShader)
            {
                name = "ARENA_CLASSIC_SKY_GRADIENT_MATERIAL_V01",
                mainTexture = gradientTexture,
                mainTextureScale = new Vector2(OriginalGradientTileCount, 1f),
                renderQueue = (int)RenderQueue.Background,
            };
            // Uses 32 longitude segments by 16 rings: 561 vertices and 3072 triangle indices.
            var gradient = NewMeshObject(
                "ARENA_CLASSIC_SKY_GRADIENT_DOME_V01",
                CreateInwardSphere(ClassicMoonPhaseCount, 16),
                gradientMaterial);
            gradientRenderer = gradient.GetComponent<MeshRenderer>();

            var objectShader = Shader.Find("TES Arena/Classic Sky Object")
                ?? throw new InvalidOperationException("CLASSIC_SKY_TRANSPARENT_SHADER_MISSING");
            // Index zero becomes fully transparent for the sun, so only its drawn pixels are
            // visible on the quad.
            var sunFrame = ArenaRuntimeVisualContentProviderV01
                .RequireActiveOriginalSkyFrame("SUN.IMG", transparentIndexZero: true);
            var sunTexture = TextureFromIndexed(sunFrame, "ARENA_CLASSIC_SUN_SOURCE_V01");
            sunMaterial = NewTransparentMaterial(objectShader, sunTexture, "ARENA_CLASSIC_SUN_MATERIAL_V01");
            var sun = NewMeshObject(
                "ARENA_CLASSIC_SUN_VISUAL_V01", CreateQuad(0.11f), sunMaterial);
            sunVisual = sun.transform;

            // Stars share a separate parent so ApplyWorldClock can rotate and hide all eight
            // batches with one transform.
            starRoot = new GameObject("ARENA_CLASSIC_STAR_ROOT_V01").transform;
            starRoot.SetParent(transform, false);
            const int sourceStarTextureCount = 8;
            for (var i = 0; i < sourceStarTextureCount; i++)
            {
                var frame = ArenaRuntimeVisualContentProviderV01
                    .RequireActiveOriginalSkyFrame($"STAR{i + 1}.IMG", transparentIndexZero: true);
                // Logs the number of non-transparent pixels per star frame, using
                // CountVisiblePixels.
                Debug.Log("ARENA_CLASSIC_SKY_SOURCE member=" + frame.SourceMember
                    + ";frame=" + frame.FrameIndex
                    + ";visible_pixels=" + CountVisiblePixels(frame));
                var texture = TextureFromIndexed(frame,
                    $"ARENA_CLASSIC_STAR_{i + 1:D2}_SOURCE_V01");
                var material = NewTransparentMaterial(
                    objectShader, texture, $"ARENA_CLASSIC_STAR_{i + 1:D2}_MATERIAL_V01");
                starMaterials.Add(material);
                // Each deterministic source-derived star type keeps its exact
                // indexed/alpha texture while sharing the batch's single draw.
                NewMeshObject(
                        $"ARENA_CLASSIC_STAR_BATCH_{i + 1:D2}_V01",
                        CreateStarBatch(i, sourceStarTextureCount),
                        material,
                        starRoot)
                    .GetComponent<MeshRenderer>().sortingOrder = 10;
            }
            // Records how many star materials were actually built, which with the constant loop
            // count is eight.
            SourceStarTextureCount = starMaterials.Count;

            const int sourceMoonCount = 2;
            for (var m = 0; m < sourceMoonCount; m++)
            {
                var frames = new Texture2D[ClassicMoonFrameCount];
                ArenaOriginalSkyIndexedFrameV01 lastFrame = null;
                for (var f = 0; f < ClassicMoonFrameCount; f++)
                {
                    var frame = ArenaRuntimeVisualContentProviderV01
                        .RequireActiveOriginalSkyFrame($"MOON0{m + 1}.DFA", f, true);
                    lastFrame = frame;
                    frames[f] = TextureFromIndexed(frame,
                        $"ARENA_CLASSIC_MOON_{m + 1:D2}_FRAME_{f:D2}_SOURCE_V01");
                }
                moonFrameTextures.Add(frames);
                // lastFrame is the final loaded frame, which is non-null here because
                // ClassicMoonFrameCount is greater than zero. Only its source member name is used
                // for the log.
                Debug.Log("ARENA_CLASSIC_SKY_SOURCE member=" + lastFrame.SourceMember
                    + ";frames=" + ClassicMoonFrameCount + ";palette=PAL.COL");
                // Frame 0 is the starting texture. ApplyWorldClock replaces it with the day's
                // phase frame on its first call.
                var material = NewTransparentMaterial(
                    objectShader, frames[0], $"ARENA_CLASSIC_MOON_{m + 1:D2}_MATERIAL_V01");
                moonMaterials.Add(material);
                var moon = NewMeshObject(
                    $"ARENA_CLASSIC_MOON_{m + 1:D2}_VISUAL_V01",
                    CreateQuad(m == 0 ? 0.075f : 0.06f), material);
                // Keep one renderer per moon; animation updates its texture
                // and activity below.
                moonVisuals.Add(moon.transform);
            }

            // The success state is set only after every object exists. This is what lets
            // ApplyWorldClock index moonMaterials[0] and [1] without checks.
            EnvironmentActive = true;
            Result = "PASS_SOURCE_DERIVED";
            Debug.Log("ARENA_CLASSIC_SKY_READY gradients=2;stars="
                + SourceStarTextureCount + ";moons=" + moonVisuals.Count);
        }

        /// <summary>
        /// Drives the whole sky from one clock projection. The optional exteriorSun light is aimed
        /// and dimmed to match the visual sun. A null projection throws; calls made before a
        /// successful Configure do nothing.
        /// </summary>
        public void ApplyWorldClock(
            ArenaWorldClockProjectionV02 projection, Light exteriorSun)
        {
            if (projection == null)
            {
                throw new ArgumentNullException(nameof(projection));
            }
            if (!string.Equals(Result, "PASS_SOURCE_DERIVED", StringComparison.Ordinal))
            {
                return;
            }

            // Example: 18:30 gives minuteOfDay 1110, hour 18.5 and dayPercent about 0.771.
            var minuteOfDay = projection.Hour * 60 + projection.Minute;
            var hour = minuteOfDay / 60f;
            var dayPercent = minuteOfDay / 1440f;
            ResolveSeasonalSchedule(projection.DayIndex,
                out var dawnStart, out var dawnEnd, out var duskStart, out var duskEnd,
                out var dayOfYear);
            var daylight = DaylightFactor(hour, dawnStart, dawnEnd, duskStart, duskEnd);
            // Normalised progress from dawn start to dusk end, clamped to 0..1. The 0.01 floor
            // keeps the division finite. On day 90 the window is 5.5..18.5, so noon gives (12 -
            // 5.5) / 13 = 0.5.
            var radial = Mathf.Clamp01((hour - dawnStart) / Mathf.Max(0.01f, duskEnd - dawnStart));
            // At night the sun sits fixed below the horizon at -0.18. In daylight it follows a
            // sine arc from -0.08 at the window's ends to 1.0 at its midpoint.
            var altitude = daylight <= 0f
                ? -0.18f
                : Mathf.Lerp(-0.08f, 1f, Mathf.Sin(radial * Mathf.PI));
            // The sun sweeps from -135 to +135 degrees of azimuth over the window, so it never
            // crosses the remaining 90 degrees.
            var azimuth = Mathf.Lerp(-Mathf.PI * 0.75f, Mathf.PI * 0.75f, radial);
            // The 0.01 floor keeps a 0.1 horizontal component even at altitude 1, so the direction
            // never becomes purely vertical before normalising.
            var horizontal = Mathf.Sqrt(Mathf.Max(0.01f, 1f - altitude * altitude));
            var direction = new Vector3(
                Mathf.Cos(azimuth) * horizontal, altitude, Mathf.Sin(azimuth) * horizontal);
            direction.Normalize();
            var clear = !projection.WeatherPresentation.HasPrecipitation;
            // Called on every update, so weather changes take effect without a separate call. It
            // hides objects immediately when weather is not clear; the code below re-shows them.
            SetClearWeather(clear);
            this.LastDaylightFactor = daylight;
            this.LastDawnStartHour = dawnStart;
            this.LastDawnEndHour = dawnEnd;
            this.LastDuskStartHour = duskStart;
            this.LastDuskEndHour = duskEnd;
            this.LastDayOfYear = dayOfYear;

            // The gradient rebuild touches all 800 pixels, so it only runs when the world minute
            // has changed since the last repaint.
            if (LastWorldMinutes != projection.WorldMinutes)
            {
                UpdateGradient(dayPercent, daylight);
                LastWorldMinutes = projection.WorldMinutes;
            }

            if (sunVisual != null)
            {
                sunVisual.localPosition = direction * 0.86f;
                // The sun needs daylight above 0.01, while stars and moons need it below 0.99.
                // Both are shown during the dawn and dusk transitions.
                sunVisual.gameObject.SetActive(
                    EnvironmentActive && ClearWeather && daylight > 0.01f);
                SunVisible = sunVisual.gameObject.activeSelf;
            }
            if (starRoot != null)
            {
                // Stars and moons turn one full revolution about the vertical axis per day,
                // matching dayPercent 0..1.
                starRoot.localRotation = Quaternion.Euler(0f, -dayPercent * 360f, 0f);
                starRoot.gameObject.SetActive(
                    EnvironmentActive && ClearWeather && daylight < 0.99f);
                StarsVisible = starRoot.gameObject.activeSelf;
            }
            // Star alpha is eased from the inverse of daylight: 1 at night and 0 at full day. Moon
            // materials reuse the same alpha below.
            var starAlpha = Mathf.SmoothStep(0f, 1f, 1f - daylight);
            foreach (var material in starMaterials)
            {
                material.color = new Color(1f, 1f, 1f, starAlpha);
            }
            var moonDirections = new[]
            {
                new Vector3(-0.72f, 0.58f, 0.38f).normalized,
                new Vector3(0.45f, 0.72f, -0.52f).normalized,
            };
            var moonRotation = Quaternion.Euler(0f, -dayPercent * 360f, 0f);
            // The second moon runs 14 frames ahead. For day 20 the frames are 20 and (20 + 14) %
            // 32 = 2.
            var firstMoonFrame = ResolveMoonFrame(projection.DayIndex, 0);
            var secondMoonFrame = ResolveMoonFrame(projection.DayIndex, 14);
            if (firstMoonFrame != LastMoonFrameIndex
                || secondMoonFrame != LastSecondMoonFrameIndex)
            {
                moonMaterials[0].mainTexture =
                    moonFrameTextures[0][firstMoonFrame];
                moonMaterials[1].mainTexture =
                    moonFrameTextures[1][secondMoonFrame];
                LastMoonFrameIndex = firstMoonFrame;
                LastSecondMoonFrameIndex = secondMoonFrame;
            }
            for (var i = 0; i < moonVisuals.Count; i++)
            {
                var moon = moonVisuals[i];
                // Moons sit on fixed directions at radius 0.82, just inside the stars at 0.84 and
                // the sun at 0.86, and rotate with the same daily yaw as the stars.
                moon.localPosition = moonRotation * moonDirections[i] * 0.82f;
                moon.gameObject.SetActive(EnvironmentActive && ClearWeather && daylight < 0.99f);
                moonMaterials[i].color = new Color(1f, 1f, 1f, starAlpha);
            }
            // Counts the moon objects active after the loop. When weather or the environment hides
            // them, this is zero.
            VisibleMoonCount = moonVisuals.Count(moon => moon.gameObject.activeSelf);
            if (sunMaterial != null)
            {
                sunMaterial.color = new Color(1f, 1f, 1f, daylight);
            }
            if (exteriorSun != null)
            {
                // LookRotation of the negated direction points the light's forward axis from the
                // visual sun toward the dome centre. Intensity scales to at most 0.9 at full
                // daylight.
                exteriorSun.transform.rotation = Quaternion.LookRotation(-direction, Vector3.up);
                exteriorSun.intensity = 0.9f * daylight;
                exteriorSun.enabled = EnvironmentActive && ClearWeather && daylight > 0.01f;
            }
            if (lastLoggedHour != projection.Hour)
            {
                lastLoggedHour = projection.Hour;
                Debug.Log("ARENA_CLASSIC_SKY_CLOCK hour=" + projection.Hour
                    + ";minute=" + projection.Minute
                    + ";clear=" + ClearWeather
                    + ";weather=" + projection.WeatherPresentation.Visual
                    + ";precipitation=" + projection.WeatherPresentation.PrecipitationCount
                    + ";day_of_year=" + dayOfYear
                    + ";daylight=" + daylight.ToString("F3")
                    + ";dawn=" + dawnStart.ToString("F2") + "-" + dawnEnd.ToString("F2")
                    + ";dusk=" + duskStart.ToString("F2") + "-" + duskEnd.ToString("F2")
                    + ";sun=" + SunVisible
                    + ";stars=" + StarsVisible
                    + ";moons=" + VisibleMoonCount
                    + ";moon_frames=" + LastMoonFrameIndex
                    + "," + LastSecondMoonFrameIndex
                    + ";gradient=" + LastGradientSource);
            }
        }

        /// <summary>
        /// Only RefreshVisibility runs here. Re-enabling shows the gradient at once, but the sun,
        /// stars and moons reappear only on the next ApplyWorldClock.
        /// </summary>
        public void SetEnvironmentActive(bool active)
        {
            EnvironmentActive = active;
            RefreshVisibility();
        }

        public void SetClearWeather(bool clear)
        {
            ClearWeather = clear;
            RefreshVisibility();
        }

        /// <summary>
        /// Only ever hides objects and zeroes the visibility counters. Showing them depends on
        /// daylight, which only ApplyWorldClock knows.
        /// </summary>
        private void RefreshVisibility()
        {
            if (gradientRenderer != null) { gradientRenderer.enabled = EnvironmentActive; }
            if (!EnvironmentActive || !ClearWeather)
            {
                if (sunVisual != null) { sunVisual.gameObject.SetActive(false); }
                if (starRoot != null) { starRoot.gameObject.SetActive(false); }
                foreach (var moon in moonVisuals) { moon.gameObject.SetActive(false); }
                SunVisible = false;
                StarsVisible = false;
                VisibleMoonCount = 0;
            }
        }

        /// <summary>
        /// Repaints the shared gradient texture by shifting palette lookups according to the time
        /// of day, then darkening or brightening toward the second palette by daylight.
        /// </summary>
        private void UpdateGradient(float dayPercent, float daylight)
        {
            // The first palette source is used before midday (dayPercent below 0.5) and the second
            // from midday on.
            var source = dayPercent < 0.5f ? gradientAm : gradientPm;
            var visibleRange = 256;
            // The offset runs from 0 at 06:00 to 128 at noon and is clamped to 255 after 18:00.
            // Example: noon with source index 5 reads palette entry (128 + 4) & 255 = 132, which
            // is byte 396.
            var offset = Mathf.Clamp(
                Mathf.FloorToInt((dayPercent - 0.25f) / 0.5f * 256f), 0, visibleRange - 1);
            var pixels = new Color32[source.Width * source.Height];
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    var index = source.Indices[y * source.Width + x];
                    // Index 0 and 1 both map to the offset itself. The & 255 wraps lookups past
                    // the end back to the start of the 256-entry palette.
                    var paletteIndex = ((offset + Mathf.Max(0, index - 1)) & 255) * 3;
                    // At daylight 0 each channel is 5.5% of daytimePalette. At daylight 1 it is
                    // exactly daytimeRawPalette, with a smoothstep ease between the two.
                    var blend = Mathf.SmoothStep(0f, 1f, daylight);
                    // Source rows run top-down while Texture2D rows start at the bottom, so row y
                    // is written to row Height - 1 - y.
                    pixels[(source.Height - 1 - y) * source.Width + x] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(
                            daytimePalette[paletteIndex] * 0.055f,
                            daytimeRawPalette[paletteIndex], blend)), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(
                            daytimePalette[paletteIndex + 1] * 0.055f,
                            daytimeRawPalette[paletteIndex + 1], blend)), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(
                            daytimePalette[paletteIndex + 2] * 0.055f,
                            daytimeRawPalette[paletteIndex + 2], blend)), 0, 255),
                        255);
                }
            }
            gradientTexture.SetPixels32(pixels);
            // The texture is kept readable and without mipmaps so it can be rewritten on the next
            // minute change.
            gradientTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            LastGradientSource = source.SourceMember;
        }

        /// <summary>
        /// Maps any day index, including negative ones, to a 0..359 day of year and a 1.5-hour dawn
        /// and dusk either side of noon.
        /// </summary>
        private static void ResolveSeasonalSchedule(
            int dayIndex, out float dawnStart, out float dawnEnd,
            out float duskStart, out float duskEnd, out int dayOfYear)
        {
            // The double modulo normalises negatives: day -1 becomes (-1 + 360) % 360 = 359.
            dayOfYear = ((dayIndex % 360) + 360) % 360;
            // The sine peaks at +1 on day 180 and bottoms at -1 on day 0. Day 180 gives transition
            // 11, so dawn runs 5.0 to 6.5 and dusk 17.5 to 19.0. Day 0 gives dawn 6.0 to 7.5 and
            // dusk 16.5 to 18.0.
            var seasonalOffset = Mathf.Sin(((dayOfYear - 90f) / 360f) * Mathf.PI * 2f);
            var transition = 10f + seasonalOffset;
            dawnEnd = 12f - transition * 0.5f;
            dawnStart = dawnEnd - 1.5f;
            duskStart = 12f + transition * 0.5f;
            duskEnd = duskStart + 1.5f;
        }

        /// <summary>
        /// Returns 0 at night and 1 between dawn end and dusk start, easing with smoothstep across
        /// each transition. On day 90, hour 6.25 is halfway through dawn (5.5 to 7.0) and gives
        /// 0.5.
        /// </summary>
        private static float DaylightFactor(
            float hour, float dawnStart, float dawnEnd, float duskStart, float duskEnd)
        {
            if (hour < dawnStart || hour >= duskEnd) { return 0f; }
            if (hour < dawnEnd) { return Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(dawnStart, dawnEnd, hour)); }
            if (hour < duskStart) { return 1f; }
            return 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(duskStart, duskEnd, hour));
        }
        /// <summary>
        /// C# remainder keeps the sign of the dividend, so negative results are shifted into range.
        /// Day -3 gives -3, which becomes 29.
        /// </summary>
        private static int ResolveMoonFrame(int dayIndex, int phaseOffset)
        {
            var phase = (dayIndex + phaseOffset) % ClassicMoonPhaseCount;
            return phase < 0 ? phase + ClassicMoonPhaseCount : phase;
        }

        /// <summary>
        /// Counts the pixels that will be opaque. Every pixel counts when index zero is not
        /// transparent.
        /// </summary>
        private static int CountVisiblePixels(ArenaOriginalSkyIndexedFrameV01 frame)
        {
            if (!frame.IndexZeroTransparent)
            {
                return frame.Indices.Length;
            }
            var count = 0;
            foreach (var index in frame.Indices)
            {
                if (index != 0) { count++; }
            }
            return count;
        }

        /// <summary>
        /// Runs after other updates so the dome follows the camera's final position for the frame.
        /// Rotation is reset to world alignment, so the sky ignores camera orientation.
        /// </summary>
        private void LateUpdate()
        {
            var camera = HighestDepthCamera();
            if (camera == null) { return; }
            transform.position = camera.transform.position;
            transform.rotation = Quaternion.identity;
            // Sized to 92% of the far clip plane so the dome stays inside it, with a floor of 32
            // units. A far plane of 1000 gives a 920-unit radius.
            var radius = Mathf.Max(32f, camera.farClipPlane * 0.92f);
            var parentScale = transform.parent == null
                ? Vector3.one : transform.parent.lossyScale;
            // Dividing by the parent's absolute world scale makes the world-space radius correct
            // under any scaled parent. The 0.0001 floor avoids division by zero.
            transform.localScale = new Vector3(
                radius / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                radius / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                radius / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
            // Only active sun and moon quads are turned to face the camera. Star quads are already
            // oriented toward the dome centre inside their mesh.
            if (sunVisual != null && sunVisual.gameObject.activeSelf)
            {
                sunVisual.LookAt(camera.transform.position, Vector3.up);
            }
            foreach (var moon in moonVisuals)
            {
                if (moon.gameObject.activeSelf)
                {
                    moon.LookAt(camera.transform.position, Vector3.up);
                }
            }
        }

        /// <summary>
        /// Picks the enabled camera with the greatest depth. Because the comparison is strict, the
        /// first one found wins on a tie; null is returned when there is none.
        /// </summary>
        private static Camera HighestDepthCamera()
        {
            Camera selected = null;
            foreach (var candidate in Camera.allCameras)
            {
                if (!candidate.enabled) { continue; }
                if (selected == null || candidate.depth > selected.depth)
                {
                    selected = candidate;
                }
            }
            return selected;
        }

        /// <summary>
        /// Parents to this object unless another parent is given. Shadows and light and reflection
        /// probes are turned off since the sky is unlit backdrop geometry.
        /// </summary>
        private GameObject NewMeshObject(
            string objectName, Mesh mesh, Material material, Transform parent = null)
        {
            var value = new GameObject(objectName);
            value.transform.SetParent(parent ?? transform, false);
            value.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = value.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return value;
        }

        /// <summary>
        /// Point filtering and no mip chain keep source pixels sharp. Every texture made here is
        /// tracked for destruction.
        /// </summary>
        private Texture2D NewTexture(
            int width, int height, string textureName, TextureWrapMode wrap)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false)
            {
                name = textureName,
                filterMode = FilterMode.Point,
                wrapMode = wrap,
            };
            ownedTextures.Add(texture);
            return texture;
        }

        /// <summary>
        /// Expands each palette index into an RGB triple from the frame's own palette. Alpha is 0
        /// only for index 0 on frames flagged transparent. Rows are flipped as in UpdateGradient.
        /// </summary>
        private Texture2D TextureFromIndexed(
            ArenaOriginalSkyIndexedFrameV01 source, string textureName)
        {
            var texture = NewTexture(source.Width, source.Height,
                textureName, TextureWrapMode.Clamp);
            var pixels = new Color32[source.Width * source.Height];
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    var index = source.Indices[y * source.Width + x];
                    var paletteIndex = index * 3;
                    var alpha = source.IndexZeroTransparent && index == 0
                        ? (byte)0 : (byte)255;
                    pixels[(source.Height - 1 - y) * source.Width + x] = new Color32(
                        source.PaletteRgb[paletteIndex],
                        source.PaletteRgb[paletteIndex + 1],
                        source.PaletteRgb[paletteIndex + 2], alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>
        /// One queue step above the Background dome, so sun, moons and stars draw over the
        /// gradient. Materials are tracked in their own lists, not ownedTextures.
        /// </summary>
        private static Material NewTransparentMaterial(
            Shader shader, Texture texture, string materialName)
        {
            var material = new Material(shader)
            {
                name = materialName,
                mainTexture = texture,
                color = Color.white,
                renderQueue = (int)RenderQueue.Background + 1,
            };
            return material;
        }

        /// <summary>
        /// Builds a unit sphere from latitude -90 to +90 degrees. A duplicated seam column at u = 1
        /// lets the texture wrap without stretching, and v runs from 0 at the bottom pole to 1 at
        /// the top.
        /// </summary>
        private Mesh CreateInwardSphere(int segments, int rings)
        {
            var vertices = new List<Vector3>((segments + 1) * (rings + 1));
            var uvs = new List<Vector2>(vertices.Capacity);
            var triangles = new List<int>(segments * rings * 6);
            for (var ring = 0; ring <= rings; ring++)
            {
                var v = ring / (float)rings;
                var latitude = Mathf.Lerp(-Mathf.PI * 0.5f, Mathf.PI * 0.5f, v);
                var y = Mathf.Sin(latitude);
                var radial = Mathf.Cos(latitude);
                for (var segment = 0; segment <= segments; segment++)
                {
                    var u = segment / (float)segments;
                    var longitude = u * Mathf.PI * 2f;
                    vertices.Add(new Vector3(
                        Mathf.Cos(longitude) * radial, y, Mathf.Sin(longitude) * radial));
                    uvs.Add(new Vector2(u, v));
                }
            }
            for (var ring = 0; ring < rings; ring++)
            {
                for (var segment = 0; segment < segments; segment++)
                {
                    // Indices of the quad's four corners: second is the next segment on this ring,
                    // fourth the same segment on the next ring, and third the diagonal corner.
                    var first = ring * (segments + 1) + segment;
                    var second = first + 1;
                    var third = first + segments + 2;
                    var fourth = first + segments + 1;
                    // Inward faces for the camera-centered dome.
                    triangles.Add(first);
                    triangles.Add(third);
                    triangles.Add(second);
                    triangles.Add(first);
                    triangles.Add(fourth);
                    triangles.Add(third);
                }
            }
            var mesh = new Mesh { name = "ARENA_CLASSIC_SKY_DOME_MESH_V01" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0, calculateBounds: true);
            mesh.RecalculateBounds();
            ownedMeshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Square in the local XY plane centred on the origin, with UVs covering the whole texture
        /// once.
        /// </summary>
        private Mesh CreateQuad(float halfSize)
        {
            var mesh = new Mesh { name = "ARENA_CLASSIC_SKY_QUAD_MESH_V01" };
            mesh.vertices = new[]
            {
                new Vector3(-halfSize, -halfSize, 0f),
                new Vector3(halfSize, -halfSize, 0f),
                new Vector3(halfSize, halfSize, 0f),
                new Vector3(-halfSize, halfSize, 0f),
            };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            ownedMeshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Builds one mesh holding this batch's share of star quads, each placed on the sphere at
        /// radius 0.84 and facing the centre. Output is deterministic for a given textureIndex and
        /// textureCount.
        /// </summary>
        private Mesh CreateStarBatch(int textureIndex, int textureCount)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var seed = 0x1234_5679u;
            for (var i = 0; i < ClassicStarCount; i++)
            {
                // The seed advances for every star index, including skipped ones, before the batch
                // filter. Positions therefore depend on the loop index and on this batch's earlier
                // picks.
                seed = Mix(seed + unchecked((uint)i * 0x9e37_79b9u));
                if (i % textureCount != textureIndex) { continue; }
                var azimuth = Unit(seed) * Mathf.PI * 2f;
                seed = Mix(seed);
                // Altitude is drawn from -0.08 to 0.96, so stars can sit slightly below the
                // horizon but never at the zenith.
                var altitude = Mathf.Lerp(-0.08f, 0.96f, Unit(seed));
                var horizontal = Mathf.Sqrt(Mathf.Max(0f, 1f - altitude * altitude));
                var direction = new Vector3(
                    Mathf.Cos(azimuth) * horizontal, altitude, Mathf.Sin(azimuth) * horizontal);
                // Builds a tangent frame so each quad faces the dome centre. The fallback axis
                // covers a direction nearly parallel to up, where the cross product vanishes.
                var side = Vector3.Cross(direction, Vector3.up);
                if (side.sqrMagnitude < 0.001f) { side = Vector3.right; }
                side.Normalize();
                var up = Vector3.Cross(side, direction).normalized;
                // Star half sizes range from 0.015 to 0.025.
                var halfSize = 0.015f + 0.010f * Unit(Mix(seed));
                var center = direction * 0.84f;
                var baseIndex = vertices.Count;
                vertices.Add(center - side * halfSize - up * halfSize);
                vertices.Add(center + side * halfSize - up * halfSize);
                vertices.Add(center + side * halfSize + up * halfSize);
                vertices.Add(center - side * halfSize + up * halfSize);
                uvs.Add(Vector2.zero);
                uvs.Add(Vector2.right);
                uvs.Add(Vector2.one);
                uvs.Add(Vector2.up);
                triangles.AddRange(new[]
                {
                    baseIndex, baseIndex + 1, baseIndex + 2,
                    baseIndex, baseIndex + 2, baseIndex + 3,
                });
            }
            var mesh = new Mesh { name = $"ARENA_CLASSIC_STAR_BATCH_{textureIndex + 1:D2}_MESH_V01" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0, calculateBounds: true);
            mesh.RecalculateBounds();
            ownedMeshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Accepts a gradient frame only if its member name matches case-insensitively and it is 8
        /// by 100 with 800 indices. UpdateGradient relies on those exact dimensions.
        /// </summary>
        private static void RequireGradientAuthority(
            ArenaOriginalSkyIndexedFrameV01 frame, string expectedMember)
        {
            if (!string.Equals(frame.SourceMember, expectedMember, StringComparison.OrdinalIgnoreCase)
                || frame.Width != 8 || frame.Height != 100
                || frame.Indices.Length != 800)
            {
                throw new InvalidOperationException(
                    "CLASSIC_SKY_GRADIENT_AUTHORITY_INVALID:" + expectedMember);
            }
        }

        /// <summary>
        /// Integer hash that alternates xor-shifts with multiplications. The uint multiplications
        /// wrap rather than throw because the operands are not constants.
        /// </summary>
        private static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 0x7feb_352du;
            value ^= value >> 15;
            value *= 0x846c_a68bu;
            value ^= value >> 16;
            return value;
        }

        private static float Unit(uint value)
        {
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1). Every 24-bit
            // integer is exact in a float.
            return (value & 0x00ff_ffffu) / 16_777_216f;
        }

        /// <summary>
        /// Destroys materials before the textures and meshes they use, then clears the lists so a
        /// stale reference cannot be reused. The child GameObjects themselves are not destroyed
        /// here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var material in starMaterials) { DestroyOwned(material); }
            foreach (var material in moonMaterials) { DestroyOwned(material); }
            DestroyOwned(sunMaterial);
            DestroyOwned(gradientMaterial);
            foreach (var texture in ownedTextures) { DestroyOwned(texture); }
            foreach (var mesh in ownedMeshes) { DestroyOwned(mesh); }
            starMaterials.Clear();
            moonMaterials.Clear();
            moonVisuals.Clear();
            moonFrameTextures.Clear();
            ownedTextures.Clear();
            ownedMeshes.Clear();
        }

        private static void DestroyOwned(UnityEngine.Object value)
        {
            // Unity's overloaded null check also skips objects that are already destroyed. Destroy
            // is deferred during play, while DestroyImmediate is used in edit mode.
            if (value == null) { return; }
            if (Application.isPlaying) { UnityEngine.Object.Destroy(value); }
            else { UnityEngine.Object.DestroyImmediate(value); }
        }
    }
}
