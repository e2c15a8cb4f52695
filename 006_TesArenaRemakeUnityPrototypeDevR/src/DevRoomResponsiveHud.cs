/*
 * Layout constants for a 1920 by 1080 reference canvas with a resolution check, plus a HUD
 * component that mirrors page and input-mode state onto text and buttons. In Awake the HUD
 * collects its child buttons and finds the first page and operator controllers in the scene. It
 * subscribes to their change events and renders their current state immediately; OnDestroy
 * unsubscribes. Showing the navigation panel enters UI mode and selects the first usable button,
 * and hiding it leaves UI mode and clears the selection. Buttons are matched to actions through
 * the DevRoomUiNavigationButton on the same object.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TesArenaRemake.UnityPrototype.DevRoom;

public static class DevRoomResponsiveLayoutProfile
{
    public const int ReferenceWidth = 1920;
    public const int ReferenceHeight = 1080;
    public const float MatchWidthOrHeight = 0.5f;
    public const float TopBarHeight = 64f;
    public const float BottomBarHeight = 48f;
    public const float StatusPanelWidth = 460f;
    public const float StatusPanelHeight = 420f;
    public const float NavigationPanelWidth = 280f;
    public const float NavigationPanelHeight = 540f;
    public const float EdgeMargin = 24f;
    public const float MinimumButtonHeight = 44f;

    /// <summary>
    /// Checks run in order and the first failure sets the reason. At 1366x768 the middle height is
    /// 768 - 64 - 48 - 48 = 608, which is at least 540, and 1366 - 72 = 1294 exceeds 280 + 460 =
    /// 740, so the result is PASS. With the current constants, any size that clears the floor also
    /// passes the later two checks.
    /// </summary>
    public static bool ValidateResolution(int width, int height, out string reason)
    {
        if (width < 1366 || height < 768)
        {
            reason = "Resolution is below the supported operator-review floor.";
            return false;
        }
        // Subtracts the top bar once and the bottom bar height twice.
        var middleHeight = height - TopBarHeight - BottomBarHeight - BottomBarHeight;
        if (middleHeight < Math.Max(StatusPanelHeight, NavigationPanelHeight))
        {
            reason = "Side panels exceed the available vertical region.";
            return false;
        }
        // Three margins are reserved (left, between and right), and the remaining width must be
        // strictly greater than both panels together.
        if (width - (EdgeMargin * 3f) <= NavigationPanelWidth + StatusPanelWidth)
        {
            reason = "Status and navigation panels overlap at this resolution.";
            return false;
        }
        reason = "PASS";
        return true;
    }
}

[DisallowMultipleComponent]
public sealed class DevRoomResponsiveHud : MonoBehaviour
{
    public GameObject StatusPanel;
    public GameObject NavigationPanel;
    public Text SceneStateText;
    public Text PageStateText;
    public Text NavigationPageStateText;
    public Text RoomStateText;
    public Text InputModeText;
    public string RoomDisplayName = string.Empty;
    public bool StatusPanelVisibleByDefault;

    private DevRoomPageController pageController;
    private DevRoomOperatorController operatorController;
    /// <summary>
    /// Starts empty rather than null, so methods called before Awake iterate nothing instead of
    /// throwing.
    /// </summary>
    private Button[] buttons = System.Array.Empty<Button>();

    private void Awake()
    {
        // includeInactive is true, so buttons inside hidden panels are collected too.
        buttons = GetComponentsInChildren<Button>(true);
        pageController = UnityEngine.Object.FindFirstObjectByType<DevRoomPageController>();
        if (pageController != null)
        {
            pageController.PageStateChanged += OnPageStateChanged;
            // Renders the current state right after subscribing, so the text is filled before the
            // first change event arrives.
            OnPageStateChanged(pageController.CurrentState);
        }
        operatorController = UnityEngine.Object.FindFirstObjectByType<DevRoomOperatorController>();
        if (operatorController != null)
        {
            operatorController.UiInputModeChanged += OnUiInputModeChanged;
            OnUiInputModeChanged(operatorController.UiInputMode);
        }
        SetStatusPanelVisible(StatusPanelVisibleByDefault);
        if (SceneStateText != null)
        {
            SceneStateText.text = "PLAY MODE • " + SceneManager.GetActiveScene().name + " • V01.1";
        }
        if (RoomStateText != null)
        {
            RoomStateText.text = "ROOM: " + RoomDisplayName;
        }
        RefreshButtonStates();
    }

    private void OnDestroy()
    {
        if (pageController != null)
        {
            pageController.PageStateChanged -= OnPageStateChanged;
        }
        if (operatorController != null)
        {
            operatorController.UiInputModeChanged -= OnUiInputModeChanged;
        }
    }

    private void Update()
    {
        // F1 toggles the same status surface as the sidebar.
        if (Input.GetKeyDown(KeyCode.F1))
        {
            // A missing panel passes true, which is harmless because SetStatusPanelVisible ignores
            // a null panel.
            SetStatusPanelVisible(StatusPanel == null || !StatusPanel.activeSelf);
        }
    }

    public void SetStatusPanelVisible(bool visible)
    {
        if (StatusPanel != null)
        {
            StatusPanel.SetActive(visible);
        }
    }

    public void EnterUiMode()
    {
        if (NavigationPanel != null)
        {
            NavigationPanel.SetActive(true);
        }
        // Looks the controller up again if Awake found none. A controller found here is not
        // subscribed to UiInputModeChanged; only Awake subscribes.
        operatorController ??= UnityEngine.Object.FindFirstObjectByType<DevRoomOperatorController>();
        operatorController?.SetUiInputMode(true);
        SelectFirstInteractableButton();
    }

    public void ExitUiMode()
    {
        operatorController ??= UnityEngine.Object.FindFirstObjectByType<DevRoomOperatorController>();
        operatorController?.SetUiInputMode(false);
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public void ToggleNavigationPanel()
    {
        // A missing panel counts as hidden, so toggling still shows the panel and enters UI mode.
        var visible = NavigationPanel == null || !NavigationPanel.activeSelf;
        SetNavigationPanelVisible(visible);
    }

    public void SetNavigationPanelVisible(bool visible)
    {
        if (NavigationPanel != null)
        {
            NavigationPanel.SetActive(visible);
        }
        if (visible)
        {
            EnterUiMode();
        }
        else
        {
            ExitUiMode();
        }
    }

    /// <summary>
    /// Returns the first match in hierarchy order using ordinal comparison. A button without a
    /// definition yields a null Action, which matches only a null argument.
    /// </summary>
    public Button GetButtonForAction(string action) =>
        buttons.FirstOrDefault(button => string.Equals(button.GetComponent<DevRoomUiNavigationButton>()?.Action, action, StringComparison.Ordinal));

    public Button GetButtonForActionAndTarget(string action, string targetValue) =>
        buttons.FirstOrDefault(button =>
        {
            var buttonDefinition = button.GetComponent<DevRoomUiNavigationButton>();
            return string.Equals(buttonDefinition?.Action, action, StringComparison.Ordinal)
                && string.Equals(buttonDefinition?.TargetValue, targetValue, StringComparison.Ordinal);
        });

    public void RefreshButtonStates()
    {
        foreach (var button in buttons)
        {
            var definition = button.GetComponent<DevRoomUiNavigationButton>();
            if (definition == null)
            {
                continue;
            }
            if (string.Equals(definition.Action, "PREVIOUS_PAGE", StringComparison.Ordinal)
                || string.Equals(definition.Action, "FIRST_PAGE", StringComparison.Ordinal))
            {
                // First and previous share CanGoPrevious, and last and next share CanGoNext. Every
                // other action stays interactable.
                button.interactable = pageController != null && pageController.CanGoPrevious;
            }
            else if (string.Equals(definition.Action, "NEXT_PAGE", StringComparison.Ordinal)
                || string.Equals(definition.Action, "LAST_PAGE", StringComparison.Ordinal))
            {
                button.interactable = pageController != null && pageController.CanGoNext;
            }
            else
            {
                button.interactable = true;
            }
        }
    }

    public void RefreshDisplayedState()
    {
        // Refills the button array when it is empty, for example when this is called before Awake.
        if (buttons.Length == 0)
        {
            buttons = GetComponentsInChildren<Button>(true);
        }
        pageController ??= UnityEngine.Object.FindFirstObjectByType<DevRoomPageController>();
        if (pageController != null)
        {
            OnPageStateChanged(pageController.CurrentState);
        }
        if (RoomStateText != null)
        {
            RoomStateText.text = "ROOM: " + RoomDisplayName;
        }
        operatorController ??= UnityEngine.Object.FindFirstObjectByType<DevRoomOperatorController>();
        // With no operator controller, the first-person input text is shown.
        OnUiInputModeChanged(operatorController != null && operatorController.UiInputMode);
    }

    private void OnPageStateChanged(DevRoomPaginationState state)
    {
        // Page and record indices are zero-based and shown one-based. For example, index 2 of 5
        // pages gives "PAGE 3 / 5", and first 50, last 74 of 300 gives "RECORDS 51-75 / 300".
        var pageLine = state.page_count > 1
            ? $"PAGE {state.current_page_index + 1} / {state.page_count}"
            : "SINGLE PAGE";
        var recordLine = state.total_record_count == 0
            ? "RECORDS 0 / 0"
            : $"RECORDS {state.first_visible_record_index + 1}-{state.last_visible_record_index + 1} / {state.total_record_count}";
        if (PageStateText != null)
        {
            PageStateText.text = pageLine + " • " + recordLine;
        }
        if (NavigationPageStateText != null)
        {
            // The navigation panel shows the same two parts on separate lines instead of joining
            // them with a bullet.
            NavigationPageStateText.text = pageLine + "\n" + recordLine;
        }
        // Page changes move CanGoPrevious and CanGoNext, so button interactability is recomputed
        // here.
        RefreshButtonStates();
    }

    private void OnUiInputModeChanged(bool uiMode)
    {
        if (InputModeText != null)
        {
            InputModeText.text = uiMode
                ? "INPUT: UI CURSOR • CLICK / ARROWS / CONTROLLER + SUBMIT • TAB RETURN"
                : "INPUT: FIRST-PERSON • TAB OR ESC FOR SIDE MENU";
        }
        // Only entering UI mode opens the panel; leaving UI mode does not hide it.
        if (uiMode)
        {
            if (NavigationPanel != null)
            {
                NavigationPanel.SetActive(true);
            }
            SelectFirstInteractableButton();
        }
    }

    private void SelectFirstInteractableButton()
    {
        if (EventSystem.current == null)
        {
            return;
        }
        // isActiveAndEnabled skips buttons in hidden panels. If none qualifies, the selection is
        // cleared.
        var first = buttons.FirstOrDefault(button => button.isActiveAndEnabled && button.interactable);
        EventSystem.current.SetSelectedGameObject(first != null ? first.gameObject : null);
    }
}
