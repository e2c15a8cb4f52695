/*
 * Builds and drives a sky that surrounds the active camera, made from indexed source images: a
 * tiled gradient dome, a sun quad, eight star batches and two moons whose frames change by day.
 * Configure must run once first. It loads frames and palettes from
 * ArenaRuntimeVisualContentProviderV01, turns them into textures, materials and meshes that the
 * component owns, and sets Result to the value that ApplyWorldClock requires. ApplyWorldClock then
 * turns a clock projection into a seasonal dawn and dusk schedule and a daylight factor, which
 * place and fade every object, repaint the gradient and drive an optional directional light.
 * LateUpdate re-centres and rescales the root on the camera each frame, and OnDestroy releases
 * every owned resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

/// <summary>
/// Only one instance is allowed per GameObject. Every sky piece is created as a descendant of this
/// transform, so it follows the position, identity rotation and scale that LateUpdate applies.
/// </summary>
[DisallowMultipleComponent]
public sealed class ArenaClassicSkyRuntimeV01 : MonoBehaviour
    {
        public const string RuntimeId = "ARENA_CLASSIC_SKY_RUNTIME_V01";
        public const string RootName = "ARENA_CLASSIC_SKY_ROOT_V01";
        /// <summary>
        /// Horizontal repeat count set as the gradient material's texture scale, so the
        /// 8-pixel-wide gradient texture wraps 150 times around the dome.
        /// </summary>
        public const int OriginalGradientTileCount = 150;
        /// <summary>
        /// Total stars walked by CreateStarBatch. With the eight batches that Configure builds,
        /// each batch keeps every eighth index, which gives 20 stars per batch.
        /// </summary>
        public const int ClassicStarCount = 160;
        /// <summary>
        /// Number of frames loaded per moon; each moon gets an array of this many textures.
        /// </summary>
        public const int ClassicMoonFrameCount = 37;
        /// <summary>
        /// Modulus used by ResolveMoonFrame, so the chosen frame index is always between 0 and 31.
        /// Configure also uses it as the dome's segment count.
        /// </summary>
        public const int ClassicMoonPhaseCount = 32;

        /// <summary>
        /// "NOT_CONFIGURED" until Configure completes and "PASS_SOURCE_DERIVED" afterwards.
        /// Configure refuses to run from any other value, and ApplyWorldClock returns early in any
        /// other state.
        /// </summary>
        public string Result = "NOT_CONFIGURED";
        public bool EnvironmentActive;
        public int SourceStarTextureCount;
        public bool SunVisible;
        public bool StarsVisible;
        public int VisibleMoonCount;
        public float LastDaylightFactor;
        public float LastDawnStartHour;
        public float LastDawnEndHour;
        public float LastDuskStartHour;
        public float LastDuskEndHour;
        public int LastDayOfYear;
        /// <summary>
        /// Starts at -1 so that the first ApplyWorldClock repaints the gradient, unless that
        /// projection itself reports -1 world minutes.
        /// </summary>
        public long LastWorldMinutes = -1;
        public string LastGradientSource = "UNBOUND";
        public bool ClearWeather = true;
        /// <summary>
        /// Both moon frame trackers start at -1, which forces the first ApplyWorldClock to assign
        /// both moon textures.
        /// </summary>
        public int LastMoonFrameIndex = -1;
        public int LastSecondMoonFrameIndex = -1;

        /// <summary>
        /// Indexed gradient frames, each validated as 8x100. UpdateGradient reads the AM frame
        /// before noon and the PM frame from noon on.
        /// </summary>
        private ArenaOriginalSkyIndexedFrameV01 gradientAm;
        private ArenaOriginalSkyIndexedFrameV01 gradientPm;
        /// <summary>
        /// Two palettes read from the same member through different provider calls. UpdateGradient
        /// blends from a scaled-down first palette toward the second as daylight rises, reading
        /// three bytes per entry from each.
        /// </summary>
        private byte[] daytimePalette = Array.Empty<byte>();
        private byte[] daytimeRawPalette = Array.Empty<byte>();
        private Texture2D gradientTexture;
        private Material gradientMaterial;
        private MeshRenderer gradientRenderer;
        private Transform sunVisual;
        private Material sunMaterial;
        private Transform starRoot;
        /// <summary>
        /// The material, visual, frame and resource lists below are filled during Configure.
        /// moonFrameTextures, moonMaterials and moonVisuals share one index per moon. The owned
        /// lists exist so that OnDestroy can release everything that was created.
        /// </summary>
        private readonly List<Material> starMaterials = new();
        private readonly List<Transform> moonVisuals = new();
        private readonly List<Material> moonMaterials = new();
        private readonly List<Texture2D[]> moonFrameTextures = new();
        private readonly List<Mesh> ownedMeshes = new();
        private readonly List<Texture2D> ownedTextures = new();
        /// <summary>
        /// Hour last written to the clock log. The value -1 guarantees that the first
        /// ApplyWorldClock logs.
        /// </summary>
        private int lastLoggedHour = -1;

        public void Configure()
        {
            // Configure is one-shot: once Result has changed, a second call throws instead of
            // building duplicate objects.
            if (!string.Equals(Result, "NOT_CONFIGURED", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("CLASSIC_SKY_ALREADY_CONFIGURED");
            }

            // Each Require call throws if the member is unavailable, so Configure either loads
            // every source or stops before Result changes.
            gradientAm = ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyFrame(
                "DITHER.IMG", 0, false);
            gradientPm = ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyFrame(
                "DITHER2.IMG", 0, false);
            daytimePalette = ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyPalette(
                "DAYTIME.COL");
            daytimeRawPalette = ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyPaletteRaw(
                "DAYTIME.COL");
            // Both gradients must be 8x100, because the single gradient texture is sized from the
            // AM frame and UpdateGradient later writes either frame's pixels into it.
            RequireGradientAuthority(gradientAm, "DITHER.IMG");
            RequireGradientAuthority(gradientPm, "DITHER2.IMG");
            gradientTexture = NewTexture(gradientAm.Width, gradientAm.Height, "ARENA_CLASSIC_SKY_GRADIENT_V01",
                TextureWrapMode.Repeat);
            var gradientShader = Shader.Find("TES Arena/Classic Sky Gradient") ??
                                 throw new InvalidOperationException("CLASSIC_SKY_OPAQUE_SHADER_MISSING");
            // Uses the Background render queue, so the dome is drawn before the sun, star and moon
            // materials, which sit one queue later.
            gradientMaterial = new Material(gradientShader)
            {
                name = "ARENA_CLASSIC_SKY_GRADIENT_MATERIAL_V01",
                mainTexture = gradientTexture,
                mainTextureScale = new Vector2(ArenaClassicSkyRuntimeV01.OriginalGradientTileCount, 1f),
                renderQueue = (int)RenderQueue.Background
            };
            // The dome uses 32 segments and 16 rings on a unit sphere. The sun, stars and moons
            // are placed at radii 0.86, 0.84 and 0.82, inside it.
            var gradientDome = NewMeshObject("ARENA_CLASSIC_SKY_GRADIENT_DOME_V01",
                CreateInwardSphere(ClassicMoonPhaseCount, 16), gradientMaterial);
            gradientRenderer = gradientDome.GetComponent<MeshRenderer>();

            var transparentShader = Shader.Find("TES Arena/Classic Sky Object") ??
                                    throw new InvalidOperationException("CLASSIC_SKY_TRANSPARENT_SHADER_MISSING");
            var sunFrame = ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyFrame(
                "SUN.IMG", 0, true);
            var sunTexture = TextureFromIndexed(sunFrame, "ARENA_CLASSIC_SUN_SOURCE_V01");
            sunMaterial = NewTransparentMaterial(transparentShader, sunTexture, "ARENA_CLASSIC_SUN_MATERIAL_V01");
            // Sun quad with half-size 0.11. LateUpdate turns it toward the camera while it is
            // active.
            var sunObject = NewMeshObject("ARENA_CLASSIC_SUN_VISUAL_V01", CreateQuad(0.11f), sunMaterial);
            sunVisual = sunObject.transform;

            starRoot = new GameObject("ARENA_CLASSIC_STAR_ROOT_V01").transform;
            starRoot.SetParent(transform, false);
            // Loads eight star members. Each one gets its own texture, material and mesh holding
            // its share of the 160 generated stars.
            for (var index = 0; index < 8; index++)
            {
                var starFrame = ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyFrame(
                    $"STAR{index + 1}.IMG", 0, true);
                Debug.Log("ARENA_CLASSIC_SKY_SOURCE member="
                          + $"{starFrame.SourceMember};frame={starFrame.FrameIndex};"
                          + $"visible_pixels={CountVisiblePixels(starFrame)}");
                var starTexture = TextureFromIndexed(starFrame, $"ARENA_CLASSIC_STAR_{index + 1:D2}_SOURCE_V01");
                var starMaterial = NewTransparentMaterial(transparentShader, starTexture,
                    $"ARENA_CLASSIC_STAR_{index + 1:D2}_MATERIAL_V01");
                starMaterials.Add(starMaterial);
                var starObject = NewMeshObject($"ARENA_CLASSIC_STAR_BATCH_{index + 1:D2}_V01",
                    CreateStarBatch(index, 8), starMaterial, starRoot);
                // Sorting order 10 puts the star renderers ahead of others in the same queue.
                starObject.GetComponent<MeshRenderer>().sortingOrder = 10;
            }

            SourceStarTextureCount = starMaterials.Count;
            // Two moons are built. For each, all 37 frames of its member become textures up front,
            // so later phase changes only swap mainTexture.
            for (var moonIndex = 0; moonIndex < 2; moonIndex++)
            {
                var frames = new Texture2D[ArenaClassicSkyRuntimeV01.ClassicMoonFrameCount];
                ArenaOriginalSkyIndexedFrameV01 moonFrame = null;
                for (var frame = 0; frame < ArenaClassicSkyRuntimeV01.ClassicMoonFrameCount; frame++)
                {
                    moonFrame = ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyFrame(
                        $"MOON0{moonIndex + 1}.DFA", frame, true);
                    frames[frame] = TextureFromIndexed(moonFrame,
                        $"ARENA_CLASSIC_MOON_{moonIndex + 1:D2}_FRAME_{frame:D2}_SOURCE_V01");
                }

                moonFrameTextures.Add(frames);
                Debug.Log("ARENA_CLASSIC_SKY_SOURCE member="
                          + $"{moonFrame.SourceMember};frames={ArenaClassicSkyRuntimeV01.ClassicMoonFrameCount};"
                          + "palette=PAL.COL");
                // The moon material starts on frame 0. ApplyWorldClock replaces the texture with
                // the day's phase on its first call.
                var moonMaterial = NewTransparentMaterial(transparentShader, frames[0],
                    $"ARENA_CLASSIC_MOON_{moonIndex + 1:D2}_MATERIAL_V01");
                moonMaterials.Add(moonMaterial);
                // The first moon quad has half-size 0.075 and the second 0.06.
                var moonObject = NewMeshObject($"ARENA_CLASSIC_MOON_{moonIndex + 1:D2}_VISUAL_V01",
                    CreateQuad(moonIndex == 0 ? 0.075f : 0.06f), moonMaterial);
                moonVisuals.Add(moonObject.transform);
            }

            // These are set only after every source has loaded, so a failure earlier leaves
            // ApplyWorldClock as a no-op.
            EnvironmentActive = true;
            Result = "PASS_SOURCE_DERIVED";
            Debug.Log("ARENA_CLASSIC_SKY_READY gradients=2;"
                      + $"stars={SourceStarTextureCount.ToString()};"
                      + $"moons={moonVisuals.Count.ToString()}");
        }

        /// <summary>
        /// Recomputes every sky object from the clock projection. It throws on a null projection
        /// and does nothing before Configure succeeds. exteriorSun may be null.
        /// </summary>
        public void ApplyWorldClock(ArenaWorldClockProjectionV02 projection, Light exteriorSun)
        {
            if (projection == null) throw new ArgumentNullException(nameof(projection));
            if (!string.Equals(Result, "PASS_SOURCE_DERIVED",
                    StringComparison.Ordinal))
            {
                return;
            }

            // Example: at 13:30, totalMinutes is 810, timeHours is 13.5 and dayPercent is 0.5625.
            var totalMinutes = projection.Hour * 60 + projection.Minute;
            var timeHours = totalMinutes / 60f;
            var dayPercent = totalMinutes / 1440f;
            ResolveSeasonalSchedule(projection.DayIndex, out var dawnStart, out var dawnEnd,
                out var duskStart, out var duskEnd, out var dayOfYear);
            var daylight = DaylightFactor(timeHours, dawnStart, dawnEnd, duskStart, duskEnd);
            // Sun progress runs from 0 at dawnStart to 1 at duskEnd. The 0.01 floor prevents a
            // divide by zero. For example, with dawnStart 5 and duskEnd 19, at 12.0 the progress
            // is 7/14 = 0.5.
            var sunProgress = Mathf.Clamp01(
                (timeHours - dawnStart) / Mathf.Max(0.01f, duskEnd - dawnStart));
            // At night the sun is parked at height -0.18. In daylight its height follows a sine
            // arc from -0.08 at both ends to 1 at mid-progress.
            var sunHeight = daylight <= 0f
                ? -0.18f
                : Mathf.Lerp(-0.08f, 1f, Mathf.Sin(sunProgress * Mathf.PI));
            // The azimuth sweeps linearly from -2.3561945 to +2.3561945 radians as progress goes
            // from 0 to 1.
            var sunAzimuth = Mathf.Lerp(-2.3561945f, 2.3561945f, sunProgress);
            // Keeps the direction near unit length. The 0.01 floor keeps a small horizontal part
            // at height 1, where the scale becomes 0.1 before Normalize.
            var horizontalScale = Mathf.Sqrt(Mathf.Max(0.01f, 1f - sunHeight * sunHeight));
            var sunDirection = new Vector3(Mathf.Cos(sunAzimuth) * horizontalScale, sunHeight,
                Mathf.Sin(sunAzimuth) * horizontalScale);
            sunDirection.Normalize();
            // Only Clear and Snow weather count as clear. Every other visual hides the sun, stars
            // and moons and disables the light.
            ClearWeather = projection.WeatherPresentation.Visual is ArenaOriginalWeatherVisualV01.Clear
                           or ArenaOriginalWeatherVisualV01.Snow;
            // SetClearWeather hides objects immediately when the weather is not clear. The
            // SetActive calls below then set each object's final state for clear weather.
            SetClearWeather(ClearWeather);
            LastDaylightFactor = daylight;
            LastDawnStartHour = dawnStart;
            LastDawnEndHour = dawnEnd;
            LastDuskStartHour = duskStart;
            LastDuskEndHour = duskEnd;
            LastDayOfYear = dayOfYear;
            // The gradient is rebuilt only when world minutes change, because UpdateGradient
            // rewrites every texel and uploads the texture.
            if (LastWorldMinutes != projection.WorldMinutes)
            {
                UpdateGradient(dayPercent, daylight);
                LastWorldMinutes = projection.WorldMinutes;
            }

            if (sunVisual != null)
            {
                sunVisual.localPosition = sunDirection * 0.86f;
                // The sun shows only while daylight exceeds 0.01. Stars and moons show while it is
                // below 0.99, so both appear during the fade.
                sunVisual.gameObject.SetActive(EnvironmentActive && ClearWeather && daylight > 0.01f);
                SunVisible = sunVisual.gameObject.activeSelf;
            }

            if (starRoot != null)
            {
                // Stars turn a full 360 degrees about Y per day, opposite to time. At noon the
                // star root is yawed -180 degrees.
                starRoot.localRotation = Quaternion.Euler(0f, -dayPercent * 360f, 0f);
                starRoot.gameObject.SetActive(EnvironmentActive && ClearWeather && daylight < 0.99f);
                StarsVisible = starRoot.gameObject.activeSelf;
            }

            // Night strength is the smoothed inverse of daylight. It becomes the alpha of the star
            // and moon materials, so they fade in as daylight drops.
            var nightStrength = Mathf.SmoothStep(0f, 1f, 1f - daylight);
            foreach (var starMaterial in starMaterials)
            {
                starMaterial.color = new Color(1f, 1f, 1f, nightStrength);
            }

            // Fixed moon directions. They are rotated by the same daily yaw as the stars and
            // placed at radius 0.82.
            var moonPositions = new[]
            {
                new Vector3(-0.72f, 0.58f, 0.38f).normalized,
                new Vector3(0.45f, 0.72f, -0.52f).normalized
            };
            var moonRotation = Quaternion.Euler(0f, -dayPercent * 360f, 0f);
            var firstMoonIndex = ResolveMoonFrame(projection.DayIndex, 0);
            // The second moon is offset by 14 phases. For example, on day 20 the first moon uses
            // frame 20 and the second uses (20+14)%32 = 2.
            var secondMoonIndex = ResolveMoonFrame(projection.DayIndex, 14);
            // Textures are reassigned only when either phase index changes.
            if (firstMoonIndex != LastMoonFrameIndex || secondMoonIndex != LastSecondMoonFrameIndex)
            {
                moonMaterials[0].mainTexture = moonFrameTextures[0][firstMoonIndex];
                moonMaterials[1].mainTexture = moonFrameTextures[1][secondMoonIndex];
                LastMoonFrameIndex = firstMoonIndex;
                LastSecondMoonFrameIndex = secondMoonIndex;
            }

            for (var moonIndex = 0; moonIndex < moonVisuals.Count; moonIndex++)
            {
                var moonVisual = moonVisuals[moonIndex];
                moonVisual.localPosition = moonRotation * moonPositions[moonIndex] * 0.82f;
                moonVisual.gameObject.SetActive(
                    EnvironmentActive && ClearWeather && daylight < 0.99f);
                moonMaterials[moonIndex].color = new Color(1f, 1f, 1f, nightStrength);
            }

            // Counts the moons left active after the loop, for the public readout and the log.
            VisibleMoonCount = moonVisuals.Count(moon => moon.gameObject.activeSelf);
            if (sunMaterial != null) sunMaterial.color = new Color(1f, 1f, 1f, daylight);

            if (exteriorSun != null)
            {
                // The light faces along -sunDirection, meaning from the sun toward the centre. Its
                // intensity scales from 0 to 0.9 with daylight.
                exteriorSun.transform.rotation = Quaternion.LookRotation(-sunDirection, Vector3.up);
                exteriorSun.intensity = 0.9f * daylight;
                exteriorSun.enabled = EnvironmentActive && ClearWeather && daylight > 0.01f;
            }

            // Logs at most once per hour change instead of once per call.
            if (lastLoggedHour != projection.Hour)
            {
                lastLoggedHour = projection.Hour;
                Debug.Log("ARENA_CLASSIC_SKY_CLOCK"
                          + $" hour={projection.Hour};minute={projection.Minute};clear={ClearWeather};"
                          + $"weather={projection.WeatherPresentation.Visual};precipitation={projection.WeatherPresentation.PrecipitationCount};day_of_year={dayOfYear};"
                          + $"daylight={daylight:F3};dawn={dawnStart:F2}-"
                          + $"{dawnEnd:F2};dusk={duskStart:F2}-{duskEnd:F2};sun={SunVisible};stars="
                          + $"{StarsVisible};moons={VisibleMoonCount};moon_frames={LastMoonFrameIndex},"
                          + $"{LastSecondMoonFrameIndex};gradient={LastGradientSource}");
            }
        }

        /// <summary>
        /// Turning the environment off hides everything at once. Turning it back on re-enables only
        /// the gradient; the sun, stars and moons return on the next ApplyWorldClock.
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
        /// Only hides objects. Making them visible again is left to ApplyWorldClock, which knows
        /// daylight. The gradient renderer follows EnvironmentActive alone, whatever the weather.
        /// </summary>
        private void RefreshVisibility()
        {
            if (gradientRenderer != null) gradientRenderer.enabled = EnvironmentActive;
            if (!EnvironmentActive || !ClearWeather)
            {
                if (sunVisual != null) sunVisual.gameObject.SetActive(false);
                if (starRoot != null) starRoot.gameObject.SetActive(false);
                foreach (var moon in moonVisuals)
                {
                    moon.gameObject.SetActive(false);
                }

                SunVisible = false;
                StarsVisible = false;
                VisibleMoonCount = 0;
            }
        }

        /// <summary>
        /// Repaints the whole gradient texture from the chosen indexed frame by shifting palette
        /// entries by a time-based tile offset and blending between the two palette versions by
        /// daylight.
        /// </summary>
        private void UpdateGradient(float dayPercent, float daylight)
        {
            var source = dayPercent < 0.5f ? gradientAm : gradientPm;
            // The tile offset maps 06:00 to 18:00 onto 0 to 256 and is clamped to 0 to 255. Noon
            // (dayPercent 0.5) gives (0.25/0.5)*256 = 128, any time before 06:00 gives 0, and
            // 18:00 or later gives 255.
            var tile = Mathf.Clamp(
                Mathf.FloorToInt((dayPercent - 0.25f)
                / 0.5f
                * 256f),
                0, 255);
            var colors = new Color32[source.Width * source.Height];
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    var sourceIndex = source.Indices[y * source.Width + x];
                    // Source indices 0 and 1 both map to offset 0, and the sum wraps at 256 before
                    // being turned into a byte offset. For example, tile 128 with index 5 reads
                    // entry 132, at offset 396.
                    var paletteIndex = ((tile + Mathf.Max(0, sourceIndex
                        - 1)) & 255) * 3;
                    var daylightBlend = Mathf.SmoothStep(0f, 1f, daylight);
                    // At daylight 0 each channel is the first palette's value times 0.055 (200
                    // becomes 11). At full daylight it is the second palette's value. The smoothed
                    // blend sits between them.
                    var classicRed = Mathf.Lerp(
                        daytimePalette[paletteIndex]
                        * 0.055f,
                        daytimeRawPalette[paletteIndex], daylightBlend);
                    var classicGreen = Mathf.Lerp(
                        daytimePalette[paletteIndex + 1]
                        * 0.055f,
                        daytimeRawPalette[paletteIndex + 1], daylightBlend);
                    var classicBlue = Mathf.Lerp(
                        daytimePalette[paletteIndex + 2]
                        * 0.055f,
                        daytimeRawPalette[paletteIndex + 2], daylightBlend);
                    // Source row y is written to texture row Height-1-y, because Texture2D rows
                    // start at the bottom. The image therefore keeps its top-down orientation.
                    colors[(source.Height - 1 - y) * source.Width + x] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(classicRed),
                            0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(classicGreen),
                            0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(classicBlue),
                            0, 255),
                        255);
                }
            }

            gradientTexture.SetPixels32(colors);
            // The texture stays readable so that later calls can overwrite its pixels again.
            gradientTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            LastGradientSource = source.SourceMember;
        }

        /// <summary>
        /// Maps a day index onto a 360-day year and derives a 1.5-hour dawn and dusk around noon.
        /// Example: day 180 gives a sine of 1 and 11 daylight hours, so dawn is 5.0 to 6.5 and dusk
        /// is 17.5 to 19.0. Day 0 gives 9 hours, so dawn is 6.0 to 7.5 and dusk is 16.5 to 18.0.
        /// </summary>
        private static void ResolveSeasonalSchedule(int dayIndex, out float dawnStart,
            out float dawnEnd, out float duskStart, out float duskEnd, out int dayOfYear)
        {
            // The double modulo keeps negative days in range. For example, -1 becomes (-1 + 360) %
            // 360 = 359.
            dayOfYear = (dayIndex % 360 + 360)
                        % 360;
            var seasonalAngle = (dayOfYear - 90f)
                                / 360f * Mathf.PI * 2f;
            var daylightHours = 10f
                                + Mathf.Sin(seasonalAngle);
            dawnEnd = 12f - daylightHours * 0.5f;
            dawnStart = dawnEnd - 1.5f;
            duskStart = 12f + daylightHours * 0.5f;
            duskEnd = duskStart + 1.5f;
        }

        /// <summary>
        /// Returns 0 outside dawnStart up to duskEnd and 1 between dawnEnd and duskStart, with
        /// smoothstepped ramps in between. For example, at 5.75 with dawn 5.0 to 6.5 the inverse
        /// lerp is 0.5, which smoothsteps to 0.5.
        /// </summary>
        private static float DaylightFactor(float hour, float dawnStart, float dawnEnd,
            float duskStart, float duskEnd)
        {
            if (hour < dawnStart || hour >= duskEnd) return 0f;
            if (hour < dawnEnd)
            {
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(dawnStart, dawnEnd, hour));
            }

            if (hour < duskStart) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(duskStart, duskEnd, hour));
        }

        /// <summary>
        /// Wraps the offset day into 0 to 31. C# remainder keeps the sign, so the negative case is
        /// corrected: day -3 gives -3, which becomes 29.
        /// </summary>
        private static int ResolveMoonFrame(int dayIndex, int phaseOffset)
        {
            var index = (dayIndex + phaseOffset) % ArenaClassicSkyRuntimeV01.ClassicMoonPhaseCount;
            return index >= 0 ? index : index + ArenaClassicSkyRuntimeV01.ClassicMoonPhaseCount;
        }

        /// <summary>
        /// Counts non-zero indices for the source log. When index 0 is not transparent, every pixel
        /// counts.
        /// </summary>
        private static int CountVisiblePixels(ArenaOriginalSkyIndexedFrameV01 frame)
        {
            if (!frame.IndexZeroTransparent) return frame.Indices.Length;
            var count = 0;
            foreach (var index in frame.Indices)
            {
                if (index != 0) count++;
            }

            return count;
        }

        /// <summary>
        /// Each frame, centres the sky root on the highest-depth enabled camera, with no rotation.
        /// It scales the root so the unit dome sits just inside the far clip plane. It does nothing
        /// when no camera is enabled.
        /// </summary>
        private void LateUpdate()
        {
            var camera = HighestDepthCamera();
            if (camera == null) return;
            transform.position = camera.transform.position;
            transform.rotation = Quaternion.identity;
            // Target radius is 92% of the far plane, with a minimum of 32. A far plane of 1000
            // gives a radius of 920.
            var desiredWorldRadius = Mathf.Max(
                32f,
                camera.farClipPlane * 0.92f);
            // Dividing by the parent's absolute lossy scale makes the resulting world radius match
            // the target under a scaled parent. The 0.0001 floor avoids division by zero.
            var parentScale = transform.parent == null ? Vector3.one : transform.parent.lossyScale;
            transform.localScale = new Vector3(
                desiredWorldRadius / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                desiredWorldRadius / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                desiredWorldRadius / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
            // The active sun and moon quads are turned toward the camera after the root has moved,
            // so they face the viewer. Inactive ones are skipped.
            if (sunVisual != null && sunVisual.gameObject.activeSelf)
            {
                sunVisual.LookAt(camera.transform.position, Vector3.up);
            }

            foreach (var moon in moonVisuals)
            {
                if (moon.gameObject.activeSelf) moon.LookAt(camera.transform.position, Vector3.up);
            }
        }

        /// <summary>
        /// Picks the enabled camera with the greatest depth. On equal depth, the first one listed
        /// in Camera.allCameras is kept.
        /// </summary>
        private static Camera HighestDepthCamera()
        {
            Camera best = null;
            foreach (var candidate in Camera.allCameras)
            {
                if (!candidate.enabled) continue;
                if (best == null || candidate.depth > best.depth) best = candidate;
            }

            return best;
        }

        /// <summary>
        /// Creates a child with a shared mesh and material, parented under this transform unless
        /// another parent is given. Shadows and light and reflection probes are turned off.
        /// </summary>
        private GameObject NewMeshObject(string objectName, Mesh mesh, Material material,
            Transform parent = null)
        {
            var gameObject = new GameObject(objectName);
            gameObject.transform.SetParent(parent == null ? transform : parent, false);
            var filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return gameObject;
        }

        /// <summary>
        /// Creates an RGBA32 texture with no mipmaps and point filtering, and records it in
        /// ownedTextures so OnDestroy releases it.
        /// </summary>
        private Texture2D NewTexture(int width, int height, string textureName, TextureWrapMode wrap)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = textureName,
                filterMode = FilterMode.Point,
                wrapMode = wrap
            };
            ownedTextures.Add(texture);
            return texture;
        }

        /// <summary>
        /// Expands an indexed frame through its own RGB palette, three bytes per index, into a
        /// clamped texture. Index 0 becomes fully transparent only when the frame flags it. Rows
        /// are flipped as in UpdateGradient.
        /// </summary>
        private Texture2D TextureFromIndexed(ArenaOriginalSkyIndexedFrameV01 source, string textureName)
        {
            var texture = NewTexture(source.Width, source.Height, textureName, TextureWrapMode.Clamp);
            var colors = new Color32[source.Width * source.Height];
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    var index = source.Indices[y * source.Width + x];
                    var source24 = index * 3;
                    var alpha = source.IndexZeroTransparent && index == 0
                        ? (byte)0
                        : (byte)255;
                    colors[(source.Height - 1 - y) * source.Width + x] = new Color32(
                        source.PaletteRgb[source24],
                        source.PaletteRgb[source24 + 1],
                        source.PaletteRgb[source24 + 2], alpha);
                }
            }

            texture.SetPixels32(colors);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>
        /// Builds a white-tinted material one queue after Background, so it draws after the
        /// gradient dome. ApplyWorldClock later drives its alpha through color.
        /// </summary>
        private static Material NewTransparentMaterial(Shader shader, Texture texture, string materialName)
        {
            var material = new Material(shader)
            {
                name = materialName,
                mainTexture = texture,
                color = Color.white,
                renderQueue = (int)RenderQueue.Background + 1
            };
            return material;
        }

        /// <summary>
        /// Builds a unit UV sphere from pole to pole. Each ring repeats its first vertex at u=1, so
        /// texture coordinates wrap without a seam. With 32 segments and 16 rings this gives 33*17
        /// = 561 vertices and 3072 triangle indices.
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
                var radius = Mathf.Cos(latitude);
                for (var segment = 0; segment <= segments; segment++)
                {
                    var u = segment / (float)segments;
                    var longitude = u * Mathf.PI * 2f;
                    vertices.Add(new Vector3(
                        Mathf.Cos(longitude) * radius,
                        y,
                        Mathf.Sin(longitude) * radius));
                    uvs.Add(new Vector2(u, v));
                }
            }

            for (var ring = 0; ring < rings; ring++)
            {
                for (var segment = 0; segment < segments; segment++)
                {
                    // The four corners of one grid cell: a vertex, its neighbour along the ring,
                    // and the two matching vertices on the next ring, which starts segments+1
                    // vertices later.
                    var lower = ring * (segments + 1) + segment;
                    var upper = lower + 1;
                    var lowerNext = lower + segments + 2;
                    var upperNext = lower + segments + 1;
                    triangles.Add(lower);
                    triangles.Add(lowerNext);
                    triangles.Add(upper);
                    triangles.Add(lower);
                    triangles.Add(upperNext);
                    triangles.Add(lowerNext);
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
        /// Square in the XY plane, centred on the origin, with UVs covering the whole texture.
        /// </summary>
        private Mesh CreateQuad(float halfSize)
        {
            var mesh = new Mesh { name = "ARENA_CLASSIC_SKY_QUAD_MESH_V01" };
            mesh.vertices = new[]
            {
                new Vector3(-halfSize, -halfSize, 0f),
                new Vector3(halfSize, -halfSize, 0f),
                new Vector3(halfSize, halfSize, 0f),
                new Vector3(-halfSize, halfSize, 0f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            ownedMeshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Generates star quads from a fixed seed, so every run produces the same sky. The seed
        /// advances for every index, and this batch keeps only the indices whose remainder by
        /// textureCount equals textureIndex.
        /// </summary>
        private Mesh CreateStarBatch(int textureIndex, int textureCount)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            const uint hashMultiplier = 0x9E3779B9u;
            uint seed = 0x12345679u;
            for (var index = 0; index < ClassicStarCount; index++)
            {
                seed = Mix(unchecked(seed + (uint)index * hashMultiplier));
                if (index % textureCount != textureIndex) continue;
                var azimuth = Unit(seed) * Mathf.PI * 2f;
                seed = Mix(seed);
                // Star height ranges from -0.08 to 0.96, so a few stars sit just below the
                // horizon. The azimuth covers the full circle.
                var height = Mathf.Lerp(-0.08f, 0.96f, Unit(seed));
                var horizontalRadius = Mathf.Sqrt(Mathf.Max(0f, 1f - height * height));
                var axis = new Vector3(
                    Mathf.Cos(azimuth) * horizontalRadius,
                    height,
                    Mathf.Sin(azimuth) * horizontalRadius);
                // Builds a tangent basis facing the centre. The fallback to Vector3.right guards
                // against a zero cross product when the axis is nearly vertical.
                var right = Vector3.Cross(axis, Vector3.up);
                if (right.sqrMagnitude < 0.001f) right = Vector3.right;
                right.Normalize();
                var up = Vector3.Cross(right, axis).normalized;
                // Half-size lies between 0.015 and 0.025, from an extra mix that does not change
                // the running seed.
                var halfSize = 0.015f + 0.01f * Unit(Mix(seed));
                // Stars sit at radius 0.84, between the sun at 0.86 and the moons at 0.82.
                var center = axis * 0.84f;
                var start = vertices.Count;
                vertices.Add(center - right * halfSize - up * halfSize);
                vertices.Add(center + right * halfSize - up * halfSize);
                vertices.Add(center + right * halfSize + up * halfSize);
                vertices.Add(center - right * halfSize + up * halfSize);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(0f, 1f));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            var mesh = new Mesh
            {
                name = $"ARENA_CLASSIC_STAR_BATCH_{textureIndex + 1:D2}_MESH_V01"
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0, calculateBounds: true);
            mesh.RecalculateBounds();
            ownedMeshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Throws unless the frame comes from the expected member (compared case-insensitively) and
        /// is exactly 8x100 with 800 indices.
        /// </summary>
        private static void RequireGradientAuthority(ArenaOriginalSkyIndexedFrameV01 frame,
            string expectedMember)
        {
            if (!string.Equals(frame.SourceMember, expectedMember, StringComparison.OrdinalIgnoreCase)
                || frame.Width != 8
                || frame.Height != 100
                || frame.Indices.Length != 800)
            {
                throw new InvalidOperationException(
                    "CLASSIC_SKY_GRADIENT_AUTHORITY_INVALID:"
                    + expectedMember);
            }
        }

        /// <summary>
        /// Integer hash made of alternating xor-shifts and multiplies, with wrapping arithmetic.
        /// CreateStarBatch uses it to scatter its seeds.
        /// </summary>
        private static uint Mix(uint value)
        {
            const uint firstMultiplier = 0x7FEB352Du;
            const uint secondMultiplier = 0x846CA68Bu;
            value ^= value >> 16;
            value *= firstMultiplier;
            value ^= value >> 15;
            value *= secondMultiplier;
            value ^= value >> 16;
            return value;
        }

        /// <summary>
        /// Uses the low 24 bits to make a float in [0, 1). For example, 0x00800000 gives 0.5.
        /// </summary>
        private static float Unit(uint value) =>
            (value & 0x00FFFFFF) / 16777216f;

        /// <summary>
        /// Releases the materials, textures and meshes this component created, then clears the
        /// tracking lists.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var material in starMaterials)
            {
                DestroyOwned(material);
            }

            foreach (var material in moonMaterials)
            {
                DestroyOwned(material);
            }

            DestroyOwned(sunMaterial);
            DestroyOwned(gradientMaterial);
            foreach (var texture in ownedTextures)
            {
                DestroyOwned(texture);
            }

            foreach (var mesh in ownedMeshes)
            {
                DestroyOwned(mesh);
            }

            starMaterials.Clear();
            moonMaterials.Clear();
            moonVisuals.Clear();
            moonFrameTextures.Clear();
            ownedTextures.Clear();
            ownedMeshes.Clear();
        }

        /// <summary>
        /// The null check returns early for references that are null or already destroyed.
        /// DestroyImmediate is used outside play mode, where Destroy cannot be used.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }
