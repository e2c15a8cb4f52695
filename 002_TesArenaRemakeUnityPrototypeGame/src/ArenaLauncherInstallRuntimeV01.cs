using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The in-game launcher's check of an original Arena folder. The folder (or its ARENA subfolder)
/// must hold the critical files the outer launcher hashes, and ACD.EXE must be the supported
/// Arena 1.07 executable, by exact length and pinned SHA-256. Nothing is written.
/// </summary>
public static class ArenaLauncherInstallRuntimeV01
{
    // The same pin as ArenaDirectSourcePopulationRecordProviderV01's packed ACD.EXE.
    private const long SupportedAcdLength = 174429;
    private const string SupportedAcdSha256 = "40dfed48a66154feeda2dc33b9549570b4392874750101f264e7de25ece98a7d";
    private static readonly string[] RequiredFiles = ["GLOBAL.BSA", "START.MIF", "ACD.EXE"];

    public static ArenaLauncherInstallValidationV01 Validate(string? selectedOriginalPath)
    {
        var selected = selectedOriginalPath?.Trim() ?? string.Empty;
        if (selected.Length == 0)
            return new(string.Empty, string.Empty, false, false, false,
                "ORIGINAL_ARENA_PATH_REQUIRED", ["original Arena folder"]);
        try
        {
            // A folder whose ARENA subfolder holds GLOBAL.BSA stands for that subfolder.
            var resolved = Path.GetFullPath(selected);
            var arena = Path.Combine(resolved, "ARENA");
            if (!File.Exists(Path.Combine(resolved, "GLOBAL.BSA")) && File.Exists(Path.Combine(arena, "GLOBAL.BSA")))
                resolved = arena;
            var missing = RequiredFiles.Where(name => !File.Exists(Path.Combine(resolved, name))).ToArray();
            if (missing.Length != 0)
                return new(selected, resolved, false, false, false,
                    "ORIGINAL_ARENA_REQUIRED_FILES_MISSING", missing);
            var acd = Path.Combine(resolved, "ACD.EXE");
            var recognized = new FileInfo(acd).Length == SupportedAcdLength && Sha256File(acd) == SupportedAcdSha256;
            return recognized
                ? new(selected, resolved, true, true, true, "ORIGINAL_ARENA_1_07_DATA_VERIFIED", [], "1.07")
                : new(selected, resolved, true, false, false, "ORIGINAL_ARENA_DATA_VERSION_UNSUPPORTED", []);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new(selected, string.Empty, false, false, false,
                "ORIGINAL_ARENA_PATH_UNREADABLE", [], "", error.GetType().Name);
        }
    }

    /// <summary>
    /// The first candidate that validates as playable, in the order given; otherwise a result
    /// saying no supported install was found.
    /// </summary>
    public static ArenaLauncherInstallValidationV01 AutoDetect(IReadOnlyList<string> candidates)
    {
        foreach (var candidate in candidates ?? [])
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var validation = Validate(candidate);
            if (validation.CanPlay) return validation;
        }
        return new(string.Empty, string.Empty, false, false, false,
            "ORIGINAL_ARENA_AUTO_DETECT_NOT_FOUND", []);
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
