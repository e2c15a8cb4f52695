/*
 * Regroups the dev room's exhibit records into runtime pages of four, one set of pages per
 * diagnostic reason filter, and hands those pages to the page controller. On first use it captures
 * the authored layout: the controller's page roots, every record under the pages root sorted by
 * ordinal SortKey, the four slot poses of the first page, and each record's original parent and
 * local pose. ApplyFilter first restores that layout and destroys the previous runtime root, and
 * only then builds new pages, so filters never stack. The controller's page-state event keeps the
 * status text current, and a detail panel shows the selected record's focused detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    public abstract class DevRoomDiagnosticFilterControllerBase : MonoBehaviour
    {
        [SerializeField] private DevRoomPageController pageController;
        [SerializeField] private GameObject allPagesRoot;
        [SerializeField] private Text filterStateText;
        [SerializeField] private GameObject detailPanel;
        [SerializeField] private Text detailText;
        [SerializeField] private string currentFilter = DevRoomDiagnosticReasonPolicy.AllFilter;

        /// <summary>
        /// Keyed by ExhibitId with ordinal comparison; if two records share an id, the parent
        /// captured last overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, Transform> originalParents = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the component itself, so records with equal ExhibitIds still keep separate
        /// poses.
        /// </summary>
        private readonly Dictionary<DevRoomStableIdentity, (Vector3 position, Quaternion rotation, Vector3 scale)> originalLocalPoses = new();
        private GameObject[] originalPageRoots = Array.Empty<GameObject>();
        /// <summary>
        /// A non-empty array also marks that CaptureOriginalState has already run; it is never
        /// cleared, so the capture happens once per instance.
        /// </summary>
        private DevRoomStableIdentity[] orderedRecords = Array.Empty<DevRoomStableIdentity>();
        /// <summary>
        /// Index i is the pose of the i-th slot on the first authored page; filtered pages reuse
        /// these four poses so every page matches that layout.
        /// </summary>
        private Vector3[] originalSlotPositions = Array.Empty<Vector3>();
        private Quaternion[] originalSlotRotations = Array.Empty<Quaternion>();
        private Vector3[] originalSlotScales = Array.Empty<Vector3>();
        /// <summary>
        /// Holds every generated filtered page; null whenever the ALL filter is active or nothing
        /// has been built yet.
        /// </summary>
        private GameObject runtimeFilteredRoot;

        public string CurrentFilter => currentFilter;
        /// <summary>
        /// Recomputes the match over all records on every read rather than caching it.
        /// </summary>
        public int FilteredRecordCount => GetFilteredStableIds(currentFilter).Count;
        /// <summary>
        /// Ceiling division by four with a floor of one: 0 records give 1 page, 5 give 2, 8 give 2,
        /// 9 give 3.
        /// </summary>
        public int FilteredPageCount => Math.Max(1, (FilteredRecordCount + 3) / 4);
        public bool DetailVisible => detailPanel != null && detailPanel.activeSelf;

        /// <summary>
        /// Unsubscribes from the previous controller before replacing it so the handler is never
        /// attached twice; pages must not be null because it is subscribed to directly. A second
        /// Configure keeps the records captured the first time.
        /// </summary>
        public void Configure(
            DevRoomPageController pages,
            GameObject pagesRoot,
            Text stateText,
            GameObject focusedDetailPanel,
            Text focusedDetailText)
        {
            if (pageController != null)
            {
                pageController.PageStateChanged -= OnPageStateChanged;
            }
            pageController = pages;
            allPagesRoot = pagesRoot;
            filterStateText = stateText;
            detailPanel = focusedDetailPanel;
            detailText = focusedDetailText;
            pageController.PageStateChanged += OnPageStateChanged;
            CaptureOriginalState();
            ApplyFilter(DevRoomDiagnosticReasonPolicy.AllFilter);
            SetDetailVisible(false);
        }

        /// <summary>
        /// Remove-then-add keeps a single subscription even if Configure already ran before Awake;
        /// the serialized filter is applied only when a controller was assigned in the inspector.
        /// </summary>
        private void Awake()
        {
            CaptureOriginalState();
            if (pageController != null)
            {
                pageController.PageStateChanged -= OnPageStateChanged;
                pageController.PageStateChanged += OnPageStateChanged;
                ApplyFilter(currentFilter);
            }
            SetDetailVisible(false);
        }

        private void OnDestroy()
        {
            if (pageController != null)
            {
                pageController.PageStateChanged -= OnPageStateChanged;
            }
        }

        /// <summary>
        /// Throws for an unknown filter; the ids come back in SortKey order because orderedRecords
        /// was sorted at capture.
        /// </summary>
        public IReadOnlyList<string> GetFilteredStableIds(string filter)
        {
            DevRoomDiagnosticReasonPolicy.RequireKnownFilter(filter);
            CaptureOriginalState();
            return orderedRecords
                .Where(identity => Matches(identity, filter))
                .Select(identity => identity.ExhibitId)
                .ToArray();
        }

        /// <summary>
        /// Always validates before touching the scene, so an unknown filter leaves the current
        /// pages unchanged.
        /// </summary>
        public void ApplyFilter(string filter)
        {
            DevRoomDiagnosticReasonPolicy.RequireKnownFilter(filter);
            CaptureOriginalState();
            // Records must be moved back to their authored parents before the runtime root is
            // destroyed, otherwise they would be destroyed along with it.
            RestoreOriginalParents();
            DestroyRuntimeRoot();
            currentFilter = filter;

            // ALL hands the authored page roots back unchanged, four records per page.
            if (string.Equals(filter, DevRoomDiagnosticReasonPolicy.AllFilter, StringComparison.Ordinal))
            {
                pageController.Configure(
                    originalPageRoots,
                    4,
                    "UNRESOLVED DATA & PLACEHOLDER DIAGNOSTICS");
            }
            else
            {
                var filtered = orderedRecords
                    .Where(identity => Matches(identity, filter))
                    .ToArray();
                // At least one page is built, so a filter with no matches still yields one empty
                // page.
                var pageCount = Math.Max(1, (filtered.Length + 3) / 4);
                runtimeFilteredRoot = new GameObject($"FILTERED_PAGES_RUNTIME__{filter}");
                // Placed as a sibling of the authored pages root so it shares that root's parent
                // transform.
                runtimeFilteredRoot.transform.SetParent(allPagesRoot.transform.parent, false);
                var pageRoots = new List<GameObject>();
                for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    // Filter DECODER_REQUIRED, page index 0 of 3 pages gives
                    // FILTERED_PAGE__DECODER_REQUIRED__001_OF_003.
                    var pageRoot = new GameObject($"FILTERED_PAGE__{filter}__{pageIndex + 1:D3}_OF_{pageCount:D3}");
                    pageRoot.transform.SetParent(runtimeFilteredRoot.transform, false);
                    pageRoots.Add(pageRoot);
                    // Page index 2 takes filtered records 8 through 11, fewer on the last page.
                    var pageRecords = filtered.Skip(pageIndex * 4).Take(4).ToArray();
                    for (var slot = 0; slot < pageRecords.Length; slot++)
                    {
                        var record = pageRecords[slot].transform;
                        // worldPositionStays is false, then the local pose is overwritten with the
                        // matching first-page slot pose.
                        record.SetParent(pageRoot.transform, false);
                        record.localPosition = originalSlotPositions[slot];
                        record.localRotation = originalSlotRotations[slot];
                        record.localScale = originalSlotScales[slot];
                    }
                }

                // The authored pages are hidden so only the generated pages show; this method does
                // not reactivate them when switching back to ALL.
                foreach (var originalPage in originalPageRoots)
                {
                    if (originalPage != null)
                    {
                        originalPage.SetActive(false);
                    }
                }

                pageController.Configure(
                    pageRoots.ToArray(),
                    4,
                    "UNRESOLVED DATA & PLACEHOLDER DIAGNOSTICS");
            }

            // Every filter change starts on the first page with the detail panel closed, and the
            // status text is rebuilt last so it reads the reconfigured state.
            pageController.FirstPage();
            SetDetailVisible(false);
            RefreshFilterState();
        }

        /// <summary>
        /// Silently does nothing if the panel, its text or the controller is missing. Opening looks
        /// the selection up among all captured records by ordinal ExhibitId; when nothing matches
        /// or the record has no DevRoomExhibitPresentation, the panel shows NO RECORD SELECTED.
        /// </summary>
        public void ToggleSelectedRecordDetail()
        {
            if (detailPanel == null || detailText == null || pageController == null)
            {
                return;
            }
            CaptureOriginalState();
            if (string.IsNullOrWhiteSpace(pageController.SelectedRecordId))
            {
                // When there is no selection, the current page is set again before the selection
                // is read.
                pageController.SetPage(pageController.CurrentPageIndex);
            }
            var visible = !detailPanel.activeSelf;
            SetDetailVisible(visible);
            if (!visible)
            {
                return;
            }
            var selected = pageController.SelectedRecordId;
            var identity = orderedRecords.FirstOrDefault(value =>
                string.Equals(value.ExhibitId, selected, StringComparison.Ordinal));
            var presentation = identity == null ? null : identity.GetComponent<DevRoomExhibitPresentation>();
            detailText.text = presentation == null
                ? "NO RECORD SELECTED"
                : presentation.BuildFocusedDetail();
        }

        /// <summary>
        /// Needs both the controller and the pages root; until both exist it returns and leaves
        /// every cache empty, so later calls retry.
        /// </summary>
        private void CaptureOriginalState()
        {
            if (pageController == null || allPagesRoot == null || orderedRecords.Length > 0)
            {
                return;
            }

            originalPageRoots = pageController.PageRoots.ToArray();
            orderedRecords = allPagesRoot.GetComponentsInChildren<DevRoomStableIdentity>(true)
                .OrderBy(identity => identity.SortKey, StringComparer.Ordinal)
                .ToArray();
            // Slot order follows SortKey within the first page, so slot 0 is that page's
            // lowest-sorting record.
            var firstPageSlots = originalPageRoots[0].GetComponentsInChildren<DevRoomStableIdentity>(true)
                .OrderBy(identity => identity.SortKey, StringComparer.Ordinal)
                .ToArray();
            if (firstPageSlots.Length != 4)
            {
                // Any first page without exactly four identities aborts the capture before the
                // pose arrays or parent maps are filled.
                throw new InvalidOperationException(
                    "Diagnostic filter layout requires exactly four authoritative source slots.");
            }

            originalSlotPositions = firstPageSlots.Select(identity => identity.transform.localPosition).ToArray();
            originalSlotRotations = firstPageSlots.Select(identity => identity.transform.localRotation).ToArray();
            originalSlotScales = firstPageSlots.Select(identity => identity.transform.localScale).ToArray();
            foreach (var identity in orderedRecords)
            {
                // Taken before any filter reparents a record, so these are always the authored
                // parents and poses.
                originalParents[identity.ExhibitId] = identity.transform.parent;
                originalLocalPoses[identity] = (identity.transform.localPosition, identity.transform.localRotation, identity.transform.localScale);
            }
        }

        /// <summary>
        /// ALL matches every record; any other filter matches on the primary reason or any
        /// secondary reason, compared ordinally.
        /// </summary>
        private static bool Matches(DevRoomStableIdentity identity, string filter)
        {
            var presentation = identity.GetComponent<DevRoomExhibitPresentation>();
            if (string.Equals(filter, DevRoomDiagnosticReasonPolicy.AllFilter, StringComparison.Ordinal))
            {
                return true;
            }
            return string.Equals(presentation.PrimaryDiagnosticReason, filter, StringComparison.Ordinal) ||
                presentation.SecondaryDiagnosticReasons.Contains(filter, StringComparer.Ordinal);
        }

        /// <summary>
        /// Reparents without keeping world position, then reapplies the captured local pose,
        /// undoing the slot pose a filtered page applied.
        /// </summary>
        private void RestoreOriginalParents()
        {
            foreach (var identity in orderedRecords)
            {
                if (originalParents.TryGetValue(identity.ExhibitId, out var parent))
                {
                    identity.transform.SetParent(parent, false);
                }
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
            if (runtimeFilteredRoot == null)
            {
                return;
            }
            // Destroy is deferred to the end of the frame during play; edit mode needs
            // DestroyImmediate because Destroy cannot be used there. The field is cleared either
            // way.
            if (Application.isPlaying)
            {
                Destroy(runtimeFilteredRoot);
            }
            else
            {
                DestroyImmediate(runtimeFilteredRoot);
            }
            runtimeFilteredRoot = null;
        }

        private void RefreshFilterState()
        {
            if (filterStateText == null || pageController == null)
            {
                return;
            }
            var state = pageController.CurrentState;
            // Indexes are zero-based: first 4 and last 7 display as 5-8; zero records display just
            // 0.
            var visibleRange = state.total_record_count == 0
                ? "0"
                : $"{state.first_visible_record_index + 1}-{state.last_visible_record_index + 1}";
            filterStateText.text =
                $"FILTER: {DevRoomDiagnosticReasonPolicy.FilterLabel(currentFilter)}\n" +
                $"FILTERED RECORDS: {state.total_record_count}  |  PAGES: {state.page_count}\n" +
                $"CURRENT PAGE: {state.current_page_index + 1}  |  VISIBLE: {visibleRange}";
        }

        private void OnPageStateChanged(DevRoomPaginationState state)
        {
            RefreshFilterState();
        }

        /// <summary>
        /// Only toggles the panel's active state; the text is filled by ToggleSelectedRecordDetail.
        /// </summary>
        private void SetDetailVisible(bool visible)
        {
            if (detailPanel != null)
            {
                detailPanel.SetActive(visible);
            }
        }
    }
}
