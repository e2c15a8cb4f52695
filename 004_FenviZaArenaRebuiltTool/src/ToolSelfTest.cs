/*
 * Builds two throwaway Arena-style folders and checks the real validator and discovery code
 * against them. The good folder matches a synthetic manifest; the bad one has one flipped byte in
 * GLOBAL.BSA. The checks are that validation accepts the good copy and rejects the bad one, that
 * discovery finds the good ARENA folder exactly once, and that validation leaves the source file
 * untouched. The manifest, both reports and the final result are written as JSON under the given
 * root so a run can be inspected afterwards.
 */
using System.Security.Cryptography;

namespace FenviZa.ArenaRebuilt.Tool;

public static class ToolSelfTest
{
    public static ToolSelfTestReport Run(string retainedRoot)
    {
        string testRoot = Path.GetFullPath(retainedRoot);
        // The root must be new or empty, so leftover files from an earlier run cannot mix with the
        // fixtures or reports written here.
        if (Directory.Exists(testRoot) && Directory.EnumerateFileSystemEntries(testRoot).Any()) throw new IOException("Self-test root must be new or empty: " + testRoot);
        Directory.CreateDirectory(testRoot);
        // Bytes 0 to 127, so each offset holds its own index and the file is 128 bytes long.
        byte[] globalBytes = Enumerable.Range(0, 128).Select(value => (byte)value).ToArray();
        byte[] exeBytes = "NORLAVEX synthetic ACD fixture only"u8.ToArray();
        string goodArena = Path.Combine(testRoot, "good", "ARENA");
        string badArena = Path.Combine(testRoot, "bad", "ARENA");
        Directory.CreateDirectory(goodArena);
        Directory.CreateDirectory(badArena);
        File.WriteAllBytes(Path.Combine(goodArena, "GLOBAL.BSA"), globalBytes);
        File.WriteAllBytes(Path.Combine(goodArena, "ACD.EXE"), exeBytes);
        // ToArray makes a copy, so the good array stays intact for the hashes the manifest is
        // built from.
        byte[] mutatedGlobalBytes = globalBytes.ToArray();
        // Byte 20 turns from 0x14 into 0xEB. This changes the whole-file hash and falls inside
        // record 0 (offsets 0 to 31) but not record 1 (offsets 64 to 103), so the bad copy should
        // report at least one file mismatch and one record mismatch.
        mutatedGlobalBytes[20] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(badArena, "GLOBAL.BSA"), mutatedGlobalBytes);
        File.WriteAllBytes(Path.Combine(badArena, "ACD.EXE"), exeBytes);
        // Every expected hash is computed from the in-memory arrays, not read back from disk, so
        // the files on disk are checked against independent values.
        var manifest = new SourceValidationManifest
        {
            Version = "0.9.0",
            Channel = "BETA",
            SourceReadOnly = true,
            AcceptedContentIdentity = "SYNTHETIC_SELF_TEST_ONLY",
            SelectedSourceFileCount = 2,
            RequiredSelectedSourceFileCount = 2,
            SelectedSourceFiles =
            [
                FileRequirement("ARENA/GLOBAL.BSA", globalBytes, "SYNTHETIC-BSA"),
                FileRequirement("ARENA/ACD.EXE", exeBytes, "SYNTHETIC-ACD")
            ],
            GlobalBsa = new GlobalBsaRequirement
            {
                RelativePath = "ARENA/GLOBAL.BSA",
                Sha256 = Hash(globalBytes),
                RequiredRecordCount = 2,
                Records =
                [
                    RecordRequirement(0, "FIRST.BIN", 0, 32, globalBytes[..32]),
                    RecordRequirement(1, "SECOND.BIN", 64, 40, globalBytes[64..104])
                ]
            }
        };
        string manifestPath = Path.Combine(testRoot, "synthetic-source-validation-manifest.json");
        JsonFile.WriteAtomicRetained(manifestPath, manifest);
        // The timestamp and length are captured before validation, so the read-only check below
        // can compare them with the values afterwards.
        DateTime beforeModified = File.GetLastWriteTimeUtc(Path.Combine(goodArena, "GLOBAL.BSA"));
        long beforeLength = new FileInfo(Path.Combine(goodArena, "GLOBAL.BSA")).Length;
        SourceValidationReport positive = ArenaSourceValidator.Validate(manifest, Path.Combine(testRoot, "good"));
        SourceValidationReport negative = ArenaSourceValidator.Validate(manifest, Path.Combine(testRoot, "bad"));
        JsonFile.WriteAtomicRetained(Path.Combine(testRoot, "positive-validation.json"), positive);
        JsonFile.WriteAtomicRetained(Path.Combine(testRoot, "negative-validation.json"), negative);
        // Both the install root and its ARENA folder are passed in. Only candidates with
        // GLOBAL.BSA whose folder equals the good ARENA path are counted (ignoring case on
        // Windows), and exactly one is required.
        int candidateCount = ArenaSourceDiscovery.Discover([Path.Combine(testRoot, "good"), goodArena]).Candidates.Count(value => value.GlobalBsaPresent && string.Equals(value.ArenaDirectory, Path.GetFullPath(goodArena), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        bool readOnly = File.GetLastWriteTimeUtc(Path.Combine(goodArena, "GLOBAL.BSA")) == beforeModified && new FileInfo(Path.Combine(goodArena, "GLOBAL.BSA")).Length == beforeLength && positive.SourceMetadataChangedDuringValidation == 0;
        // The failure counts only if both mismatch counters fired, so a FAIL for an unrelated
        // reason does not pass this check.
        bool negativePass = negative.Result == "FAIL" && negative.FileHashMismatches >= 1 && negative.BsaRecordHashMismatches >= 1;
        // The overall result is PASS only when all four individual checks pass.
        ToolSelfTestReport result = new()
        {
            Result = positive.Result == "PASS" && negativePass && candidateCount == 1 && readOnly ? "PASS" : "FAIL",
            PositiveValidation = positive.Result,
            NegativeHashRejection = negativePass ? "PASS" : "FAIL",
            RootAndArenaDirectoryDetection = candidateCount == 1 ? "PASS" : "FAIL",
            SourceMetadataUnchanged = readOnly ? "PASS" : "FAIL",
            RetainedTestRoot = testRoot
        };
        JsonFile.WriteAtomicRetained(Path.Combine(testRoot, "SELF_TEST_RESULTS.json"), result);
        return result;
    }

    private static SourceFileRequirement FileRequirement(string relative, byte[] bytes, string id) => new()
    {
        Bytes = bytes.Length,
        DecoderId = "SYNTHETIC_SELF_TEST",
        Domain = "SYNTHETIC_SELF_TEST",
        RelativePath = relative,
        RequiredForHydration = true,
        Sha256 = Hash(bytes),
        SourceFileId = id
    };

    /// <summary>
    /// The record id pads the index to four digits; for example, index 1 becomes
    /// SYNTHETIC-BSA-0001.
    /// </summary>
    private static BsaRecordRequirement RecordRequirement(int index, string name, int offset, int length, byte[] bytes) => new()
    {
        RecordIndex = index,
        RecordName = name,
        RecordOffset = offset,
        RecordLength = length,
        Sha256 = Hash(bytes),
        SourceRecordId = $"SYNTHETIC-BSA-{index:D4}",
        DecoderId = "SYNTHETIC_SELF_TEST",
        Domain = "SYNTHETIC_SELF_TEST"
    };

    /// <summary>
    /// Returns the SHA-256 as 64 lowercase hex characters.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
