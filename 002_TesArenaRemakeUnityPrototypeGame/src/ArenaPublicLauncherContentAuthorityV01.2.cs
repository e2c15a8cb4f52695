using System;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Public-launch wrapper around the retained hydrated ENG/TR content root.
/// The marker is authoritative once its owned paths confirm, even when a legacy
/// folder also exists beside hydrated content. Only unhydrated public installs
/// rerun selected/discovered original GOLD validation.
/// </summary>
public static class ArenaPublicLauncherContentAuthorityV01
{
    public const string VerifiedHydratedStoreDisposition =
        "VERIFIED_HYDRATED_RUNTIME_CONTENT_STORE";

    /// <summary>
    /// Returns a validation result instead of throwing when the store has gone missing, so the
    /// launcher can show the disposition and the list of missing items.
    /// </summary>
    public static ArenaLauncherInstallValidationV01 Validate(string? selectedOriginalPath)
    {
        // Without an active hydrated store, the install path falls back to the original-install
        // validation of the selected or discovered path.
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
            return ArenaLauncherInstallRuntimeV01.Validate(selectedOriginalPath);

        string hydratedRoot = ArenaRuntimeContentRootV01.HydratedStoreRoot;
        if (ArenaDirectSourceRuntimeV01.Active)
        {
            // Runs before the directory check so that an invalidated source session is reported
            // first.
            ArenaDirectSourceRuntimeV01.ValidatedSourceSession.VerifyStillValid();

            // Direct source has no hydrated tree; do not mistake source-missing
            // metadata for the eager launch extractor's hydrated completion.
            if (!System.IO.Directory.Exists(hydratedRoot))
                return new ArenaLauncherInstallValidationV01(
                    selectedOriginalPath ?? "",
                    hydratedRoot,
                    false,
                    false,
                    false,
                    "DIRECT_SOURCE_ON_DEMAND_CACHE_DISAPPEARED",
                    new[] { "validated user-local on-demand cache" });

            return ForVerifiedHydratedStore(
                hydratedRoot, selectedOriginalPath);
        }
        // Both subfolders must exist along with the root; if any one is missing, the whole store
        // counts as gone and all three readiness flags are false.
        string assets = ArenaRuntimeContentRootV01.ResolveOwnedPath(hydratedRoot, "Hydrated/Assets");
        string streaming = ArenaRuntimeContentRootV01
            .ResolveOwnedPath(hydratedRoot, "Hydrated/Assets/StreamingAssets");
        if (!System.IO.Directory.Exists(hydratedRoot)
            || !System.IO.Directory.Exists(assets)
            || !System.IO.Directory.Exists(streaming))
            return new ArenaLauncherInstallValidationV01(
                selectedOriginalPath ?? "",
                hydratedRoot,
                false,
                false,
                false,
                "HYDRATED_RUNTIME_CONTENT_STORE_DISAPPEARED",
                new[] { "verified hydrated Assets and StreamingAssets" });

        // A verified local store is independent of the scanner's
        // GOLD/legacy-data names once the hydrated root has been accepted.
        return ForVerifiedHydratedStore(hydratedRoot, selectedOriginalPath);
    }

    /// <summary>
    /// Always reports all three readiness flags as true. The caller must already have verified the
    /// store, because this method checks only that the path is non-blank.
    /// </summary>
    public static ArenaLauncherInstallValidationV01 ForVerifiedHydratedStore(
        string storeRoot,
        string? selectedOriginalPath = null)
    {
        if (string.IsNullOrWhiteSpace(storeRoot))
            throw new ArgumentException(
                "Verified hydrated store root is required.", nameof(storeRoot));
        return new ArenaLauncherInstallValidationV01(
            selectedOriginalPath ?? "",
            System.IO.Path.GetFullPath(storeRoot),
            true,
            true,
            true,
            VerifiedHydratedStoreDisposition,
            Array.Empty<string>());
    }

    /// <summary>
    /// Requires both CanPlay and the exact disposition string, so a playable result from
    /// original-install validation does not count. Null gives false.
    /// </summary>
    public static bool IsVerifiedHydratedStore(
        ArenaLauncherInstallValidationV01? validation)
        => validation?.CanPlay == true
           && string.Equals(
               validation.Disposition,
               VerifiedHydratedStoreDisposition,
               StringComparison.Ordinal);
}
