/*
 * Checks DevRoomCatalogLoader against catalogs built by DevRoomTestCatalog and written to a
 * per-test temporary folder. A correct catalog loads and resolves ids, while one with too few
 * records or another schema is refused. The paging test turns the loaded bounded pages into page
 * GameObjects whose children carry DevRoomStableIdentity, then steps a DevRoomPageController
 * through them. The filter test builds two pages by hand and checks that a diagnostic filter
 * narrows the visible exhibits and that "ALL" restores the authored layout.
 */
using TesArenaRemake.UnityPrototype.DevRoom;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.DevRoom;

[Collection("Unity stand-in")]
public sealed class DevRoomCatalogPagingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("devroom-catalog-").FullName;

    public DevRoomCatalogPagingTests() => StandInPlayerLoop.Reset();

    public void Dispose()
    {
        StandInPlayerLoop.Reset();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LoaderReadsWrittenCatalogAndPageControllerPagesIt()
    {
        var path = DevRoomTestCatalog.Write(DevRoomTestCatalog.Build(), folder);

        var index = DevRoomCatalogLoader.LoadFromFile(path);

        // These are the frozen contract's counts; a catalog with other counts is refused, as the
        // rejection test shows (3 records give "is 3, expected 8652").
        Assert.Equal(8652, index.Assets.Count);
        Assert.Equal(41, index.LeafFamilies.Count);
        Assert.True(index.TryResolveAssetOrAlias("AST-00003", out var record));
        Assert.Equal(DevRoomTestCatalog.PagedPageKey, record.page);

        // One page root per bounded page of four records, as the dev room generator lays them out.
        var bounded = Enumerable.Range(0, index.GetRequiredPage(DevRoomTestCatalog.PagedPageKey).bounded_page_count)
            .Select(page => index.GetBoundedPage(DevRoomTestCatalog.PagedPageKey, page))
            .ToArray();
        // The index overload of Select names the roots PAGE_0, PAGE_1 and so on; each record
        // becomes a child whose exhibit id is what the controller later reports as visible.
        var roots = bounded.Select((records, page) =>
        {
            var root = new GameObject("PAGE_" + page);
            foreach (var asset in records)
            {
                var exhibit = new GameObject(asset.exhibit_id);
                exhibit.transform.SetParent(root.transform, false);
                var identity = exhibit.AddComponent<DevRoomStableIdentity>();
                identity.ExhibitId = asset.exhibit_id;
                identity.SortKey = asset.sort_key;
            }
            return root;
        }).ToArray();
        var controller = new GameObject("PAGES").AddComponent<DevRoomPageController>();
        // With 4 per page, FirstVisibleRecordIndex is the page index times 4, so page 1 gives 4,
        // as asserted below.
        controller.Configure(roots, 4, "TEST ROOM");

        controller.NextPage();

        // The paged page holds ten records, so at four per page the pages hold 4, 4 and 2 records.
        Assert.Equal(3, controller.PageCount);
        Assert.Equal(1, controller.CurrentPageIndex);
        Assert.Equal(new[] { "EXH-00004", "EXH-00005", "EXH-00006", "EXH-00007" }, controller.VisibleStableExhibitIds);
        Assert.False(roots[0].activeSelf);
        Assert.True(roots[1].activeSelf);
        Assert.Equal(4, controller.FirstVisibleRecordIndex);
        Assert.Equal("NEXT_PAGE", controller.LastPageChangeTrace.action);

        controller.NextPage();
        // This third NextPage starts on the last page and leaves the index at 2 instead of
        // wrapping.
        controller.NextPage();

        // The last page holds the remaining two records and paging past it stays there.
        Assert.Equal(2, controller.CurrentPageIndex);
        Assert.Equal(new[] { "EXH-00008", "EXH-00009" }, controller.VisibleStableExhibitIds);
        Assert.False(controller.CanGoNext);
        Assert.Equal("EXH-00008", controller.SelectedRecordId);
    }

    [Fact]
    public void LoaderRejectsCatalogWhoseRecordsDifferFromTheFrozenContract()
    {
        var document = DevRoomTestCatalog.Build();
        document.assets = document.assets.Take(3).ToArray();
        var path = DevRoomTestCatalog.Write(document, folder);

        var error = Assert.Throws<InvalidDataException>(() => DevRoomCatalogLoader.LoadFromFile(path));

        Assert.Contains("asset count", error.Message);
        Assert.Contains("is 3, expected 8652", error.Message);
    }

    [Fact]
    public void LoaderRejectsOtherSchemaBeforeReadingTheContract()
    {
        var document = DevRoomTestCatalog.Build();
        document.schema_version = "dev-room-unity-catalog-v01";
        // An empty contract would fail any contract check, so getting the schema error shows that
        // the schema is checked first.
        document.contract = new DevRoomRegistryContract();

        var error = Assert.Throws<InvalidDataException>(() => DevRoomCatalogLoader.LoadFromFile(DevRoomTestCatalog.Write(document, folder)));

        Assert.StartsWith("Unsupported Dev Room catalog schema 'dev-room-unity-catalog-v01'", error.Message);
    }

    private const string Audio = "AUDIO_VALIDATION_REQUIRED";

    [Fact]
    public void PageControllerFilterHidesOriginalPageAndAllRestoresLayout()
    {
        var (root, pages, moved) = BuildDiagnosticPages();
        var controller = new GameObject("GALLERY").AddComponent<DevRoomPageController>();
        controller.Configure(pages, 4, "TEST ROOM");
        controller.ConfigureDiagnosticFiltering(root, null, null, null);

        // Only EXH-5 has the Audio reason, so the filtered view holds just that exhibit, and page
        // 0, shown before filtering, is deactivated.
        controller.ApplyFilter(Audio);
        Assert.Equal(new[] { "EXH-5" }, controller.VisibleStableExhibitIds);
        Assert.False(pages[0].activeSelf);

        // "ALL" must put EXH-5 back under page 1 at its authored (1, 1, 0), whatever the filter
        // did to it.
        controller.ApplyFilter("ALL");
        Assert.Same(pages[1].transform, moved.parent);
        Assert.Equal(new Vector3(1f, 1f, 0f), moved.localPosition);
    }

    // Two authored pages of four records at (slot, page, 0); only EXH-5 (page 1, slot 1) is an audio record.
    private static (GameObject Root, GameObject[] Pages, Transform Moved) BuildDiagnosticPages()
    {
        var root = new GameObject("ALL_PAGES");
        var pages = new GameObject[2];
        for (var page = 0; page < pages.Length; page++)
        {
            pages[page] = new GameObject("PAGE_" + page);
            pages[page].transform.SetParent(root.transform, false);
            for (var slot = 0; slot < 4; slot++)
            {
                // Exhibit numbers run page * 4 + slot, so page 1, slot 1 is EXH-5.
                var exhibit = new GameObject("EXH-" + (page * 4 + slot));
                exhibit.transform.SetParent(pages[page].transform, false);
                exhibit.transform.localPosition = new Vector3(slot, page, 0f);
                var identity = exhibit.AddComponent<DevRoomStableIdentity>();
                identity.ExhibitId = exhibit.name;
                // Zero-padding to three digits (5 gives K005) makes the sort keys order the same
                // way as the numbers.
                identity.SortKey = "K" + (page * 4 + slot).ToString("D3");
                exhibit.AddComponent<DevRoomExhibitPresentation>().PrimaryDiagnosticReason = page * 4 + slot == 5 ? Audio : "NONVISUAL_METADATA";
            }
        }
        return (root, pages, pages[1].transform.GetChild(1));
    }
}
