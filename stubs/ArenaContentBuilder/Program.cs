// STAND-IN: replaces the external hydration builder (the installer runtime layout lists it as
// ArenaRebuilt.Hydrator.exe), which is not in this repository. The tool starts it for hydrate,
// repair, rebuild and change-source as
//   BUILDER materialize --source ARENA_DIR --stage STAGING_DIR --source-manifest FILE
//     --runtime-registry FILE --target-manifest FILE --materialization-manifest FILE
//     --transaction-id ID
// It does the plainest form of that job: each runtime content id the registry marks
// hydration_required is looked up, by its pinned normalized hash, among the original files and
// GLOBAL.BSA records that the source manifest names; the matching bytes are staged unchanged
// (first under PrivateWork, then at the id's target in Hydrated/), and hydrated-materialization.json
// is written last. Content it cannot find makes it fail (exit 2); bad arguments exit 64.
// It decodes nothing: normalization here is the identity.
using FenviZa.ArenaRebuilt.Tool;

namespace ArenaRebuilt.Stubs.ArenaContentBuilder;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] != "materialize")
        {
            Console.Error.WriteLine("usage: ArenaContentBuilder materialize --source DIR --stage DIR --source-manifest FILE " +
                "--runtime-registry FILE --target-manifest FILE --materialization-manifest FILE --transaction-id ID");
            return 64;
        }
        try
        {
            Materialize(
                Option(args, "--source"), Option(args, "--stage"), Option(args, "--source-manifest"),
                Option(args, "--runtime-registry"), Option(args, "--target-manifest"),
                Option(args, "--materialization-manifest"), Option(args, "--transaction-id"));
            return 0;
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 64;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message);
            return 2;
        }
    }

    static void Materialize(string arenaDirectory, string stage, string sourceManifestPath, string runtimeRegistryPath,
        string targetManifestPath, string materializationPath, string transactionId)
    {
        var sourceManifest = JsonFile.Read<SourceValidationManifest>(sourceManifestPath);
        var registry = JsonFile.Read<PublicRuntimeContentRegistry>(runtimeRegistryPath);
        var targets = JsonFile.Read<PublicHydratorContentManifest>(targetManifestPath);
        var wanted = registry.Rows.Where(row => row.HydrationRequired).ToList();
        var wantedHashes = wanted.Select(row => row.NormalizedHash.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);

        // Scratch copies of every source item whose hash is wanted, keyed by that hash.
        var privateWork = Path.Combine(stage, "PrivateWork", "source-items");
        Directory.CreateDirectory(privateWork);
        var scratch = new Dictionary<string, string>(StringComparer.Ordinal);
        void Offer(byte[] bytes)
        {
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            if (!wantedHashes.Contains(hash) || scratch.ContainsKey(hash)) return;
            var path = Path.Combine(privateWork, hash + ".bin");
            File.WriteAllBytes(path, bytes);
            scratch[hash] = path;
        }
        foreach (var file in sourceManifest.SelectedSourceFiles)
            Offer(File.ReadAllBytes(ArenaPath(arenaDirectory, file.RelativePath)));
        var bsaPath = ArenaPath(arenaDirectory, sourceManifest.GlobalBsa.RelativePath);
        if (File.Exists(bsaPath))
        {
            using var bsa = new FileStream(bsaPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            foreach (var record in sourceManifest.GlobalBsa.Records)
            {
                if (record.RecordOffset < 0 || record.RecordLength < 0 || record.RecordOffset + record.RecordLength > bsa.Length) continue;
                var bytes = new byte[record.RecordLength];
                bsa.Position = record.RecordOffset;
                bsa.ReadExactly(bytes);
                Offer(bytes);
            }
        }

        var manifest = new HydratedMaterializationManifest
        {
            Result = "PASS",
            TransactionId = transactionId,
            SourceIdentity = sourceManifest.AcceptedContentIdentity,
            SourceManifestSha256 = HydrationFileSystem.Sha256(sourceManifestPath),
            RuntimeRegistrySha256 = HydrationFileSystem.Sha256(runtimeRegistryPath),
            TargetManifestSha256 = HydrationFileSystem.Sha256(targetManifestPath)
        };
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in wanted)
        {
            if (!targets.Targets.Any(target => target.RuntimeReferences.Any(reference => reference.RuntimeContentId == row.RuntimeContentId)))
                throw new InvalidDataException("RUNTIME_CONTENT_ID_HAS_NO_TARGET:" + row.RuntimeContentId);
            if (!scratch.TryGetValue(row.NormalizedHash.ToLowerInvariant(), out var item))
                throw new InvalidDataException("RUNTIME_CONTENT_NOT_FOUND_IN_SOURCE:" + row.RuntimeContentId);
            var relative = StoreRelativePath(row.TargetHydratedContentIdPath);
            if (!written.Add(relative)) throw new InvalidDataException("HYDRATED_TARGET_WRITTEN_TWICE:" + relative);
            var destination = HydrationFileSystem.SafeChildPath(stage, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(item, destination);
            var sha256 = HydrationFileSystem.Sha256(destination);
            manifest.Artifacts.Add(new HydratedArtifact { RelativePath = relative, Bytes = new FileInfo(destination).Length, Sha256 = sha256 });
            manifest.RuntimeContentItems.Add(new HydratedRuntimeContentItem
            {
                RuntimeContentId = row.RuntimeContentId,
                NormalizedHash = sha256,
                TargetHydratedContentIdPath = row.TargetHydratedContentIdPath,
                ArtifactRelativePaths = [relative]
            });
        }
        // Written last: a builder that stops earlier leaves no manifest to trust.
        JsonFile.WriteAtomicRetained(materializationPath, manifest);
        Console.WriteLine($"materialized {manifest.RuntimeContentItems.Count} runtime content ids into {stage}");
    }

    /// <summary>
    /// "Hydrated/..." targets are store paths as they stand; "Registry:NAME" bindings are stored as
    /// Hydrated/Registries/name.json (lower case, '_' as '-').
    /// </summary>
    static string StoreRelativePath(string target)
    {
        if (target.StartsWith("Registry:", StringComparison.Ordinal))
            return "Hydrated/Registries/" + target["Registry:".Length..].ToLowerInvariant().Replace('_', '-') + ".json";
        if (target.StartsWith("Hydrated/", StringComparison.Ordinal)) return target;
        throw new InvalidDataException("UNSUPPORTED_HYDRATED_TARGET:" + target);
    }

    /// <summary>
    /// Manifest paths are written from the game folder ("ARENA/GLOBAL.BSA"); the source given here
    /// already is the ARENA folder.
    /// </summary>
    static string ArenaPath(string arenaDirectory, string manifestRelative)
    {
        var relative = manifestRelative.Replace('\\', '/');
        if (relative.StartsWith("ARENA/", StringComparison.OrdinalIgnoreCase)) relative = relative[6..];
        return HydrationFileSystem.SafeChildPath(arenaDirectory, relative);
    }

    static string Option(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
            throw new ArgumentException("Required option missing: " + name);
        return args[index + 1];
    }
}
