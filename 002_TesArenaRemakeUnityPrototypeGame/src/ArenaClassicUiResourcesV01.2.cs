/*
 * Loads the classic UI textures, indexes their frames by source name, and draws them with Unity
 * IMGUI in a 320x200 logical space that is scaled into a screen viewport. Load must run first. It
 * either groups every hydrated texture and checks frame counts to set the readiness flags, or,
 * when the hydrated store and the direct-source runtime are both active, sets every flag true and
 * leaves loading to Frames and Frame. Those two methods cache per source name or per
 * source-and-frame. Texture lookups by name go through Frames, and race hit tests and highlights
 * use a map built from TAMRIEL.MNU bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.DevRoom;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Version 0.1 exact ArenaClassicUI-* PNG access. No quad substitution or
    /// automatic pixel inference remains on the game-start path.
    /// </summary>
    public sealed class ArenaClassicUiResourcesV01
    {
        public const string ResourcePath = "ArenaClassicUI";
        /// <summary>
        /// LogicalRect and TryScreenToLogical divide by these, so every logical coordinate is
        /// relative to a 320x200 page; the province masks below also hardcode 320x200.
        /// </summary>
        public const float LogicalWidth = 320f;
        public const float LogicalHeight = 200f;
        /// <summary>
        /// FaceRect returns this rectangle unchanged, for either sex.
        /// </summary>
        public const float FaceInteractionX = 218f;
        public const float FaceInteractionY = 4f;
        public const float FaceInteractionWidth = 72f;
        public const float FaceInteractionHeight = 52f;
        public const float MaleFaceX = 234f;
        public const float MaleFaceY = 7f;
        public const float FaceWidth = 40f;
        public const float FaceHeight = 29f;
        /// <summary>
        /// Arrow rows stack at FirstAttributeArrowY plus index times AttributeRowPitch, so index 2
        /// lands at y = 48 + 16 = 64 logical units.
        /// </summary>
        public const float AttributeArrowX = 38f;
        public const float FirstAttributeArrowY = 48f;
        public const float AttributeRowPitch = 8f;
        public const float AttributeArrowWidth = 8f;
        public const float AttributeArrowHeight = 16f;
        /// <summary>
        /// Frame durations are in seconds; elapsed divided by a duration gives the frame index,
        /// e.g. 51 SCROLL frames at 0.042 s play for about 2.14 s.
        /// </summary>
        public const float ScrollFrameDuration = 0.042f;
        public const float IntroFrameDuration = 0.142f;
        public const float VisionFrameDuration = 0.171f;
        /// <summary>
        /// Ready compares these as minimums (&gt;=). QuestCinematicFrameCounts requires exact
        /// counts for INTRO (77) and SCROLL (51), so Ready needs those exact counts.
        /// </summary>
        public const int IntroSourceFrameCount = 76;
        public const int ScrollSourceFrameCount = 50;
        public const int VisionSourceFrameCount = 21;
        public const int NewJagarDeathFrameCount = 63;
        public const float NewJagarDeathFrameDuration = 0.142f;
        public const float HistoricalPageDuration = 42.3f;
        public const float DialogOpenDuration = 0.65f;
        public const float IntroDuration = 23.792f;
        public const float NewGameStoryDuration = 57.06f;
        public const int PrisonVisionPageCount = 11;
        public const float PrisonVisionDuration = 133.27461f;
        /// <summary>
        /// One entry per prison-vision page, 11 in all, matching PrisonVisionPageCount; the entries
        /// sum to PrisonVisionDuration, 133.27461 s.
        /// </summary>
        public static readonly float[]
            PrisonVisionGroupDurations =
            new float[]
            {
                12.729826f, 12.685758f, 12.949939f, 11.577534f,
                12.821401f, 13.368298f, 12.577534f, 13.456321f,
                12.998446f, 13.228327f, 4.88123f
            };
        /// <summary>
        /// The two group durations sum to EarlyDungeonDeathDuration, 15.453657 s.
        /// </summary>
        public const int EarlyDungeonDeathPageCount = 2;
        public const float EarlyDungeonDeathDuration = 15.453657f;
        public static readonly float[] EarlyDungeonDeathGroupDurations = { 13.23643f, 2.217227f };

        /// <summary>
        /// Load sets QuestCinematicsReady only if every source here has exactly this many frames
        /// and each frame is 320x200; keys are matched ordinally, and Frames then matches them
        /// ignoring case.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> QuestCinematicFrameCounts =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["AFLC2"] = 31,
                ["CHAOSVSN"] = 32,
                ["END01"] = 22,
                ["END02"] = 56,
                ["INTRO"] = 77,
                ["JAGAR"] = 29,
                ["JAGARDTH"] = 59,
                ["JAGRSHLD"] = 18,
                ["KING"] = 91,
                ["MORPH"] = 28,
                ["NUJAGDTH"] = 63,
                ["NUKING"] = 18,
                ["SCROLL"] = 51,
                ["STAFF"] = 32,
                ["VISION"] = 21,
                ["WALK"] = 391,
                ["WARHAFT"] = 19
            };

        /// <summary>
        /// Walks a running sum of group durations and returns the first group whose end is past
        /// elapsed. At elapsed 20, group 0 ends at 12.73 and group 1 at 25.42, so it returns 1.
        /// Negative time gives 0, and time past the total holds at the last group, 10.
        /// </summary>
        public static int PrisonVisionGroupAt(float elapsed)
        {
            float end = 0f;
            for (int index = 0; index < PrisonVisionGroupDurations.Length; index++)
            {
                end += PrisonVisionGroupDurations[index];
                if (elapsed < end)
                {
                    return index;
                }
            }
            return PrisonVisionGroupDurations.Length - 1;
        }

        /// <summary>
        /// Same running-sum search over two groups: 14 s returns 1 because group 0 ends at 13.24;
        /// anything beyond the total also returns 1.
        /// </summary>
        public static int EarlyDungeonDeathGroupAt(float elapsed)
        {
            float end = 0f;
            for (int index = 0; index < EarlyDungeonDeathGroupDurations.Length; index++)
            {
                end += EarlyDungeonDeathGroupDurations[index];
                if (elapsed < end)
                {
                    return index;
                }
            }
            return EarlyDungeonDeathGroupDurations.Length - 1;
        }

        /// <summary>
        /// Source names are matched ignoring case, and each array holds that source's frames in
        /// frame order.
        /// </summary>
        private readonly Dictionary<string, Texture2D[]> textures =
            new Dictionary<string, Texture2D[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lazy single-frame cache filled by Frame; its key uses the upper-cased source name.
        /// </summary>
        private readonly Dictionary<(string Source, int Frame), Texture2D> indexedTextures = new Dictionary<(string Source, int Frame), Texture2D>();
        /// <summary>
        /// One highlight mask per race index 0..7, the same range every raceId clamp in this class
        /// uses.
        /// </summary>
        private readonly Texture2D[] raceHighlightMasks = new Texture2D[8];
        private ArenaClassicRaceMapMaskV01 exactRaceMap;
        /// <summary>
        /// True when Load found both hydrated store and direct-source runtime active; then missing
        /// sources are fetched on demand instead of being treated as absent.
        /// </summary>
        private bool lazyDirectContent;
        public bool Ready { get; private set; }
        public int TextureCount { get; private set; }
        public bool WorldMapReady { get; private set; }
        public bool QuestCinematicsReady { get; private set; }

        /// <summary>
        /// Clears every cache first, so calling Load again discards textures and masks from an
        /// earlier load.
        /// </summary>
        public void Load()
        {
            textures.Clear();
            indexedTextures.Clear();
            Array.Clear(raceHighlightMasks, 0, raceHighlightMasks.Length);
            exactRaceMap = null;
            lazyDirectContent =
                ArenaRuntimeContentRootV01.HydratedStoreActive
                && ArenaDirectSourceRuntimeV01.Active;
            // In lazy mode, readiness is declared without checking any texture; a missing asset
            // surfaces later, when Frames or Frame loads it.
            if (lazyDirectContent)
            {
                TextureCount = 0;
                WorldMapReady = true;
                QuestCinematicsReady = true;
                Ready = true;
                return;
            }
            Texture2D[] all = ArenaHydratedGameStartAssetsV01.LoadAllClassicUiTextures();
            // Groups textures by their name up to the marker (see SourceName) and sorts each group
            // by full name ordinally, so frame order follows name order.
            foreach (var group in all.GroupBy(SourceName, StringComparer.OrdinalIgnoreCase))
            {
                textures[group.Key] = group.OrderBy(value => value.name, StringComparer.Ordinal).ToArray();
            }
            // When these bytes are absent, exactRaceMap stays null; EnsureRaceMap retries the load
            // later.
            byte[] exactBytes = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("TAMRIEL.MNU");
            if (exactBytes != null)
            {
                exactRaceMap = new ArenaClassicRaceMapMaskV01(exactBytes);
                for (int race = 0; race < raceHighlightMasks.Length; race++)
                {
                    // The masks were cleared above, so ??= builds all eight here.
                    raceHighlightMasks[race] ??= BuildProvinceMask(exactRaceMap, race);
                }
            }
            TextureCount = all.Length;
            // The map counts as ready only if all nine province images exist at exactly 320x200
            // and the outline sets have 4, 4 and 9 frames.
            WorldMapReady = new[]
            {
                "HIGHROCK", "HAMERFEL", "SKYRIM", "MOROWIND",
                "SUMERSET", "VALNWOOD", "ELSWEYR", "BLAKMRSH",
                "IMPERIAL"
            }.All(value =>
            {
                var texture = First(value);
                return texture is not null && texture.width == 320
                    && texture.height == 200;
            }) && Frames("MAPOUT").Length == 4
            && Frames("MAPBLINK").Length == 4
            && Frames("OUTPROV").Length == 9;
            QuestCinematicsReady = QuestCinematicFrameCounts.All(value =>
                Frames(value.Key).Length == value.Value
                && Frames(value.Key).All(frame =>
                    frame.width == 320 && frame.height == 200));
            // Ready also requires ten male and ten female face frames for each of the eight races,
            // plus every quest cinematic and the world map.
            Ready = First("TITLE") != null && First("MENU") != null
                && First("STARTGAM") != null
                && Frames("INTRO").Length >= IntroSourceFrameCount
                && First("INTRO09") != null
                && Frames("SCROLL").Length >= ScrollSourceFrameCount
                && Frames("VISION").Length >= VisionSourceFrameCount
                && Frames("NUJAGDTH").Length >= NewJagarDeathFrameCount
                && QuestCinematicsReady
                && Enumerable.Range(0, 8).All(race =>
                    Frames("FACES1" + race).Length == 10
                    && Frames("FACESF1" + race).Length == 10)
                && WorldMapReady;
        }

        /// <summary>
        /// Returns null, rather than throwing, when the source has no frames.
        /// </summary>
        public Texture2D First(string sourceName)
        {
            Texture2D[] frames = Frames(sourceName);
            return frames.Length == 0 ? null : frames[0];
        }

        /// <summary>
        /// Unlike Frames, this throws in eager mode when the source is unknown. In lazy mode it
        /// loads and caches just one frame, unless Frames already cached the whole source; a
        /// negative or too-large index always throws.
        /// </summary>
        public Texture2D Frame(string sourceName, int frameIndex)
        {
            if (frameIndex < 0) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            if (textures.TryGetValue(sourceName, out Texture2D[] frames))
            {
                if (frameIndex >= frames.Length) throw new ArgumentOutOfRangeException(nameof(frameIndex));
                return frames[frameIndex];
            }
            if (!lazyDirectContent)
                throw new InvalidOperationException(
                    "Required source frame is unavailable: " + sourceName + ":" + frameIndex);
            var key = (sourceName.ToUpperInvariant(), frameIndex);
            if (indexedTextures.TryGetValue(key, out var loaded)) return loaded;
            var texture = ArenaHydratedGameStartAssetsV01
                .LoadClassicUiTextureFrame(sourceName, frameIndex);
            indexedTextures.Add(key, texture);
            // The count grows once per newly cached frame; checked turns an int overflow into an
            // exception instead of wrapping.
            TextureCount = checked(TextureCount + 1);
            return texture;
        }

        /// <summary>
        /// Eager mode returns an empty array for an unknown source. Lazy mode loads all frames once
        /// and caches them, and the Add cannot collide because TryGetValue just failed.
        /// </summary>
        public Texture2D[] Frames(string sourceName)
        {
            if (textures.TryGetValue(sourceName, out Texture2D[] value)) return value;
            if (!lazyDirectContent) return Array.Empty<Texture2D>();
            value = ArenaHydratedGameStartAssetsV01
                .LoadClassicUiTextureFrames(sourceName);
            textures.Add(sourceName, value);
            // Frames that Frame already counted are found by reference in indexedTextures and left
            // out, so TextureCount does not count them twice.
            TextureCount = checked(TextureCount + value.Count(
                texture => !indexedTextures.Values.Contains(texture)));
            return value;
        }

        public bool TryGetApplicationStartupStillV07(
            ArenaApplicationStartupStillV07 still,
            out Texture2D texture)
        {
            // Any enum value other than Title or Quote throws instead of returning false; false
            // means only that the image is missing.
            string source = still switch
            {
                ArenaApplicationStartupStillV07.Title => "TITLE",
                ArenaApplicationStartupStillV07.Quote => "QUOTE",
                _ => throw new ArgumentOutOfRangeException(nameof(still))
            };
            texture = First(source);
            return texture != null;
        }

        public bool TryGetNewGameStoryStillV07(
            ArenaNewGameStoryStillV07 still,
            out Texture2D texture)
        {
            // Values 0..2 map to SCROLL01..SCROLL03 and 3..11 map to INTRO01..INTRO09, e.g. still
            // 5 gives INTRO03; other values throw.
            string source = (int)still switch
            {
                >= 0 and <= 2 => "SCROLL" + ((int)still + 1).ToString("D2"),
                >= 3 and <= PrisonVisionPageCount
                    => "INTRO" + ((int)still - 2).ToString("D2"),
                _ => throw new ArgumentOutOfRangeException(nameof(still))
            };
            texture = First(source);
            return texture != null;
        }

        public Texture2D WorldProvinceMap(string sourceAsset)
        {
            // Only the file name without extension is used, so "dir/SKYRIM.png" looks up SKYRIM;
            // null or empty input gives null.
            string basis = System.IO.Path.GetFileNameWithoutExtension(
                sourceAsset ?? "");
            return basis.Length > 0 ? First(basis) : null;
        }

        public Texture2D WorldLocationOutline(int locationClass, bool selected)
        {
            // Out-of-range classes are clamped to the first or last outline frame, never rejected.
            Texture2D[] frames = Frames(selected ? "MAPBLINK" : "MAPOUT");
            if (frames.Length == 0) return null;
            return frames[Math.Clamp(locationClass, 0, frames.Length - 1)];
        }

        public Texture2D WorldProvinceLabel(int provinceIndex)
        {
            Texture2D[] frames = Frames("OUTPROV");
            return frames.Length == 0 ? null
                : frames[Math.Clamp(provinceIndex, 0, frames.Length - 1)];
        }

        /// <summary>
        /// Eight rows (race) of ten logical x,y positions (portrait) where each male face frame is
        /// drawn; parsed once when the type initializes.
        /// </summary>
        private static readonly Vector2Int[][] MaleHeadOrigins =
        {
            ParseOrigins("242,12 239,9 244,11 243,10 233,10 240,10 243,10 241,10 243,8 237,10"),
            ParseOrigins("232,12 243,9 239,9 238,11 238,10 238,12 233,12 235,10 238,11 233,11"),
            ParseOrigins("239,11 234,11 239,10 239,10 236,10 236,11 233,10 237,10 236,10 236,11"),
            ParseOrigins("236,10 236,11 243,9 233,11 240,9 234,8 233,11 233,11 242,9 239,11"),
            ParseOrigins("239,8 237,10 241,9 240,9 233,9 238,11 233,10 239,9 240,13 238,10"),
            ParseOrigins("232,9 236,9 237,9 232,9 227,9 239,9 236,9 242,9 242,10 237,9"),
            ParseOrigins("243,8 238,7 238,7 243,8 236,9 238,9 237,9 243,8 240,9 235,9"),
            ParseOrigins("239,9 241,11 239,12 241,11 242,10 244,9 240,9 240,12 244,9 245,12")
        };

        private static readonly Vector2Int[][] FemaleHeadOrigins =
        {
            ParseOrigins("228,10 222,10 230,10 228,10 228,10 227,9 230,9 227,9 229,9 229,9"),
            ParseOrigins("234,8 235,8 231,9 225,10 226,9 227,9 231,9 227,9 226,9 227,9"),
            ParseOrigins("223,10 222,8 226,9 225,9 225,7 231,7 229,8 229,9 224,10 229,9"),
            ParseOrigins("232,9 230,9 227,9 229,9 229,10 227,10 227,10 230,10 229,10 229,8"),
            ParseOrigins("227,8 231,9 224,7 236,8 229,8 230,8 230,9 232,9 228,8 231,8"),
            ParseOrigins("222,10 231,9 226,9 229,8 225,7 230,7 226,7 228,9 232,8 228,9"),
            ParseOrigins("227,9 226,9 229,8 231,7 229,7 233,8 228,10 230,9 224,9 231,7"),
            ParseOrigins("228,9 229,8 229,10 230,8 232,9 231,8 229,9 231,7 235,7 230,10")
        };
        /// <summary>
        /// Both raceId and portraitIndex are clamped, so out-of-range values return the nearest
        /// frame; null only when the race has no frames.
        /// </summary>
        public Texture2D HeadFrame(
            bool female,
            int raceId,
            int portraitIndex)
        {
            int race = Math.Clamp(raceId, 0, 7);
            var frames = Frames((female ? "FACESF1" : "FACES1") + race);
            return frames.Length == 0
                ? null
                : frames[Math.Clamp(portraitIndex, 0, frames.Length - 1)];
        }

        public int HeadFrameCount(bool female, int raceId)
            => Frames((female ? "FACESF1" : "FACES1")
                + Math.Clamp(raceId, 0, 7)).Length;

        /// <summary>
        /// Clamps the portrait to 0..9 regardless of how many frames exist, because each origin row
        /// always has ten entries.
        /// </summary>
        public Vector2Int HeadOrigin(
            bool female,
            int raceId,
            int portraitIndex)
        {
            int race = Math.Clamp(raceId, 0, 7);
            int index = Math.Clamp(portraitIndex, 0, 9);
            return (female
                ? FemaleHeadOrigins
                : MaleHeadOrigins)[race][index];
        }

        /// <summary>
        /// Recomputed from Screen size on every call, so the layout follows window resizes without
        /// caching.
        /// </summary>
        public Rect Viewport()
        {
            var layout = new ArenaClassicViewportV01(Screen.width, Screen.height);
            return layout.ClientRect;
        }

        /// <summary>
        /// Scales by the viewport against 320x200; for a 1280x800 viewport at 0,0 the scale is 4,
        /// so x = 218 maps to 872.
        /// </summary>
        public Rect LogicalRect(float x, float y, float width, float height)
        {
            var viewport = Viewport();
            float scaleX = viewport.width / LogicalWidth;
            float scaleY = viewport.height / LogicalHeight;
            return new Rect(
                viewport.x + x * scaleX,
                viewport.y + y * scaleY,
                width * scaleX,
                height * scaleY);
        }

        /// <summary>
        /// Inverse of LogicalRect. Points outside the viewport return false with a zero point;
        /// inside, a point at the viewport centre maps to (160, 100).
        /// </summary>
        public bool TryScreenToLogical(Vector2 screenPoint, out Vector2 logicalPoint)
        {
            var viewport = Viewport();
            if (!viewport.Contains(screenPoint))
            {
                logicalPoint = default;
                return false;
            }
            logicalPoint = new Vector2(
                (screenPoint.x - viewport.x) * LogicalWidth / viewport.width,
                (screenPoint.y - viewport.y) * LogicalHeight / viewport.height);
            return true;
        }

        /// <summary>
        /// Paints the whole screen black first, so the bars outside the viewport and a missing
        /// texture both show black.
        /// </summary>
        public Rect DrawFull(string sourceName)
        {
            var viewport = Viewport();
            var texture = First(sourceName);
            GUI.DrawTexture(
                new Rect(0f, 0f, Screen.width, Screen.height),
                Texture2D.blackTexture,
                ScaleMode.StretchToFill);
            if (texture != null)
            {
                GUI.DrawTexture(
                    viewport,
                    texture,
                    ScaleMode.StretchToFill,
                    true);
            }
            return viewport;
        }

        /// <summary>
        /// Builds a two-digit body name, e.g. female race 3 gives CHRBKF03; goes through DrawFull,
        /// so it also clears the screen.
        /// </summary>
        public Rect DrawBody(bool female, int raceId)
        {
            var body = (female ? "CHRBKF" : "CHARBK")
                + Math.Clamp(raceId, 0, 7).ToString("D2");
            return DrawFull(body);
        }

        /// <summary>
        /// Places the face at the table origin and sizes it by the frame's own pixel size in
        /// logical units, so a 40x29 frame covers 40x29 logical units.
        /// </summary>
        public void DrawPortrait(
            bool female,
            int raceId,
            int portraitIndex,
            Rect target)
        {
            int race = Math.Clamp(raceId, 0, 7);
            int index = Math.Clamp(portraitIndex, 0, 9);
            var frames = Frames((female ? "FACESF1" : "FACES1") + race);
            if (frames.Length == 0) return;
            var frame = frames[Math.Clamp(index, 0, frames.Length - 1)];
            var origin = (female ? FemaleHeadOrigins : MaleHeadOrigins)[race][index];
            GUI.DrawTexture(
                LogicalRect(origin.x, origin.y, frame.width, frame.height),
                frame,
                ScaleMode.StretchToFill,
                true);
        }

        public Rect FaceRect(bool female)
        {
            return LogicalRect(FaceInteractionX, FaceInteractionY,
                FaceInteractionWidth, FaceInteractionHeight);
        }

        /// <summary>
        /// Order matters: DrawBody clears the screen, CHARSTAT covers the left 171 logical units,
        /// and the portrait is drawn last so it sits on top.
        /// </summary>
        public void DrawCharacterSheet(
            bool female,
            int raceId,
            int portraitIndex)
        {
            DrawBody(female, raceId);
            var stats = First("CHARSTAT");
            if (stats != null)
            {
                GUI.DrawTexture(
                    LogicalRect(0f, 0f, 171f, LogicalHeight),
                    stats,
                    ScaleMode.StretchToFill,
                    true);
            }
            DrawPortrait(female, raceId, portraitIndex,
                FaceRect(female));
        }

        /// <summary>
        /// When pressed, the arrows get a yellow tint and shift one logical unit right and down;
        /// GUI.color is restored afterwards so later draws are not tinted.
        /// </summary>
        public void DrawAttributeArrows(int index, bool pressed)
        {
            var arrows = First("UPDOWN");
            if (arrows == null) return;
            var color = GUI.color;
            if (pressed) GUI.color = new Color(1f, 0.86f, 0.28f);
            float shift = pressed ? 1f : 0f;
            GUI.DrawTexture(
                LogicalRect(AttributeArrowX + shift,
                    FirstAttributeArrowY + index * AttributeRowPitch + shift,
                    AttributeArrowWidth, AttributeArrowHeight),
                arrows,
                ScaleMode.StretchToFill,
                true);
            GUI.color = color;
        }

        /// <summary>
        /// Floors the logical point to a pixel; returns -1 when the race map cannot be loaded.
        /// </summary>
        public int RaceAtLogicalPoint(Vector2 point)
        {
            EnsureRaceMap();
            int x = Mathf.FloorToInt(point.x);
            int y = Mathf.FloorToInt(point.y);
            return exactRaceMap?.RaceAt(x, y) ?? -1;
        }
        /// <summary>
        /// Returns early once the map exists; while the bytes are missing, every call tries to load
        /// them again.
        /// </summary>
        private void EnsureRaceMap()
        {
            if (exactRaceMap != null) return;
            byte[] exactBytes = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("TAMRIEL.MNU");
            if (exactBytes == null) return;
            exactRaceMap = new ArenaClassicRaceMapMaskV01(exactBytes);
            for (int race = 0; race < raceHighlightMasks.Length; race++)
                raceHighlightMasks[race] ??= BuildProvinceMask(exactRaceMap, race);
        }


        /// <summary>
        /// Silently skips races outside 0..7 or without a mask. The pulse runs from 0.74 to 1.0; at
        /// phase 0.1, PingPong(0.5) = 0.5 gives pulse 0.87, used as alpha and to lift green.
        /// </summary>
        public void DrawRaceHighlight(int raceId, float phase)
        {
            EnsureRaceMap();
            if (raceId < 0
                || raceId >= raceHighlightMasks.Length
                || raceHighlightMasks[raceId] == null)
            {
                return;
            }
            var color = GUI.color;
            float pulse = 0.74f
                + 0.26f * Mathf.PingPong(phase * 5f, 1f);
            GUI.color = new Color(
                1f, 0.72f + 0.18f * pulse, 0.16f, pulse);
            GUI.DrawTexture(
                Viewport(),
                raceHighlightMasks[raceId],
                ScaleMode.StretchToFill,
                true);
            GUI.color = color;
        }

        public void DrawIntro(float elapsed)
        {
            DrawApplicationIntro(elapsed);
        }

        /// <summary>
        /// With 77 INTRO frames the animation runs 77 x 0.142 = 10.934 s, TITLE shows for the next
        /// 6 s, and QUOTE shows from then on.
        /// </summary>
        public void DrawApplicationIntro(float elapsed)
        {
            Texture2D texture;
            float introEnd = 0f;
            var frames = Frames("INTRO");
            float classicIntroEnd = frames.Length * IntroFrameDuration;
            if (elapsed < classicIntroEnd)
            {
                texture = frames.Length == 0
                    ? null
                    : frames[Math.Clamp(
                        (int)(elapsed / IntroFrameDuration),
                        0,
                        frames.Length - 1)];
            }
            else if (elapsed < (introEnd = classicIntroEnd + 6f))
            {
                texture = First("TITLE");
            }
            else
            {
                texture = First("QUOTE");
            }
            DrawCinematicTexture(texture);
        }

        /// <summary>
        /// Each else-if adds to end while it is tested, so the final branch sees the full sum. With
        /// 51 SCROLL frames: animation to 2.142 s, then SCROLL01 to 22.142, SCROLL02 to 42.142,
        /// SCROLL03 to 54.142, then INTRO pages every 7 s, held at INTRO09.
        /// </summary>
        public void DrawNewGameStory(float elapsed)
        {
            Texture2D texture;
            float end = 0f;
            var frames = Frames("SCROLL");
            float scrollEnd = frames.Length * ScrollFrameDuration;
            if (elapsed < scrollEnd)
            {
                texture = frames.Length == 0
                    ? null
                    : frames[Math.Clamp(
                        (int)(elapsed / ScrollFrameDuration),
                        0,
                        frames.Length - 1)];
            }
            else if (elapsed < (end = scrollEnd + 20f))
            {
                texture = First("SCROLL01");
            }
            else if (elapsed < (end += 20f))
            {
                texture = First("SCROLL02");
            }
            else if (elapsed < (end += 12f))
            {
                texture = First("SCROLL03");
            }
            else
            {
                int page = Math.Clamp(
                    (int)((elapsed - end) / 7f), 0, 8);
                texture = First("INTRO" + (page + 1).ToString("D2"));
            }
            DrawCinematicTexture(texture);
        }

        /// <summary>
        /// Loops the VISION animation with a modulo of one cycle: 21 x 0.171 = 3.591 s, so 4.0 s
        /// shows frame 2. A negative elapsed gives a negative remainder, which the clamp turns into
        /// frame 0.
        /// </summary>
        public void DrawPrisonVision(float elapsed)
        {
            var frames = Frames("VISION");
            Texture2D texture = frames.Length == 0
                ? null
                : frames[Math.Clamp(
                    (int)((elapsed % (frames.Length * VisionFrameDuration))
                        / VisionFrameDuration),
                    0,
                    frames.Length - 1)];
            DrawCinematicTexture(texture);
        }

        /// <summary>
        /// Same black backdrop as DrawFull, so a null texture leaves a black screen.
        /// </summary>
        private void DrawCinematicTexture(Texture2D texture)
        {
            var viewport = Viewport();
            GUI.DrawTexture(
                new Rect(0f, 0f, Screen.width, Screen.height),
                Texture2D.blackTexture,
                ScaleMode.StretchToFill);
            if (texture != null)
            {
                GUI.DrawTexture(viewport, texture, ScaleMode.StretchToFill, true);
            }
        }

        /// <summary>
        /// Cuts the name at the first "__texture", ignoring case, so INTRO__texture_3 groups under
        /// INTRO; names without the marker are used whole.
        /// </summary>
        private static string SourceName(Texture2D texture)
        {
            const string identityMarker = "__texture";
            int index = texture.name.IndexOf(
                identityMarker,
                StringComparison.OrdinalIgnoreCase);
            return index < 0
                ? texture.name
                : texture.name.Substring(0, index);
        }

        /// <summary>
        /// Pixels inside the race's region get white at alpha 58 and all others stay transparent.
        /// The row index is flipped because the mask's y runs top-down while Texture2D rows run
        /// bottom-up.
        /// </summary>
        private static Texture2D BuildProvinceMask(
            ArenaClassicRaceMapMaskV01 exactMask,
            int raceId)
        {
            var pixels = new Color32[320 * 200];
            for (int y = 0; y < 200; y++)
            {
                for (int x = 0; x < 320; x++)
                {
                    if (!exactMask.Contains(raceId, x, y)) continue;
                    pixels[(199 - y) * 320 + x] = new Color32(
                        255, 255, 255, 58);
                }
            }
            var mask = new Texture2D(320, 200, TextureFormat.RGBA32, false);
            mask.filterMode = FilterMode.Point;
            mask.wrapMode = TextureWrapMode.Clamp;
            mask.hideFlags = HideFlags.DontSave;
            mask.name = "ARENA-TAMRIEL-PROVINCE-HIGHLIGHT";
            mask.SetPixels32(pixels);
            // Apply with makeNoLongerReadable true drops the CPU copy of the pixels after upload.
            mask.Apply(false, true);
            return mask;
        }

        /// <summary>
        /// Expects space-separated "x,y" pairs; a malformed pair makes int.Parse throw during type
        /// initialization.
        /// </summary>
        private static Vector2Int[] ParseOrigins(string values)
            => values.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Split(','))
                .Select(value => new Vector2Int(
                    int.Parse(value[0]), int.Parse(value[1])))
                .ToArray();

        /// <summary>
        /// Even-odd ray cast: each edge crossing the horizontal line through the point, to its
        /// right, flips inside. An edge with both ends on the same side is skipped before the
        /// division, so flat edges never divide by zero.
        /// </summary>
        private static bool PointInPolygon(Vector2 point, Vector2[] polygon)
        {
            bool inside = false;
            for (int index = 0, previous = polygon.Length - 1;
                index < polygon.Length;
                previous = index++)
            {
                var a = polygon[index];
                var b = polygon[previous];
                bool crosses = (a.y > point.y) != (b.y > point.y)
                    && point.x < (b.x - a.x)
                        * (point.y - a.y) / (b.y - a.y) + a.x;
                if (crosses) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Integer Bresenham line between the rounded endpoints, writing white at alpha 210 at row
        /// y * width, with no row flip. Points outside the bounds are skipped, but the walk
        /// continues to the end point.
        /// </summary>
        private static void DrawLine(
            Color32[] pixels,
            int width,
            int height,
            Vector2 from,
            Vector2 to)
        {
            int x = Mathf.RoundToInt(from.x);
            int y = Mathf.RoundToInt(from.y);
            int x2 = Mathf.RoundToInt(to.x);
            int y2 = Mathf.RoundToInt(to.y);
            int dx = Math.Abs(x2 - x), sx = x < x2 ? 1 : -1;
            int dy = -Math.Abs(y2 - y), sy = y < y2 ? 1 : -1;
            int error = dx + dy;
            while (true)
            {
                if (x >= 0 && x < width && y >= 0 && y < height)
                {
                    pixels[y * width + x] = new Color32(
                        255, 255, 255, 210);
                }
                if (x == x2 && y == y2) break;
                int doubled = error * 2;
                if (doubled >= dy) { error += dy; x += sx; }
                if (doubled <= dx) { error += dx; y += sy; }
            }
        }
    }
}
