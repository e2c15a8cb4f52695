/*
 * Component that describes a HUD button by an action string plus optional scene and value targets,
 * and carries out that action in Activate. Activate first checks the filter, detail, status, menu,
 * focus, combat and map actions, then scene loads, then page navigation. Each receiver is found in
 * the scene at call time, so a missing receiver turns the click into a no-op. Combat commands go
 * by SendMessage to a root object found by name. Map commands go to the first
 * NormalizedMapUnityGenerator.
 */
using System;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TesArenaRemake.UnityPrototype.DevRoom;

[DisallowMultipleComponent]
public sealed class DevRoomUiNavigationButton : MonoBehaviour
{
    public string ButtonId = string.Empty;
    public string Action = string.Empty;
    public string TargetScene = string.Empty;
    public string TargetValue = string.Empty;

    /// <summary>
    /// Whitespace-only TargetScene counts as absent, so such a button loads nothing.
    /// </summary>
    public bool HasResolvableSceneTarget => (string.Equals(Action, "OPEN_SCENE", StringComparison.Ordinal) || string.Equals(Action, "RETURN_INDEX", StringComparison.Ordinal)) && !string.IsNullOrWhiteSpace(TargetScene);

    /// <summary>
    /// Lists 20 actions. Activate does not consult this property; an unlisted action reaches the
    /// page branch, matches none of its cases and does nothing.
    /// </summary>
    public bool HasSupportedAction =>
        string.Equals(Action, "OPEN_SCENE", StringComparison.Ordinal) ||
        string.Equals(Action, "RETURN_INDEX", StringComparison.Ordinal) ||
        string.Equals(Action, "PREVIOUS_PAGE", StringComparison.Ordinal) ||
        string.Equals(Action, "NEXT_PAGE", StringComparison.Ordinal) ||
        string.Equals(Action, "FIRST_PAGE", StringComparison.Ordinal) ||
        string.Equals(Action, "LAST_PAGE", StringComparison.Ordinal) ||
        string.Equals(Action, "SET_DIAGNOSTIC_FILTER", StringComparison.Ordinal) ||
        string.Equals(Action, "TOGGLE_RECORD_DETAIL", StringComparison.Ordinal) ||
        string.Equals(Action, "TOGGLE_STATUS", StringComparison.Ordinal) ||
        string.Equals(Action, "TOGGLE_MENU", StringComparison.Ordinal) ||
        string.Equals(Action, "RETURN_FOCUS", StringComparison.Ordinal) ||
        string.Equals(Action, "COMBAT_ATTACK_REQUEST", StringComparison.Ordinal) ||
        string.Equals(Action, "COMBAT_STEP_EVENT", StringComparison.Ordinal) ||
        string.Equals(Action, "COMBAT_RUN_ONE_ATTACK", StringComparison.Ordinal) ||
        string.Equals(Action, "COMBAT_RUN_TO_DEATH", StringComparison.Ordinal) ||
        string.Equals(Action, "COMBAT_RESET", StringComparison.Ordinal) ||
        string.Equals(Action, "COMBAT_REPLAY", StringComparison.Ordinal) ||
        string.Equals(Action, "MAP_TOGGLE_TOPOLOGY", StringComparison.Ordinal) ||
        string.Equals(Action, "MAP_TOGGLE_COLLISION", StringComparison.Ordinal) ||
        string.Equals(Action, "MAP_RESET", StringComparison.Ordinal);

