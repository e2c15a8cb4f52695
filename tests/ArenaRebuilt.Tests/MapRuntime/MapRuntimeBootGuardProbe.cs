using System.Runtime.CompilerServices;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace ArenaRebuilt.Tests.MapRuntime;

/// <summary>
/// The boot guard is process-wide and tests that start behind the gate mark it ready. This runs
/// when the test assembly loads, before any test: it records whether the guard is still pending
/// and what the map loader does when asked to load while it is.
/// </summary>
internal static class MapRuntimeBootGuardProbe
{
    internal static bool GuardPendingAtStart { get; private set; }
    internal static Exception LoaderRefusal { get; private set; }

    [ModuleInitializer]
    internal static void CaptureBeforeAnyTest()
    {
        try
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            return;
        }
        catch (InvalidOperationException pending) when (pending.Message == "PUBLIC_RUNTIME_BOOT_NOT_VERIFIED")
        {
            GuardPendingAtStart = true;
        }
        try
        {
            // An inactive host: the loader's Awake (which checks the guard too) does not run here.
            var host = new GameObject("MAP_LOADER_BOOT_GUARD_PROBE");
            host.SetActive(false);
            var loader = host.AddComponent<ArenaProductionMapLoaderV01>();
            loader.LoadRegisteredMap(new ArenaWorldRuntimeStateV01(), "TEST-MAP", null, "TEST-ARRIVAL", null, 1, 1, 1, false, true);
        }
        catch (Exception refusal)
        {
            LoaderRefusal = refusal;
        }
    }
}
