/*
 * Provides the game-start screen support: a per-pixel bitmask hit test over the Tamriel map, a
 * compositor that draws UI assets onto a logical canvas, small immutable records for draw traces
 * and journal pages, an input gate, and the race-selection state machine. The compositor
 * constructor loads and size-checks every raw UI asset and throws if any is missing. It then
 * builds the race mask from TAMRIEL.MNU and parses two palettes. Callers hit-test the map through
 * RaceMap and drive ArenaClassicRaceFlowV01 with the result. Each frame they draw into Canvas and
 * finish with Present, which adds the cursor and pushes the canvas to the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
	public sealed class ArenaClassicRaceMapMaskV01
	{
		/// <summary>
		/// Byte position of the first region's bitmask; the other regions' masks follow it back to
		/// back in Regions order.
		/// </summary>
		public const int DataOffset = 34773;
		private readonly byte[] data;
		/// <summary>
		/// Start byte of each region's mask inside data, filled cumulatively by the constructor.
		/// </summary>
		private readonly int[] offsets = new int[Regions.Length];
		/// <summary>
		/// Each region's bitmask is one bit per pixel, with each row padded to whole bytes. For
		/// region 0 (width 86, height 57), a row is (86+7)/8 = 11 bytes and the mask is 627 bytes,
		/// so region 1 starts at 34773+627 = 35400.
		/// </summary>
		public static readonly SourceRegion[] Regions = new[]
		{
			new SourceRegion(0, new RectInt(37,32,86,57)), new SourceRegion(1, new RectInt(47,53,90,62)),
			new SourceRegion(2, new RectInt(113,29,88,53)), new SourceRegion(3, new RectInt(190,31,102,93)),
			new SourceRegion(4, new RectInt(31,131,65,52)), new SourceRegion(5, new RectInt(100,118,61,55)),
			new SourceRegion(6, new RectInt(144,119,50,57)), new SourceRegion(7, new RectInt(204,116,67,67)),
			new SourceRegion(8, new RectInt(103,72,131,84)), new SourceRegion(9, new RectInt(279,188,37,11)),
		};

		public readonly struct SourceRegion { public int RaceId { get; } public RectInt Bounds { get; } public SourceRegion(int raceId, RectInt bounds) { RaceId = raceId; Bounds = bounds; } }

		/// <summary>
		/// Walks the regions in order, recording each start offset and adding that region's padded
		/// mask size. The end of the last mask must fit inside the array, so a short file fails
		/// here rather than in a later lookup.
		/// </summary>
		public ArenaClassicRaceMapMaskV01(byte[] tamrielMenuBytes)
		{
			data = tamrielMenuBytes ?? throw new ArgumentNullException(nameof(tamrielMenuBytes));
			int offset = DataOffset;
			for (int i = 0; i < Regions.Length; i++)
			{
				offsets[i] = offset;
				RectInt b = Regions[i].Bounds;
				offset += ((b.width + 7) / 8) * b.height;
			}
			// This single length check is what lets Contains index data without its own bounds
			// test, because lx and ly are already kept inside the region rectangle.
			if (offset > data.Length) throw new ArgumentException("TAMRIEL.MNU race masks are truncated.", nameof(tamrielMenuBytes));
		}

		/// <summary>
		/// Tests only regions 0 to 7, and the first region containing the point wins, so overlaps
		/// resolve by index order. Regions 8 and 9 never yield a race, and a miss returns -1.
		/// </summary>
		public int RaceAt(int x, int y)
		{
			for (int i = 0; i < 8; i++) if (Contains(i, x, y)) return Regions[i].RaceId;
			return -1;
		}

		/// <summary>
		/// Returns the region index itself for regions 0 to 8; region 9 is never reported, and a
		/// miss returns -1.
		/// </summary>
		public int ProvinceAt(int x, int y)
		{
			for (int i = 0; i < 9; i++) if (Contains(i, x, y)) return i;
			return -1;
		}

		/// <summary>
		/// Returns false for a bad index or a point outside the region rectangle. Otherwise it
		/// converts to region-local coordinates and tests the matching bit.
		/// </summary>
		public bool Contains(int regionIndex, int x, int y)
		{
			if (regionIndex < 0 || regionIndex >= Regions.Length) return false;
			RectInt b = Regions[regionIndex].Bounds;
			int lx = x - b.x, ly = y - b.y;
			if (lx < 0 || lx >= b.width || ly < 0 || ly >= b.height) return false;
			int rowStride = (b.width + 7) / 8;
			int rowOffset = offsets[regionIndex] + ly * rowStride;
			// Bits are read most-significant first; for lx = 10, the code reads byte 1 of the row
			// with mask 0x80 >> 2 = 0x20.
			return (data[rowOffset + lx / 8] & (0x80 >> (lx & 7))) != 0;
		}
	}

	/// <summary>
	/// Owns the raw asset bytes and palettes loaded at construction, and blits them into Canvas at
	/// a 320x200 logical resolution. Dispose releases the canvas.
	/// </summary>
	public sealed class ArenaClassicCompositorV01 : IDisposable
	{
		public const string CursorSourceId = "GLOBAL.BSA::ARENARW.IMG";
		public const string CursorSourceSha256 = "42d00da2d3355bf6d6733cc6ff089be8426fe36cde19cd8f58b656024a7ea7cb";
		public static readonly Vector2Int CursorHotspot = new(0, 0);
		public static readonly Color32 CursorTransparencyKey = new(0, 0, 0, 255);
		public ArenaClassicLogicalCanvasV01 Canvas { get; } = new();
		/// <summary>
		/// Font ids are matched case-insensitively, so Font("arenafnt") finds ARENAFNT.
		/// </summary>
		private readonly Dictionary<string, ArenaClassicBitmapFontV01> fonts = new(StringComparer.OrdinalIgnoreCase);
		private readonly byte[] parchmentTiles;
		private readonly byte[] ditherThresholds;
		private readonly byte[] compassIndices;
		private readonly byte[] compassSliderIndices;
		private readonly byte[] cursorIndices;
		private readonly Color32[] characterPalette;
		private readonly Color32[] defaultPalette;
		public ArenaClassicRaceMapMaskV01 RaceMap { get; }
		/// <summary>
		/// Built fresh from the current screen size on every access, so a window resize takes
		/// effect on the next call.
		/// </summary>
		public ArenaClassicViewportV01 Viewport => new(Screen.width, Screen.height);
		public Texture2D CursorTexture { get; }
		public byte[] DitherThresholds => ditherThresholds;
		/// <summary>
		/// Skips the first 12 bytes, the same offset DrawHudCompass blits from: 12 + 38x17 = 658,
		/// the length the constructor requires.
		/// </summary>
		public ReadOnlySpan<byte> CompassSourceIndices => compassIndices.AsSpan(12);
		public ReadOnlySpan<byte> CompassSliderSourceIndices => compassSliderIndices;
		public ReadOnlySpan<byte> CursorSourceIndices => cursorIndices;
		private static readonly RectInt FullFrame = new(0, 0, 320, 200);

		/// <summary>
		/// Fonts are loaded first, then the race mask, then the other assets. The first missing or
		/// malformed asset throws, so a constructed instance always has every field populated.
		/// </summary>
		public ArenaClassicCompositorV01()
		{
			foreach (string id in new[] { "ARENAFNT", "CHARFNT", "FONT4", "FONT_A", "FONT_B", "FONT_C", "FONT_D", "FONT_S", "TEENYFNT" })
			{
				byte[] bytes = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes(id + ".DAT");
				if (bytes == null) throw new InvalidOperationException("Missing original bitmap font " + id + ".DAT.bytes.");
				fonts[id] = new ArenaClassicBitmapFontV01(id, bytes);
			}
			byte[] raceMapBytes = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("TAMRIEL.MNU");
			if (raceMapBytes == null) throw new InvalidOperationException("Missing original TAMRIEL.MNU.bytes race-mask authority.");
			RaceMap = new ArenaClassicRaceMapV01Compat(raceMapBytes).Mask;
			byte[] parch = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("PARCH.CIF");
			byte[] dither = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("DITHER.IMG");
			byte[] start = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("STARTGAM.MNU");
			byte[] pal = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("PAL.COL");
			byte[] compass = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("COMPASS.IMG");
			byte[] slider = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("SLIDER.IMG");
			byte[] arenaRw = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("ARENARW.IMG");
			// Each expected length matches how the bytes are read later. PARCH.CIF is 3600 = nine
			// 20x20 tiles of 400 bytes, PAL.COL is 776 = an 8-byte offset plus 256x3, SLIDER.IMG
			// is 2023 = 289x7, and ARENARW.IMG is 16x16.
			if (parch == null || parch.Length != 3600) throw new InvalidOperationException("Missing original headerless PARCH.CIF nine-tile source.");
			if (start == null || start.Length < 12) throw new InvalidOperationException("Missing original STARTGAM.MNU palette source.");
			if (pal == null || pal.Length != 776) throw new InvalidOperationException("Missing original PAL.COL palette authority.");
			if (compass == null || compass.Length != 658) throw new InvalidOperationException("Missing original COMPASS.IMG indexed source authority.");
			if (slider == null || slider.Length != 2023) throw new InvalidOperationException("Missing original SLIDER.IMG indexed source authority.");
			if (arenaRw == null || arenaRw.Length != 16*16) throw new InvalidOperationException("Missing original ARENARW.IMG indexed cursor authority.");
			parchmentTiles = parch;
			// Every one of the 800 threshold bytes must lie in 1..8, or construction fails.
			if (dither == null || dither.Length != 800 || dither.Any(value => value < 1 || value > 8)) throw new InvalidOperationException("Missing original 8x100 DITHER.IMG transition authority.");
			ditherThresholds = dither;
			// A little-endian 16-bit value at bytes 10 and 11 gives the palette's distance past
			// byte 12. For example, 0x10, 0x02 gives 528, so the 768-byte palette spans bytes 540
			// to 1307.
			int offset = start[10] | (start[11] << 8);
			int end = 12 + offset;
			if (end + 768 > start.Length) throw new InvalidOperationException("STARTGAM.MNU does not contain its source palette.");
			// STARTGAM.MNU components are six-bit and get scaled, while PAL.COL components are
			// used as stored.
			characterPalette = ParsePalette(start, 12 + offset, true);
			defaultPalette = ParsePalette(pal, 8, false);
			compassIndices = compass;
			compassSliderIndices = slider;
			cursorIndices = arenaRw;
			// This texture is separate from cursorIndices; DrawCursorAt blits the indexed bytes,
			// not this texture.
			CursorTexture = ArenaHydratedGameStartAssetsV01.LoadClassicUiTexture("ARENARW__texture-v2-4a562cce7e990098.png", "ArenaClassicUI/ARENARW__texture-v2-4a562cce7e990098");
		}

		/// <summary>
		/// Throws KeyNotFoundException instead of returning null for an id not loaded by the
		/// constructor.
		/// </summary>
		public ArenaClassicBitmapFontV01 Font(string id)
		{
			if (!fonts.TryGetValue(id, out ArenaClassicBitmapFontV01 font)) throw new KeyNotFoundException("Original Arena font " + id + " is not loaded.");
			return font;
		}

		/// <summary>
		/// Reads Event.current, so it is only usable while Unity is processing a GUI event. It
		/// returns whatever the viewport conversion reports.
		/// </summary>
		public bool TryPointer(out Vector2Int logical) { return Viewport.TryClientToLogical((Vector2)Event.current.mousePosition, out logical); }
		public void DrawCursor()
		{
			if (!TryPointer(out Vector2Int pointer)) return;
			DrawCursorAt(pointer);
		}
		/// <summary>
		/// With the hotspot at (0,0), the origin equals the given point. Index zero is transparent,
		/// and the blit draws into Canvas unless another target is passed.
		/// </summary>
		public void DrawCursorAt(Vector2Int hotspotPoint, ArenaClassicLogicalCanvasV01 target = null)
		{
			Vector2Int origin = hotspotPoint - CursorHotspot;
			(target ?? Canvas).BlitIndexed(cursorIndices, 16, 16, 0, origin.x, origin.y, defaultPalette, FullFrame, true);
		}
		/// <summary>
		/// Clears the strip first, then draws a 32x7 window of the 289-wide slider at (144,7), then
		/// the compass frame last. Zero is transparent, so the frame overlays the slider and lets
		/// it show through.
		/// </summary>
		public void DrawHudCompass(int facingHeading)
		{
			// Verified DARKOVER.MNU C 140,0,37,17: source clears image 3 to index zero.
			Canvas.FillRect(new RectInt(141, 0, 38, 17), default);
			int sourceX = CompassSourceX(facingHeading);
			Canvas.BlitIndexedRegion(compassSliderIndices, 289, 7, 0, new RectInt(sourceX, 0, 32, 7), 144, 7, defaultPalette, FullFrame, true);
			Canvas.BlitIndexed(compassIndices, 38, 17, 12, 141, 0, defaultPalette, FullFrame, true);
		}
		/// <summary>
		/// Any byte index is valid because the palette always has 256 entries.
		/// </summary>
		public Color32 DefaultPaletteColor(byte index) { return defaultPalette[index]; }
		/// <summary>
		/// The heading is wrapped into 0..511, halved and shifted. Heading 0 gives delta 256 and
		/// 240+128 = 368 % 256 = 112; heading 256 gives 240; heading 384 gives delta 384 and 432 %
		/// 256 = 176. Odd deltas hit .5, which Mathf.RoundToInt rounds to even. The result is
		/// 0..255, so a 32-wide window ends by 287, within the 289 width.
		/// </summary>
		public static int CompassSourceX(int facingHeading)
		{
			int delta = ((256 - facingHeading) & 511);
			return (240 + Mathf.RoundToInt(delta * 0.5f)) % 256;
		}
		public Color32 CharacterPaletteColor(byte index) { return characterPalette[index]; }
		/// <summary>
		/// Throws on a null source; otherwise it draws with the default palette and no remap.
		/// </summary>
		public void DrawDefaultPaletteIndexed(byte[] source, int sourceWidth, int sourceHeight, int sourceOffset, int destinationX, int destinationY, RectInt clip, bool transparentZero = true)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			// Verified MAINMENU.MNU C 100-103,159,111,12,80 image 12 and
			// CHARGEN.MNU sheet 64-66/73 use source palette 0 without a
			// secondary remap; FULLMAP race/province art uses the palette-1 IMG.
			Canvas.BlitIndexed(source, sourceWidth, sourceHeight, sourceOffset, destinationX, destinationY, defaultPalette, clip, transparentZero);
		}
		/// <summary>
		/// Hands both palettes to the canvas so the remapped draw can map source indices into
		/// character-palette colours.
		/// </summary>
		public void DrawCharacterCreationPaletteAsset(Texture2D source, int x, int y, bool colorKeyFirstPixel = false)
		{
			// Verified CHARGEN.MNU images 45-95 and RACESEC.MNU image 2 point
			// to palette 1.  Their original path remaps source palette-0
			// indices into STARTGAM.MNU palette 10.
			Canvas.BlitPaletteRemapped(source, x, y, defaultPalette, characterPalette, colorKeyFirstPixel);
		}

		/// <summary>
		/// Draws a nine-slice frame from 20x20 tiles numbered row-major in a 3x3 grid: corners 0,
		/// 2, 6, 8, edges 1, 3, 5, 7, centre 4. The fill goes first, then edges, then corners, so
		/// later tiles cover overlaps when a size is not a multiple of 20. At width 50, the right
		/// corner at x=30 overwrites the last 10 pixels of the top tile at x=20.
		/// </summary>
		public void DrawParchment(RectInt bounds)
		{
			if (bounds.width < 40 || bounds.height < 40) throw new ArgumentOutOfRangeException(nameof(bounds), "Original parchment requires at least 40x40 logical pixels.");
			// Intersects bounds with the 320x200 frame; bounds entirely off one side yield a zero
			// width or height.
			RectInt clip = new(Mathf.Clamp(bounds.xMin, 0, 320), Mathf.Clamp(bounds.yMin, 0, 200), Mathf.Clamp(bounds.xMax, 0, 320) - Mathf.Clamp(bounds.xMin, 0, 320), Mathf.Clamp(bounds.yMax, 0, 200) - Mathf.Clamp(bounds.yMin, 0, 200));
			for (int y = bounds.y + 20; y < bounds.yMax - 20; y += 20)
				for (int x = bounds.x + 20; x < bounds.xMax - 20; x += 20)
					DrawParchmentTile(4, x, y, clip);
			for (int y = bounds.y + 20; y < bounds.yMax - 20; y += 20) { DrawParchmentTile(3, bounds.x, y, clip); DrawParchmentTile(5, bounds.xMax - 20, y, clip); }
			for (int x = bounds.x + 20; x < bounds.xMax - 20; x += 20) { DrawParchmentTile(1, x, bounds.y, clip); DrawParchmentTile(7, x, bounds.yMax - 20, clip); }
			DrawParchmentTile(0, bounds.x, bounds.y, clip);
			DrawParchmentTile(2, bounds.xMax - 20, bounds.y, clip);
			DrawParchmentTile(6, bounds.x, bounds.yMax - 20, clip);
			DrawParchmentTile(8, bounds.xMax - 20, bounds.yMax - 20, clip);
		}

		/// <summary>
		/// The cursor is drawn into Canvas before presenting so it appears in the same frame. The
		/// system cursor is hidden while the mouse is inside the client rectangle.
		/// </summary>
		public void Present(bool cursorVisible)
		{
			if (cursorVisible) DrawCursor();
			Canvas.Present(Viewport);
			Cursor.visible = !Viewport.ClientRect.Contains(Event.current.mousePosition);
		}
		public void Dispose() { Canvas.Dispose(); }

		/// <summary>
		/// Tile n starts at byte n*400, one 20x20 tile per 400 bytes, and is drawn with the
		/// character palette.
		/// </summary>
		private void DrawParchmentTile(int tile, int x, int y, RectInt clip)
		{
			// Source PARCH.CIF normally contains palette zero and has no magic
			// prefix nor length. PARCH.CIF.json is only the v2 loader envelope.
			Canvas.BlitIndexed(parchmentTiles, 20, 20, tile * 400, x, y, characterPalette, clip, true);
		}

		/// <summary>
		/// Reads 256 RGB triples from offset with alpha 255. The caller must guarantee offset+768
		/// fits; the constructor checks both sources. Six-bit values are clamped to 63 and scaled,
		/// so 63 becomes 255 and 32 becomes 129.
		/// </summary>
		private static Color32[] ParsePalette(byte[] bytes, int offset, bool vgaSixBit)
		{
			Color32[] result = new Color32[256];
			for (int i = 0; i < result.Length; i++)
			{
				int o = offset + i * 3;
				byte r = bytes[o], g = bytes[o + 1], b = bytes[o + 2];
				// Six-bit VGA DAC components are scaled to eight bits.
				if (vgaSixBit) { r = (byte)(Math.Min(r, (byte)63) * 255 / 63); g = (byte)(Math.Min(g, (byte)63) * 255 / 63); b = (byte)(Math.Min(b, (byte)63) * 255 / 63); }
				result[i] = new Color32(r, g, b, 255);
			}
			return result;
		}

		private sealed class ArenaClassicRaceMapV01Compat
		{
			public ArenaClassicRaceMapMaskV01 Mask { get; }
			public ArenaClassicRaceMapV01Compat(byte[] bytes) { Mask = new ArenaClassicRaceMapMaskV01(bytes); }
		}
	}

	/// <summary>
	/// Immutable line of inventory text with an optional right-hand text that defaults to empty.
	/// </summary>
	public sealed class ArenaClassicInventoryLineV02
	{
		public string Text { get; }
		public string RightText { get; }
		public Color32 Color { get; }
		public ArenaClassicInventoryLineV02(string text, Color32 color, string rightText = "")
		{
			Text = text; RightText = rightText; Color = color;
		}
	}

	/// <summary>
	/// Immutable record of where one stat field's text was drawn and how wide it measured.
	/// </summary>
	public sealed class ArenaStatScreenDrawTraceV01
	{
		public Foundation.GameStart.ArenaStatScreenFieldIdV01 FieldId { get; }
		public string FormattedText { get; }
		public string BitmapFont { get; }
		public RectInt ValueRectangle { get; }
		public Vector2Int DrawOrigin { get; }
		public int MeasuredWidth { get; }
		public RectInt OccupiedBounds { get; }
		public ArenaStatScreenDrawTraceV01(Foundation.GameStart.ArenaStatScreenFieldIdV01 fieldId, string formattedText,
			string bitmapFont, RectInt valueRectangle, Vector2Int drawOrigin, int measuredWidth, RectInt occupiedBounds)
		{
			FieldId = fieldId; FormattedText = formattedText; BitmapFont = bitmapFont; ValueRectangle = valueRectangle;
			DrawOrigin = drawOrigin; MeasuredWidth = measuredWidth; OccupiedBounds = occupiedBounds;
		}
	}

	/// <summary>
	/// Immutable record of one in-game character-sheet field's drawn text, position and measured
	/// width.
	/// </summary>
	public sealed class ArenaInGameCharacterSheetDrawTraceV01
	{
		public Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01 FieldId { get; }
		public string FormattedText { get; }
		public RectInt ValueRectangle { get; }
		public Vector2Int DrawOrigin { get; }
		public int MeasuredWidth { get; }
		public ArenaInGameCharacterSheetDrawTraceV01(Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01 fieldId,
			string formattedText, RectInt valueRectangle, Vector2Int drawOrigin, int measuredWidth)
		{
			FieldId = fieldId; FormattedText = formattedText; ValueRectangle = valueRectangle;
			DrawOrigin = drawOrigin; MeasuredWidth = measuredWidth;
		}
	}

	public sealed class ArenaSourceJournalLineV01
	{
		public ArenaSourceJournalLineV01(string text, bool special)
		{
			Text = text; Special = special;
		}
		public string Text { get; }
		public bool Special { get; }
	}

	/// <summary>
	/// One journal page of lines; HasMore reports whether further lines follow.
	/// </summary>
	public sealed class ArenaSourceJournalPageV01
	{
		public ArenaSourceJournalPageV01(IReadOnlyList<ArenaSourceJournalLineV01> lines, bool hasMore)
		{
			Lines = lines; HasMore = hasMore;
		}
		public IReadOnlyList<ArenaSourceJournalLineV01> Lines { get; }
		public bool HasMore { get; }
	}

	// HELP.CPP set ButtonFunctionHandlings[0] with a Press callback, so the
	// source finishes on button-down. This is the Unity ownership gate for that
	// exact input path; a click captured by a previous screen must release first.
	public sealed class ArenaClassicInputOwnershipV01
	{
		/// <summary>
		/// Incremented by each EnterState; the owner generations record which state a press or
		/// release was attributed to.
		/// </summary>
		public int StateGeneration { get; private set; }
		public bool WaitingForRelease { get; private set; }
		public bool ClickConsumed { get; private set; }
		public bool CanAcceptPointer => !WaitingForRelease && !ClickConsumed;
		public int PointerDownOwnerGeneration { get; private set; } = -1;
		public int PointerUpOwnerGeneration { get; private set; } = -1;

		/// <summary>
		/// A pointer still held on entry blocks the new state until release. The held press is
		/// attributed to the previous generation: at generation 3, entering with the pointer down
		/// gives generation 4 and a down owner of 3.
		/// </summary>
		public void EnterState(bool pointerIsDown)
		{
			StateGeneration++;
			WaitingForRelease = pointerIsDown;
			ClickConsumed = pointerIsDown;
			if (pointerIsDown) PointerDownOwnerGeneration = StateGeneration - 1;
		}
		/// <summary>
		/// Down observations change nothing. On release, a blocked state records itself as the
		/// release owner, then both flags clear so the next press is accepted. The gate stays
		/// closed until this sees the pointer up.
		/// </summary>
		public void ObservePointer(bool pointerIsDown)
		{
			if (pointerIsDown) return;
			if (WaitingForRelease || ClickConsumed) PointerUpOwnerGeneration = StateGeneration;
			WaitingForRelease = false;
			ClickConsumed = false;
		}
		/// <summary>
		/// Grants at most one press per hold, because ClickConsumed stays set until ObservePointer
		/// sees a release.
		/// </summary>
		public bool TryConsumePointerDown()
		{
			if (!CanAcceptPointer) return false;
			ClickConsumed = true;
			PointerDownOwnerGeneration = StateGeneration;
			return true;
		}
	}

	public sealed class ArenaClassicRaceFlowV01
	{
		/// <summary>
		/// Flow starts on the map, and -1 in the race ids means none.
		/// </summary>
		public ArenaGameStartScreenV01 State { get; private set; } = ArenaGameStartScreenV01.TamrielMap;
		public int HoveredRaceId { get; private set; } = -1;
		public int PendingRaceId { get; private set; } = -1;
		public int CommittedRaceId { get; private set; } = -1;
		public int CommitCount { get; private set; }
		public int MapHitTestsDuringDialogs { get; private set; }
		public int RejectedMapInputsDuringDialogs { get; private set; }
		public int SelectionReplacementsDuringDialogs { get; private set; }
		public int LoopCount { get; private set; }

		public void Reset()
		{
			State = ArenaGameStartScreenV01.TamrielMap;
			HoveredRaceId = PendingRaceId = CommittedRaceId = -1;
			SelectionReplacementsDuringDialogs = LoopCount = CommitCount = 0;
			MapHitTestsDuringDialogs = 0;
			RejectedMapInputsDuringDialogs = 0;
		}
		/// <summary>
		/// Outside the map state, the input is counted as rejected and refused. Ids outside -1..7
		/// are stored as -1, yet the call still returns true.
		/// </summary>
		public bool UpdateHover(int raceId)
		{
			if (State != ArenaGameStartScreenV01.TamrielMap) { RejectedMapInputsDuringDialogs++; return false; }
			HoveredRaceId = raceId is >= -1 and <= 7 ? raceId : -1;
			return true;
		}
		/// <summary>
		/// Needs a hovered race in 0..7 and moves it to PendingRaceId before opening the
		/// information screen.
		/// </summary>
		public bool SelectHoveredRace()
		{
			if (State != ArenaGameStartScreenV01.TamrielMap || HoveredRaceId is < 0 or > 7) return false;
			PendingRaceId = HoveredRaceId;
			State = ArenaGameStartScreenV01.RaceInformation;
			return true;
		}
		public bool AdvanceInformation()
		{
			if (State != ArenaGameStartScreenV01.RaceInformation) return false;
			State = ArenaGameStartScreenV01.ProvinceConfirmation;
			return true;
		}
		/// <summary>
		/// Declining clears both pending and hovered races and returns to the map; accepting starts
		/// the opening narrative.
		/// </summary>
		public bool ChooseProvince(bool accept)
		{
			if (State != ArenaGameStartScreenV01.ProvinceConfirmation) return false;
			if (!accept) { PendingRaceId = HoveredRaceId = -1; State = ArenaGameStartScreenV01.TamrielMap; return true; }
			State = ArenaGameStartScreenV01.OpeningNarrative1;
			return true;
		}
		/// <summary>
		/// Steps OpeningNarrative1 to OpeningNarrative2 to Origin to TargetWhich and leaves any
		/// other state unchanged. The result reports whether the resulting state is one of those
		/// last three.
		/// </summary>
		public bool AdvanceNarrative()
		{
			State = State switch
			{
				ArenaGameStartScreenV01.OpeningNarrative1 => ArenaGameStartScreenV01.OpeningNarrative2,
				ArenaGameStartScreenV01.OpeningNarrative2 => ArenaGameStartScreenV01.Origin,
				ArenaGameStartScreenV01.Origin => ArenaGameStartScreenV01.TargetWhich,
				_ => State,
			};
			return State is ArenaGameStartScreenV01.OpeningNarrative2 or ArenaGameStartScreenV01.Origin or ArenaGameStartScreenV01.TargetWhich;
		}
		/// <summary>
		/// Succeeds only at TargetWhich with a pending race in 0..7 and nothing yet committed. Each
		/// refusal increments LoopCount. Success moves to CharacterCreationHandoff, so a repeat
		/// call is refused.
		/// </summary>
		public bool Commit()
		{
			bool accepted = State == ArenaGameStartScreenV01.TargetWhich &&
				PendingRaceId is >= 0 and <= 7 && CommittedRaceId < 0;
			if (!accepted)
			{
				LoopCount++;
				return false;
			}
			CommittedRaceId = PendingRaceId;
			CommitCount++;
			State = ArenaGameStartScreenV01.CharacterCreationHandoff;
			return true;
		}
	}
}
