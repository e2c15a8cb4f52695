/*
 * Checks a hydrated store by comparing three JSON documents and the files on disk. Verify reads
 * the runtime registry, the target manifest and the store's hydrated-materialization.json. It
 * requires that file to have passed and to record the same manifest hashes. It then hashes each
 * recorded artifact and checks every hydration-required registry row against exactly one produced
 * item. VerifyCurrent follows the install root's pointer and state files to find the store, then
 * hands it to Verify, and either way an exception becomes a FAIL report with its type and message.
 */
namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Checks a hydrated store (staged or promoted) against the runtime registry and the hydrator
/// target manifest, reading only. Faults are reported in the result, never thrown.
/// </summary>
public static class HydratedStoreVerifier
{
    /// <summary>
    /// Counters build up per row and per artifact, so a FAIL report shows how many checks failed,
    /// not only the first.
    /// </summary>
    public static HydratedStoreVerificationReport Verify(string storeDirectory, string runtimeRegistryPath, string targetManifestPath)
    {
        var report = new HydratedStoreVerificationReport();
        try
        {
            var store = Path.GetFullPath(storeDirectory);
            report.StoreDirectory = store;
            // A missing store ends as FAIL through the catch below; only VerifyCurrent reports
            // BLOCKED.
            if (!Directory.Exists(store)) throw new DirectoryNotFoundException("HYDRATED_STORE_MISSING:" + store);
            var registry = JsonFile.Read<PublicRuntimeContentRegistry>(runtimeRegistryPath);
            var targets = JsonFile.Read<PublicHydratorContentManifest>(targetManifestPath);
            var materialization = JsonFile.Read<HydratedMaterializationManifest>(Path.Combine(store, "hydrated-materialization.json"));
            // The store must have been built from exactly these manifests.
            if (!string.Equals(materialization.Result, "PASS", StringComparison.Ordinal))
                throw new InvalidDataException("HYDRATED_MATERIALIZATION_NOT_PASS");
            // Sha256 returns lower-case hex, so the ignore-case comparison also accepts manifests
            // that record upper-case digits.
            if (!string.Equals(materialization.RuntimeRegistrySha256, HydrationFileSystem.Sha256(runtimeRegistryPath), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(materialization.TargetManifestSha256, HydrationFileSystem.Sha256(targetManifestPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("HYDRATED_MATERIALIZATION_MANIFEST_IDENTITY_MISMATCH");

            // When several targets carry the same id, only the first reference's hash becomes the
            // pin. If target A pins X to h1 and a later target B pins X to h2, X is checked
            // against h1 alone.
            var expectedHashes = targets.Targets.SelectMany(target => target.RuntimeReferences)
                .GroupBy(reference => reference.RuntimeContentId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().NormalizedHash, StringComparer.Ordinal);
            // Duplicates are kept in lists rather than dropped, so the loop below can treat an id
            // produced twice as unresolved.
            var items = materialization.RuntimeContentItems
                .GroupBy(item => item.RuntimeContentId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            var artifacts = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var artifact in materialization.Artifacts)
            {
                var good = VerifyArtifact(store, artifact);
                // A failing artifact skips TryAdd, so its path never enters the map and any item
                // listing it is later unresolved. A repeated path counts as a failure while its
                // first entry stays marked good.
                if (!good || !artifacts.TryAdd(artifact.RelativePath, good)) report.ArtifactFailures++;
            }

            var required = registry.Rows.Where(row => row.HydrationRequired).ToList();
            report.ExpectedRequiredHydratedContentIds = required.Count;
            foreach (var row in required)
            {
                if (!items.TryGetValue(row.RuntimeContentId, out var found) || found.Count != 1)
                {
                    report.UnresolvedRequiredIds++;
                    continue;
                }
                var item = found[0];
                // The produced hash must equal both the registry's and the target manifest's pin.
                var hashOk = HydrationFileSystem.IsSha256(item.NormalizedHash) &&
                    string.Equals(item.NormalizedHash, row.NormalizedHash, StringComparison.OrdinalIgnoreCase) &&
                    expectedHashes.TryGetValue(row.RuntimeContentId, out var pinned) &&
                    string.Equals(item.NormalizedHash, pinned, StringComparison.OrdinalIgnoreCase);
                // Each row lands in one counter only: a hash mismatch is not also counted as
                // unresolved.
                if (!hashOk)
                {
                    report.NormalizedHashMismatches++;
                    continue;
                }
                // The target path compare is case-sensitive, and an item with no artifacts is
                // never placed, even when its hashes match.
                var placed = string.Equals(item.TargetHydratedContentIdPath, row.TargetHydratedContentIdPath, StringComparison.Ordinal) &&
                    item.ArtifactRelativePaths.Count > 0 &&
                    item.ArtifactRelativePaths.All(path => artifacts.TryGetValue(path, out var good) && good);
                if (placed) report.VerifiedRequiredHydratedContentIds++;
                else report.UnresolvedRequiredIds++;
            }
            // With no required rows and no artifact failures the result is PASS, since 0 equals 0
            // and no counter moved.
            report.Result = report.VerifiedRequiredHydratedContentIds == report.ExpectedRequiredHydratedContentIds &&
                report.UnresolvedRequiredIds == 0 && report.NormalizedHashMismatches == 0 && report.ArtifactFailures == 0
                ? "PASS" : "FAIL";
        }
        catch (Exception exception)
        {
            report.Result = "FAIL";
            report.Error = exception.GetType().Name + ": " + exception.Message;
        }
        return report;
    }

    /// <summary>
    /// Verifies the store the install root's hydration.current.json points at. With no pointer,
    /// nothing is installed and the result is BLOCKED.
    /// </summary>
    public static HydratedStoreVerificationReport VerifyCurrent(string installRoot, string runtimeRegistryPath, string targetManifestPath)
    {
        try
        {
            var contentRoot = Path.Combine(Path.GetFullPath(installRoot), "ContentStores", "0.9.0");
            var pointerPath = Path.Combine(contentRoot, "hydration.current.json");
            // Only a missing pointer file means nothing is installed; every later fault, including
            // an unreadable pointer, ends as FAIL.
            if (!File.Exists(pointerPath))
                return new HydratedStoreVerificationReport { Result = "BLOCKED", Error = "HYDRATED_STORE_NOT_INSTALLED" };
            var pointer = JsonFile.Read<HydrationPointer>(pointerPath);
            // A pointer written for other manifests does not vouch for this runtime.
            if (!string.Equals(pointer.RuntimeRegistrySha256, HydrationFileSystem.Sha256(runtimeRegistryPath), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(pointer.TargetManifestSha256, HydrationFileSystem.Sha256(targetManifestPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("HYDRATION_POINTER_MANIFEST_MISMATCH");
            // A relative path that is rooted, holds '..' or resolves outside the content root
            // throws here and so gives FAIL.
            var store = HydrationFileSystem.SafeChildPath(contentRoot, pointer.StoreRelativePath);
            var state = JsonFile.Read<HydrationState>(Path.Combine(store, "hydration-state.json"));
            // Ties the pointer to a finished build: a state that did not pass, or one from another
            // transaction, rejects the store.
            if (!string.Equals(state.Result, "PASS", StringComparison.Ordinal) ||
                !string.Equals(state.TransactionId, pointer.TransactionId, StringComparison.Ordinal))
                throw new InvalidDataException("HYDRATION_STATE_DOES_NOT_MATCH_POINTER");
            var report = Verify(store, runtimeRegistryPath, targetManifestPath);
            report.TransactionId = pointer.TransactionId;
            return report;
        }
        catch (Exception exception)
        {
            return new HydratedStoreVerificationReport { Result = "FAIL", Error = exception.GetType().Name + ": " + exception.Message };
        }
    }

    private static bool VerifyArtifact(string store, HydratedArtifact artifact)
    {
        var path = HydrationFileSystem.SafeChildPath(store, artifact.RelativePath);
        // Checks run cheapest first: a missing file or wrong length returns false before the file
        // is read for hashing, and a malformed recorded hash skips hashing too.
        return File.Exists(path) && new FileInfo(path).Length == artifact.Bytes &&
            HydrationFileSystem.IsSha256(artifact.Sha256) &&
            string.Equals(HydrationFileSystem.Sha256(path), artifact.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