    public void Activate()
    {
        if (string.Equals(Action, "SET_DIAGNOSTIC_FILTER", StringComparison.Ordinal))
        {
            // TargetValue is passed as the filter key.
            FindFirstObjectByType<DevRoomPageController>()?.ApplyFilter(TargetValue);
            return;
        }
        if (string.Equals(Action, "TOGGLE_RECORD_DETAIL", StringComparison.Ordinal))
        {
            FindFirstObjectByType<DevRoomPageController>()?.ToggleSelectedRecordDetail();
            return;
        }
        if (string.Equals(Action, "TOGGLE_STATUS", StringComparison.Ordinal))
        {
            var hud = FindFirstObjectByType<DevRoomResponsiveHud>();
            if (hud != null)
            {
                // Uses the same toggle rule as the HUD's F1 key, so a missing panel is asked to
                // become visible.
                hud.SetStatusPanelVisible(hud.StatusPanel == null || !hud.StatusPanel.activeSelf);
            }
            return;
        }
        if (string.Equals(Action, "TOGGLE_MENU", StringComparison.Ordinal))
        {
            FindFirstObjectByType<DevRoomResponsiveHud>()?.ToggleNavigationPanel();
            return;
        }
        if (string.Equals(Action, "RETURN_FOCUS", StringComparison.Ordinal))
        {
            FindFirstObjectByType<DevRoomResponsiveHud>()?.ExitUiMode();
            return;
        }
        if (string.Equals(Action, "COMBAT_ATTACK_REQUEST", StringComparison.Ordinal))
        {
            SendCombatCommand("RequestAttack");
            return;
        }
        if (string.Equals(Action, "COMBAT_STEP_EVENT", StringComparison.Ordinal))
        {
            SendCombatCommand("StepEvent");
            return;
        }
        if (string.Equals(Action, "COMBAT_RUN_ONE_ATTACK", StringComparison.Ordinal))
        {
            SendCombatCommand("RunOneAttack");
            return;
        }
        if (string.Equals(Action, "COMBAT_RUN_TO_DEATH", StringComparison.Ordinal))
        {
            SendCombatCommand("RunToDeath");
            return;
        }
        if (string.Equals(Action, "COMBAT_RESET", StringComparison.Ordinal))
        {
            SendCombatCommand("ResetScenario");
            return;
        }
        if (string.Equals(Action, "COMBAT_REPLAY", StringComparison.Ordinal))
        {
            SendCombatCommand("Replay");
            return;
        }
        if (string.Equals(Action, "MAP_TOGGLE_TOPOLOGY", StringComparison.Ordinal))
        {
            FindFirstObjectByType<NormalizedMapUnityGenerator>()?.ToggleTopology();
            return;
        }
        if (string.Equals(Action, "MAP_TOGGLE_COLLISION", StringComparison.Ordinal))
        {
            FindFirstObjectByType<NormalizedMapUnityGenerator>()?.ToggleCollision();
            return;
        }
        if (string.Equals(Action, "MAP_RESET", StringComparison.Ordinal))
        {
            FindFirstObjectByType<NormalizedMapUnityGenerator>()?.ResetGeneratedState();
            return;
        }
        // Only OPEN_SCENE and RETURN_INDEX can pass this check, because the named actions above
        // have already returned.
        if (HasResolvableSceneTarget)
        {
            LoadSingleScene(TargetScene);
            return;
        }

        // Page actions need a page controller, which is looked up on each click; without one they
        // do nothing.
        var pageController = FindFirstObjectByType<DevRoomPageController>();
        if (pageController == null)
        {
            return;
        }
        if (string.Equals(Action, "PREVIOUS_PAGE", StringComparison.Ordinal))
        {
            pageController.PreviousPage();
        }
        else if (string.Equals(Action, "NEXT_PAGE", StringComparison.Ordinal))
        {
            pageController.NextPage();
        }
        else if (string.Equals(Action, "FIRST_PAGE", StringComparison.Ordinal))
        {
            pageController.FirstPage();
        }
        else if (string.Equals(Action, "LAST_PAGE", StringComparison.Ordinal))
        {
            pageController.LastPage();
        }
    }

    private static void LoadSingleScene(string targetScene)
    {
        // Single mode replaces the loaded scenes, so this button's own object is unloaded along
        // with its scene.
        SceneManager.LoadScene(targetScene, LoadSceneMode.Single);
    }

    private static void SendCombatCommand(string method)
    {
        // GameObject.Find returns only active objects with this exact name, so the command is
        // dropped if the chamber is inactive or renamed.
        var chamber = GameObject.Find("DEV_ROOM_ROOT__DEV_ROOM_COMBAT_SIMULATION_CHAMBER_V01");
        if (chamber != null)
        {
            // SendMessage calls the named method on every MonoBehaviour of that object.
            // DontRequireReceiver keeps a missing receiver from logging an error.
            chamber.SendMessage(method, SendMessageOptions.DontRequireReceiver);
        }
    }
}
