/*
 * Draws the local automap and the world map onto the shared compositor canvas. The automap pass
 * turns a projection's cells, player position, heading and notes into palette-coloured rectangles
 * and text. It then snapshots the canvas and restores that snapshot while the same projection
 * object and UI tuple come back. Automap colours come from a lazily loaded 256-entry palette, read
 * from the AUTOMAP.IMG embedded palette or, under the direct-source runtime, produced by a
 * background task that TryPrepareAutomapPalette polls. The world map pass copies the finished
 * canvas into a persistent texture, which PresentWorldMap stretches over the viewport, so
 * ComposeWorldMap must run before PresentWorldMap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;
namespace TesArenaRemake.UnityPrototype.GameStart
{
public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
{
 /// <summary>
 /// Only render events draw. Every UI input that changes the picture goes into the tuple so that
 /// the cache check below can compare it in one Equals call.
 /// </summary>
 public void ComposeAutomap(ArenaAutomapProjectionV02 projection,string selectedAnnotationId,string annotationEntry,bool annotationEntryActive,bool localTabHovered=false,bool worldTabHovered=false,int annotationScrollOffset=0){if(!ArenaClassicLogicalCanvasV01.IsRenderEvent)return;var ui=(selectedAnnotationId,annotationEntry,annotationEntryActive,localTabHovered,worldTabHovered,annotationScrollOffset);
  // The cache hit needs the same projection instance, compared by reference, not merely equal
  // contents. A caller that mutates a projection in place and passes it again keeps getting the
  // old frame.
  if(automapBackingFrame!=null && ReferenceEquals(automapFrameProjection,projection) && automapFrameUi.Equals(ui)) { Compositor.Canvas.RestoreSnapshot(automapBackingFrame); return; }
  // The title keeps the display name only up to the first em dash. Dungeon views add a one-based
  // level, so LevelIndex 0 reads "Name - Level 1"; wilderness and settlement views show the name
  // alone.
  ComposeSource("AUTOMAP"); var title=Compositor.Font("ARENAFNT"); var text=Compositor.Font(DescriptiveViewportTextFontId); var leaderText=projection.WildernessMode||projection.SettlementMode ? projection.DisplayName.Split('—')[0].Trim() : $"{projection.DisplayName.Split('—')[0].Trim()} - Level {projection.LevelIndex+1}";
  while(leaderText.Length>0 && title.Measure(leaderText)>AutomapTitleRectangle.width) leaderText=leaderText[..^1];
  Compositor.Canvas.DrawCenteredText(title,leaderText,Mathf.RoundToInt(AutomapTitleRectangle.center.x),AutomapTitleRectangle.y,AutomapPaletteColor(24),true);
  // Each cell is clipped to the map rectangle, so partly visible cells at the edge still draw.
  // Cells whose colour lookup fails, such as unrevealed grade 0, are skipped.
  foreach(var cell in projection.VisibleCells){var rect=Intersect(AutomapCellRectangle(projection,cell.X,cell.Y),AutomapMapRectangle); if(rect.width<=0||rect.height<=0||!TryAutomapColor(cell,out var color))continue; Compositor.Canvas.FillRect(rect,color);}
  // The player is a 3x3 marker. A 2x2 arrow sits about four pixels away in the facing direction,
  // so heading 0 puts it four pixels below the centre. Both are skipped when the player's centre
  // pixel is outside the map area.
  var marker=AutomapPaletteColor(150); var playerPixel=AutomapCellPixelCenter(projection,projection.PlayerCellX,projection.PlayerCellY); if(AutomapMapRectangle.Contains(playerPixel)){Compositor.Canvas.FillRect(Intersect(new RectInt(playerPixel.x-1,playerPixel.y-1,3,3),AutomapMapRectangle),marker); var heading=HeadingVector(projection.PlayerFacing); var arrowRect=Intersect(new RectInt(playerPixel.x+heading.x-1,playerPixel.y+heading.y-1,2,2),AutomapMapRectangle); if(arrowRect.width>0&&arrowRect.height>0)Compositor.Canvas.FillRect(arrowRect,marker);}
  var labelColor=AutomapPaletteColor(6); ArenaAutomapAnnotationProjectionV02 selected=null;
  // Annotation positions are in Arena units and are converted to cells first. The selected note is
  // remembered even when its dot falls outside the map, but its bubble is still drawn only when
  // the dot is visible.
  foreach(var annotation in projection.Annotations){var pixel=AutomapCellPixelCenter(projection,ArenaCoordinateBridgeV01.ArenaUnitsToCell(annotation.ArenaX),ArenaCoordinateBridgeV01.ArenaUnitsToCell(annotation.ArenaY)); var isSelected=annotation.StableId==selectedAnnotationId; if(isSelected)selected=annotation; if(!AutomapMapRectangle.Contains(pixel))continue; Compositor.Canvas.FillRect(Intersect(new RectInt(pixel.x-1,pixel.y-1,3,3),AutomapMapRectangle),isSelected?marker:AutomapPaletteColor(74));}
  // The note bubble is clamped so that it stays inside the map rectangle, starting four pixels
  // right and down of the dot. Lines that would spill past the map bottom are dropped rather than
  // clipped mid-glyph.
  if(selected!=null&&!annotationEntryActive){var pixel=AutomapCellPixelCenter(projection,ArenaCoordinateBridgeV01.ArenaUnitsToCell(selected.ArenaX),ArenaCoordinateBridgeV01.ArenaUnitsToCell(selected.ArenaY)); if(AutomapMapRectangle.Contains(pixel)){ var bubbleWidth=Math.Min(SaveSlotCenterX,AutomapMapRectangle.width-4); var bubbleLines=Compositor.Canvas.WrappedLines(text,selected.Text,bubbleWidth); var bubbleHeight=Math.Min(AutomapMapRectangle.height,bubbleLines.Count*text.LineHeight); var bubbleX=Mathf.Clamp(pixel.x+4,AutomapMapRectangle.x,AutomapMapRectangle.xMax-bubbleWidth); var bubbleY=Mathf.Clamp(pixel.y+4,AutomapMapRectangle.y,AutomapMapRectangle.yMax-bubbleHeight); foreach(var line in bubbleLines){ if(bubbleY+text.Height>AutomapMapRectangle.yMax)break; DrawClippedText(text,line,new RectInt(bubbleX,bubbleY,bubbleWidth,text.Height),labelColor,true,false);bubbleY+=text.LineHeight;}}}
  // The list shows seven notes, so the offset is clamped to [0, count-7]. With 10 notes a
  // requested offset of 5 becomes 3, showing notes 3 to 9; with 7 or fewer it is always 0.
  int firstVisibleAnnotation=Mathf.Clamp(annotationScrollOffset,0,Math.Max(0,projection.Annotations.Count-7));
  // While a note is being written, the text gets a trailing "_" as a cursor. Only the last lines
  // that fit are shown, so the cursor line stays visible as the note grows.
  if(annotationEntryActive){DrawClippedText(text,"Write a note:",AutomapAnnotationLineRectangle(0),labelColor,false,false);var writingLines=Compositor.Canvas.WrappedLines(text,annotationEntry+"_",AutomapNotesRectangle.width);int noteVisibleLines=Math.Max(1,(AutomapNotesRectangle.height-20)/text.LineHeight);int writingY=AutomapNotesRectangle.y+10;foreach(var line in Enumerable.Skip(writingLines,Math.Max(0,writingLines.Count-noteVisibleLines))){DrawClippedText(text,line,new RectInt(AutomapNotesRectangle.x,writingY,AutomapNotesRectangle.width,text.Height),labelColor,false,false);writingY+=text.LineHeight;}DrawClippedText(text,"Enter save / Esc cancel",AutomapAnnotationLineRectangle(6),labelColor,false,false);} else {
   // Long entries are cut one character at a time until the text plus "..." fits the notes width.
   // The selected entry gets a "> " prefix, which counts toward that width.
   for(int visibleLine=0;visibleLine<7&&firstVisibleAnnotation+visibleLine<projection.Annotations.Count;visibleLine++){var annotation=projection.Annotations[firstVisibleAnnotation+visibleLine];bool isSelected=annotation.StableId==selectedAnnotationId;var line=(isSelected?"> ":"")+annotation.Text;if(text.Measure(line)>AutomapNotesRectangle.width){while(line.Length>0&&text.Measure(line+"...")>AutomapNotesRectangle.width)line=line[..^1];line+="...";}DrawClippedText(text,line,AutomapAnnotationLineRectangle(visibleLine),isSelected?AutomapPaletteColor(74):labelColor,false,false);}
   if(!projection.WildernessMode&&projection.Annotations.Count==0)Compositor.Canvas.DrawWrapped(text,"Left drag to pan. Right click to write a note.",AutomapNotesRectangle,labelColor);
   // Prev is enabled only when scrolled past the first note. Next is enabled only when notes exist
   // beyond the seventh visible one.
   if(!projection.WildernessMode){DrawAutomapControl(AutomapNotesPreviousRectangle,"Prev",firstVisibleAnnotation>0);DrawAutomapControl(AutomapNotesNextRectangle,"Next",firstVisibleAnnotation+7<projection.Annotations.Count);}
  }
  DrawAutomapControl(AutomapZoomOutRectangle,"-",projection.Zoom>AutomapMinimumZoom); DrawAutomapControl(AutomapZoomInRectangle,"+",projection.Zoom<AutomapMaximumZoom); DrawAutomapControl(AutomapFitRectangle,"Fit",true);
  DrawClippedText(text,annotationEntryActive?"Enter saves / Esc cancels":"+/- or wheel: zoom",new RectInt(114,173,118,10),labelColor,false,false);
  DrawMapTabs(true,localTabHovered,worldTabHovered);
  // The snapshot and both cache keys are stored only after a full draw, so the early return above
  // always restores a complete frame.
  Compositor.Canvas.Snapshot(ref automapBackingFrame); automapFrameProjection=projection; automapFrameUi=ui;
 }
 /// <summary>
 /// Enabled controls use palette entry 6 and disabled ones entry 48. The label sits three pixels
 /// below the border top.
 /// </summary>
 void DrawAutomapControl(RectInt bounds,string label,bool enabled){var color=AutomapPaletteColor(enabled?(byte)6:(byte)48); DrawBorder(bounds,color);Compositor.Canvas.DrawCenteredText(Compositor.Font(DescriptiveViewportTextFontId),label,Mathf.RoundToInt(bounds.center.x),bounds.y+3,color,false);}
 /// <summary>
 /// Note line n is the n-th 10-pixel row from the top of the notes rectangle. Row 0 holds the
 /// writing prompt and row 6 the save/cancel hint.
 /// </summary>
 public static RectInt AutomapAnnotationLineRectangle(int index)=>new RectInt(AutomapNotesRectangle.x,AutomapNotesRectangle.y+index*10,AutomapNotesRectangle.width,10);
 /// <summary>
 /// Inverts AutomapCellPixelCenter. Cell X grows toward the left of the screen, so the column index
 /// is negated: a point up to one cell width left of cell 0's left edge maps to X=1. Points outside
 /// the map rectangle or the grid return false with cell (-1,-1).
 /// </summary>
 public static bool TryAutomapPixelToCell(ArenaAutomapProjectionV02 projection,Vector2Int point,out Vector2Int cell){cell=new Vector2Int(-1,-1);if(!AutomapMapRectangle.Contains(point))return false;int scale=AutomapCellScale(projection);var origin=AutomapCellPixelCenter(projection,0,0);int left=origin.x-scale/2,top=origin.y-scale/2;int x=-Mathf.FloorToInt((float)(point.x-left)/scale),y=Mathf.FloorToInt((float)(point.y-top)/scale);if(x<0||y<0||x>=projection.MapWidth||y>=projection.MapHeight)return false;cell=new Vector2Int(x,y);return true;}
 RectInt AutomapCellRectangle(ArenaAutomapProjectionV02 projection,int cellX,int cellY){int scale=AutomapCellScale(projection);var draw=AutomapCellPixelCenter(projection,cellX,cellY);return new RectInt(draw.x-scale/2,draw.y-scale/2,scale,scale);}
 /// <summary>
 /// With no pan, the grid midpoint lands on the map rectangle centre. For a 64-wide map at scale 2,
 /// cell 31.5 is the centre. Higher X moves left by scale pixels per cell and higher Y moves down;
 /// pan shifts the whole grid in cell units.
 /// </summary>
 public static Vector2Int AutomapCellPixelCenter(ArenaAutomapProjectionV02 projection,int cellX,int cellY){int scale=AutomapCellScale(projection);float centerX=(projection.MapWidth-1)*.5f+projection.PanX,centerY=(projection.MapHeight-1)*.5f+projection.PanY;int pixelX=Mathf.FloorToInt(AutomapMapRectangle.center.x+centerX*scale),pixelY=Mathf.FloorToInt(AutomapMapRectangle.center.y-centerY*scale);return new Vector2Int(pixelX-cellX*scale,pixelY+cellY*scale);}
 /// <summary>
 /// Each cell is a square of twice the zoom in pixels, rounded and kept within 1 to 24; zoom 3.2
 /// gives 6.
 /// </summary>
 public static int AutomapCellScale(ArenaAutomapProjectionV02 projection)=>Mathf.Clamp(Mathf.RoundToInt(2*projection.Zoom),1,24);
 bool TryAutomapColor(ArenaAutomapProjectionCellV02 cell,out Color32 color)
 {
  // Reveal grade is clamped to 0..21. Grade 0 means the cell is not drawn, and lower grades shift
  // fading palette entries down by 21-grade.
  color=default; int grade=Mathf.Clamp((int)cell.RevealGrade,0,21); if(grade==0)return false; int fading=21-grade;
  int index; switch(cell.Visual) {
   // Every transition visual picks its index from TransitionKind, not from the enum value:
   // LEVEL_UP uses 151, LEVEL_DOWN 149 and anything else 74. None of them fade.
   case ArenaAutomapCellVisualV02.RuntimeTransition: case ArenaAutomapCellVisualV02.RuntimeTransitionLevelUp: case ArenaAutomapCellVisualV02.RuntimeTransitionLevelDown: case ArenaAutomapCellVisualV02.RuntimeTransitionEntrance: case ArenaAutomapCellVisualV02.RuntimeTransitionExit: index=cell.TransitionKind=="LEVEL_UP"?151:cell.TransitionKind=="LEVEL_DOWN"?149:74; break;
   case ArenaAutomapCellVisualV02.Exterior: case ArenaAutomapCellVisualV02.ExteriorWater: index=74; break;
   case ArenaAutomapCellVisualV02.InteriorDecoded: index=180-fading; break;
   case ArenaAutomapCellVisualV02.InteriorUnavailable: index=212-fading; break;
   case ArenaAutomapCellVisualV02.SelectableEmpty: index=148-fading; break;
   // The map word is read as hex with an optional 0x prefix. It gets the 244-fading ramp only if
   // it parses, lies in 1..32767 and its high and low bytes differ. Otherwise the cell uses
   // 63-grade/2, so grade 11 gives 58.
   case ArenaAutomapCellVisualV02.UndiscoveredUnclear: case ArenaAutomapCellVisualV02.UndiscoveredBlocked: case ArenaAutomapCellVisualV02.UndiscoveredPlain: case ArenaAutomapCellVisualV02.UndiscoveredCavern: var mapWord=cell.MapWord.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?cell.MapWord.Substring(2):cell.MapWord; index=ushort.TryParse(mapWord,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var word)&&word>0&&word<32768&&(word>>8)!=(word&255)?244-fading:63-grade/2; break;
   default: return false; } color=AutomapPaletteColor((byte)index);return true;
 }
 /// <summary>
 /// Returns false while the palette is still being prepared, so callers poll it until it returns
 /// true. Outside the direct-source runtime it loads synchronously and succeeds on the first call.
 /// </summary>
 bool TryPrepareAutomapPalette()
 {
  if(automapPalette!=null) return true;
  if(!ArenaDirectSourceRuntimeV01.Active){SetAutomapPalette(ReadAutomapPaletteBytes());return true;}
  // The first call under the direct-source runtime only starts the background load. Later calls
  // stay false until the task completes, then install its result and clear the task.
  if(automapPalettePreparation==null){automapPalettePreparation=Task.Run<byte[]>(ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalAutomapPaletteRgb);return false;}
  if(!automapPalettePreparation.IsCompleted)return false;SetAutomapPalette(automapPalettePreparation.GetAwaiter().GetResult());automapPalettePreparation=null;return true;
 }
 static byte[] ReadAutomapPaletteBytes()
 {
  if(ArenaDirectSourceRuntimeV01.Active)return ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalAutomapPaletteRgb();
  // The file must be at least 12 bytes long and have bit 0 of byte 9 set. The palette starts 12
  // bytes plus a little-endian 16-bit length read from bytes 10 and 11 into the file, and its 768
  // bytes must all be present.
  byte[] bytes=ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("AUTOMAP.IMG"); if(bytes==null||bytes.Length<12||(bytes[9]&1)==0)throw new InvalidDataException("ORIGINAL_AUTOMAP_EMBEDDED_PALETTE_REQUIRED"); int offset=12+bytes[10]+(bytes[11]<<8); if(offset+768>bytes.Length)throw new InvalidDataException("ORIGINAL_AUTOMAP_EMBEDDED_PALETTE_TRUNCATED"); var rgb=new byte[768]; for(int index=0;index<rgb.Length;index++)rgb[index]=(byte)(Math.Min(63,(int)bytes[offset+index])*255/63);return rgb;
 }
 void SetAutomapPalette(byte[] palette)
 {
  // Exactly 768 bytes are required, read as 256 RGB triples. Each colour is made fully opaque.
  if(palette.Length!=768)throw new InvalidDataException("ORIGINAL_AUTOMAP_PALETTE_LENGTH");automapPalette=new Color32[256];for(int index=0;index<automapPalette.Length;index++)automapPalette[index]=new Color32(palette[index*3],palette[index*3+1],palette[index*3+2],255);
 }
 /// <summary>
 /// When the palette is needed before the polled load finishes, this blocks on the pending task or
 /// reads it synchronously. Because the index is a byte, it always falls within the 256 entries.
 /// </summary>
 Color32 AutomapPaletteColor(byte index){if(automapPalette==null){SetAutomapPalette(automapPalettePreparation!=null?automapPalettePreparation.GetAwaiter().GetResult():ReadAutomapPaletteBytes());automapPalettePreparation=null;}return automapPalette[index];}
 /// <summary>
 /// Heading uses 512 units per full turn and wraps into that range, so 128 is a quarter turn and
 /// gives (-4,0) while 0 gives (0,4).
 /// </summary>
 static Vector2Int HeadingVector(int heading){float radians=Mathf.Repeat(heading,512)*MathF.PI/256f;return new Vector2Int(Mathf.RoundToInt(-Mathf.Sin(radians)*4),Mathf.RoundToInt(Mathf.Cos(radians)*4));}
 /// <summary>
 /// Non-overlapping rectangles give a zero-size RectInt. Callers test its width and height, or rely
 /// on FillRect with it.
 /// </summary>
 static RectInt Intersect(RectInt left,RectInt right){int minX=Math.Max(left.xMin,right.xMin),minY=Math.Max(left.yMin,right.yMin),maxX=Math.Min(left.xMax,right.xMax),maxY=Math.Min(left.yMax,right.yMax);return maxX>minX&&maxY>minY?new RectInt(minX,minY,maxX-minX,maxY-minY):default;}
 public void ComposeWorldMap(ArenaWorldMapRuntimeStateV01 map,ArenaProvinceDefinitionV01 province,ArenaWorldLocationDefinitionV02 selectedLocation,IReadOnlyList<ArenaWorldLocationDefinitionV02>visibleLocations,string information,bool localTabHovered=false,bool worldTabHovered=false,int hoveredProvinceIndex=-1,ArenaSourceWorldMapButtonV01 hoveredButton=ArenaSourceWorldMapButtonV01.None,ArenaSourceWorldMapButtonV01 selectedButton=ArenaSourceWorldMapButtonV01.None)
 {
  BeginWorldMapPresentation();
  // Both Tamriel states, or a missing province, draw the continent background and clear the button
  // source. Otherwise the province's map asset, named without its extension, is both the
  // background and the source for button outlines.
  bool tamriel=map.State is ArenaWorldMapStateV01.Tamriel or ArenaWorldMapStateV01.TamrielProvinceSelected; string background=tamriel||province==null?"TAMRIEL":Path.GetFileNameWithoutExtension(province.SourceMapAsset); ComposeSource(background); worldMapButtonSource=tamriel?null:resources.First(background);
  if(tamriel&&hoveredProvinceIndex>=0)
  {
   // The hover tint pulses at five cycles per second of unscaled time, with pulse between 0.74 and
   // 1. That value drives the second and fourth components of the mask colour.
   float pulse=.74f+.26f*Mathf.PingPong(Time.unscaledTime*5,1),redGreen=(.72f+.18f*pulse),blue=58f*pulse;
   Compositor.Canvas.DrawProvinceMask(Compositor.RaceMap,hoveredProvinceIndex,new Color32(255,(byte)Mathf.RoundToInt(redGreen*255),41,(byte)Mathf.RoundToInt(blue)));
  }
  if(tamriel&&province!=null){var label=resources.WorldProvinceLabel(province.ProvinceIndex);if(label!=null)Compositor.Canvas.Blit(label,province.ContinentalX+(province.ContinentalWidth-label.width)/2,province.ContinentalY+(province.ContinentalHeight-label.height)/2);}
  else if(!tamriel){foreach(var location in visibleLocations){var icon=resources.WorldLocationIcon((int)location.LocationClass);if(icon!=null)Compositor.Canvas.Blit(icon,location.WorldX-icon.width/2,location.WorldY-icon.height/2);if(selectedLocation?.LocationId!=location.LocationId){var outline=resources.WorldLocationOutline((int)location.LocationClass,false);if(outline!=null)Compositor.Canvas.Blit(outline,location.WorldX-outline.width/2,location.WorldY-outline.height/2);}}
   // The selected outline alternates between bright and dim every 0.2 seconds of real time.
   if(selectedLocation!=null){bool bright=Mathf.FloorToInt(Time.realtimeSinceStartup*5)%2==0;var highlighted=resources.WorldLocationOutline((int)selectedLocation.LocationClass,bright);if(highlighted!=null)Compositor.Canvas.Blit(highlighted,selectedLocation.WorldX-highlighted.width/2,selectedLocation.WorldY-highlighted.height/2);}}
  if(!tamriel)
  {
   DrawWorldMapButtonOutline(selectedButton,new Color32(214,18,18,255));
   // Hover uses a brighter red and is skipped when the hovered button is the selected one, so the
   // selected colour is not overdrawn.
   if(hoveredButton!=selectedButton)DrawWorldMapButtonOutline(hoveredButton,new Color32(255,44,32,255));
  }
  DrawMapTabs(false,localTabHovered,worldTabHovered); DrawWorldMapInformation(map,province,selectedLocation,information);
  if(Event.current!=null&&TryPointer(out var pointer)) Compositor.DrawCursorAt(pointer);
  // The rendered frame's raw bytes are copied into a texture that is created once, from the first
  // frame's size and format. PresentWorldMap draws that texture, not the live canvas.
  Compositor.Canvas.Apply(); var rendered=Compositor.Canvas.Frame; if(worldMapPresentationFrame==null) worldMapPresentationFrame=new Texture2D(rendered.width,rendered.height,rendered.format,false){name="ArenaWorldMapPresentation",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp}; rendered.GetRawTextureData<byte>().CopyTo(worldMapPresentationFrame.GetRawTextureData<byte>()); worldMapPresentationFrame.Apply(false,false);
 }
 /// <summary>
 /// Both Tamriel states and travelling have no information panel. The zero rectangle makes
 /// DrawWorldMapInformation return early.
 /// </summary>
 public static RectInt WorldMapPresentationInformationRectangle(ArenaWorldMapStateV01 state)=>state is ArenaWorldMapStateV01.Tamriel or ArenaWorldMapStateV01.TamrielProvinceSelected or ArenaWorldMapStateV01.Travelling?default:new RectInt(8,20,304,48);
 void DrawWorldMapInformation(ArenaWorldMapRuntimeStateV01 map,ArenaProvinceDefinitionV01 province,ArenaWorldLocationDefinitionV02 selectedLocation,string information)
 {
  var rect=WorldMapPresentationInformationRectangle(map.State);if(rect.height==0)return;Compositor.DrawParchment(rect);
  var title=Compositor.Font("ARENAFNT");var body=Compositor.Font(DescriptiveViewportTextFontId);var provinceName=province?.SourceName??"Tamriel";var locationName=selectedLocation?.DisplayName??"";var breadcrumb=locationName.Length==0?provinceName:$"{provinceName} - {locationName}";
  // Search mode replaces the title with the typed text plus a "_" cursor and shifts the breadcrumb
  // and information into smaller rows below it.
  if(map.State==ArenaWorldMapStateV01.Search)
  {
   Compositor.Canvas.DrawWrappedCentered(title,"Search: "+map.SearchText+"_",new RectInt(rect.x+8,rect.y+3,rect.width-16,17),ParchmentText);
   Compositor.Canvas.DrawWrappedCentered(body,breadcrumb,new RectInt(rect.x+8,rect.y+22,rect.width-16,8),ParchmentText);
   Compositor.Canvas.DrawWrappedCentered(body,information,new RectInt(rect.x+8,rect.y+34,rect.width-16,10),ParchmentListText);
   return;
  }
  Compositor.Canvas.DrawWrappedCentered(title,breadcrumb,new RectInt(rect.x+8,rect.y+4,rect.width-16,10),ParchmentText);
  Compositor.Canvas.DrawWrappedCentered(body,information,new RectInt(rect.x+8,rect.y+17,rect.width-16,27),ParchmentListText);
 }
 public void BeginWorldMapPresentation()
 {
  worldMapPresentationActive=true;
 }
 public static Rect WorldMapPresentationMapRectangle(Rect viewport)=>viewport;
 /// <summary>
 /// The footer has zero height at the bottom edge of the viewport, because the map fills the whole
 /// viewport.
 /// </summary>
 public static Rect WorldMapPresentationFooterRectangle(Rect viewport)=>new Rect(viewport.x,viewport.yMax,viewport.width,0);
 public static bool TryWorldMapPresentationPointer(Rect viewport,Vector2 client,out Vector2Int logical)
 {
  var map=WorldMapPresentationMapRectangle(viewport);
  if(map.width<=0||map.height<=0||!map.Contains(client)){logical=default;return false;}
  // Client coordinates are scaled into the 320x200 logical canvas. For a 960x600 viewport at the
  // origin, client (480,300) becomes (160,100).
  logical=new Vector2Int(Mathf.FloorToInt((client.x-map.x)*320f/map.width),Mathf.FloorToInt((client.y-map.y)*200f/map.height));
  return true;
 }
 public void PresentWorldMap()
 {
  // Requires a prior ComposeWorldMap, since only that creates the presentation texture.
  if(worldMapPresentationFrame==null)throw new InvalidOperationException("WORLD_MAP_PRESENTATION_NOT_COMPOSED");
  // The screen is first cleared to black, and then the composed frame is stretched over the
  // viewport.
  var viewport=Viewport.ClientRect; Compositor.Canvas.Apply();GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.blackTexture,ScaleMode.StretchToFill,false);GUI.DrawTexture(WorldMapPresentationMapRectangle(viewport),worldMapPresentationFrame,ScaleMode.StretchToFill,false);
  // The system cursor shows only when no virtual pointer is active and the mouse is outside the
  // map. This reads Event.current, so it must run inside a GUI event.
  Cursor.visible=!virtualPointerActive&&!WorldMapPresentationMapRectangle(viewport).Contains(Event.current.mousePosition);
  worldMapPresentationActive=false;
 }
 void DrawWorldMapButtonOutline(ArenaSourceWorldMapButtonV01 button,Color32 color)
 {
  // Buttons whose rectangle is empty draw nothing, so hovered or selected states without a valid
  // rectangle are skipped.
  var rect=WorldMapButtonRectangle(button);if(rect.width<=0||rect.height<=0)return;Compositor.Canvas.DrawSourceButtonOutline(worldMapButtonSource,rect,color);
 }
}}
