/*
 * Runs a development-only in-game browser over the map atlas, drawn with Unity's immediate-mode
 * GUI. Opening it loads a JSON index from disk once, parses it, checks it against the loader's
 * package store, builds the filter option lists and runs the first paged query. Filter and page
 * controls only set fields and mark the query dirty; the query is re-run at the start of the next
 * window draw. Selecting an entry loads and parses that map's package and manifest, rejects them
 * if they disagree with the index entry, and builds the arrival list for the current level.
 * Loading passes the chosen map, level and arrival to the shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

[DisallowMultipleComponent]
public sealed class ArenaAtlasReviewControllerV01 : MonoBehaviour
{
    /// <summary>
    /// Identifier string for this component; it is not read anywhere in the code shown.
    /// </summary>
    public const string RuntimeId = "ARENA_ATLAS_REVIEW_CONTROLLER_V01";
    /// <summary>
    /// With no override set, the index path is this directory and the filename below, both under
    /// Application.dataPath.
    /// </summary>
    public const string IndexDirectory = "ArenaAtlasReviewV01";
    public const string IndexFilename = "ARENA_ATLAS_REVIEW_INDEX_V01.json";
    /// <summary>
    /// Number of entries per list page; SelectRandom also uses it to turn an absolute match index
    /// into a page and an offset.
    /// </summary>
    public const int PageSize = 14;

    public ArenaGameStartShellV01 Shell;
    public ArenaProductionMapLoaderV01 MapLoader;
    /// <summary>
    /// Blank or whitespace means the default path under the data folder is used; any other value is
    /// made absolute and used as-is.
    /// </summary>
    public string IndexPathOverride = "";

    /// <summary>
    /// One start choice for the selected level. A null ExplicitPoint means ArrivalId is a
    /// player-start anchor id. A set point means ArrivalId is a cell id for the fallback position.
    /// </summary>
    private sealed class ArrivalChoice
    {
        public ArrivalChoice(string arrivalId, ArenaMapPositionV01? explicitPoint)
        {
            ArrivalId = arrivalId;
            ExplicitPoint = explicitPoint;
        }
        public string ArrivalId { get; }
        public ArenaMapPositionV01? ExplicitPoint { get; }
    }

    private ArenaAtlasReviewIndexV01 index;
    private ArenaAtlasReviewPageV01 page;
    private ArenaAtlasReviewEntryV01 selected;
    private ArenaNormalizedMapPackage selectedPackage;
    private ArenaMapPackageManifestV01 selectedManifest;
    /// <summary>
    /// Cycled by its button through the integer values 0, 1 and 2 using modulo 3.
    /// </summary>
    private ArenaAtlasReviewExceptionFilterV01 exceptionFilter;
    private int pageIndex;
    private int selectedLevelIndex;
    private int selectedArrivalIndex;
    private Vector2 listScroll;
    private Vector2 detailsScroll;
    private string search = "";
    private string province = "";
    private string locationClass = "";
    private string mapFamily = "";
    private string validationDisposition = "";
    /// <summary>
    /// Each option list starts with an empty string, which stands for "ALL" in the filter buttons.
    /// </summary>
    private string[] provinces = { "" };
    private string[] locationClasses = { "" };
    private string[] mapFamilies = { "" };
    private string[] validationDispositions = { "" };
    private readonly List<ArrivalChoice> arrivals = new();
    /// <summary>
    /// Seed for the random-sample generator, so the sequence of random picks repeats for each new
    /// instance.
    /// </summary>
    private uint randomState = 0x41544C41u;
    private Rect window = new(18f, 18f, 1180f, 760f);
    /// <summary>
    /// Starts true so the first RefreshQuery after an index is set builds a page.
    /// </summary>
    private bool queryDirty = true;

    public bool IsOpen { get; private set; }
    public bool IndexReady => index != null;
    public int EntryCount => index?.EntryCount ?? 0;
    public int SelectedExceptionCount => selected?.ExceptionCount ?? 0;
    public string SelectedMapId => selected?.MapId ?? "";
    public string LastStatus { get; private set; } = "ATLAS REVIEW NOT OPENED";
    /// <summary>
    /// True only in the editor or a debug build; Awake, Update, Open and OnGUI all check it.
    /// </summary>
    public bool DevelopmentGateOpen => Application.isEditor || Debug.isDebugBuild;
    public string ResolvedIndexPath => Path.GetFullPath(string.IsNullOrWhiteSpace(IndexPathOverride)
        ? Path.Combine(Application.dataPath, IndexDirectory, IndexFilename)
        : IndexPathOverride);

    /// <summary>
    /// Shell is required; the loader may be null here, but Open will then throw until a loader is
    /// set.
    /// </summary>
    public void Bind(ArenaGameStartShellV01 shell, ArenaProductionMapLoaderV01 loader)
    {
        Shell = shell ?? throw new ArgumentNullException(nameof(shell));
        MapLoader = loader;
    }

    private void Awake()
    {
        // Outside development builds the component disables itself, so Update and OnGUI are not
        // called.
        if (!DevelopmentGateOpen)
        {
            enabled = false;
            return;
        }
        Shell ??= GetComponent<ArenaGameStartShellV01>();
        // Takes the loader from the shell first and searches the scene only when the shell has
        // none.
        MapLoader ??= Shell?.MapLoader ?? UnityEngine.Object.FindAnyObjectByType<ArenaProductionMapLoaderV01>();
    }

    private void Update()
    {
        if (!DevelopmentGateOpen) return;
        // F10 toggles. Escape is checked in the else branch, so a frame where F10 is pressed never
        // also runs the Escape close.
        if (Input.GetKeyDown(KeyCode.F10))
        {
            if (IsOpen) Close(); else Open();
        }
        else if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
        }
    }

    public void Open()
    {
        if (!DevelopmentGateOpen)
            throw new InvalidOperationException("ATLAS_REVIEW_DEVELOPMENT_BUILD_REQUIRED");
        if (Shell == null || MapLoader == null)
            throw new InvalidOperationException("ATLAS_REVIEW_PRODUCT_BINDING_REQUIRED");
        // Runs before IsOpen is set, so a missing or invalid index throws and leaves the browser
        // closed.
        EnsureIndex();
        IsOpen = true;
        Shell.SetAtlasReviewInterfaceOpen(true);
        LastStatus = $"ATLAS REVIEW READY — {index!.EntryCount:N0} MAPS";
    }

    public void Close()
    {
        // Closing twice does nothing the second time, so the shell is told only once.
        if (!IsOpen) return;
        IsOpen = false;
        Shell?.SetAtlasReviewInterfaceOpen(false);
        LastStatus = "ATLAS REVIEW CLOSED";
    }

    /// <summary>
    /// Clears the selection and arrivals without telling the shell. The loaded index, filters and
    /// page are kept.
    /// </summary>
    public void CloseForSessionBoundary()
    {
        IsOpen = false;
        selected = null;
        selectedPackage = null;
        selectedManifest = null;
        arrivals.Clear();
    }

    /// <summary>
    /// Replaces any loaded index with the given JSON. The store cross-check runs only when it is
    /// asked for.
    /// </summary>
    public void InitializeIndexForTests(string json, bool crossCheckProductStore = false)
    {
        index = ArenaAtlasReviewRuntimeV01.ParseAndValidate(json);
        if (crossCheckProductStore) ValidateAgainstProductStore(index);
        PopulateOptions();
        pageIndex = 0;
        queryDirty = true;
        RefreshQuery();
        LastStatus = $"ATLAS REVIEW TEST INDEX READY — {index.EntryCount:N0} MAPS";
    }

    public bool SelectMap(string mapId)
    {
        EnsureIndex();
        // Uses an ordinal match on MapId; SingleOrDefault throws if two entries share the id.
        var entry = index!.Entries.SingleOrDefault(value => string.Equals(value.MapId, mapId, StringComparison.Ordinal));
        if (entry is null)
        {
            LastStatus = "MAP NOT FOUND — " + mapId;
            return false;
        }
        Select(entry);
        return true;
    }

    public bool LoadSelectedMap()
    {
        // The level and arrival indices used below are kept in range by the clamping in Select and
        // RefreshArrivals.
        if (!IsOpen || Shell == null || selected is null || selectedPackage is null || arrivals.Count == 0)
        {
            LastStatus = "SELECT A LOADABLE MAP FIRST";
            return false;
        }
        var level = selectedPackage.Levels[selectedLevelIndex];
        var arrival = arrivals[selectedArrivalIndex];
        bool loaded = Shell.TryLoadAtlasReviewMap(selected.MapId, level.LevelId, arrival.ArrivalId, arrival.ExplicitPoint, out string message);
        LastStatus = message;
        return loaded;
    }

    private void EnsureIndex()
    {
        // The index is read from disk only once; later calls reuse it.
        if (index != null) return;
        string path = ResolvedIndexPath;
        if (!File.Exists(path)) throw new FileNotFoundException("ATLAS_REVIEW_INDEX_MISSING", path);
        index = ArenaAtlasReviewRuntimeV01.ParseAndValidate(File.ReadAllText(path));
        ValidateAgainstProductStore(index);
        PopulateOptions();
        queryDirty = true;
        RefreshQuery();
    }

    private void ValidateAgainstProductStore(ArenaAtlasReviewIndexV01 value)
    {
        if (MapLoader?.PackageStore == null)
            throw new InvalidOperationException("ATLAS_REVIEW_PACKAGE_STORE_REQUIRED");
        var catalog = MapLoader.PackageStore.Catalog;
        // The index must hold one entry per store map plus exactly one bootstrap entry. For
        // example, a catalog of 250 maps needs 251 index entries.
        if (value.EntryCount != catalog.Entries.Length + 1)
            throw new InvalidOperationException("ATLAS_REVIEW_PRODUCT_DENOMINATOR_MISMATCH");
        var reviewById = value.Entries.ToDictionary(entry => entry.MapId, StringComparer.Ordinal);
        foreach (var product in catalog.Entries)
        {
            // Level ids must match in order. Arrival anchor ids are compared after sorting, so
            // their order is ignored but duplicates still count.
            if (!reviewById.TryGetValue(product.MapId, out var review) || review.Bootstrap
                || !string.Equals(review.LocationId, product.LocationId, StringComparison.Ordinal)
                || !review.LevelIds.SequenceEqual(product.LevelIds, StringComparer.Ordinal)
                || !review.ArrivalAnchorIds.OrderBy(static item => item, StringComparer.Ordinal)
                    .SequenceEqual(product.ArrivalAnchorIds.OrderBy(static item => item, StringComparer.Ordinal), StringComparer.Ordinal))
                throw new InvalidOperationException("ATLAS_REVIEW_PRODUCT_IDENTITY_MISMATCH:" + product.MapId);
        }
        // Single throws unless exactly one entry is flagged as bootstrap. That entry must be the
        // map the loader treats as bootstrap.
        var bootstrap = value.Entries.Single(entry => entry.Bootstrap);
        if (!MapLoader.IsBootstrapMap(bootstrap.MapId))
            throw new InvalidOperationException("ATLAS_REVIEW_BOOTSTRAP_MISMATCH");
    }

    private void PopulateOptions()
    {
        provinces = WithAll(ArenaAtlasReviewRuntimeV01.ProvinceOptions(index));
        locationClasses = WithAll(ArenaAtlasReviewRuntimeV01.LocationClassOptions(index));
        mapFamilies = WithAll(ArenaAtlasReviewRuntimeV01.MapFamilyOptions(index));
        validationDispositions = WithAll(ArenaAtlasReviewRuntimeV01.ValidationDispositionOptions(index));
    }

    /// <summary>
    /// Puts the empty "ALL" option in front of the values from the runtime, e.g. ["A","B"] becomes
    /// ["","A","B"].
    /// </summary>
    private static string[] WithAll(IReadOnlyList<string> values) => new[] { "" }.Concat(values).ToArray();

    private ArenaAtlasReviewQueryV01 CurrentQuery() => new(
        search, province, locationClass, mapFamily, validationDisposition, exceptionFilter);

    private void RefreshQuery()
    {
        // Does nothing unless something has changed, so calling it every frame costs nothing.
        if (!queryDirty || index == null) return;
        page = ArenaAtlasReviewRuntimeV01.Query(index, CurrentQuery(), pageIndex, PageSize);
        // Takes the page index from the returned page, so the page that was actually returned
        // becomes the current one.
        pageIndex = page.PageIndex;
        queryDirty = false;
    }

    private void Select(ArenaAtlasReviewEntryV01 entry)
    {
        if (MapLoader == null)
            throw new InvalidOperationException("ATLAS_REVIEW_MAP_LOADER_REQUIRED");
        selected = entry;
        string packageJson;
        string manifestJson;
        if (entry.Bootstrap)
        {
            // The bootstrap map is not in the package store; its package and manifest come from
            // the loader's text assets.
            packageJson = MapLoader.BootstrapPackage?.text ?? throw new InvalidOperationException("ATLAS_REVIEW_BOOTSTRAP_PACKAGE_REQUIRED");
            manifestJson = MapLoader.BootstrapManifest?.text ?? throw new InvalidOperationException("ATLAS_REVIEW_BOOTSTRAP_MANIFEST_REQUIRED");
        }
        else
        {
            var loaded = MapLoader.PackageStore.Load(entry.MapId);
            packageJson = loaded.PackageJson;
            manifestJson = loaded.ManifestJson;
        }
        selectedPackage = ArenaProductionMapLoaderV01.ParsePackage(packageJson);
        selectedManifest = ArenaProductionMapLoaderV01.ParseManifest(manifestJson);
        // The parsed package and manifest must agree with the index entry on map id, location,
        // family and source kind, and the number of exception dispositions must equal the entry's
        // exception count.
        if (!string.Equals(selectedPackage.Identity.MapId, entry.MapId, StringComparison.Ordinal)
            || !string.Equals(selectedManifest.LocationId, entry.LocationId, StringComparison.Ordinal)
            || !string.Equals(selectedManifest.MapFamily, entry.MapFamily, StringComparison.Ordinal)
            || !string.Equals(selectedPackage.Identity.SourceKind, entry.SourceKind, StringComparison.Ordinal)
            || selectedManifest.ExceptionDispositions.Count != entry.ExceptionCount)
            throw new InvalidOperationException("ATLAS_REVIEW_SELECTED_PACKAGE_IDENTITY_MISMATCH:" + entry.MapId);
        // Keeps the previous level index when the new map has enough levels. This relies on at
        // least one level, because Math.Clamp throws when the maximum is below the minimum.
        selectedLevelIndex = Math.Clamp(selectedLevelIndex, 0, selectedPackage.Levels.Count - 1);
        RefreshArrivals();
        LastStatus = "SELECTED — " + entry.MapId;
    }

    private void RefreshArrivals()
    {
        arrivals.Clear();
        if (selectedPackage is null) return;
        var level = selectedPackage.Levels[selectedLevelIndex];
        // Every player-start anchor on the current level becomes one arrival choice, in package
        // order.
        foreach (var anchor in selectedPackage.PlayerStartAnchors.Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal)))
            arrivals.Add(new ArrivalChoice(anchor.AnchorId, null));
        if (arrivals.Count == 0)
        {
            // With no anchors, it falls back to the first non-solid walkable cell on the level
            // (walkable either without doors or when a door is open), taking the lowest Y and then
            // the lowest X. First throws if the level has no such cell.
            var cell = selectedPackage.CellRegistry
                .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) && !value.Solid && (value.WalkableWithoutDoors || value.WalkableWhenDoorOpen))
                .OrderBy(value => value.Y).ThenBy(value => value.X).First();
            // The cell's X and Y are turned into the cell-centre position in Arena units, which is
            // passed on as the explicit arrival point.
            arrivals.Add(new ArrivalChoice(cell.CellId, new ArenaMapPositionV01(
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cell.X),
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cell.Y))));
        }
        selectedArrivalIndex = Math.Clamp(selectedArrivalIndex, 0, arrivals.Count - 1);
    }

    private void OnGUI()
    {
        if (!IsOpen || !DevelopmentGateOpen) return;
        // The negative depth draws this window in front of other immediate-mode GUI.
        GUI.depth = -2000;
        // Fills the screen minus an 18-pixel margin on each side, with a floor of 900×620. For
        // example, a 1920×1080 screen gives 1884×1044.
        window.width = Math.Max(900, Screen.width - 36);
        window.height = Math.Max(620, Screen.height - 36);
        window = GUI.Window(GetInstanceID(), window, DrawWindow, "TES ARENA — DEVELOPMENT ATLAS REVIEW V01");
    }

    private void DrawWindow(int id)
    {
        // Applies any filter or page change made by a button in an earlier frame before drawing
        // the list.
        RefreshQuery();
        GUILayout.Label("DEVELOPMENT BUILD ONLY • F10 / ESC CLOSE • INDEX IS CROSS-CHECKED AGAINST THE SHIPPED PACKAGE STORE");
        GUILayout.BeginHorizontal();
        GUILayout.Label("Search", GUILayout.Width(52));
        string nextSearch = GUILayout.TextField(search, GUILayout.MinWidth(260));
        // Any edit to the search text starts again from page one.
        if (!string.Equals(nextSearch, search, StringComparison.Ordinal)) { search = nextSearch; ResetQuery(); }
        DrawCycle("Province", ref province, provinces, 230);
        DrawCycle("Location", ref locationClass, locationClasses, 190);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        DrawCycle("Family", ref mapFamily, mapFamilies, 330);
        DrawCycle("Disposition", ref validationDisposition, validationDispositions, 270);
        if (GUILayout.Button("Exceptions: " + exceptionFilter, GUILayout.Width(210)))
        {
            // Steps the filter through 0, 1, 2 and back to 0.
            exceptionFilter = (ArenaAtlasReviewExceptionFilterV01)(((int)exceptionFilter + 1) % 3);
            ResetQuery();
        }
        if (GUILayout.Button("Clear filters", GUILayout.Width(110))) ClearFilters();
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("◀ Page", GUILayout.Width(80))) ChangePage(-1);
        // Shows the page number counting from 1, while the query counts pages from 0.
        GUILayout.Label(page == null ? "No index" : $"Page {page.PageIndex + 1:N0}/{page.TotalPages:N0} • matches {page.TotalEntries:N0} • atlas {index!.EntryCount:N0}", GUILayout.Width(330));
        if (GUILayout.Button("Page ▶", GUILayout.Width(80))) ChangePage(1);
        if (GUILayout.Button("Previous map", GUILayout.Width(105))) MoveSelection(-1);
        if (GUILayout.Button("Next map", GUILayout.Width(95))) MoveSelection(1);
        if (GUILayout.Button("Random sample", GUILayout.Width(110))) SelectRandom();
        if (GUILayout.Button("Next exception", GUILayout.Width(110))) SelectNextException();
        if (GUILayout.Button("Blocking/review", GUILayout.Width(110))) SelectBlockingOrReview();
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("CLOSE", GUILayout.Width(80))) Close();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // The list takes 56% of the window width; the details panel gets the rest.
        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Width(window.width * 0.56f), GUILayout.ExpandHeight(true));
        if (page != null)
            foreach (var entry in page.Entries)
            {
                string marker = selected != null && string.Equals(selected.MapId, entry.MapId, StringComparison.Ordinal) ? "▶ " : "  ";
                // M marks an entry flagged as materialized; P marks all others.
                string mode = entry.Materialized ? "M" : "P";
                if (GUILayout.Button($"{marker}{mode}  {entry.MapId}  [{entry.MapFamily}]  E:{entry.ExceptionCount}"))
                    Select(entry);
            }
        GUILayout.EndScrollView();

        detailsScroll = GUILayout.BeginScrollView(detailsScroll, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        DrawSelectedDetails();
        GUILayout.EndScrollView();
        GUILayout.EndHorizontal();
        GUILayout.Label(LastStatus);
        // Only the top 24-pixel strip drags the window, so clicks on controls are not taken as
        // drags.
        GUI.DragWindow(new Rect(0, 0, window.width, 24));
    }

    private void DrawSelectedDetails()
    {
        if (selected is null || selectedPackage is null || selectedManifest is null)
        {
            GUILayout.Label("Select a map to inspect its actual normalized package.");
            return;
        }
        GUILayout.Label(selected.MapId);
        GUILayout.Label("Location: " + selected.LocationId);
        GUILayout.Label("Province / class: " + selected.ProvinceId + " / " + selected.LocationClass);
        GUILayout.Label("Family / source kind: " + selected.MapFamily + " / " + selected.SourceKind);
        GUILayout.Label("Source: " + selectedPackage.Provenance.PrimarySource);
        GUILayout.Label("Template: " + (selected.SourceTemplate.Length == 0 ? "DIRECT" : selected.SourceTemplate));
        GUILayout.Label("Disposition / exceptions: " + selected.ValidationDisposition + " / " + selected.ExceptionCount);
        // Joins the palette ids from surface bindings and from doors, removes duplicates, sorts
        // them and shows at most 12.
        GUILayout.Label("Palette(s): " + string.Join(", ", selectedPackage.SurfaceBindings.Select(value => value.PaletteId)
            .Concat(selectedPackage.DoorDescriptors.Select(value => value.PaletteId))
            .Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).Take(12)));
        GUILayout.Label("Texture identities: " + selectedPackage.SurfaceBindings.Select(value => value.TextureIdentity).Distinct(StringComparer.Ordinal).Count());
        GUILayout.Label($"Population {selectedPackage.MonsterSpawnAnchors.Count + selectedPackage.NpcAnchors.Count} • " +
            $"containers {selectedManifest.ContainerReferences.Count} • fixed items {selectedManifest.FixedItemReferences.Count} • " +
            $"loot refs {selectedManifest.LootReferences.Count}");
        GUILayout.Label($"Transitions {selectedPackage.LevelTransitions.Count} • automap levels {selectedPackage.AutomapTopology.Count} • " +
            $"cells {selectedPackage.CellRegistry.Count:N0} • doors {selectedPackage.DoorDescriptors.Count}");
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("◀ Level", GUILayout.Width(75))) ChangeLevel(-1);
        GUILayout.Label(selectedPackage.Levels[selectedLevelIndex].LevelId);
        if (GUILayout.Button("Level ▶", GUILayout.Width(75))) ChangeLevel(1);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("◀ Arrival", GUILayout.Width(75))) ChangeArrival(-1);
        GUILayout.Label(arrivals.Count == 0 ? "NO ARRIVAL" : arrivals[selectedArrivalIndex].ArrivalId);
        if (GUILayout.Button("Arrival ▶", GUILayout.Width(75))) ChangeArrival(1);
        GUILayout.EndHorizontal();
        // The load button is greyed out when there is no arrival. GUI.enabled is reset afterwards
        // so later controls are not greyed too.
        GUI.enabled = arrivals.Count != 0;
        if (GUILayout.Button("LOAD SELECTED MAP THROUGH PRODUCTION LOADER", GUILayout.Height(36))) LoadSelectedMap();
        GUI.enabled = true;
    }

    private void DrawCycle(string label, ref string value, IReadOnlyList<string> options, float width)
    {
        GUILayout.Label(label, GUILayout.Width(64));
        if (!GUILayout.Button(value.Length == 0 ? "ALL" : value, GUILayout.Width(width))) return;
        // A value not in the list (IndexOf gives -1) is treated as index 0. With options
        // ["","A","B"] the button goes from ALL to A, to B, and back to ALL.
        int current = Math.Max(0, options.IndexOf(value));
        value = options[(current + 1) % options.Count];
        ResetQuery();
    }

    /// <summary>
    /// Any filter change goes back to the first page and forces a re-query.
    /// </summary>
    private void ResetQuery() { pageIndex = 0; queryDirty = true; }

    private void ClearFilters()
    {
        search = province = locationClass = mapFamily = validationDisposition = "";
        exceptionFilter = ArenaAtlasReviewExceptionFilterV01.All;
        ResetQuery();
    }

    private void ChangePage(int delta)
    {
        RefreshQuery();
        if (page == null) return;
        // Clamps to the valid page range, so pressing "Page ▶" on the last page just re-queries
        // that page.
        pageIndex = Math.Clamp(page.PageIndex + delta, 0, page.TotalPages - 1);
        queryDirty = true;
    }

    private void MoveSelection(int delta)
    {
        RefreshQuery();
        if (page == null || page.TotalEntries == 0) return;
        // An index of -1 means nothing is selected on this page, so Next picks the first entry.
        int current = selected == null ? -1 : page.Entries.ToList().FindIndex(value => string.Equals(value.MapId, selected.MapId, StringComparison.Ordinal));
        int target = current + delta;
        // Stepping past either end of the page loads the neighbouring page and selects its last or
        // first entry. At the first or last page the clamp below keeps the selection on the end
        // entry instead.
        if (target < 0 && page.PageIndex > 0)
        {
            pageIndex = page.PageIndex - 1;
            queryDirty = true;
            RefreshQuery();
            target = page.Entries.Count - 1;
        }
        else if (target >= page.Entries.Count && page.PageIndex + 1 < page.TotalPages)
        {
            pageIndex = page.PageIndex + 1;
            queryDirty = true;
            RefreshQuery();
            target = 0;
        }
        target = Math.Clamp(target, 0, page.Entries.Count - 1);
        Select(page.Entries[target]);
    }

    private void SelectRandom()
    {
        RefreshQuery();
        if (page == null || page.TotalEntries == 0) return;
        // A linear congruential step; unchecked lets the multiply wrap modulo 2^32.
        randomState = unchecked(randomState * 1664525u + 1013904223u);
        // Picks an index across all matches, not just the current page. For example, with 40
        // matches and a remainder of 31, the code goes to page 31/14 = 2 and selects entry 31 % 14
        // = 3.
        int absoluteIndex = checked((int)(randomState % (uint)page.TotalEntries));
        pageIndex = absoluteIndex / PageSize;
        queryDirty = true;
        RefreshQuery();
        Select(page.Entries[absoluteIndex % PageSize]);
    }

    private void SelectNextException()
    {
        // Forces the exception filter and selects the first entry of page one. Repeated presses
        // select that same entry, not the one after the current selection.
        exceptionFilter = ArenaAtlasReviewExceptionFilterV01.ExceptionsOnly;
        pageIndex = 0;
        queryDirty = true;
        RefreshQuery();
        if (page?.Entries.Count > 0) Select(page.Entries[0]);
        else LastStatus = "NO EXCEPTION ENTRIES IN CURRENT FILTER";
    }

    private void SelectBlockingOrReview()
    {
        EnsureIndex();
        // Searches the whole index, ignoring the active filters and page, for the first
        // disposition containing either marker, case-insensitively.
        var entry = index!.Entries.FirstOrDefault(value =>
            value.ValidationDisposition.Contains("BLOCKING", StringComparison.OrdinalIgnoreCase)
            || value.ValidationDisposition.Contains("HUMAN_REVIEW", StringComparison.OrdinalIgnoreCase));
        if (entry == null) LastStatus = "NO BLOCKING OR HUMAN-REVIEW-REQUIRED MAPS";
        else Select(entry);
    }

    private void ChangeLevel(int delta)
    {
        if (selectedPackage == null) return;
        // Wraps around in both directions. For example, with 3 levels, index 0 and delta -1 gives
        // (0 - 1 + 3) % 3 = 2. The arrival is reset to the first one because the new level has its
        // own anchors.
        selectedLevelIndex = (selectedLevelIndex + delta + selectedPackage.Levels.Count) % selectedPackage.Levels.Count;
        selectedArrivalIndex = 0;
        RefreshArrivals();
    }

    private void ChangeArrival(int delta)
    {
        if (arrivals.Count == 0) return;
        // Wraps like ChangeLevel. For example, with 3 arrivals, index 2 and delta +1 gives (2 + 1
        // + 3) % 3 = 0.
        selectedArrivalIndex = (selectedArrivalIndex + delta + arrivals.Count) % arrivals.Count;
    }
}
