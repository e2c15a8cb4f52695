/*
 * Loads, caches and draws the classic 320×200 menu, portrait, world-map and cinematic images,
 * mapping that logical space onto the letterboxed screen viewport for drawing and for hit testing.
 * Load picks one of two modes. Eager mode decodes every UI texture up front and records readiness
 * flags. Lazy direct-content mode marks everything ready and decodes frames only when Frame,
 * Frames or a drawing method first asks for them. In lazy mode, TryPrepareFrames reads PNG bytes
 * on a worker task, and Frame later turns those bytes into Unity textures on the calling thread,
 * keyed by upper-cased source name and frame index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Modding;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Instances can be reused: calling Load again destroys the menu textures this class created, drops
/// every cache and chooses the mode afresh.
/// </summary>
public sealed class ArenaClassicUiResourcesV01
{
    public const string ResourcePath = "ArenaClassicUI";
    /// <summary>
    /// Every coordinate passed to LogicalRect and returned by TryScreenToLogical is in this 320×200
    /// space, whatever the real screen size.
    /// </summary>
    public const float LogicalWidth = 320f;
    public const float LogicalHeight = 200f;
    /// <summary>
    /// The face hit box used by FaceRect is slightly larger than the 40×29 face draw size.
    /// </summary>
    public const float FaceInteractionX = 218f;
    public const float FaceInteractionY = 4f;
    public const float FaceInteractionWidth = 72f;
    public const float FaceInteractionHeight = 52f;
    public const float MaleFaceX = 234f;
    public const float MaleFaceY = 7f;
    public const float FaceWidth = 40f;
    public const float FaceHeight = 29f;
    public const float AttributeArrowX = 38f;
    public const float FirstAttributeArrowY = 48f;
    public const float AttributeRowPitch = 8f;   // Reference TEMPLATE.INI ClassListVars.AttrArrowVPos.
    public const float AttributeArrowWidth = 8f;   // Reference TEMPLATE.INI ClassListVars.AttrArrowWid.
    public const float AttributeArrowHeight = 16f;   // Two stacked reference UPDOWN.IMG directions.
    /// <summary>
    /// Consumed by PrisonVisionGroupAt as consecutive spans; their running total is 133.274614,
    /// which matches PrisonVisionDuration, and the 11 entries match PrisonVisionPageCount.
    /// </summary>
    public static readonly float[] PrisonVisionGroupDurations =
    {
        12.729826f, 12.685758f, 12.949939f, 11.577534f,
        12.821401f, 13.368298f, 12.577534f, 13.456321f,
        12.998446f, 13.228327f, 4.88123f
    };
    /// <summary>
    /// The two spans sum to 15.453657, matching EarlyDungeonDeathDuration.
    /// </summary>
    public static readonly float[] EarlyDungeonDeathGroupDurations =
    {
        13.23643f, 2.217227f
    };
    public bool Ready { get; private set; }
    public int TextureCount { get; private set; }
    public bool WorldMapReady { get; private set; }
    public bool QuestCinematicsReady { get; private set; }
    /// <summary>
    /// Exact frame counts that QuestCinematicsReady demands in eager mode; a source with one frame
    /// too many or too few makes both that flag and Ready false.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> QuestCinematicFrameCounts =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["AFLC2"] = 31, ["CHAOSVSN"] = 32, ["END01"] = 22, ["END02"] = 56, ["INTRO"] = 77,
            ["JAGAR"] = 29, ["JAGARDTH"] = 59, ["JAGRSHLD"] = 18, ["KING"] = 91,
            ["MORPH"] = 28, ["NUJAGDTH"] = 63, ["NUKING"] = 18, ["SCROLL"] = 51,
            ["STAFF"] = 32, ["VISION"] = 21, ["WALK"] = 391, ["WARHAFT"] = 19
        };
    /// <summary>
    /// Must run before any lookup. Lookups in either mode rely on the fields it resets, and
    /// eager-mode lookups also rely on the textures it fills.
    /// </summary>
    public void Load()
    {
        // Only textures made by DecodePreparedMenuFrame are destroyed here; the eagerly loaded
        // arrays are merely dropped from the dictionary.
        foreach (Texture2D owned in ownedMenuTextures) DestroyMenuTexture(owned);
        ownedMenuTextures.Clear();
        preparedMenuPngs.Clear();
        spellDescriptionText = null;
        // An unfinished preparation is abandoned rather than awaited. If it faults later, this
        // continuation reads its Exception so the failure counts as observed and is not raised as
        // an unobserved task exception.
        if (menuPreparation != null)
            _ = menuPreparation.ContinueWith(
                task => { _ = task.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        menuPreparation = null;
        menuPreparationSession = "";
        textures.Clear();
        indexedTextures.Clear();
        // Clearing the mask slots to null is what lets the ??= loops below and in EnsureRaceMap
        // rebuild them for the new load.
        Array.Clear(raceHighlightMasks, 0, raceHighlightMasks.Length);
        exactRaceMap = null;
        lazyDirectContent = ArenaRuntimeContentRootV01.HydratedStoreActive && ArenaDirectSourceRuntimeV01.Active;
        if (lazyDirectContent)
        {
                // v13 exact TAMRIEL definitions choose each MNU chunk. Do not eagerly decode 24
                // IMG frames, the whole MNU, and the aggregate CIFs before the title can draw.
                TextureCount = 0;
                WorldMapReady = true;
                QuestCinematicsReady = true;
                Ready = true;
                return;
        }
        // Textures are grouped by the name part before "__texture" and ordered by full name with
        // ordinal comparison. That order is the frame order later returned by Frames and Frame.
        var loaded = ArenaHydratedGameStartAssetsV01.LoadAllClassicUiTextures();
        foreach (var source in loaded.GroupBy(SourceName, StringComparer.OrdinalIgnoreCase))
            textures[source.Key] = source.OrderBy(value => value.name, StringComparer.Ordinal).ToArray();
        byte[] map = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("TAMRIEL.MNU");
        if (map != null)
        {
            // With no TAMRIEL.MNU bytes, the race map and highlight masks stay empty here, and
            // EnsureRaceMap retries on the next race query.
            exactRaceMap = new ArenaClassicRaceMapMaskV01(map);
            for (int i = 0; i < raceHighlightMasks.Length; i++)
                raceHighlightMasks[i] ??= BuildProvinceMask(exactRaceMap, i);
        }
        TextureCount = loaded.Length;
        // Needs all nine province maps at exactly 320×200, plus four outline frames, four blink
        // frames and nine province labels.
        WorldMapReady =
            new[] { "HIGHROCK", "HAMERFEL", "SKYRIM", "MOROWIND", "SUMERSET", "VALNWOOD", "ELSWEYR", "BLAKMRSH", "IMPERIAL" }.All(value =>
                First(value) is { } texture && texture.width == 320 && texture.height == 200) &&
            Frames("MAPOUT").Length == 4 && Frames("MAPBLINK").Length == 4 && Frames("OUTPROV").Length == 9;
        QuestCinematicsReady = QuestCinematicFrameCounts.All(value =>
            Frames(value.Key).Length == value.Value && Frames(value.Key)
                .All(frame => frame.width == 320 && frame.height == 200));
        // These checks use minimum counts (for example INTRO ≥ 76), while QuestCinematicsReady has
        // already required the exact counts from QuestCinematicFrameCounts. The faces check covers
        // races 0–7, each with ten male and ten female frames.
        Ready = First("TITLE") != null && First("MENU") != null && First("STARTGAM") != null &&
                Frames("INTRO").Length >= IntroSourceFrameCount && First("INTRO09") != null &&
                Frames("SCROLL").Length >= ScrollSourceFrameCount &&
                Frames("VISION").Length >= VisionSourceFrameCount &&
                Frames("NUJAGDTH").Length >= NewJagarDeathFrameCount &&
                QuestCinematicsReady &&
                Enumerable.Range(0, 8).All(race =>
                    Frames("FACES1" + race).Length == 10 &&
                    Frames("FACESF1" + race).Length == 10) &&
                WorldMapReady;
    }
    public string SpellDescriptionText()
    {
        // Fetched once and cached until the next Load clears the field.
        return spellDescriptionText ??=
            ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSpellDescriptionText();
    }
    public Texture2D First(string sourceName)
    {
        // Spell screens always go through Frame, even in eager mode, so they can be produced from
        // the spellbook or spellmaker PNG when they are missing from the eager set.
        if (lazyDirectContent || IsSpellScreen(sourceName))
            return Frame(sourceName, 0);
        Texture2D[] values = Frames(sourceName);
        return values.Length > 0 ? values[0] : null;
    }
    /// <summary>
    /// Lookup order: the eager arrays first, then the cache of single frames, then bytes staged by
    /// TryPrepareFrames, then the spell-screen or garment PNG providers, and finally a direct
    /// single-frame load. Every texture built after the eager check is cached, so repeat calls
    /// return the same object.
    /// </summary>
    public Texture2D Frame(string sourceName, int frameIndex)
    {
        if (frameIndex < 0) throw new ArgumentOutOfRangeException(nameof(frameIndex));
        if (textures.TryGetValue(sourceName, out Texture2D[] values))
        {
            if (frameIndex >= values.Length)
                throw new ArgumentOutOfRangeException(nameof(frameIndex));
            return values[frameIndex];
        }
        // In eager mode a source that is absent from the loaded set is an error, except for the
        // two spell screens.
        if (!lazyDirectContent && !IsSpellScreen(sourceName))
            throw new InvalidOperationException($"Required source frame is unavailable: {sourceName}:{frameIndex}");
        // Upper-casing makes "menu" and "MENU" share one cache entry, matching the keys
        // TryPrepareFrames stages.
        var key = (sourceName.ToUpperInvariant(), frameIndex);
        if (indexedTextures.TryGetValue(key, out Texture2D decoded)) return decoded;
        Texture2D created;
        if (preparedMenuPngs.TryGetValue(key, out byte[] prepared))
        {
            created = DecodePreparedMenuFrame(key.Item1, frameIndex, prepared);
            // Staged bytes are used only once; after decoding, the cached texture is the sole
            // copy.
            preparedMenuPngs.Remove(key);
        }
        else if (frameIndex == 0 && IsSpellScreen(key.Item1))
        {
            created = DecodePreparedMenuFrame(
                key.Item1,
                frameIndex,
                key.Item1 == "CHARSPEL"
                    ? ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSpellbookPng()
                    : ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSpellmakerPng());
        }
        else if (frameIndex == 0 && IsBaseGarment(key.Item1))
        {
            created = DecodePreparedMenuFrame(
                key.Item1, frameIndex,
                ArenaRuntimeVisualContentProviderV01.RequireActivePaperDollGarmentPng(key.Item1));
        }
        else created = ArenaHydratedGameStartAssetsV01.LoadClassicUiTextureFrame(sourceName, frameIndex);
        indexedTextures.Add(key, created);
        // TextureCount goes up once per texture built here, so in lazy mode it counts the textures
        // actually decoded so far.
        TextureCount++;
        return created;
    }
    /// <summary>
    /// Meant to be polled. It returns true when every requested frame can already be served without
    /// I/O. Otherwise it starts one background read and returns false, and a later call collects
    /// the bytes once the task has finished. While a read is still running it returns false without
    /// looking at the new request. In eager mode it always returns true.
    /// </summary>
    public bool TryPrepareFrames(IEnumerable<(string Source, int Index)> requested)
    {
        if (!lazyDirectContent) return true;
        string session = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        if (menuPreparation != null)
        {
            if (!menuPreparation.IsCompleted) return false;
            var completed = menuPreparation;
            menuPreparation = null;
            // GetResult rethrows any exception from the worker, such as a session change or a bad
            // index, on this calling thread.
            var prepared = completed.GetAwaiter().GetResult();
            // Bytes read under a different source session are rejected rather than mixed into the
            // caches.
            if (!string.Equals(menuPreparationSession, session, StringComparison.Ordinal))
                throw new InvalidOperationException("MENU_CONTENT_SOURCE_SESSION_CHANGED");
            foreach (var entry in prepared)
                preparedMenuPngs[entry.Key] = entry.Value;
        }
        // After upper-casing, Distinct collapses duplicate requests. A pair is kept only if it is
        // not already decoded, not already staged and not inside the bounds of an eagerly loaded
        // array.
        var missing = requested
            .Select(value => (Source: value.Source.ToUpperInvariant(), Index: value.Index))
            .Distinct()
            .Where(value => !indexedTextures.ContainsKey(value) &&
                            !preparedMenuPngs.ContainsKey(value) &&
                            (!textures.TryGetValue(value.Source, out Texture2D[] loaded) ||
                             value.Index < 0 || value.Index >= loaded.Length))
            .ToArray();
        if (missing.Length == 0) return true;
        // The session is recorded now so that the completed result can be checked against the
        // session current at collection time.
        menuPreparationSession = session;
        menuPreparation = Task.Run(() =>
        {
            var result = new Dictionary<(string Source, int Index), byte[]>();
            foreach (var value in missing)
            {
                // The session is checked before each read and once more after the loop, so a
                // switch partway through fails the whole batch.
                if (!string.Equals(session, ArenaDirectSourceRuntimeV01.SourceSessionIdentity, StringComparison.Ordinal))
                    throw new InvalidOperationException("MENU_CONTENT_SOURCE_SESSION_CHANGED");
                if (value.Index < 0) throw new ArgumentOutOfRangeException(nameof(requested));
                if (value.Index == 0 && IsSpellScreen(value.Source))
                {
                    result[value] = value.Source == "CHARSPEL"
                        ? ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSpellbookPng()
                        : ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSpellmakerPng();
                    continue;
                }
                if (value.Index == 0 && IsBaseGarment(value.Source))
                {
                    result[value] = ArenaRuntimeVisualContentProviderV01.RequireActivePaperDollGarmentPng(value.Source);
                    continue;
                }
                // v13 decodes exactly one IMG frame. Do not read the aggregate CIF just to grab one frame off it.
                var images = ArenaExactVisualContentProviderV01.RequireUiSourceFrameWindow(value.Source, value.Index, 0);
                // Workers never create Unity Texture2D objects; the main thread decodes immutable PNG bytes exactly once.
                if (images.Count != 1) throw new InvalidDataException("MENU_CONTENT_SINGLE_FRAME_REQUIRED");
                // Only raw file bytes leave the worker; Frame decodes them later on the calling
                // thread.
                result[value] = File.ReadAllBytes(images[0].ArtifactPath);
            }
            if (!string.Equals(session, ArenaDirectSourceRuntimeV01.SourceSessionIdentity, StringComparison.Ordinal))
                throw new InvalidOperationException("MENU_CONTENT_SOURCE_SESSION_CHANGED");
            return result;
        });
        return false;
    }
    private static bool IsSpellScreen(string source) =>
        string.Equals(source, "SPELLMKR", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(source, "CHARSPEL", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The comparison is case-sensitive, but every caller passes an upper-cased key.
    /// </summary>
    private static bool IsBaseGarment(string source) =>
        source == "MSSHIRT" ||
        source == "MPANTS" ||
        source == "MRSHIRT" ||
        source == "FSSHIRT" ||
        source == "FPANTS" ||
        source == "FRSHIRT";
    /// <summary>
    /// The 2×2 size is a placeholder, since LoadImage resizes the texture to the PNG's dimensions.
    /// The "__texture" name marker lets SourceName recover the source name. The texture joins
    /// ownedMenuTextures, so the next Load destroys it.
    /// </summary>
    private Texture2D DecodePreparedMenuFrame(string source, int index, byte[] png)
    {
        var created = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = source + "__texture-menu-frame-" + index,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
        };
        try
        {
            if (!created.LoadImage(png, false)) throw new InvalidDataException("MENU_CONTENT_PNG_DECODE_FAILED:" + source);
            ownedMenuTextures.Add(created);
            return created;
        }
        catch
        {
            // A texture that failed to decode is destroyed right away so it does not leak, and
            // then the error is rethrown.
            DestroyMenuTexture(created);
            throw;
        }
    }
    private static void DestroyMenuTexture(Texture2D texture)
    {
        // Unity allows deferred Destroy only in play mode; in the editor it requires
        // DestroyImmediate.
        if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
        else UnityEngine.Object.DestroyImmediate(texture);
    }
    /// <summary>
    /// In eager mode an unknown source yields an empty array, never null. In lazy mode the first
    /// call loads and caches the whole frame set.
    /// </summary>
    public Texture2D[] Frames(string sourceName)
    {
        if (textures.TryGetValue(sourceName, out Texture2D[] values)) return values;
        return lazyDirectContent ? CacheDirectFrames(sourceName) : Array.Empty<Texture2D>();
    }
    private Texture2D[] CacheDirectFrames(string sourceName)
    {
        Texture2D[] values = ArenaHydratedGameStartAssetsV01.LoadClassicUiTextureFrames(sourceName);
        textures.Add(sourceName, values);
        // Counts only frames that are not already cached as single-frame textures, so the same
        // object is not counted twice.
        TextureCount += values.Count(value => !indexedTextures.Values.Contains(value));
        return values;
    }
    public bool TryGetApplicationStartupStillV07(
        ArenaApplicationStartupStillV07 still, out Texture2D texture)
    {
        string source = still switch
        {
            ArenaApplicationStartupStillV07.Title => "TITLE",
            ArenaApplicationStartupStillV07.Quote => "QUOTE",
            _ => throw new ArgumentOutOfRangeException(nameof(still))
        };
        // Null is possible only in eager mode when the source is missing; lazy mode throws from
        // Frame instead.
        texture = First(source); return texture != null;
    }
    public bool TryGetNewGameStoryStillV07(
        ArenaNewGameStoryStillV07 still, out Texture2D texture)
    {
        string source = still switch
        {
            ArenaNewGameStoryStillV07.Scroll01 => "SCROLL01",
            ArenaNewGameStoryStillV07.Scroll02 => "SCROLL02",
            ArenaNewGameStoryStillV07.Scroll03 => "SCROLL03",
            >= ArenaNewGameStoryStillV07.Intro01 and
               <= ArenaNewGameStoryStillV07.Intro09 =>
                   "INTRO" + ((int)still - 2).ToString("D2"),
            _ => throw new ArgumentOutOfRangeException(nameof(still))
        };
        texture = First(source); return texture != null;
    }
    public Texture2D WorldProvinceMap(string sourceAsset)
    {
        // Only the bare file name is kept, so "maps/HIGHROCK.IMG" becomes "HIGHROCK". A null or
        // empty asset gives null, not an exception.
        string source = Path.GetFileNameWithoutExtension(sourceAsset ?? "");
        return source.Length == 0 ? null : First(source);
    }
    public Texture2D WorldLocationIcon(int locationClass)
    {
        (string source, int width, int height) = (ArenaWorldLocationClassV02)locationClass switch
        {
            ArenaWorldLocationClassV02.City => ("CITY", 16, 11),
            ArenaWorldLocationClassV02.Town => ("TOWN", 9, 10),
            ArenaWorldLocationClassV02.Village => ("VILLAGE", 8, 8),
            _ => ("DUNGEON", 14, 8)
        };
        (string Source, int Index) key = ("WORLD_MAP_ICON_" + source, 0);
        if (indexedTextures.TryGetValue(key, out Texture2D cached)) return cached;
        if (!lazyDirectContent)
            return Frames(source).FirstOrDefault(frame => frame.width == width && frame.height == height);
        Texture2D created = DecodePreparedMenuFrame(
            key.Source, 0,
            ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalWorldMapIconPng(source + ".IMG"));
        indexedTextures.Add(key, created);
        TextureCount++;
        return created;
    }
    public Texture2D WorldLocationOutline(int locationClass, bool selected)
    {
        Texture2D[] frames = Frames(selected ? "MAPBLINK" : "MAPOUT");
        // Out-of-range classes are clamped to the ends; for example, class 7 with four frames
        // draws frame 3.
        return frames.Length == 0 ? null : frames[Math.Clamp(locationClass, 0, frames.Length - 1)];
    }
    public Texture2D WorldProvinceLabel(int provinceIndex)
    {
        Texture2D[] frames = Frames("OUTPROV");
        return frames.Length == 0 ? null : frames[Math.Clamp(provinceIndex, 0, frames.Length - 1)];
    }
    public Texture2D HeadFrame(bool female, int raceId, int portraitIndex)
    {
        // Race ids are clamped to 0–7, the range of the FACES1n and FACESF1n sources.
        int race = Math.Clamp(raceId, 0, 7);
        if (lazyDirectContent)
            return Frame((female ? "FACESF1" : "FACES1") + race, Math.Clamp(portraitIndex, 0, 9));
        Texture2D[] frames = Frames((female ? "FACESF1" : "FACES1") + race);
        return frames.Length == 0 ? null : frames[Math.Clamp(portraitIndex, 0, frames.Length - 1)];
    }
    /// <summary>Character-screen head-only IMG; shares the exact v13 portrait indexes and centers.</summary>
    public Texture2D HudHeadFrame(bool female, int raceId, int portraitIndex)
    {
        int race = Math.Clamp(raceId, 0, 7), index = Math.Clamp(portraitIndex, 0, 9);
        string source = (female ? "FACESF0" : "FACES0") + race;
        if (ArenaModRuntimeHostV01.Active.HasActiveMods)
        {
            string modKey = source + "_" + index;
            if (ArenaModRuntimeHostV01.Active.TryGetAssetOverrideBytes(
                    ArenaModDomainV01.PortraitsAndUi, modKey, out byte[] bytes, out _) ||
                ArenaModRuntimeHostV01.Active.TryGetAssetOverrideBytes(
                    ArenaModDomainV01.PortraitsAndUi, "HUD_PORTRAIT", out bytes, out _))
            {
                // The cache key uses the per-portrait name even when the generic override matched,
                // so each portrait index decodes its own copy of those bytes.
                var identity = ("MOD_" + modKey, index);
                if (indexedTextures.TryGetValue(identity, out var cached)) return cached;
                var decoded = DecodePreparedMenuFrame(identity.Item1, index, bytes);
                indexedTextures[identity] = decoded; return decoded;
            }
        }
        if (lazyDirectContent)
        {
            try { return Frame(source, index); }
            catch { return HeadFrame(female, race, index); }
        }
        var frames = Frames(source);
        return frames.Length > 0 ? frames[Math.Clamp(index, 0, frames.Length - 1)] : HeadFrame(female, race, index);
    }
    public int HeadFrameCount(bool female, int raceId) => Frames((female ? "FACESF1" : "FACES1") + Math.Clamp(raceId, 0, 7)).Length;
    public int HudHeadFrameCount(bool female, int raceId) => Frames((female ? "FACESF0" : "FACES0") + Math.Clamp(raceId, 0, 7)).Length;
    /// <summary>
    /// Origins are the logical top-left corners where DrawPortrait places each head, looked up by
    /// clamped race row and portrait column.
    /// </summary>
    public Vector2Int HeadOrigin(bool female, int raceId, int portraitIndex)
    {
        int race = Math.Clamp(raceId, 0, 7); int portrait = Math.Clamp(portraitIndex, 0, 9);
        return (female ? FemaleHeadOrigins : MaleHeadOrigins)[race][portrait];
    }
    public Rect Viewport() => new ArenaClassicViewportV01(Screen.width, Screen.height).ClientRect;
    public Rect LogicalRect(float x, float y, float width, float height)
    {
        Rect viewport = Viewport();
        // Scale example: a 1280×800 viewport at (0,0) gives scale 4 on each axis, so (218,4,72,52)
        // becomes (872,16,288,208).
        float scaleX = viewport.width / LogicalWidth;
        float scaleY = viewport.height / LogicalHeight;
        return new Rect(viewport.x + x * scaleX, viewport.y + y * scaleY,
            width * scaleX, height * scaleY);
    }
    public bool TryScreenToLogical(Vector2 screenPoint, out Vector2 logicalPoint)
    {
        Rect viewport = Viewport();
        // Points in the letterbox bars outside the viewport are rejected, not clamped.
        if (!viewport.Contains(screenPoint))
        {
            logicalPoint = default;
            return false;
        }
        // The inverse of LogicalRect: with the 1280×800 viewport, screen (872,16) maps back to
        // logical (218,4).
        logicalPoint = new Vector2((screenPoint.x - viewport.x) * LogicalWidth / viewport.width,
            (screenPoint.y - viewport.y) * LogicalHeight / viewport.height);
        return true;
    }
    public Rect DrawFull(string sourceName)
    {
        Rect viewport = Viewport();
        Texture2D texture = First(sourceName);
        // The whole screen is painted black first so the bars around the viewport stay black. The
        // image is then stretched over the viewport only.
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.blackTexture, ScaleMode.StretchToFill);
        if (texture != null) GUI.DrawTexture(viewport, texture, ScaleMode.StretchToFill, true);
        return viewport;
    }
    public Rect DrawBody(bool female, int raceId)
    {
        // The race is written as two digits; for example, female race 3 gives "CHRBKF03".
        string source = (female ? "CHRBKF" : "CHARBK") + Math.Clamp(raceId, 0, 7).ToString("D2");
        return DrawFull(source);
    }
    public void DrawPortrait(bool female, int raceId, int portraitIndex, Rect target)
    {
        int race = Math.Clamp(raceId, 0, 7), portrait = Math.Clamp(portraitIndex, 0, 9);
        // Goes through Frames, so in lazy mode the first call loads the race's whole portrait set.
        Texture2D[] frames = Frames((female ? "FACESF1" : "FACES1") + race);
        if (frames.Length == 0) return;
        Texture2D head = frames[Math.Clamp(portrait, 0, frames.Length - 1)];
        Vector2Int origin = (female ? FemaleHeadOrigins : MaleHeadOrigins)[race][portrait];
        // The head is drawn at its own pixel size in logical units, so it keeps the original
        // proportions at any screen size.
        GUI.DrawTexture(LogicalRect(origin.x, origin.y,
            head.width, head.height), head, ScaleMode.StretchToFill, true);
    }
    public Rect FaceRect(bool female)
    {
        return LogicalRect(FaceInteractionX, FaceInteractionY, FaceInteractionWidth,
            FaceInteractionHeight);
    }
    /// <summary>
    /// Order matters for layering: the body fills the screen, CHARSTAT covers the left 171 logical
    /// columns, and the portrait is drawn on top.
    /// </summary>
    public void DrawCharacterSheet(bool female, int raceId, int portraitIndex)
    {
        DrawBody(female, raceId);
        Texture2D sheet = First("CHARSTAT");
        if (sheet != null)
            GUI.DrawTexture(LogicalRect(0, 0, 171f, LogicalHeight), sheet, ScaleMode.StretchToFill, true);
        DrawPortrait(female, raceId, portraitIndex, FaceRect(female));
    }
    public void DrawAttributeArrows(int index, bool pressed)
    {
        Texture2D arrows = First("UPDOWN");
        if (arrows == null) return;
        Color old = GUI.color;
        if (pressed) GUI.color = new Color(1f, .86f, .28f, 1f);
        float pressOffset = pressed ? 1f : 0f;
        // Each row sits 8 logical pixels below the last, so index 2 is at y = 48 + 2×8 = 64. When
        // pressed, the arrows move one pixel right and down and are tinted.
        GUI.DrawTexture(LogicalRect(AttributeArrowX + pressOffset,
            FirstAttributeArrowY + index * AttributeRowPitch + pressOffset,
            AttributeArrowWidth, AttributeArrowHeight), arrows, ScaleMode.StretchToFill, true);
        // Restoring GUI.color keeps the tint from affecting later draws.
        GUI.color = old;
    }
    public int RaceAtLogicalPoint(Vector2 point)
    {
        EnsureRaceMap();
        // The logical point is floored to whole pixels, so (12.9, 40.2) is looked up as (12, 40).
        // If no map is available the result is -1.
        return exactRaceMap?.RaceAt((int)Math.Floor(point.x), (int)Math.Floor(point.y)) ?? -1;
    }
    /// <summary>
    /// Lazy mode skips the map in Load, so it is built here on first use. If the bytes are missing
    /// it stays null, and the next call tries again.
    /// </summary>
    private void EnsureRaceMap()
    {
        if (exactRaceMap != null) return;
        byte[] map = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("TAMRIEL.MNU");
        if (map == null) return;
        exactRaceMap = new ArenaClassicRaceMapMaskV01(map);
        for (int i = 0; i < raceHighlightMasks.Length; i++)
            raceHighlightMasks[i] ??= BuildProvinceMask(exactRaceMap, i);
    }
    public void DrawRaceHighlight(int raceId, float phase)
    {
        EnsureRaceMap();
        if (raceId < 0 || raceId >= raceHighlightMasks.Length || raceHighlightMasks[raceId] == null) return;
        Color old = GUI.color;
        // PingPong keeps its term within 0–1, so pulse stays between 0.74 and 1.0. For example,
        // phase 0.1 gives PingPong(0.5) = 0.5 and a pulse of 0.87, which sets both the alpha and
        // the green channel.
        float pulse = .74f + .26f * Mathf.PingPong(phase * 5f, 1f);
        GUI.color = new Color(1f, .72f + .18f * pulse, .16f, pulse);
        GUI.DrawTexture(Viewport(), raceHighlightMasks[raceId], ScaleMode.StretchToFill, true);
        GUI.color = old;
    }
    public void DrawIntro(float elapsed)
    {
        DrawApplicationIntro(elapsed);
    }
    public const float HistoricalPageDuration = 42.3f;
    public const float DialogOpenDuration = .65f;
    public const float IntroDuration = 23.792f;
    public const float NewGameStoryDuration = 57.06f;
    public void DrawApplicationIntro(float elapsed)
    {
        // INTRO frames at 0.142s, then TITLE for six seconds, then the QUOTE panel.
        Texture2D texture;
        Texture2D[] intro = Frames("INTRO");
        // With 76 frames the animation lasts 76 × 0.142 = 10.792 s, so TITLE shows until 16.792 s
        // and QUOTE after that.
        float introDuration = intro.Length * IntroFrameDuration;
        if (elapsed < introDuration)
        {
            // Frame index is elapsed time divided by the frame time; for example, 1.0 s gives
            // 7.04, which truncates to frame 7.
            texture = intro.Length == 0 ? null : intro[Math.Clamp((int)(elapsed / IntroFrameDuration), 0, intro.Length - 1)];
        }
        else if (elapsed < introDuration + 6f)
            texture = First("TITLE");
        else
            texture = First("QUOTE");
        DrawCinematicTexture(texture);
    }
    public void DrawNewGameStory(float elapsed)
    {
        // SCROLL frames at 0.042s, then SCROLL01, SCROLL02 and SCROLL03 pages,
        // then INTRO01-09 for seven seconds each.
        Texture2D texture;
        Texture2D[] scroll = Frames("SCROLL");
        float duration = scroll.Length * ScrollFrameDuration;
        if (elapsed < duration)
            texture = scroll.Length == 0
                ? null : scroll[Math.Clamp((int)(elapsed / ScrollFrameDuration), 0, scroll.Length - 1)];
        else if (elapsed < (duration += 20f))
            texture = First("SCROLL01");
        else if (elapsed < (duration += 20f))
            texture = First("SCROLL02");
        else if (elapsed < (duration += 12f))
            texture = First("SCROLL03");
        else
        {
            // With 50 scroll frames the pages end at 2.1 + 52 = 54.1 s. At 60 s, (60 − 54.1) / 7
            // truncates to 0, giving INTRO01. Late times stay clamped at INTRO09.
            int page = Math.Clamp((int)((elapsed - duration) / 7f), 0, 8) + 1;
            texture = First("INTRO" + page.ToString("D2"));
        }
        DrawCinematicTexture(texture);
    }
    public void DrawPrisonVision(float elapsed)
    {
        Texture2D[] vision = Frames("VISION");
        Texture2D texture = vision.Length == 0
            ? null
            : vision[Math.Clamp((int)((elapsed % (vision.Length * VisionFrameDuration)) / VisionFrameDuration), 0, vision.Length - 1)];
        DrawCinematicTexture(texture);
    }

    /// <summary>
    /// Returns the span whose running end first exceeds elapsed; for example, 20 s lies past the
    /// first end (12.73) but before the second (25.42), giving group 1. Times past the total stay
    /// on the last group, and negative times give group 0.
    /// </summary>
    public static int PrisonVisionGroupAt(float elapsed)
    {
        float start = 0;
        for (int i = 0; i < PrisonVisionGroupDurations.Length; ++i)
        {
            start += PrisonVisionGroupDurations[i];
            if (elapsed < start) return i;
        }
        return PrisonVisionGroupDurations.Length - 1;
    }

    /// <summary>
    /// Same running-sum search over two spans: times below 13.23643 s give group 0, and anything
    /// later gives group 1.
    /// </summary>
    public static int EarlyDungeonDeathGroupAt(float elapsed)
    {
        float start = 0;
        for (int i = 0; i < EarlyDungeonDeathGroupDurations.Length; ++i)
        {
            start += EarlyDungeonDeathGroupDurations[i];
            if (elapsed < start) return i;
        }
        return EarlyDungeonDeathGroupDurations.Length - 1;
    }
    public const float IntroFrameDuration = .142f;
    public const float VisionFrameDuration = .171f;
    public const float ScrollFrameDuration = .042f;
    public const int IntroSourceFrameCount = 76;
    public const int ScrollSourceFrameCount = 50;
    public const int VisionSourceFrameCount = 21;
    public const int NewJagarDeathFrameCount = 63;
    /// <summary>
    /// The new Jagar death animation plays at the intro frame rate.
    /// </summary>
    public const float NewJagarDeathFrameDuration = IntroFrameDuration;
    public const int PrisonVisionPageCount = 11;
    public const float PrisonVisionDuration = 133.27461f; // 11 ready-synchronized MsgScrollEngine panels.
    public const int EarlyDungeonDeathPageCount = 2;     // DUNGEON.CIF pages.
    public const float EarlyDungeonDeathDuration = 15.453657f;
    private void DrawCinematicTexture(Texture2D texture)
    {
        Rect viewport = Viewport();
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.blackTexture, ScaleMode.StretchToFill);
        if (texture != null) GUI.DrawTexture(viewport, texture, ScaleMode.StretchToFill, true);
    }
    /// <summary>
    /// The inverse of the naming in DecodePreparedMenuFrame: "MENU__texture-menu-frame-0" gives
    /// "MENU". Names without the marker are returned whole.
    /// </summary>
    private static string SourceName(Texture2D texture)
    {
        int marker = texture.name.IndexOf("__texture", StringComparison.OrdinalIgnoreCase);
        return marker < 0 ? texture.name : texture.name[..marker];
    }
    /// <summary>
    /// Pixels belonging to the race get a translucent white (alpha 58) so that GUI.color can tint
    /// them. Rows are flipped because Texture2D pixel arrays start at the bottom row while map y
    /// counts from the top.
    /// </summary>
    private static Texture2D BuildProvinceMask(ArenaClassicRaceMapMaskV01 exactMask, int raceId)
    {
        const int width = 320, height = 200;
        var pixels = new Color32[width * height];
        for (int y = 0; y < height; ++y)
            for (int x = 0; x < width; ++x)
                if (exactMask.Contains(raceId, x, y))
                    pixels[(height - 1 - y) * width + x] = new Color32(255, 255, 255, 58);
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave, name = "ARENA-TAMRIEL-PROVINCE-HIGHLIGHT" };
        // Apply with makeNoLongerReadable set frees the CPU-side pixel copy once the mask is
        // uploaded.
        texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
    }

    /// <summary>
    /// Expects space-separated "x,y" pairs; int.Parse throws on a malformed entry.
    /// </summary>
    private static Vector2Int[] ParseOrigins(string values) => values.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(value =>
        {
            string[] coordinates = value.Split(',');
            return new Vector2Int(int.Parse(coordinates[0]), int.Parse(coordinates[1]));
        }).ToArray();
    /// <summary>
    /// Even-odd ray cast: each edge crossing a horizontal ray to the right of the point toggles
    /// inside. Edges with both ends on the same side are skipped, which also avoids dividing by
    /// zero on horizontal edges.
    /// </summary>
    private static bool PointInPolygon(Vector2 point, Vector2[] polygon)
    {
        bool inside = false;
        for (int current = 0, previous = polygon.Length - 1; current < polygon.Length; previous = current++)
        {
            Vector2 a = polygon[current], b = polygon[previous];
            if ((a.y > point.y) != (b.y > point.y) &&
                point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }
    /// <summary>
    /// Integer Bresenham line between rounded end points. It writes opaque-ish white (alpha 210)
    /// and skips pixels outside the buffer, without flipping rows.
    /// </summary>
    private static void DrawLine(Color32[] pixels, int width, int height, Vector2 from, Vector2 to)
    {
        int x0 = Mathf.RoundToInt(from.x), y0 = Mathf.RoundToInt(from.y);
        int x1 = Mathf.RoundToInt(to.x), y1 = Mathf.RoundToInt(to.y);
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int error = dx + dy;
        while (true)
        {
            if (x0 >= 0 && x0 < width && y0 >= 0 && y0 < height)
                pixels[y0 * width + x0] = new Color32(255, 255, 255, 210);
            if (x0 == x1 && y0 == y1) break;
            int doubled = 2 * error;
            if (doubled >= dy) { error += dy; x0 += sx; }
            if (doubled <= dx) { error += dx; y0 += sy; }
        }
    }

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
    /// Source name to its full frame array; case-insensitive, filled by Load in eager mode or
    /// CacheDirectFrames in lazy mode.
    /// </summary>
    private readonly Dictionary<string, Texture2D[]> textures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single frames keyed by upper-cased source and index, plus the synthetic world-icon and
    /// mod-portrait keys.
    /// </summary>
    private readonly Dictionary<(string Source, int Index), Texture2D> indexedTextures = new();
    private readonly Texture2D[] raceHighlightMasks = new Texture2D[8];
    /// <summary>
    /// Worker-read PNG bytes waiting for Frame to decode them on the calling thread; each entry is
    /// removed once decoded.
    /// </summary>
    private readonly Dictionary<(string Source, int Index), byte[]> preparedMenuPngs = new();
    /// <summary>
    /// Textures this class created itself and must destroy on the next Load.
    /// </summary>
    private readonly List<Texture2D> ownedMenuTextures = new();
    private ArenaClassicRaceMapMaskV01 exactRaceMap;
    private bool lazyDirectContent;
    /// <summary>
    /// At most one background read runs at a time; TryPrepareFrames clears it once it has collected
    /// the result.
    /// </summary>
    private Task<Dictionary<(string Source, int Index), byte[]>> menuPreparation;
    private string menuPreparationSession = "";
    private string spellDescriptionText;
}
