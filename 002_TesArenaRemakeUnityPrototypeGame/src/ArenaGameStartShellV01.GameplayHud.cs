/*
 * Draws the character-creation pages (attribute budget, derived statistics, confirmation) and the
 * in-game HUD using Unity's immediate-mode GUI. Creation moves forward through ScreenState:
 * spending every attribute point unlocks derived review, CONTINUE goes to confirmation, and BEGIN
 * commits the character and starts the prison vision. DrawGameplay picks one layout: a full-screen
 * class menu, the modern minimal HUD, or the classic HUD with an optional enhanced quick menu. It
 * then draws overlays and any open panel. The enhanced quick menu keeps per-tab selection and
 * entry arrays, which are cleared whenever a different game instance appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using UnityEngine;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    private void DrawAttributes()
    {
        // With no candidate RPG state nothing is drawn, including the back button.
        if(draft?.CandidateRpgState==null) return;
        GUILayout.Label("Distribute all bonus points",wrapStyle); GUILayout.Label("Points remaining: "+draft.AttributePool,titleStyle);
        // The registry's attributes are checked against the fixed row table on every draw, before
        // the rows are used as keys into AttributesEncoded.
        ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
        foreach(ArenaAttributeNativeRowV03 row in ArenaAttributeNativeRowRegistryV03.Rows)
        {GUILayout.BeginHorizontal(); GUILayout.Label(row.StableId,GUILayout.Width(180)); GUILayout.Label(ArenaGlobalRpgMathV01.EncodedToPercentUnsigned((int)draft.CandidateRpgState.AttributesEncoded[row.StableId]).ToString(),GUILayout.Width(60));
        // The minus button is always enabled. The plus button is disabled once the pool is empty.
        // GUI.enabled is reset to true so the disable does not leak into later controls.
        if(GUILayout.Button("-",GUILayout.Width(54))) ApplyCharacterCreationAttribute(row.AttributeId,-1,nameof(DrawAttributes)); GUI.enabled=draft.AttributePool>0; if(GUILayout.Button("+",GUILayout.Width(54))) ApplyCharacterCreationAttribute(row.AttributeId,1,nameof(DrawAttributes)); GUI.enabled=true; GUILayout.EndHorizontal();}
        // Review only unlocks when the pool is exactly zero, so every bonus point must be spent
        // first.
        GUI.enabled=draft.AttributePool==0; if(GUILayout.Button("REVIEW DERIVED STATISTICS",GUILayout.Height(48))) ScreenState=ArenaGameStartScreenV01.DerivedReview; GUI.enabled=true;
        if(GUILayout.Button("REROLL ATTRIBUTES",GUILayout.Height(40))) GenerateCharacterCreationCandidate(true,nameof(DrawAttributes)); Back(ArenaGameStartScreenV01.ReviewRacialBonuses);
    }
    private void DrawDerived()
    {
        if(draft?.CandidateRpgState==null) return; ArenaGlobalRpgDerivedStatsV01 d=draft.CandidateRpgState.Derived;
        GUILayout.Label($"Health {d.MaximumHealth}\nMagicka {d.MaximumMagicka}\nFatigue {ArenaFatiguePresentationV01.ToDisplay(d.MaximumFatigueStored)}\nEncumbrance {d.Encumbrance}\nDamage modifier {d.StrengthDamageAddend}",headingStyle);
        if(GUILayout.Button("CONTINUE",GUILayout.Height(48))) ScreenState=ArenaGameStartScreenV01.ConfirmationRows; Back(ArenaGameStartScreenV01.AttributeBudget);
    }
    private void DrawConfirmation()
    {
        if(draft?.CandidateRpgState==null) return;
        GUILayout.Label(draft.Choice.Name+"\n"+registry.Race(draft.Choice.RaceId).OriginalName+" "+registry.Class(draft.Choice.ClassId).OriginalName+"\nLevel 1\nPortrait "+draft.Choice.PortraitId,titleStyle);
        // Confirmed is set before committing. If the commit or the prison vision throws, the flag
        // is rolled back and the error goes to Status, leaving the player on this page.
        if(GUILayout.Button("BEGIN",GUILayout.Height(58))) { try { draft.Confirmed=true; CommitCharacterCreation(nameof(DrawConfirmation)); BeginPrisonVision(); } catch(Exception exception) { draft.Confirmed=false; Status="NEW GAME BLOCKED: "+exception.Message; } }
        Back(ArenaGameStartScreenV01.DerivedReview);
    }
    /// <summary>
    /// The requested scale is clamped to 0.75–2.5, then capped by width/764 and height/130, with a
    /// floor of 0.5. 764 is the two panels' widths (340+396) plus two 14-pixel margins. 130 is the
    /// taller panel's offset from the bottom. Example: 1280x720 at 2.0 gives min(2.0, 1.675, 5.54)
    /// = 1.675. A 300-wide screen gives 0.39, which is raised to 0.5.
    /// </summary>
    public static float ModernHudEffectiveScale(int screenWidth, int screenHeight, float requestedScale)
    {
        if(screenWidth<=0) throw new ArgumentOutOfRangeException(nameof(screenWidth));
        if(screenHeight<=0) throw new ArgumentOutOfRangeException(nameof(screenHeight));
        float requested=Mathf.Clamp(requestedScale,0.75f,2.5f);
        float scaleX=screenWidth/764f;
        float scaleY=screenHeight/130f;
        return Mathf.Max(0.5f,Mathf.Min(requested,scaleX,scaleY));
    }
    public static Rect ModernHudVitalsRectangle(int screenWidth, int screenHeight, float requestedScale)
    {
        float scale=ModernHudEffectiveScale(screenWidth,screenHeight,requestedScale);
        // The vitals panel is anchored bottom-left with a 14*scale margin. Its top sits 108*scale
        // above the bottom and it is 82*scale tall, leaving a 26*scale gap below it. At 1280x720
        // and scale 1 it is (14, 612, 340, 82).
        return new Rect(14f*scale,(screenHeight-108f*scale),340f*scale,82f*scale);
    }
    public static Rect ModernHudMessagesRectangle(int screenWidth, int screenHeight, float requestedScale)
    {
        float scale=ModernHudEffectiveScale(screenWidth,screenHeight,requestedScale);
        // The messages panel is anchored bottom-right: 410 minus its 396 width leaves a 14*scale
        // right margin, and it keeps the same 26*scale bottom gap as the vitals panel.
        return new Rect(screenWidth-410f*scale,(screenHeight-130f*scale),396f*scale,104f*scale);
    }
    private void DrawGameplay()
    {
        if(game==null||vanilla==null) return;
        // Escape is handled here except on the death and level-up panels. The event is consumed so
        // later GUI code does not see it again.
        if(Event.current.type==EventType.KeyDown&&Event.current.keyCode==KeyCode.Escape&&activePanel!="DEATH"&&activePanel!="LEVELUPNOTICE"&&activePanel!="LEVELUP")
        {
            HandleGameplayEscape(Input.GetKeyDown(KeyCode.Escape),Time.frameCount); Event.current.Use();
        }
        // These panels are the classic full-screen menus; PAUSE is prepared the same way but then
        // falls through to the normal HUD path.
        bool classMenu=activePanel=="INVENTORY"||activePanel=="USEITEM"||activePanel=="DROP"||activePanel=="SPELLBOOK";
        if(classMenu||activePanel=="PAUSE")
        {
            PlayableController?.Viewmodel?.ConfigurePresentation(settings.HudProfile,settings.UiScale,true);
            try
            {
                // Until the panel is prepared, a loading message replaces the whole gameplay view
                // for this event.
                if(!vanilla.TryPrepareGameplayPanel(activePanel,classMenu?CurrentPaperDoll():null)){ ArenaLoadingPresentationV01.Draw((classMenu?"Preparing inventory...":"Preparing pause menu...")); return; }
            }
            catch(Exception exception)
            {
                // If preparation fails, the panel is closed and a system message is shown instead
                // of retrying every frame.
                UnityEngine.Debug.LogException(exception);
                CloseSourcePanel(); AddMessage("Unable to prepare menu: "+exception.Message,ArenaPlayerMessageTypeV03.System,0,"SYSTEM","PLAYER",null);
                return;
            }
        }
        // Classic full-screen pages do not receive live gameplay HUD data.
        if(classMenu){DrawPanel();return;}
        ArenaHudProjectionV01 projection=ArenaHudRuntimeV01.Project(game,messages);
        bool malePortrait=game.SexVariant; int portraitIndex=ParsePortrait(game.PortraitId);
        ArenaGameplayInputPolicyV03 inputPolicy=ArenaGameplayInputStateMachineV03.Policy(gameplayInputState);
        ArenaGameplayPresentationGeometryV01 presentation=GameplayPresentation();
        // The classic HUD accepts pointer input only when the HUD/control profiles, the open
        // panel, any rest sequence, the input policy and the modern cursor all allow it.
        bool hudInteractive=ArenaGameplayHudInputRuntimeV01.CanUseClassicHud(settings.HudProfile,settings.ControlProfile,activePanel.Length!=0,activeRestSequence!=null,inputPolicy,ModernInteractionCursorActive);
        // The tooltip is cleared whenever the HUD is not interactive or the pointer is off the
        // HUD.
        if(hudInteractive&&vanilla.TryGameplayHudPointer(presentation,out Vector2Int hoverPoint)) hudTooltip=HudTooltip(ArenaClassicGameStartRendererV01.HudActionAt(hoverPoint)); else hudTooltip="";
        bool wetPresentation=gameplayAdapter?.WetPresentationActive==true;
        // The wet-effect frame is taken from unscaled time, so it keeps animating regardless of
        // Time.timeScale.
        int wetPresentationFrame=wetPresentation?gameplayAdapter.WetPresentationFrameAt(Time.unscaledTime):0;
        Camera viewmodelCamera=OperatorController?.ViewCamera;
        // DeltaAngle turns the 0–360 Euler pitch into -180..180, e.g. 350 becomes -10. Without a
        // camera, pitch is 0 and the field of view falls back to 60 degrees.
        float pitchDegrees=viewmodelCamera==null?0f:Mathf.DeltaAngle(0f,viewmodelCamera.transform.localEulerAngles.x);
        float gameplayVerticalFieldOfView=viewmodelCamera==null?60f:viewmodelCamera.fieldOfView;
        float logicalVerticalFieldOfView=presentation.WorldVerticalFieldOfView(gameplayVerticalFieldOfView);
        vanilla.PixelationEnabled=settings.PixelationEnabled;
        string diagnostic=OriginalDiagnosticText();
        // Descriptive text is blanked while the level-up notice is open. Lava and wet states are
        // passed as flags for the renderer to draw.
        vanilla.ComposeHud(
            game.CharacterName,malePortrait,game.Rpg.RaceId,portraitIndex,
            projection.Health,projection.MaximumHealth,projection.Fatigue,projection.MaximumFatigue,
            projection.Magicka,projection.MaximumMagicka,game.Dungeon.Player.FacingHeading,
            messages,hudTooltip,hudMessageScrollOffset,
            game.Universal.Engines.InteractionMode.Mode==ArenaInteractionModeV01.Choice,
            activePanel=="LEVELUPNOTICE"?"":activeDescriptiveText,restElapsedMessage,
            wetPresentation,wetPresentationFrame,
            PlayableController?.CurrentGameplayStatus(),settings.CompassVisible,diagnostic,gameplayAdapter?.LavaPresentationActive==true);
        // The viewmodel is reconfigured with the real panel state, undoing the forced true used
        // while a menu was being prepared.
        PlayableController?.Viewmodel?.ConfigurePresentation(settings.HudProfile,settings.UiScale,activePanel.Length!=0);
        PlayableController?.Viewmodel?.ConfigureAppearance(game.SexVariant,game.Rpg.RaceId);
        PlayableController?.Viewmodel?.DrawInHud();
        // The boat prow overlay is only drawn with no panel open, over a 320x78 logical strip
        // starting at row 69.
        if(activePanel.Length==0)
        {
            if(gameplayAdapter?.OnBoat==true)
            {
                Texture2D boatTexture=ArenaHydratedMapAssetsV01.RequireOriginalBoatTexture("BOATPROL.IMG");
                ArenaViewportRectangleV01 sourceRect=presentation.WorldLogicalRect(0,69,320,78);
                GUI.DrawTexture(new Rect(sourceRect.X,sourceRect.Y,sourceRect.Width,sourceRect.Height),boatTexture,ScaleMode.StretchToFill,true);
            }
        }
        if(settings.HudProfile==ArenaHudProfileV01.ModernMinimal)
        {
            float effectiveScale=ModernHudEffectiveScale(Screen.width,Screen.height,settings.ModernTextScale);
            vanilla.PresentModernMinimalHud(presentation,settings.UiScale,pitchDegrees,logicalVerticalFieldOfView);
            // Message text scales as 12*scale but never drops below 10 points.
            GUIStyle messageStyle=new GUIStyle(GUI.skin.box){fontSize=Math.Max(10,Mathf.RoundToInt(12*effectiveScale)),wordWrap=true};
            GUI.Box(ModernHudMessagesRectangle(Screen.width,Screen.height,settings.ModernTextScale),string.Join("\n",messages),messageStyle);
            ArenaViewportRectangleV01 status=ArenaClassicGameStartRendererV01.ModernMinimalStatusDestination(presentation,settings.UiScale);
            // The STATUS control sits 26*scale above the status area, clamped to the screen top,
            // and is at least 72*scale wide.
            Rect statusButton=new Rect(
                status.X,
                Math.Max(0f,status.Y-(26f*effectiveScale)),
                Math.Max(72f*effectiveScale,status.Width),
                22f*effectiveScale);
            // STATUS is only clickable with no panel, an unlocked cursor and a profile other than
            // ModernDesktop. Otherwise it is drawn as an inert box.
            if(activePanel.Length==0 && Cursor.lockState!=CursorLockMode.Locked && settings.ControlProfile!=ArenaControlProfileV01.ModernDesktop)
            {
                if(GUI.Button(statusButton,"STATUS")) TogglePanel("STATUS");
            }
            else GUI.Box(statusButton,"STATUS",messageStyle);
        }
        else
        {
        // On the virtual pointer, the RightShoulder binding stands in for a right mouse click.
        bool hudRightMouse=hudInteractive&&vanilla.VirtualPointerActive&&BindingDown("RightShoulder");
        if(hudInteractive)
        {
            if((Event.current.type==EventType.MouseDown&&Event.current.button==1)||hudRightMouse)
            {
                // A right click over the automap area opens the world map. Right clicks elsewhere
                // on the HUD do nothing here.
                if(vanilla.TryGameplayHudPointer(presentation,out Vector2Int point)&&ArenaClassicGameStartRendererV01.HudActionAt(point)==ArenaClassicHudActionV01.Automap)
                {
                    // Real mouse clicks must also win classicInput's pointer-down consumption. The
                    // virtual press skips this and leaves the event unconsumed.
                    if(hudRightMouse||classicInput.TryConsumePointerDown())
                    {
                        if(!hudRightMouse) Event.current.Use();
                        TryOpenWorldMap();
                    }
                }
            }
        }
        // Because of short-circuiting, the virtual primary press is only consumed when the pointer
        // is actually over the HUD.
        bool hudVirtual=hudInteractive&&vanilla.VirtualPointerActive&&vanilla.TryGameplayHudPointer(presentation,out _)&&vanilla.TryConsumeVirtualPrimaryPress();
        if(hudInteractive)
        {
            if(((Event.current.type==EventType.MouseDown&&Event.current.button==0)||hudVirtual)
               &&vanilla.TryGameplayHudPointer(presentation,out Vector2Int point))
            {
                ArenaClassicHudActionV01 action=ArenaClassicGameStartRendererV01.HudActionAt(point);
                if(action!=ArenaClassicHudActionV01.None)
                {
                    if(hudVirtual||classicInput.TryConsumePointerDown()) { if(!hudVirtual) Event.current.Use(); HandleHudAction(action); }
                }
            }
        }
        Texture2D directionalCursor=null;
        // The directional arrow cursor is only used for ClassicMouse with no panel open.
        if(activePanel.Length==0&&settings.ControlProfile==ArenaControlProfileV01.ClassicMouse)
            directionalCursor=PlayableController?.Viewmodel?.ClassicCursorFrame(classicDirectionalArrowFrame);
        // The classic HUD pointer is suppressed when the enhanced HUD or the modern interaction
        // cursor supplies its own.
        vanilla.PresentHud(hudInteractive&&!presentation.HasEnhancedHud&&!ModernInteractionCursorActive,
            presentation,
            directionalCursor,classicDirectionalArrowFrame,pitchDegrees,logicalVerticalFieldOfView);
        if(presentation.HasEnhancedHud)
            DrawEnhancedHud(presentation,hudInteractive);
        }
        if(ModernInteractionCursorActive)
            vanilla.PresentGameplayPointer(presentation,
                PlayableController?.Viewmodel?.ClassicCursorFrame(4),4);
        // Recent damage tints the world view translucent red until damagePresentationUntil.
        // GUI.color is restored afterwards so later drawing is unaffected.
        if(settings.DamageNotificationMode==ArenaDamageNotificationModeV01.ScreenTint
           && activePanel.Length==0
           && Time.unscaledTime<damagePresentationUntil)
        {
            Color old=GUI.color;
            GUI.color=new Color(.72f,0f,0f,.34f);
            ArenaViewportRectangleV01 worldRect=presentation.WorldRect;
            GUI.DrawTexture(new Rect(worldRect.X,worldRect.Y,worldRect.Width,worldRect.Height),Texture2D.whiteTexture);
            GUI.color=old;
        }
        if(!ProductionProfile && DevelopmentGuideVisible) GUI.Box(new Rect(12,12,890,58),"F1 HIDE GUIDE • WASD MOVE • RMB LOOK • LMB ATTACK • MMB CAST • E INTERACT • Q READY • I INVENTORY • K SPELLBOOK • C CHARACTER • TAB MAP • J JOURNAL • R REST • F5 SAVE • F9 LOAD");
        // The open panel is drawn last so it sits above the HUD and overlays.
        if(activePanel.Length!=0) DrawPanel();
    }
    /// <summary>
    /// Quick-menu input needs the ModernEnhanced profile and live gameplay with no panel, rest,
    /// loading, persistence error, closing dialog, rebinding or cinematic. The input policy must
    /// also allow both world interaction and camera input.
    /// </summary>
    private bool EnhancedQuickMenuInputEnabled()
    {
        return settings.HudProfile==ArenaHudProfileV01.ModernEnhanced&&game!=null&&vanilla!=null
            &&PlayableController!=null&&!LauncherVisible&&ScreenState==ArenaGameStartScreenV01.Gameplay
            &&activePanel.Length==0&&activeRestSequence==null&&loadingOperationMessage.Length==0
            &&persistenceError.Length==0&&!classicDialogClosing&&!rebindingIntent.HasValue
            &&questNarrative?.CinematicActive!=true
            &&ArenaGameplayInputStateMachineV03.Policy(gameplayInputState) is {} policy
            &&policy.WorldInteraction&&policy.CameraInput;
    }
    private static bool EnhancedQuickMenuKey(KeyCode key)
        =>key==KeyCode.UpArrow||key==KeyCode.DownArrow||key==KeyCode.LeftArrow
            ||key==KeyCode.RightArrow||key==KeyCode.Return||key==KeyCode.KeypadEnter;
    private void DrawEnhancedHud(ArenaGameplayPresentationGeometryV01 presentation, bool interactive)
    {
        if(game==null||vanilla==null) return;
        // A new game instance resets the tab, every per-tab selection and entry list, the refresh
        // time and the cached map, so stale indexes are never used.
        if(!ReferenceEquals(enhancedHudGame,game))
        {
            enhancedHudGame=game; enhancedHudTab=0;
            Array.Clear(enhancedHudSelection,0,enhancedHudSelection.Length);
            for(int i=0;i<enhancedHudEntries.Length;i++)
                enhancedHudEntries[i]=Array.Empty<ArenaEnhancedHudEntryV01>();
            enhancedHudRefreshAt=0f; enhancedHudMap=null;
        }
        // The quick menu is refreshed before input so selections index current entries, and again
        // after input so any change is reflected when drawn.
        RefreshEnhancedQuickMenu();
        bool quickMenuInputEnabled=EnhancedQuickMenuInputEnabled();
        Event evt=Event.current;
        if(quickMenuInputEnabled&&evt.type==EventType.KeyDown&&EnhancedQuickMenuKey(evt.keyCode))
        {
            KeyCode key=evt.keyCode; evt.Use();
            if(key==KeyCode.LeftArrow||key==KeyCode.RightArrow)
                enhancedHudTab=(enhancedHudTab+(key==KeyCode.LeftArrow?2:1))%3;
            else if(key==KeyCode.UpArrow||key==KeyCode.DownArrow)
                MoveEnhancedQuickSelection(key==KeyCode.UpArrow?-1:1);
            else if(Input.GetKeyDown(key)&&enhancedHudConfirmFrame!=Time.frameCount)
            { enhancedHudConfirmFrame=Time.frameCount; ActivateEnhancedQuickSelection(); }
        }
        // The virtual press is consumed last, and only when the pointer lies over an enhanced-HUD
        // action.
        bool virtualPress=quickMenuInputEnabled&&interactive&&vanilla.VirtualPointerActive
            &&vanilla.TryVirtualPointerClientPosition(presentation,out Vector2 virtualClientPosition)
            &&ArenaClassicGameStartRendererV01.EnhancedHudActionAt(presentation,virtualClientPosition)
                !=ArenaEnhancedHudActionV01.None&&vanilla.TryConsumeVirtualPrimaryPress();
        if(quickMenuInputEnabled&&interactive&&((evt.type==EventType.MouseDown&&evt.button==0)||virtualPress))
        {
            Vector2 point=virtualPress&&vanilla.TryVirtualPointerClientPosition(presentation,out Vector2 virtualPoint)
                ?virtualPoint:evt.mousePosition;
            ArenaEnhancedHudActionV01 action=ArenaClassicGameStartRendererV01
                .EnhancedHudActionAt(presentation,point);
            if(action!=ArenaEnhancedHudActionV01.None
               &&(virtualPress||classicInput.TryConsumePointerDown()))
            {
                if(!virtualPress) evt.Use();
                if(action==ArenaEnhancedHudActionV01.Equipment)
                    TogglePanel(enhancedHudTab==1?"SPELLBOOK":"INVENTORY");
                else if(action==ArenaEnhancedHudActionV01.Automap) TogglePanel("AUTOMAP");
                else if(action==ArenaEnhancedHudActionV01.ItemsTab) enhancedHudTab=0;
                else if(action==ArenaEnhancedHudActionV01.MagicTab) enhancedHudTab=1;
                else if(action==ArenaEnhancedHudActionV01.FavoritesTab) enhancedHudTab=2;
                else if(action==ArenaEnhancedHudActionV01.PreviousSpells) MoveEnhancedQuickSelection(-3);
                else if(action==ArenaEnhancedHudActionV01.NextSpells) MoveEnhancedQuickSelection(3);
                else if(action==ArenaEnhancedHudActionV01.Favorite)
                {
                    ArenaEnhancedHudEntryV01 selectedEntry=SelectedEnhancedQuickEntry();
                    if(selectedEntry!=null) ToggleQuickFavorite(selectedEntry.ItemInstanceId,selectedEntry.SpellId);
                }
                else
                {
                    // Entries form rows of three. Slot actions are offset by 10 within the current
                    // row. Example: selection 7 is row 2, and action value 11 gives 2*3+11-10 = 7.
                    int row=enhancedHudSelection[enhancedHudTab]/3;
                    int selected=row*3+(int)action-10;
                    // The unsigned compare rejects both negative slots and slots past the entry
                    // count.
                    if((uint)selected<(uint)enhancedHudEntries[enhancedHudTab].Count)
                    { enhancedHudSelection[enhancedHudTab]=selected; ActivateEnhancedQuickSelection(); }
                }
            }
        }
        RefreshEnhancedQuickMenu();
        if(ArenaClassicLogicalCanvasV01.IsRenderEvent) RefreshEnhancedHudMap(presentation);
        // Without a map source, one unit per cell is assumed. The divisor is held at 1 or more
        // when scaling the player position.
        double unitsPerCell=enhancedHudMapSource?.CoordinateSystem.ArenaUnitsPerCell??1d;
        vanilla.PresentEnhancedHud(presentation,enhancedHudEntries[enhancedHudTab],enhancedHudTab,
            enhancedHudSelection[enhancedHudTab],enhancedHudMap,
            game.Automap.PlayerLocation.X/Math.Max(1f,(float)unitsPerCell),
            game.Automap.PlayerLocation.Y/Math.Max(1f,(float)unitsPerCell),
            game.Automap.PlayerFacing,
            interactive&&activePanel.Length==0&&!ModernInteractionCursorActive);
    }
    /// <summary>
    /// The selection is clamped to the current tab's entries. An empty list pins it to 0.
    /// </summary>
    private void MoveEnhancedQuickSelection(int delta)
    {
        enhancedHudSelection[enhancedHudTab]=Math.Clamp(
            enhancedHudSelection[enhancedHudTab]+delta,0,
            Math.Max(0,enhancedHudEntries[enhancedHudTab].Count-1));
    }
    private ArenaEnhancedHudEntryV01 SelectedEnhancedQuickEntry()
    {
        IReadOnlyList<ArenaEnhancedHudEntryV01> entries=enhancedHudEntries[enhancedHudTab];
        int selected=enhancedHudSelection[enhancedHudTab];
        // Returns null when the stored selection is outside the current entry list.
        return (uint)selected<(uint)entries.Count?entries[selected]:null;
    }
    private void ActivateEnhancedQuickSelection()
    {
        if(game==null||PlayableController==null) return;
        ArenaEnhancedHudEntryV01 entry=SelectedEnhancedQuickEntry(); if(entry==null) return;
        // A spell entry is readied only if its id is among the character's known spells. An
        // unknown spell id does nothing, since the item branch requires a null spell id.
        if(entry.SpellId is byte spellId
           &&ArenaSpellmakerRuntimeV01.KnownSpells(registry,game.Rpg).Any(
               spell=>spell.OriginalId==spellId))
            ReadySelectedSpell(spellId,true);
        else if(entry.SpellId==null)
        {
            // Items are matched by instance id in the controller's inventory. An item that is no
            // longer held is ignored.
            ArenaItemInstanceV01 item=PlayableController.CanonicalInventory.FirstOrDefault(
                value=>value.ItemInstanceId==entry.ItemInstanceId);
            if(item!=null) UseOrEquipCanonicalItem(item,false);
        }
        // Zeroing the refresh time lets the next RefreshEnhancedQuickMenu call rebuild the entries
        // after the use or equip.
        enhancedHudRefreshAt=0f;
    }
}
}
