/*
 * Narrows a fixed set of diagnostic exhibits to those whose primary or secondary diagnostic reason
 * matches a filter, and pages them four at a time through DevRoomPageController. On first use it
 * snapshots the authored pages, the records sorted by SortKey, each record's parent and local
 * pose, and the poses of the four slots on the first page. A filter other than "ALL" moves
 * matching records under a runtime root of new pages posed like those slots, and hides the
 * authored pages. Every ApplyFilter first restores the snapshot. Page-state events refresh a
 * status text, and a detail panel shows the selected record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    [DisallowMultipleComponent]
    public sealed class DevRoomDiagnosticFilterController : MonoBehaviour
    {
        [SerializeField] private DevRoomPageController pageController;
        [SerializeField] private GameObject allPagesRoot;
        [SerializeField] private Text filterStateText;
        [SerializeField] private GameObject detailPanel;
        [SerializeField] private Text detailText;
        /// <summary>
        /// The serialized filter must be one that DevRoomDiagnosticReasonPolicy accepts, because
        /// Awake passes it straight to ApplyFilter.
        /// </summary>
        [SerializeField] private string currentFilter = "ALL";
        /// <summary>
        /// Keyed by ExhibitId with ordinal comparison. Records that share an ExhibitId overwrite
        /// each other here, so they all restore to the last one's parent.
        /// </summary>
        private readonly Dictionary<string, Transform> originalParents = new Dictionary<string, Transform>(StringComparer.Ordinal);
        private GameObject[] originalPageRoots = Array.Empty<GameObject>();
        private DevRoomStableIdentity[] orderedRecords = Array.Empty<DevRoomStableIdentity>();
        /// <summary>
        /// Index i holds the local pose of the i-th slot on the first authored page in SortKey
        /// order. Filtered pages place their i-th record at that pose.
        /// </summary>
        private Vector3[] originalSlotPositions = Array.Empty<Vector3>();
        private Quaternion[] originalSlotRotations = Array.Empty<Quaternion>();
        private Vector3[] originalSlotScales = Array.Empty<Vector3>();
        /// <summary>
        /// Keyed by component reference rather than id, so each record gets back its own pose even
        /// when ExhibitIds collide.
        /// </summary>
        private readonly Dictionary<DevRoomStableIdentity, (Vector3 position, Quaternion rotation, Vector3 scale)> originalLocalPoses = new Dictionary<DevRoomStableIdentity, (Vector3 position, Quaternion rotation, Vector3 scale)>();
        /// <summary>
        /// Holds the generated filtered pages. It is null while the "ALL" filter is active and
        /// after DestroyRuntimeRoot.
        /// </summary>
        private GameObject runtimeFilteredRoot;

        public string CurrentFilter => currentFilter;
        /// <summary>
        /// Rebuilds the filtered list on every read, and throws like GetFilteredStableIds when the
        /// filter is unknown.
        /// </summary>
        public int FilteredRecordCount => GetFilteredStableIds(currentFilter).Count;
        /// <summary>
        /// Rounds up to whole pages of four and never drops below one page: 9 records give (9+3)/4
        /// = 3 pages, and 0 records give 1.
        /// </summary>
        public int FilteredPageCount => Math.Max(1, (FilteredRecordCount + 3) / 4);
        public bool DetailVisible => detailPanel != null && detailPanel.activeSelf;

        public void Configure(DevRoomPageController pages, GameObject pagesRoot, Text stateText,
            GameObject focusedDetailPanel, Text focusedDetailText)
        {
            // Detaches from the old page controller before replacing it, so the old controller's
            // events stop calling this component.
            if (pageController != null) pageController.PageStateChanged -= OnPageStateChanged;
            pageController = pages;
            allPagesRoot = pagesRoot;
            filterStateText = stateText;
            detailPanel = focusedDetailPanel;
            detailText = focusedDetailText;
            // pages must be non-null here, because this path has no null check, unlike Awake.
            pageController.PageStateChanged += OnPageStateChanged;
            // Capture only runs while no records are stored. The roots passed here are therefore
            // snapshotted only if nothing was captured earlier, for example in Awake.
            CaptureOriginalState();
            ApplyFilter("ALL");
            SetDetailVisible(false);
        }
        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even if the handler
        /// was already attached.
        /// </summary>
        private void Awake() { CaptureOriginalState(); if (pageController != null) { pageController.PageStateChanged -= OnPageStateChanged; pageController.PageStateChanged += OnPageStateChanged; ApplyFilter(currentFilter); } SetDetailVisible(false); }
        private void OnDestroy() { if (pageController != null) pageController.PageStateChanged -= OnPageStateChanged; }

        public IReadOnlyList<string> GetFilteredStableIds(string filter)
        {
            DevRoomDiagnosticReasonPolicy.RequireKnownFilter(filter);
            // Ensures the snapshot exists, so the list reflects authored order even before any
            // filter has been applied.
            CaptureOriginalState();
            // The returned ids keep the SortKey order of orderedRecords.
            return orderedRecords.Where(identity => Matches(identity, filter)).Select(identity => identity.ExhibitId).ToArray();
        }

        public void ApplyFilter(string filter)
        {
            // Parents are restored before the runtime root is destroyed. Otherwise records still
            // parented under that root would be destroyed along with it.
            DevRoomDiagnosticReasonPolicy.RequireKnownFilter(filter); CaptureOriginalState(); RestoreOriginalParents(); DestroyRuntimeRoot(); currentFilter = filter;
            if (string.Equals(filter, "ALL", StringComparison.Ordinal))
            {
                // "ALL" hands the authored pages back to the page controller unchanged, with four
                // records per page.
                pageController.Configure(originalPageRoots, 4,
                    "UNRESOLVED DATA & PLACEHOLDER DIAGNOSTICS");
            }
            else
            {
                var filtered = orderedRecords.Where(identity => Matches(identity, filter)).ToArray();
                runtimeFilteredRoot = new GameObject("FILTERED_PAGES_RUNTIME__" + filter);
                // The runtime root is made a sibling of allPagesRoot, so it shares the same parent
                // space.
                runtimeFilteredRoot.transform.SetParent(allPagesRoot.transform.parent, false);
                var pages = new List<GameObject>();
                // Uses the same rounding as FilteredPageCount, so a filter with no matches still
                // yields one empty page.
                var pageCount = Math.Max(1, (filtered.Length + 3) / 4);
                for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    var page = new GameObject($"FILTERED_PAGE__{filter}__{pageIndex + 1:D3}_OF_{pageCount:D3}");
                    page.transform.SetParent(runtimeFilteredRoot.transform, false);
                    pages.Add(page);
                    // Page p takes records 4p through 4p+3. With 6 matches, page 0 gets records
                    // 0-3 and page 1 gets records 4-5, leaving slots 2 and 3 empty.
                    var slice = filtered.Skip(pageIndex * 4).Take(4).ToArray();
                    for (var slot = 0; slot < slice.Length; slot++)
                    {
                        var child = slice[slot].transform;
                        // worldPositionStays is false, so the slot pose set below is applied in
                        // the new page's local space.
                        child.SetParent(page.transform, false);
                        child.localPosition = originalSlotPositions[slot];
                        child.localRotation = originalSlotRotations[slot];
                        child.localScale = originalSlotScales[slot];
                    }
                }
                // Authored pages are hidden so their remaining non-matching records don't appear
                // alongside the filtered pages.
                foreach (var originalPage in originalPageRoots) if (originalPage != null) originalPage.SetActive(false);
                pageController.Configure(pages.ToArray(), 4,
                    "UNRESOLVED DATA & PLACEHOLDER DIAGNOSTICS");
            }
            // Every filter change returns to the first page, closes the detail panel and rewrites
            // the status text.
            pageController.FirstPage();
            SetDetailVisible(false);
            RefreshFilterState();
        }

        public void ToggleSelectedRecordDetail()
        {
            if (detailPanel == null || detailText == null || pageController == null) return;
            CaptureOriginalState();
            // With no selection, the current page is re-applied before the selection is read
            // below.
            if (string.IsNullOrWhiteSpace(pageController.SelectedRecordId)) pageController.SetPage(pageController.CurrentPageIndex);
            var open = !detailPanel.activeSelf;
            SetDetailVisible(open);
            // Closing the panel leaves the last detail text in place.
            if (!open) return;
            var selected = pageController.SelectedRecordId;
            var record = orderedRecords
                .FirstOrDefault(value => string.Equals(value.ExhibitId, selected, StringComparison.Ordinal));
            var presentation = record == null ? null : record.GetComponent<DevRoomExhibitPresentation>();
            // Shows the placeholder text in three cases: no selection, a selected id that matches
            // no record, or a record without a DevRoomExhibitPresentation.
            detailText.text = presentation == null ? "NO RECORD SELECTED" : presentation.BuildFocusedDetail();
        }

        private void CaptureOriginalState()
        {
            // The snapshot is taken once. After it holds any records, later calls return
            // immediately. It also waits until both the page controller and the pages root are
            // set.
            if (pageController == null || allPagesRoot == null || orderedRecords.Length != 0) return;
            originalPageRoots = pageController.PageRoots.ToArray();
            orderedRecords = allPagesRoot.GetComponentsInChildren<DevRoomStableIdentity>(true)
                .OrderBy(identity => identity.SortKey, StringComparer.Ordinal).ToArray();
            // Slot poses come only from the first authored page, which must hold exactly four
            // records.
            var slots = originalPageRoots[0].GetComponentsInChildren<DevRoomStableIdentity>(true)
                .OrderBy(identity => identity.SortKey, StringComparer.Ordinal).ToArray();
            if (slots.Length != 4) throw new InvalidOperationException("Diagnostic filter layout requires exactly four authoritative source slots.");
            originalSlotPositions = slots.Select(identity => identity.transform.localPosition).ToArray();
            originalSlotRotations = slots.Select(identity => identity.transform.localRotation).ToArray();
            originalSlotScales = slots.Select(identity => identity.transform.localScale).ToArray();
            foreach (var identity in orderedRecords)
            {
                originalParents[identity.ExhibitId] = identity.transform.parent;
                originalLocalPoses[identity] = (identity.transform.localPosition, identity.transform.localRotation, identity.transform.localScale);
            }
        }

        private static bool Matches(DevRoomStableIdentity identity, string filter)
        {
            var presentation = identity.GetComponent<DevRoomExhibitPresentation>();
            // "ALL" matches every record. Other filters match the primary reason or any secondary
            // reason, compared ordinally.
            if (string.Equals(filter, "ALL", StringComparison.Ordinal)) return true;
            return string.Equals(presentation.PrimaryDiagnosticReason, filter, StringComparison.Ordinal)
                || presentation.SecondaryDiagnosticReasons.Contains(filter, StringComparer.Ordinal);
        }

        private void RestoreOriginalParents()
        {
            foreach (var identity in orderedRecords)
            {
                // Records missing from either map keep their current parent or pose.
                if (originalParents.TryGetValue(identity.ExhibitId, out var parent)) identity.transform.SetParent(parent, false);
                if (originalLocalPoses.TryGetValue(identity, out var pose))
                {
                    identity.transform.localPosition = pose.position;
                    identity.transform.localRotation = pose.rotation;
                    identity.transform.localScale = pose.scale;
                }
            }
        }

        private void DestroyRuntimeRoot()
        {
            if (runtimeFilteredRoot == null) return;
            // In play mode Destroy defers removal to the end of the frame. Outside play mode
            // DestroyImmediate is required, because Destroy is not allowed in edit mode.
            if (Application.isPlaying) Destroy(runtimeFilteredRoot); else DestroyImmediate(runtimeFilteredRoot);
            runtimeFilteredRoot = null;
        }

        private void RefreshFilterState()
        {
            if (filterStateText == null || pageController == null) return;
            var state = pageController.CurrentState;
            // Indices are zero-based but shown one-based: first 4 and last 7 display as "5-8". A
            // zero total shows "0".
            var visible = state.total_record_count == 0 ? "0" : $"{state.first_visible_record_index + 1}-{state.last_visible_record_index + 1}";
            filterStateText.text = $"FILTER: {DevRoomDiagnosticReasonPolicy.FilterLabel(currentFilter)}\nFILTERED RECORDS: {state.total_record_count}  |  PAGES: {state.page_count}\nCURRENT PAGE: {state.current_page_index + 1}  |  VISIBLE: {visible}";
        }

        /// <summary>
        /// Any page change reported by the controller rewrites the status text.
        /// </summary>
        private void OnPageStateChanged(DevRoomPaginationState state) => RefreshFilterState();
        private void SetDetailVisible(bool visible) { if (detailPanel != null) detailPanel.SetActive(visible); }
    }
}
