/*
 * Decides how the launcher judges game content. When no hydrated content store is active, it uses
 * the ordinary install validation of the path the user picked. Otherwise it checks that the
 * store's folders still exist and returns either a failed validation naming what is missing or the
 * fixed verified result built by ForVerifiedHydratedStore. IsVerifiedHydratedStore recognises that
 * verified result later.
 */
using System;
using System.IO;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

public static class ArenaPublicLauncherContentAuthorityV01
{
    public const string VerifiedHydratedStoreDisposition =
        "VERIFIED_HYDRATED_RUNTIME_CONTENT_STORE";

    public static ArenaLauncherInstallValidationV01 Validate(string? selectedOriginalPath)
    {
        // Without an active hydrated store, the selected path is validated the ordinary way.
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
            return ArenaLauncherInstallRuntimeV01.Validate(selectedOriginalPath);

        var storeRoot = ArenaRuntimeContentRootV01.HydratedStoreRoot;
        if (ArenaDirectSourceRuntimeV01.Active)
        {
            // In direct-source mode, the validated source session is re-checked before the store
            // is looked at.
            ArenaDirectSourceRuntimeV01.ValidatedSourceSession.VerifyStillValid();
            // Direct-source mode needs only the store root to exist; the Hydrated subfolders are
            // not checked.
            if (!Directory.Exists(storeRoot))
            {
                // A failed result carries three false flags, a disposition code and a list naming
                // what went missing.
                return new(
                    selectedOriginalPath ?? "",
                    storeRoot,
                    false,
                    false,
                    false,
                    "DIRECT_SOURCE_ON_DEMAND_CACHE_DISAPPEARED",
                    ["validated user-local on-demand cache"],
                    "",
                    "");
            }
            return ForVerifiedHydratedStore(storeRoot, selectedOriginalPath);
        }
        // The ordinary launcher recognizer is intentionally skipped here.
        var runtimeRoot = ArenaRuntimeContentRootV01.ResolveOwnedPath(
            storeRoot,
            "Hydrated/Assets");
        // Both folders are resolved under the store root through ResolveOwnedPath rather than
        // joined by hand.
        var startupManifest = ArenaRuntimeContentRootV01.ResolveOwnedPath(
            storeRoot,
            "Hydrated/Assets/StreamingAssets");
        // The root, Assets and StreamingAssets folders must all exist, or the failure result is
        // returned.
        if (!Directory.Exists(storeRoot) ||
            !Directory.Exists(runtimeRoot) ||
            !Directory.Exists(startupManifest))
        {
            return new(
                selectedOriginalPath ?? "",
                storeRoot,
                false,
                false,
                false,
                "HYDRATED_RUNTIME_CONTENT_STORE_DISAPPEARED",
                ["verified hydrated Assets and StreamingAssets"],
                "",
                "");
        }
        return ForVerifiedHydratedStore(storeRoot, selectedOriginalPath);
    }

    /// <summary>
    /// Builds a result without touching the file system: all three flags are true, the disposition
    /// is fixed and nothing is listed as missing. A null selected path becomes "". The root is made
    /// absolute, and an empty or whitespace root throws.
    /// </summary>
    public static ArenaLauncherInstallValidationV01 ForVerifiedHydratedStore(
        string storeRoot,
        string? selectedOriginalPath = null)
    {
        if (string.IsNullOrWhiteSpace(storeRoot))
            throw new ArgumentException("Verified hydrated store root is required.", nameof(storeRoot));
        return new(
            selectedOriginalPath ?? "",
            Path.GetFullPath(storeRoot),
            true,
            true,
            true,
            VerifiedHydratedStoreDisposition,
            [],
            "",
            "");
    }

    /// <summary>
    /// Both conditions must hold: CanPlay is true and the disposition matches exactly and
    /// ordinally. A null validation gives false.
    /// </summary>
    public static bool IsVerifiedHydratedStore(ArenaLauncherInstallValidationV01? validation) =>
        validation?.CanPlay == true &&
        string.Equals(validation.Disposition, VerifiedHydratedStoreDisposition, StringComparison.Ordinal);
}
