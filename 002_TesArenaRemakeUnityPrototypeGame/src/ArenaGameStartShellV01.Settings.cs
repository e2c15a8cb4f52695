using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;
// not built: an alias of a type the other file series used; no file declares it and nothing here uses it
#if ARENA_REBUILT_DUPLICATE_COPY
using StartMode=TesArenaRemake.Foundation.GameStart.ArenaLauncherStartModeV01;
#endif
// not built: an alias of a type the other file series used; no file declares it and nothing here uses it
#if ARENA_REBUILT_DUPLICATE_COPY
using Language=TesArenaRemake.Foundation.GameStart.ArenaGameLanguageV01;
#endif
using InputIntent=TesArenaRemake.Foundation.GameStart.ArenaInputIntentV01;
using ControlProfile=TesArenaRemake.Foundation.GameStart.ArenaControlProfileV01;
// not built: an alias of a type the other file series used; no file declares it and nothing here uses it
#if ARENA_REBUILT_DUPLICATE_COPY
using InputSource=TesArenaRemake.Foundation.GameStart.ArenaInputSourceV01;
#endif
using InputSlot=TesArenaRemake.Foundation.GameStart.ArenaInputBindingSlotV01;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01
{
    // built copy: these fields are declared in ArenaGameStartShellV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
    private ArenaLauncherInstallValidationV01 launcherInstallValidation;
    private ArenaClassicGameStartRendererV01 vanilla;
#endif

    void HandleLauncherOriginalGameInput()
    {
        if (vanilla.Click(LauncherOriginalPathFieldRectangle, classicInput))
        {
            launcherPathEditing = true;
            Status = "ENTER ORIGINAL ARENA PATH";
            return;
        }
        if (vanilla.Click(LauncherOriginalAutoDetectRectangle, classicInput))
        {
            launcherPathEditing = false;
            AutoDetectLauncherInstall();
            return;
        }
        if (vanilla.Click(LauncherOriginalBrowseRectangle, classicInput))
        {
            launcherPathEditing = false;
            if (ArenaNativeFolderPickerV01.TryPick("Select The Elder Scrolls Arena folder",
                    out string selected))
            {
                launcherOriginalArenaPath = selected;
                // The old result is cleared before the picked folder is validated.
                InvalidateLauncherInstallValidation();
                ValidateLauncherInstall();
            }
            else
            {
                // Reached when the picker returns nothing, which steers the user to typing or
                // pasting.
                Status = "PASTE THE ORIGINAL ARENA PATH INTO THE FIELD";
            }
            return;
        }
        if (vanilla.Click(LauncherOriginalValidateRectangle, classicInput))
        {
            launcherPathEditing = false;
            ValidateLauncherInstall();
            return;
        }
        if (vanilla.Click(LauncherBackRectangle, classicInput))
        {
            launcherPathEditing = false;
            OpenLauncherPage(LauncherRootPage);
        }
    }
    void HandleLauncherDisplayInput()
    {
        // Twelve resolutions per page. Page 2 starts at entry 24, and the last page may have fewer
        // rows than twelve.
        int firstResolutionRow=launcherResolutionPage*12;
        for (int row=0;row<12&&firstResolutionRow+row<ArenaLauncherResolutionRegistryV01.Resolutions.Count;row++)
            if (vanilla.Click(LauncherResolutionRectangle(row), classicInput))
            {
                ArenaLauncherResolutionV01 selected=ArenaLauncherResolutionRegistryV01.Resolutions[
                    firstResolutionRow+row];
                settings.Width=selected.Width; settings.Height=selected.Height;
                ApplyLauncherDisplaySettings(); ApplyAudioSettingsToRuntime(); PersistLauncherSettings(); return;
            }
        // The previous and next page buttons only respond when such a page exists.
        if (launcherResolutionPage>0 && vanilla.Click(new RectInt(14,125,42,16), classicInput))
                { launcherResolutionPage--; return; }
        if (launcherResolutionPage+1<LauncherResolutionPageCount() &&
            vanilla.Click(new RectInt(264,125,42,16), classicInput))
                { launcherResolutionPage++; return; }
        ArenaLauncherDisplayModeV01[] modes={ArenaLauncherDisplayModeV01.Windowed,
            ArenaLauncherDisplayModeV01.Borderless,ArenaLauncherDisplayModeV01.Exclusive};
        for(int i=0;i<modes.Length;i++)
            if(vanilla.Click(new RectInt(13+i*101,145,92,16),classicInput))
            { launcherDisplayMode=modes[i]; ApplyLauncherDisplaySettings(); PersistLauncherSettings(); return; }
        if(vanilla.Click(new RectInt(13,165,92,17),classicInput))
            { launcherVSync=!launcherVSync; ApplyLauncherDisplaySettings(); PersistLauncherSettings(); return; }
        if(vanilla.Click(new RectInt(112,165,92,17),classicInput))
        {
            // IndexOf gives -1 when the saved limit is not in the list, so the step lands on entry
            // 0. With 4 limits and the current one at index 3, (3+1)%4=0 wraps back to the first.
            int current=ArenaLauncherResolutionRegistryV01.FrameRateLimits.ToList().IndexOf(launcherFrameRateLimit);
            launcherFrameRateLimit=ArenaLauncherResolutionRegistryV01.FrameRateLimits[
                (current+1)%ArenaLauncherResolutionRegistryV01.FrameRateLimits.Count];
            ApplyLauncherDisplaySettings(); PersistLauncherSettings(); return;
        }
        if(vanilla.Click(LauncherBackRectangle,classicInput)) OpenLauncherPage(LauncherRootPage);
    }
    void HandleLauncherControlsInput()
    {
        // While a binding conflict prompt is open, it owns the page. The method returns even when
        // no prompt button was hit, so nothing behind the prompt reacts.
        if(pendingConflictIntent is not null)
        {
            if(vanilla.Click(new RectInt(35,139,70,18),classicInput))
                ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.ClearExisting);
            else if(vanilla.Click(new RectInt(125,139,70,18),classicInput))
                ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.KeepExisting);
            else if(vanilla.Click(new RectInt(215,139,70,18),classicInput))
                ClearPendingBindingConflict();
            return;
        }
        ControlProfile[] profiles={ControlProfile.Keyboard,ControlProfile.Mouse,ControlProfile.Controller};
        for(int i=0;i<profiles.Length;i++)if(vanilla.Click(new RectInt(13+i*101,34,92,15),classicInput))
        {
            // The controller profile has no Mouse slot (see the slot list below), so a selected
            // Mouse slot is moved to Primary before switching.
            if(profiles[i]==ControlProfile.Controller &&
               launcherBindingSlot==InputSlot.Mouse) launcherBindingSlot=InputSlot.Primary;
            settings.ControlProfile=profiles[i];
            launcherBindingScrollOffset=0;
            rebindingIntent=null;
            ClearPendingBindingConflict();
            PersistLauncherSettings();
            return;
        }
        if(vanilla.Click(new RectInt(13,53,35,14),classicInput)){ChangeLauncherSensitivity(-.1f);return;}
        if(vanilla.Click(new RectInt(272,53,35,14),classicInput)){ChangeLauncherSensitivity(.1f);return;}
        if(vanilla.Click(new RectInt(13,70,140,14),classicInput)){settings.InvertMouseY=!settings.InvertMouseY;PersistLauncherSettings();return;}
        if(vanilla.Click(new RectInt(167,70,140,14),classicInput)){settings.InvertMovementSpeedWheel=!settings.InvertMovementSpeedWheel;PersistLauncherSettings();return;}
        bool controller=settings.ControlProfile==ControlProfile.Controller;
        InputSlot[] slots=controller
            ? new[]{InputSlot.Primary,InputSlot.Secondary}
            : new[]{InputSlot.Primary,InputSlot.Secondary,InputSlot.Mouse};
        // Controller shows two slot buttons 140 wide at x=13 and 167. The other profiles show
        // three buttons 92 wide at x=13, 114 and 215.
        int width=controller?140:92;
        int spacing=controller?154:101;
        for(int i=0;i<slots.Length;i++)
            if(vanilla.Click(new RectInt(13+i*spacing,87,width,13),classicInput))
            {
                launcherBindingSlot=slots[i];
                rebindingIntent=null;
                return;
            }
        InputIntent[] actions=RebindableActions(settings.ControlProfile);
        // Clamped before hit-testing because the action count depends on the profile, and six rows
        // are visible at once.
        launcherBindingScrollOffset=ArenaLauncherControlsScrollRuntimeV01.ClampOffset(
            launcherBindingScrollOffset,actions.Length,6);
        int first=launcherBindingScrollOffset;
        for(int row=0;row<6&&first+row<actions.Length;row++)
            if(vanilla.Click(LauncherBindingRectangle(row),classicInput))
            {
                // Status is built after BeginRebinding so it reads the intent and slot as they
                // stand after that call.
                BeginRebinding(actions[first+row],launcherBindingSlot);
                Status=$"PRESS INPUT FOR {rebindingIntent} {rebindingSlot}";
                return;
            }
        if(launcherBindingScrollOffset>0 &&
           vanilla.Click(LauncherControlsPreviousRectangle,classicInput))
            {PageLauncherBindings(-1);return;}
        if(launcherBindingScrollOffset<
           ArenaLauncherControlsScrollRuntimeV01.MaximumOffset(actions.Length,6) &&
           vanilla.Click(LauncherControlsNextRectangle,classicInput))
            {PageLauncherBindings(1);return;}
        if(vanilla.Click(LauncherControlsResetRectangle,classicInput))
        {
            // Only the current profile's bindings are reset.
            settings.Rebindings.Reset(settings.ControlProfile);
            rebindingIntent=null;
            ClearPendingBindingConflict();
            SavePersistentControlSettings();
            return;
        }
        if(vanilla.Click(LauncherBackRectangle,classicInput)) {rebindingIntent=null;ClearPendingBindingConflict();OpenLauncherPage(LauncherRootPage);}
    }
    void HandleLauncherAudioInput()
    {
        if(HandleLauncherValueControl(28,()=>settings.MasterVolume,v=>settings.MasterVolume=v)) return;
        if(HandleLauncherValueControl(53,()=>settings.MusicVolume,v=>settings.MusicVolume=v)) return;
        if(HandleLauncherValueControl(78,()=>settings.EffectsVolume,v=>settings.EffectsVolume=v)) return;
        if(HandleLauncherValueControl(103,()=>settings.FootstepsVolume,v=>settings.FootstepsVolume=v)) return;
        if(vanilla.Click(new RectInt(38,132,244,18),classicInput))
        {
            var outputs=ArenaMidiOutputRuntimeV01.EnumerateDevices();
            if(settings.MusicOutputMode==ArenaMusicOutputModeV01.BuiltInSynthesis && outputs.Count>0)
            {
                settings.MusicOutputMode=ArenaMusicOutputModeV01.ExternalMidi;
                settings.MidiOutputDeviceId=outputs[0].DeviceId;
            }
            else if(settings.MusicOutputMode==ArenaMusicOutputModeV01.ExternalMidi && outputs.Count>0)
            {
                // FindIndex gives -1 when the saved device is no longer listed, which falls back
                // to built-in synthesis. The cycle runs built-in, then each device in order, then
                // built-in again.
                int current=outputs.ToList().FindIndex(value=>value.DeviceId==settings.MidiOutputDeviceId);
                if(current>=0 && current+1<outputs.Count)settings.MidiOutputDeviceId=outputs[current+1].DeviceId;
                else {settings.MusicOutputMode=ArenaMusicOutputModeV01.BuiltInSynthesis;settings.MidiOutputDeviceId="";}
            }
            else settings.MusicOutputMode=ArenaMusicOutputModeV01.BuiltInSynthesis;
            ApplyAudioSettingsToRuntime();
            return;
        }
        if(vanilla.Click(LauncherBackRectangle,classicInput)) OpenLauncherPage(LauncherRootPage);
    }
    bool HandleLauncherValueControl(int y,Func<float> getter,Action<float> setter)
    {
        // The left button steps down 0.05 and the right steps up. The result is clamped to 0..1,
        // so 0.97 plus one step gives 1.0.
        float delta=vanilla.Click(new RectInt(28,y,45,20),classicInput)
            ? -.05f : vanilla.Click(new RectInt(247,y,45,20),classicInput)? .05f:0f;
        if(delta==0)return false;
        setter(Mathf.Clamp01(getter()+delta));
        ApplyAudioSettingsToRuntime();
        PersistLauncherSettings();
        return true;
    }
    void HandleLauncherGameplayInput()
    {
        // In the original options view, each hit falls through to the single save below. A miss
        // returns without saving, and Back leaves before saving.
        if(launcherOriginalOptionsView)
        {
            if(vanilla.Click(new RectInt(28,35,264,18),classicInput)) settings.ShowFrameRate=!settings.ShowFrameRate;
            else if(vanilla.Click(new RectInt(28,57,264,18),classicInput)) settings.ShowCurrentPosition=!settings.ShowCurrentPosition;
            else if(vanilla.Click(new RectInt(28,79,264,18),classicInput)) CycleDamageNotificationMode();
            else if(vanilla.Click(new RectInt(28,101,264,18),classicInput)) settings.PixelationEnabled=!settings.PixelationEnabled;
            else if(vanilla.Click(new RectInt(28,123,264,18),classicInput)) settings.CompassVisible=!settings.CompassVisible;
            else if(vanilla.Click(new RectInt(28,145,125,17),classicInput)) launcherOriginalOptionsView=false;
            else if(vanilla.Click(LauncherBackRectangle,classicInput)){OpenLauncherPage(LauncherRootPage);return;}
            else return;
            PersistLauncherSettings();return;
        }
        // The Original HUD button only responds when the profile is not Mouse. The scale buttons
        // only act while the HUD is Original, and each step is 0.05 within 0.75..2.5.
        if(settings.ControlProfile!=ControlProfile.Mouse &&
           vanilla.Click(new RectInt(28,52,82,20),classicInput)) settings.HudProfile=ArenaHudProfileV01.Original;
        else if(vanilla.Click(new RectInt(119,52,82,20),classicInput)) settings.HudProfile=ArenaHudProfileV01.Modern;
        else if(vanilla.Click(new RectInt(210,52,82,20),classicInput)) settings.HudProfile=ArenaHudProfileV01.Both;
        else if(vanilla.Click(new RectInt(28,78,264,18),classicInput)) settings.SkipIntro=!settings.SkipIntro;
        else if(settings.HudProfile==ArenaHudProfileV01.Original &&
                vanilla.Click(new RectInt(28,100,45,18),classicInput)) settings.UiScale=Mathf.Clamp(settings.UiScale-.05f,.75f,2.5f);
        else if(settings.HudProfile==ArenaHudProfileV01.Original &&
                vanilla.Click(new RectInt(247,100,45,18),classicInput)) settings.UiScale=Mathf.Clamp(settings.UiScale+.05f,.75f,2.5f);
        else if(settings.HudProfile==ArenaHudProfileV01.Original &&
                vanilla.Click(new RectInt(28,122,45,18),classicInput)) settings.ModernTextScale=Mathf.Clamp(settings.ModernTextScale-.05f,.75f,2.5f);
        else if(settings.HudProfile==ArenaHudProfileV01.Original &&
                vanilla.Click(new RectInt(247,122,45,18),classicInput)) settings.ModernTextScale=Mathf.Clamp(settings.ModernTextScale+.05f,.75f,2.5f);
        else if(vanilla.Click(new RectInt(28,144,45,18),classicInput))
        {settings.DefaultMovementSpeedTier=Math.Max(1,settings.DefaultMovementSpeedTier-1);settings.SelectedMovementSpeedTier=settings.DefaultMovementSpeedTier;}
        else if(vanilla.Click(new RectInt(247,144,45,18),classicInput))
        {settings.DefaultMovementSpeedTier=Math.Min(8,settings.DefaultMovementSpeedTier+1);settings.SelectedMovementSpeedTier=settings.DefaultMovementSpeedTier;}
        else if(vanilla.Click(new RectInt(112,165,92,17),classicInput)) launcherOriginalOptionsView=true;
        else if(vanilla.Click(LauncherBackRectangle,classicInput)){OpenLauncherPage(LauncherRootPage);return;}
        else return;
        PersistLauncherSettings();
    }
    /// <summary>
    /// One step is 0.1 within 0.1..5, applied to the controller or mouse value depending on the
    /// active profile.
    /// </summary>
    void ChangeLauncherSensitivity(float delta){if(settings.ControlProfile==ControlProfile.Controller)settings.ControllerSensitivity=Mathf.Clamp(settings.ControllerSensitivity+delta,.1f,5f);else settings.MouseSensitivity=Mathf.Clamp(settings.MouseSensitivity+delta,.1f,5f);SavePersistentControlSettings();}
    /// <summary>
    /// Back returns to the in-game settings home when the menu was opened in game, otherwise to the
    /// launcher home.
    /// </summary>
    ArenaLauncherPageV01 LauncherRootPage => inGameSettingsOpen ? ArenaLauncherPageV01.SettingsHome : ArenaLauncherPageV01.Home;
    void OpenLauncherPage(ArenaLauncherPageV01 page)
    {
        // Any page switch drops path editing, a pending rebind and a conflict prompt, so none of
        // them carry over to another page.
        launcherPage=page;
        launcherOriginalOptionsView=false;
        launcherPathEditing=false;
        rebindingIntent=null;
        ClearPendingBindingConflict();
        if(page==ArenaLauncherPageV01.Controls)
        {
            InputIntent[] actions=RebindableActions(settings.ControlProfile);
            launcherBindingScrollOffset=ArenaLauncherControlsScrollRuntimeV01.ClampOffset(
                launcherBindingScrollOffset,actions.Length,6);
        }
        // The input state is re-entered with whether the left button is held at the moment the
        // page switches.
        classicInput.EnterState(UnityEngine.Input.GetMouseButton(0));
        // Home reports readiness or the install problem. Other pages show their own name.
        Status=page==ArenaLauncherPageV01.Home ? (LauncherCanPlay ? "LAUNCHER READY" : LauncherInstallStatusText()) : page.ToString().ToUpperInvariant();
    }
    void HandleLauncherPathKeyboard()
    {
        // Only KeyDown events while editing. Each handled key calls Use() so other IMGUI code does
        // not also act on it.
        if(!launcherPathEditing || Event.current.type!=EventType.KeyDown)return;
        Event keyboardEvent=Event.current;
        // Control on Windows and Linux, Command on macOS.
        bool command=keyboardEvent.control||keyboardEvent.command;
        if(keyboardEvent.keyCode==KeyCode.Escape){launcherPathEditing=false;keyboardEvent.Use();return;}
        if(keyboardEvent.keyCode==KeyCode.Return||keyboardEvent.keyCode==KeyCode.KeypadEnter)
        {launcherPathEditing=false;ValidateLauncherInstall();keyboardEvent.Use();return;}
        if(command&&keyboardEvent.keyCode==KeyCode.V)
        {
            string paste=GUIUtility.systemCopyBuffer??"";
            // A paste that would push the path past 1024 characters is dropped whole, not
            // truncated. The key event is still consumed.
            if(launcherOriginalArenaPath.Length+paste.Length<=1024)
            {
                launcherOriginalArenaPath+=paste;
                InvalidateLauncherInstallValidation();
            }
            keyboardEvent.Use();return;
        }
        // Ctrl/Cmd+A clears the whole path here rather than selecting it.
        if(command&&keyboardEvent.keyCode==KeyCode.A)
        {
            launcherOriginalArenaPath="";
            InvalidateLauncherInstallValidation();
            keyboardEvent.Use();return;
        }
        if(keyboardEvent.keyCode==KeyCode.Backspace)
        {
            if(launcherOriginalArenaPath.Length>0)
            {
                launcherOriginalArenaPath=launcherOriginalArenaPath[..^1];
                InvalidateLauncherInstallValidation();
            }
            keyboardEvent.Use();return;
        }
        // Keys with no printable character, such as arrows, arrive with a control character and
        // are left unconsumed. The <1024 check keeps the path at most 1024 long.
        if(!char.IsControl(keyboardEvent.character) && launcherOriginalArenaPath.Length<1024)
        {
            launcherOriginalArenaPath+=keyboardEvent.character;
            InvalidateLauncherInstallValidation();
            keyboardEvent.Use();
        }
    }
    void InvalidateLauncherInstallValidation()
    {
        // With the hydrated store active, every edit is validated at once. Otherwise the old
        // result is dropped, so a stale validation never stands for the changed path.
        if(ArenaRuntimeContentRootV01.HydratedStoreActive)
        {
            launcherInstallValidation=ArenaPublicLauncherContentAuthorityV01.Validate(
                launcherOriginalArenaPath);
            Status=LauncherInstallStatusText();
            return;
        }
        launcherInstallValidation=null;
        Status="ORIGINAL ARENA PATH REQUIRES VALIDATION";
    }
    void AutoDetectLauncherInstall()
    {
        Status="SEARCHING FOR ORIGINAL ARENA...";
        // With the hydrated store active, nothing is scanned and only the current path is
        // validated.
        launcherInstallValidation=ArenaRuntimeContentRootV01.HydratedStoreActive
            ? ArenaPublicLauncherContentAuthorityV01.Validate(launcherOriginalArenaPath)
            : ArenaLauncherInstallRuntimeV01.AutoDetect(LauncherAutoDetectionCandidates());
        // The path is overwritten and saved only for a playable install that is not the verified
        // hydrated store, so the store's own location never replaces the saved original path.
        if(launcherInstallValidation.CanPlay &&
           !ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation))
        {
            launcherOriginalArenaPath=launcherInstallValidation.ResolvedPath;
            PersistLauncherSettings();
        }
        Status=LauncherInstallStatusText();
    }
    IReadOnlyList<string> LauncherAutoDetectionCandidates()
    {
        var candidates=new List<string>();
        var steamRoots=new List<string>();
        // Keys compare without case, so two paths differing only in case count once and the first
        // added is kept. The list keeps the order of the calls below, starting with the path
        // already in the field.
        HashSet<string> candidateKeys=new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> steamRootKeys=new(StringComparer.OrdinalIgnoreCase);
        AddCandidate(launcherOriginalArenaPath);
        AddCandidate(Environment.GetEnvironmentVariable("TES_ARENA_PATH"));
        AddCandidate(Environment.GetEnvironmentVariable("ARENA_PATH"));
        AddCandidate(Directory.GetCurrentDirectory());
        // The folder above the player's data folder, which is where the game's own build sits.
        AddCandidate(Path.GetDirectoryName(Application.dataPath));
        AddEnvironmentCandidate(Environment.SpecialFolder.ProgramFilesX86);
        AddEnvironmentCandidate(Environment.SpecialFolder.ProgramFiles);
        AddSteamRoot(Environment.GetEnvironmentVariable("STEAM_PATH"));
        AddSteamRoot(Environment.GetEnvironmentVariable("STEAM_INSTALL_PATH"));
        string home=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if(!string.IsNullOrWhiteSpace(home))
        {
            AddSteamRoot(Path.Combine(home,"Library","Application Support","Steam"));
            AddCandidate(Path.Combine(home,"Games","The Elder Scrolls Arena"));
            AddCandidate(Path.Combine(home,"Games","Arena"));
            AddCandidate(Path.Combine(home,"Applications","The Elder Scrolls Arena"));
            AddCandidate(Path.Combine(home,"Applications","Arena"));
        }
        AddCandidate("/Applications/The Elder Scrolls Arena");
        AddCandidate("/Applications/Arena");
        try
        {
            // /Volumes holds macOS mounts. Only IO and access errors are swallowed, so detection
            // continues with drives.
            if(Directory.Exists("/Volumes"))
                foreach(string volume in Directory.GetDirectories("/Volumes"))
                {
                    AddSteamRoot(Path.Combine(volume,"SteamLibrary"));
                    AddCandidate(Path.Combine(volume,"Games","The Elder Scrolls Arena"));
                    AddCandidate(Path.Combine(volume,"Games","Arena"));
                    AddCandidate(Path.Combine(volume,"Arena"));
                }
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning("ARENA_AUTO_DETECT_MAC_VOLUMES_SKIPPED:"+exception.GetType().Name);
        }
        try
        {
            // Only ready fixed drives are searched, so removable and network drives are skipped.
            foreach(var drive in DriveInfo.GetDrives())
                if(drive.IsReady && drive.DriveType==DriveType.Fixed)
                {
                    string root=drive.RootDirectory.FullName;
                    AddSteamRoot(Path.Combine(root,"Steam"));
                    AddSteamRoot(Path.Combine(root,"SteamLibrary"));
                    AddSteamRoot(Path.Combine(root,"Games","Steam"));
                    AddSteamRoot(Path.Combine(root,"Program Files","Steam"));
                    AddSteamRoot(Path.Combine(root,"Program Files (x86)","Steam"));
                    AddCandidate(Path.Combine(
                        root,"GOG Games","The Elder Scrolls Arena"));
                    AddCandidate(Path.Combine(
                        root,"GOG Games","Arena"));
                    AddCandidate(Path.Combine(
                        root,"Games","The Elder Scrolls Arena"));
                    AddCandidate(Path.Combine(root,"Games","Arena"));
                }
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning("ARENA_AUTO_DETECT_DRIVE_ENUMERATION_SKIPPED:"+
                exception.GetType().Name);
        }
        // Index loop on purpose: the body appends library folders from each manifest to steamRoots
        // while iterating, which would break a foreach. New roots are scanned in later passes, and
        // steamRootKeys drops repeats so the loop ends.
        for(int index=0;index<steamRoots.Count;index++)
        {
            string steamRoot=steamRoots[index];
            AddSteamGameRoots(steamRoot);
            foreach(string library in SteamLibraryFolders(steamRoot))
            {
                AddSteamRoot(library);
                AddSteamGameRoots(library);
            }
        }
        return candidates;

        // Candidates inside the tool folder under Program Files, plus a Steam root there.
        void AddEnvironmentCandidate(Environment.SpecialFolder folder)
        {
            string root=Environment.GetFolderPath(folder);
            if(string.IsNullOrWhiteSpace(root))return;
            AddCandidate(Path.Combine(root,ArenaToolRootRuntimeV01.ToolDirectoryName,
                ArenaToolArtifactContractV01.ArenaToolDirectory));
            AddCandidate(Path.Combine(root,ArenaToolRootRuntimeV01.ToolDirectoryName,
                ArenaToolArtifactContractV01.PairedGameInstallationsDirectory,
                "The Elder Scrolls Arena"));
            AddSteamRoot(Path.Combine(root,"Steam"));
        }

        void AddCandidate(string? value)
        {
            if(string.IsNullOrWhiteSpace(value))return;
            // Surrounding whitespace and quotes are stripped, then relative paths are resolved
            // against the current directory before deduplication.
            string path=Path.GetFullPath(value.Trim().Trim('"'));
            if(candidateKeys.Add(path))candidates.Add(path);
        }
        void AddSteamGameRoots(string value)
        {
            AddCandidate(Path.Combine(value,"steamapps","common","The Elder Scrolls Arena"));
            AddCandidate(Path.Combine(value,"steamapps","common","Arena"));
        }
        void AddSteamRoot(string? value)
        {
            if(string.IsNullOrWhiteSpace(value))return;
            string path=Path.GetFullPath(value.Trim().Trim('"'));
            if(steamRootKeys.Add(path))steamRoots.Add(path);
        }
    }
    /// <summary>
    /// Reads extra Steam library folders listed in a root's libraryfolders.vdf.
    /// </summary>
    static IReadOnlyList<string> SteamLibraryFolders(string steamRoot)
    {
        List<string> libraries=new();
        // A missing manifest yields an empty list.
        string valveDataFile=Path.Combine(steamRoot,"steamapps","libraryfolders.vdf");
        try
        {
            if(!File.Exists(valveDataFile))return libraries;
            foreach(string line in File.ReadLines(valveDataFile))
            {
                // Line-based scan of the Steam library manifest. key+6 skips the six characters of
                // the quoted path key, and secondQuote<=firstQuote+1 rejects an empty value. For
                // example, "path"  "D:\\SteamLibrary" yields D:\SteamLibrary once the doubled
                // backslashes are collapsed.
                int key=line.IndexOf("\"path\"",StringComparison.OrdinalIgnoreCase);
                if(key<0)continue;
                int firstQuote=line.IndexOf('"',key+6);
                if(firstQuote<0)continue;
                int secondQuote=line.IndexOf('"',firstQuote+1);
                if(secondQuote<=firstQuote+1)continue;
                string value=line[(firstQuote+1)..secondQuote]
                    .Replace(@"\\",@"\",StringComparison.Ordinal);
                if(value.Length>0)libraries.Add(value);
            }
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
        {
            // A noncanonical or inaccessible manifest is only one detection source.
            Debug.LogWarning("ARENA_AUTO_DETECT_STEAM_LIBRARY_SKIPPED:"+exception.GetType().Name);
        }
        return libraries;
    }

    void ValidateLauncherInstall()
    {
        // Always validates through the public authority, whatever the store mode.
        launcherInstallValidation=ArenaPublicLauncherContentAuthorityV01.Validate(launcherOriginalArenaPath);
        if(launcherInstallValidation.CanPlay &&
           !ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation))
        {
            launcherOriginalArenaPath=launcherInstallValidation.ResolvedPath;
            PersistLauncherSettings();
        }
        Status=LauncherInstallStatusText();
    }
}
