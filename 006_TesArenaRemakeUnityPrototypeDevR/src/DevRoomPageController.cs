/*
 * Shows one page of exhibit records at a time by activating a single page root GameObject, and
 * tracks which stable exhibit IDs are on that page and which one is selected. Every page change
 * takes a snapshot before and after, raises the state and trace events, and logs the trace as
 * JSON. Diagnostic filtering first takes a one-time snapshot of the original pages, records and
 * transforms. It then moves matching records into runtime pages of four, placed in the first
 * original page's slot positions, and puts them back before the next filter is applied. Update
 * maps paging keys to the same navigation methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    [DisallowMultipleComponent]
    public sealed class DevRoomPageController : MonoBehaviour
    {
        /// <summary>
        /// Records per filtered page; it must equal the four-slot count that CaptureDiagnosticState
        /// checks, because slot indexes 0 to 3 address the slot arrays.
        /// </summary>
        private const int PageSize = 4;

        [SerializeField] private GameObject[] pageRoots = Array.Empty<GameObject>();
        /// <summary>
        /// Only reported as page_size in the state; which records are shown depends on each page
        /// root's children, not on this value.
        /// </summary>
        [SerializeField] private int presentationPageSize = 256;
        /// <summary>
        /// Serialized, so it can hold an out-of-range value until SetPageWithAction clamps it;
        /// BuildState and GetVisibleStableExhibitIds guard against that themselves.
        /// </summary>
        [SerializeField] private int currentPageIndex;
        [SerializeField] private bool keyboardPagingEnabled = true;
        [SerializeField] private string roomName = "";
        [SerializeField] private string selectedRecordId = "";
        [SerializeField] private GameObject diagnosticAllPagesRoot;
        [SerializeField] private Text diagnosticFilterStateText;
        [SerializeField] private GameObject diagnosticDetailPanel;
        [SerializeField] private Text diagnosticDetailText;
        [SerializeField] private string currentDiagnosticFilter = "ALL";
        /// <summary>
        /// Keyed by ExhibitId, so two records sharing an ID keep only the parent of the later one
        /// in sort order; the transform maps below are keyed by component instead.
        /// </summary>
        private readonly Dictionary<string, Transform> diagnosticOriginalParents = new Dictionary<string, Transform>(StringComparer.Ordinal);
        private readonly Dictionary<DevRoomStableIdentity, Vector3> diagnosticOriginalLocalPositions = new Dictionary<DevRoomStableIdentity, Vector3>();
        private readonly Dictionary<DevRoomStableIdentity, Quaternion> diagnosticOriginalLocalRotations = new Dictionary<DevRoomStableIdentity, Quaternion>();
        private readonly Dictionary<DevRoomStableIdentity, Vector3> diagnosticOriginalLocalScales = new Dictionary<DevRoomStableIdentity, Vector3>();
        /// <summary>
        /// Snapshot of pageRoots taken at first capture, so ApplyFilter("ALL") can hand the
        /// original pages back to Configure after runtime pages have replaced them.
        /// </summary>
        private GameObject[] diagnosticOriginalPageRoots = Array.Empty<GameObject>();
        /// <summary>
        /// All records under the diagnostic root in ordinal SortKey order; an empty array means no
        /// capture has happened yet.
        /// </summary>
        private DevRoomStableIdentity[] diagnosticOrderedRecords = Array.Empty<DevRoomStableIdentity>();
        /// <summary>
        /// Index k holds the local transform of the k-th record (by SortKey) on the first original
        /// page, and every filtered page reuses these values slot by slot.
        /// </summary>
        private Vector3[] diagnosticSlotPositions = Array.Empty<Vector3>();
        private Quaternion[] diagnosticSlotRotations = Array.Empty<Quaternion>();
        private Vector3[] diagnosticSlotScales = Array.Empty<Vector3>();
        /// <summary>
        /// Parent of the runtime filtered pages; it exists only while a non-ALL filter is applied.
        /// </summary>
        private GameObject diagnosticRuntimeFilteredRoot;

        public int CurrentPageIndex { get { return currentPageIndex; } }
        public int PageCount { get { return pageRoots.Length; } }
        public IReadOnlyList<GameObject> PageRoots { get { return pageRoots; } }
        public int PresentationPageSize { get { return presentationPageSize; } }
        public bool KeyboardPagingEnabled { get { return keyboardPagingEnabled; } }
        public string RoomName { get { return roomName; } }
        /// <summary>
        /// Counts every DevRoomStableIdentity, inactive ones and ones with blank IDs included, so
        /// it can exceed the number of IDs listed as visible.
        /// </summary>
        public int TotalRecordCount { get { return pageRoots.Sum(CountRecords); } }
        /// <summary>
        /// Sums the records on earlier pages; with pages holding 4, 4 and 3 records and page index
        /// 2 current, this gives 8.
        /// </summary>
        public int FirstVisibleRecordIndex { get { return PageCount == 0 ? -1 : pageRoots.Take(currentPageIndex).Sum(CountRecords); } }
        /// <summary>
        /// Each use of VisibleStableExhibitIds rescans the current page hierarchy, so this property
        /// scans it twice.
        /// </summary>
        public int LastVisibleRecordIndex { get { return VisibleStableExhibitIds.Count == 0 ? -1 : FirstVisibleRecordIndex + VisibleStableExhibitIds.Count - 1; } }
        public IReadOnlyList<string> VisibleStableExhibitIds { get { return GetVisibleStableExhibitIds(); } }
        public string SelectedRecordId { get { return selectedRecordId; } }
        public bool CanGoPrevious { get { return PageCount > 0 && currentPageIndex > 0; } }
        public bool CanGoNext { get { return PageCount > 0 && currentPageIndex < PageCount - 1; } }
        public DevRoomPaginationState CurrentState { get { return BuildState(); } }
        public DevRoomPageChangeTrace LastPageChangeTrace { get; private set; }
        public string CurrentFilter { get { return currentDiagnosticFilter; } }
        /// <summary>
        /// Goes through GetFilteredStableIds, so reading it validates the filter and can trigger
        /// the first capture.
        /// </summary>
        public int FilteredRecordCount { get { return GetFilteredStableIds(currentDiagnosticFilter).Count; } }
        /// <summary>
        /// Ceiling division with a floor of one: 9 records give (9+3)/4 = 3 pages, and 0 records
        /// still give 1.
        /// </summary>
        public int FilteredPageCount { get { return Math.Max(1, (FilteredRecordCount + PageSize - 1) / PageSize); } }
        public bool DetailVisible { get { return diagnosticDetailPanel != null && diagnosticDetailPanel.activeSelf; } }
        public event Action<int, int> PageChanged;
        public event Action<DevRoomPaginationState> PageStateChanged;
        public event Action<DevRoomPageChangeTrace> PageTraceEmitted;

        /// <summary>
        /// Diagnostics are wired up only when the all-pages root was assigned in the inspector; the
        /// serialized filter is applied at that point.
        /// </summary>
        private void Awake()
        {
            if (diagnosticAllPagesRoot == null)
            {
                return;
            }

            // Removing the handler before adding it keeps it to one subscription when
            // ConfigureDiagnosticFiltering also runs.
            PageStateChanged -= OnDiagnosticPageStateChanged;
            PageStateChanged += OnDiagnosticPageStateChanged;
            CaptureDiagnosticState();
            ApplyFilter(currentDiagnosticFilter);
            SetDiagnosticDetailVisible(false);
        }

        private void OnDestroy()
        {
            PageStateChanged -= OnDiagnosticPageStateChanged;
        }

        /// <summary>
        /// Swaps in a new ordered page set and resets to page 0 with action CONFIGURE, so listeners
        /// get a state and a trace for the swap.
        /// </summary>
        public void Configure(
            GameObject[] orderedPageRoots,
            int visibleExhibitsPerPage = 256,
            string stableRoomName = "")
        {
            pageRoots = orderedPageRoots ?? Array.Empty<GameObject>();
            presentationPageSize = Mathf.Clamp(visibleExhibitsPerPage, 1, 256);
            roomName = stableRoomName ?? "";
            SetPageWithAction(0, "CONFIGURE", false);
        }

        /// <summary>
        /// Capture snapshots the current pageRoots as the originals, so Configure must already have
        /// received the real pages, at least one of them. Once records have been captured, a
        /// different pagesRoot passed here does not replace that snapshot.
        /// </summary>
        public void ConfigureDiagnosticFiltering(
            GameObject pagesRoot,
            Text stateText,
            GameObject detailPanel,
            Text detailText)
        {
            diagnosticAllPagesRoot = pagesRoot;
            diagnosticFilterStateText = stateText;
            diagnosticDetailPanel = detailPanel;
            diagnosticDetailText = detailText;
            PageStateChanged -= OnDiagnosticPageStateChanged;
            PageStateChanged += OnDiagnosticPageStateChanged;
            CaptureDiagnosticState();
            ApplyFilter("ALL");
            SetDiagnosticDetailVisible(false);
        }

        /// <summary>
        /// Returns matching IDs in SortKey order; the filter goes to RequireKnownFilter before any
        /// capture or matching happens.
        /// </summary>
        public IReadOnlyList<string> GetFilteredStableIds(string filter)
        {
            DevRoomDiagnosticReasonPolicy.RequireKnownFilter(filter);
            CaptureDiagnosticState();
            return diagnosticOrderedRecords
                .Where(identity => MatchesDiagnosticFilter(identity, filter))
                .Select(identity => identity.ExhibitId)
                .ToArray();
        }

        /// <summary>
        /// Rebuilds the page set for a filter, in this order: validate, capture if needed, move
        /// records back to their original parents, then drop the old runtime root. Records go back
        /// first so they are not destroyed along with the runtime pages that hold them.
        /// </summary>
        public void ApplyFilter(string filter)
        {
            DevRoomDiagnosticReasonPolicy.RequireKnownFilter(filter);
            CaptureDiagnosticState();
            RestoreDiagnosticParents();
            DestroyDiagnosticRuntimeRoot();
            currentDiagnosticFilter = filter;

            // For ALL, the original pages come back unchanged; SetPageWithAction reactivates only
            // the current one, even though the previous filter had deactivated them all.
            if (string.Equals(filter, "ALL", StringComparison.Ordinal))
            {
                Configure(
                    diagnosticOriginalPageRoots,
                    PageSize,
                    "UNRESOLVED DATA & PLACEHOLDER DIAGNOSTICS");
            }
            else
            {
                DevRoomStableIdentity[] filtered = diagnosticOrderedRecords
                    .Where(identity => MatchesDiagnosticFilter(identity, filter))
                    .ToArray();
                // The runtime root becomes a sibling of the all-pages root under the same parent.
                diagnosticRuntimeFilteredRoot = new GameObject("FILTERED_PAGES_RUNTIME__" + filter);
                diagnosticRuntimeFilteredRoot.transform.SetParent(diagnosticAllPagesRoot.transform.parent, false);
                List<GameObject> filteredPages = new List<GameObject>();
                // At least one page is built even when nothing matches, so the controller always
                // has a page to show.
                int pageCount = Math.Max(1, (filtered.Length + PageSize - 1) / PageSize);
                for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    GameObject page = new GameObject(string.Format(
                        "FILTERED_PAGE__{0}__{1:D3}_OF_{2:D3}",
                        filter,
                        pageIndex + 1,
                        pageCount));
                    page.transform.SetParent(diagnosticRuntimeFilteredRoot.transform, false);
                    filteredPages.Add(page);

                    // Slices the filtered list into blocks of four; page index 1 receives records
                    // 4 to 7, and the last page may hold fewer.
                    DevRoomStableIdentity[] slotRecords = filtered
                        .Skip(pageIndex * PageSize)
                        .Take(PageSize)
                        .ToArray();
                    for (int slot = 0; slot < slotRecords.Length; slot++)
                    {
                        Transform record = slotRecords[slot].transform;
                        // Local values are kept on reparenting and then overwritten with the
                        // slot's position, rotation and scale, so each page looks like the first
                        // original page.
                        record.SetParent(page.transform, false);
                        record.localPosition = diagnosticSlotPositions[slot];
                        record.localRotation = diagnosticSlotRotations[slot];
                        record.localScale = diagnosticSlotScales[slot];
                    }
                }

                // Original pages are hidden so the records that did not match, still under them,
                // stay out of view while the runtime pages are in use.
                foreach (GameObject originalPage in diagnosticOriginalPageRoots)
                {
                    if (originalPage != null)
                    {
                        originalPage.SetActive(false);
                    }
                }

                Configure(
                    filteredPages.ToArray(),
                    PageSize,
                    "UNRESOLVED DATA & PLACEHOLDER DIAGNOSTICS");
            }

            // Configure already selected page 0; FirstPage publishes once more under FIRST_PAGE.
            // The status text is then refreshed directly, whether or not the state handler is
            // subscribed.
            FirstPage();
            SetDiagnosticDetailVisible(false);
            RefreshDiagnosticFilterState();
        }

        /// <summary>
        /// Toggles the detail panel for the selected record and does nothing unless both the panel
        /// and its text are assigned.
        /// </summary>
        public void ToggleSelectedRecordDetail()
        {
            if (diagnosticDetailPanel == null || diagnosticDetailText == null)
            {
                return;
            }

            CaptureDiagnosticState();
            // Reapplying the current page picks the first visible record when nothing is selected;
            // this also publishes a SET_PAGE trace.
            if (string.IsNullOrWhiteSpace(SelectedRecordId))
            {
                SetPage(CurrentPageIndex);
            }

            // Hiding returns early and leaves the last detail text in place.
            bool visible = !diagnosticDetailPanel.activeSelf;
            SetDiagnosticDetailVisible(visible);
            if (!visible)
            {
                return;
            }

            // The lookup uses the captured record list, so a selected ID outside that list shows
            // NO RECORD SELECTED.
            DevRoomStableIdentity selected = diagnosticOrderedRecords
                .FirstOrDefault(value => string.Equals(value.ExhibitId, SelectedRecordId, StringComparison.Ordinal));
            DevRoomExhibitPresentation presentation = selected == null
                ? null
                : selected.GetComponent<DevRoomExhibitPresentation>();
            diagnosticDetailText.text = presentation == null
                ? "NO RECORD SELECTED"
                : presentation.BuildFocusedDetail();
        }

        public void SetPage(int index)
        {
            SetPageWithAction(index, "SET_PAGE", false);
        }

        /// <summary>
        /// The before snapshot is taken before any change so that the trace can compare page index
        /// and visible IDs across the call.
        /// </summary>
        public void SetPageWithAction(int index, string action, bool worldInteractionSuppressed)
        {
            DevRoomPaginationState before = BuildState();
            // With no pages, the index and selection are reset and state is published, but
            // PageChanged is not raised.
            if (pageRoots.Length == 0)
            {
                currentPageIndex = 0;
                selectedRecordId = "";
                PublishState(before, action, worldInteractionSuppressed);
                return;
            }

            // Out-of-range requests are clamped: with 3 pages, index 5 becomes 2 and -1 becomes 0.
            // After that, only the current root is active, and null entries are skipped.
            currentPageIndex = Mathf.Clamp(index, 0, pageRoots.Length - 1);
            for (int i = 0; i < pageRoots.Length; i++)
            {
                if (pageRoots[i] != null)
                {
                    pageRoots[i].SetActive(i == currentPageIndex);
                }
            }

            IReadOnlyList<string> visible = VisibleStableExhibitIds;
            // The selection is kept while its ID is still visible; otherwise it moves to the first
            // visible ID, or is cleared on an empty page.
            if (visible.Count == 0)
            {
                selectedRecordId = "";
            }
            else if (!visible.Contains(selectedRecordId, StringComparer.Ordinal))
            {
                selectedRecordId = visible[0];
            }

            // Raised even when clamping left the index unchanged, for example NextPage on the last
            // page.
            PageChanged?.Invoke(currentPageIndex, pageRoots.Length);
            PublishState(before, action, worldInteractionSuppressed);
        }

        /// <summary>
        /// Navigation relies on the clamp in SetPageWithAction, so at either end the index stays
        /// put and a trace is still published; user navigation marks world interaction as
        /// suppressed.
        /// </summary>
        public void NextPage() { SetPageWithAction(currentPageIndex + 1, "NEXT_PAGE", true); }
        public void PreviousPage() { SetPageWithAction(currentPageIndex - 1, "PREVIOUS_PAGE", true); }
        public void FirstPage() { SetPageWithAction(0, "FIRST_PAGE", true); }
        public void LastPage() { SetPageWithAction(Math.Max(0, PageCount - 1), "LAST_PAGE", true); }
        public void ResetPage() { SetPageWithAction(0, "RESET_PAGE", false); }

        /// <summary>
        /// Only IDs on the current page can be selected. On success, only PageStateChanged is
        /// raised: no trace, log entry or PageChanged.
        /// </summary>
        public bool SelectRecord(string stableExhibitId)
        {
            if (string.IsNullOrWhiteSpace(stableExhibitId) ||
                !VisibleStableExhibitIds.Contains(stableExhibitId, StringComparer.Ordinal))
            {
                return false;
            }

            selectedRecordId = stableExhibitId;
            PageStateChanged?.Invoke(BuildState());
            return true;
        }

        /// <summary>
        /// Keyboard paging runs only with more than one page. At most one action fires per frame,
        /// checked in the order next, previous, first, last.
        /// </summary>
        private void Update()
        {
            if (!keyboardPagingEnabled || pageRoots.Length <= 1)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.PageDown) || Input.GetKeyDown(KeyCode.RightBracket))
            {
                NextPage();
                return;
            }

            if (Input.GetKeyDown(KeyCode.PageUp) || Input.GetKeyDown(KeyCode.LeftBracket))
            {
                PreviousPage();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Home))
            {
                FirstPage();
                return;
            }

            if (Input.GetKeyDown(KeyCode.End))
            {
                LastPage();
            }
        }

        /// <summary>
        /// Runs only once a diagnostic root exists and nothing has been captured yet, so later
        /// calls reuse the first snapshot.
        /// </summary>
        private void CaptureDiagnosticState()
        {
            if (diagnosticAllPagesRoot == null || diagnosticOrderedRecords.Length != 0)
            {
                return;
            }

            diagnosticOriginalPageRoots = pageRoots.ToArray();
            // Inactive children are included, so records on hidden pages are captured too.
            diagnosticOrderedRecords = diagnosticAllPagesRoot
                .GetComponentsInChildren<DevRoomStableIdentity>(true)
                .OrderBy(identity => identity.SortKey, StringComparer.Ordinal)
                .ToArray();
            DevRoomStableIdentity[] firstPageSlots = diagnosticOriginalPageRoots[0]
                .GetComponentsInChildren<DevRoomStableIdentity>(true)
                .OrderBy(identity => identity.SortKey, StringComparer.Ordinal)
                .ToArray();
            // The first original page must contain exactly four identity components, because these
            // define the four slots every filtered page reuses.
            if (firstPageSlots.Length != 4)
            {
                throw new InvalidOperationException("Diagnostic filter layout requires exactly four authoritative source slots.");
            }

            diagnosticSlotPositions = firstPageSlots
                .Select(identity => identity.transform.localPosition)
                .ToArray();
            diagnosticSlotRotations = firstPageSlots
                .Select(identity => identity.transform.localRotation)
                .ToArray();
            diagnosticSlotScales = firstPageSlots
                .Select(identity => identity.transform.localScale)
                .ToArray();
            // Original parent and local transform are stored per record, so
            // RestoreDiagnosticParents can undo any filter.
            foreach (DevRoomStableIdentity identity in diagnosticOrderedRecords)
            {
                diagnosticOriginalParents[identity.ExhibitId] = identity.transform.parent;
                diagnosticOriginalLocalPositions[identity] = identity.transform.localPosition;
                diagnosticOriginalLocalRotations[identity] = identity.transform.localRotation;
                diagnosticOriginalLocalScales[identity] = identity.transform.localScale;
            }
        }

        /// <summary>
        /// ALL matches every record. Any other filter needs a DevRoomExhibitPresentation on the
        /// record and matches its primary reason or any of its secondary reasons by ordinal
        /// equality.
        /// </summary>
        private static bool MatchesDiagnosticFilter(DevRoomStableIdentity identity, string filter)
        {
            DevRoomExhibitPresentation presentation = identity.GetComponent<DevRoomExhibitPresentation>();
            if (string.Equals(filter, "ALL", StringComparison.Ordinal))
            {
                return true;
            }
            return string.Equals(presentation.PrimaryDiagnosticReason, filter, StringComparison.Ordinal) ||
                presentation.SecondaryDiagnosticReasons.Contains(filter, StringComparer.Ordinal);
        }

        /// <summary>
        /// Records with no stored parent are left where they are; the others get their original
        /// parent and local transform back.
        /// </summary>
        private void RestoreDiagnosticParents()
        {
            foreach (DevRoomStableIdentity identity in diagnosticOrderedRecords)
            {
                if (!diagnosticOriginalParents.TryGetValue(identity.ExhibitId, out Transform parent))
                {
                    continue;
                }

                identity.transform.SetParent(parent, false);
                identity.transform.localPosition = diagnosticOriginalLocalPositions[identity];
                identity.transform.localRotation = diagnosticOriginalLocalRotations[identity];
                identity.transform.localScale = diagnosticOriginalLocalScales[identity];
            }
        }

        /// <summary>
        /// Destroy is deferred and only valid in play mode, so edit-mode calls use
        /// DestroyImmediate.
        /// </summary>
        private void DestroyDiagnosticRuntimeRoot()
        {
            if (diagnosticRuntimeFilteredRoot == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(diagnosticRuntimeFilteredRoot);
            }
            else
            {
                DestroyImmediate(diagnosticRuntimeFilteredRoot);
            }

            diagnosticRuntimeFilteredRoot = null;
        }

        /// <summary>
        /// Shows 1-based values; a current page holding records 4 to 7 (zero-based) reads as
        /// VISIBLE: 5-8. Under a filter, the record count is the filtered total, because only the
        /// filtered pages are configured.
        /// </summary>
        private void RefreshDiagnosticFilterState()
        {
            if (diagnosticFilterStateText == null)
            {
                return;
            }

            DevRoomPaginationState state = CurrentState;
            string visibleRange = state.total_record_count == 0
                ? "0"
                : string.Format("{0}-{1}", state.first_visible_record_index + 1, state.last_visible_record_index + 1);
            diagnosticFilterStateText.text = string.Format(
                "FILTER: {0}\nFILTERED RECORDS: {1}  |  PAGES: {2}\nCURRENT PAGE: {3}  |  VISIBLE: {4}",
                DevRoomDiagnosticReasonPolicy.FilterLabel(currentDiagnosticFilter),
                state.total_record_count,
                state.page_count,
                state.current_page_index + 1,
                visibleRange);
        }

        private void OnDiagnosticPageStateChanged(DevRoomPaginationState state)
        {
            RefreshDiagnosticFilterState();
        }

        private void SetDiagnosticDetailVisible(bool visible)
        {
            if (diagnosticDetailPanel != null)
            {
                diagnosticDetailPanel.SetActive(visible);
            }
        }

        /// <summary>
        /// Raises PageStateChanged, then PageTraceEmitted, then logs the trace as JSON with the
        /// DEV_ROOM_PAGE_CHANGE prefix.
        /// </summary>
        private void PublishState(DevRoomPaginationState before, string action, bool worldInteractionSuppressed)
        {
            DevRoomPaginationState after = BuildState();
            LastPageChangeTrace = new DevRoomPageChangeTrace
            {
                action = action ?? "",
                room = roomName,
                page_before = before.current_page_index,
                page_after = after.current_page_index,
                visible_ids_before = before.visible_stable_exhibit_ids,
                visible_ids_after = after.visible_stable_exhibit_ids,
                world_interaction_suppressed = worldInteractionSuppressed
            };
            PageStateChanged?.Invoke(after);
            PageTraceEmitted?.Invoke(LastPageChangeTrace);
            Debug.Log("DEV_ROOM_PAGE_CHANGE " + JsonUtility.ToJson(LastPageChangeTrace));
        }

        /// <summary>
        /// The index is clamped here as well, so the state stays consistent if currentPageIndex was
        /// serialized out of range. The last index is first + visible count - 1, or -1 when nothing
        /// is visible.
        /// </summary>
        private DevRoomPaginationState BuildState()
        {
            string[] visible = GetVisibleStableExhibitIds().ToArray();
            int firstVisible = PageCount == 0
                ? -1
                : pageRoots.Take(Mathf.Clamp(currentPageIndex, 0, Math.Max(0, PageCount - 1))).Sum(CountRecords);
            return new DevRoomPaginationState
            {
                page_size = presentationPageSize,
                page_count = PageCount,
                current_page_index = PageCount == 0 ? 0 : Mathf.Clamp(currentPageIndex, 0, PageCount - 1),
                first_visible_record_index = firstVisible,
                last_visible_record_index = visible.Length == 0 ? -1 : firstVisible + visible.Length - 1,
                total_record_count = TotalRecordCount,
                visible_stable_exhibit_ids = visible,
                selected_record_id = selectedRecordId
            };
        }

        /// <summary>
        /// Returns an empty list for an out-of-range index or a null page root. Inactive children
        /// are included, and blank IDs are dropped.
        /// </summary>
        private IReadOnlyList<string> GetVisibleStableExhibitIds()
        {
            if (PageCount == 0 || currentPageIndex < 0 || currentPageIndex >= PageCount || pageRoots[currentPageIndex] == null)
            {
                return Array.Empty<string>();
            }

            return pageRoots[currentPageIndex]
                .GetComponentsInChildren<DevRoomStableIdentity>(true)
                .Select(identity => identity.ExhibitId)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray();
        }

        /// <summary>
        /// A null page counts as zero. Blank-ID records are still counted, unlike in the visible ID
        /// list.
        /// </summary>
        private static int CountRecords(GameObject pageRoot)
        {
            return pageRoot == null
                ? 0
                : pageRoot.GetComponentsInChildren<DevRoomStableIdentity>(true).Length;
        }
    }

    /// <summary>
    /// Serializable holder for a primary diagnostic reason and any secondary reasons; both default
    /// to empty.
    /// </summary>
    [Serializable]
    public sealed class DevRoomDiagnosticClassification
    {
        public string primary_reason = "";
        public string[] secondary_reasons = Array.Empty<string>();
    }
}
