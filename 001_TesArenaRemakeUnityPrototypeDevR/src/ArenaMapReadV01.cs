/*
 * Reads map asset files as bytes or text, first letting Need handle a file that does not exist on
 * disk. Both readers call Need before reading. Need returns at once when the file exists or
 * ArenaDirectSourceRuntimeV01 is not active. Otherwise it makes the path relative to the Assets
 * folder and passes it to ArenaDirectContentRequestV01.RequireAsset if it is a PNG or a
 * presentation asset.
 */
using System;
using System.IO;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;

internal static class ArenaMapReadV01
{
    private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    /// <summary>
    /// File names matched exactly and case-sensitively in any folder, marking a file as a
    /// presentation asset.
    /// </summary>
    private static readonly HashSet<string> Static = new HashSet<string>(StringComparer.Ordinal)
    {
        "ARENA_ANIMATED_SURFACE_REGRESSION_V01.json",
        "ARENA_CLASSIC_PRESENTATION_CONTRACT_V02.json",
        "ARENA_MAP_PRESENTATION_COMPILER_V02.json",
        "ARENA_PALETTE_FIDELITY_REGRESSION_V01.json",
        "ARENA_PRESENTATION_FAMILY_CROSSWALK_V01.json",
        "ARENA_TEXTURE_ORIENTATION_REGRESSION_V01.json",
        "ARENA_TRANSPARENCY_REGRESSION_V01.json"
    };

    public static byte[] Bytes(string path)
    {
        Need(path, Path.GetExtension(path).Equals(".png", IgnoreCase));
        return File.ReadAllBytes(path);
    }

    public static string Text(string path)
    {
        // Text reads never count as PNG, so only the presentation rules decide whether the file is
        // requested.
        Need(path, false);
        return File.ReadAllText(path);
    }

    private static void Need(string path, bool png)
    {
        if (File.Exists(path) || !ArenaDirectSourceRuntimeV01.Active) return;
        string n = path.Replace('\\', '/');
        // Example: "C:\Game\Assets\Arena\x.png" becomes "Arena/x.png" after separators are
        // normalized and the path is cut after the last "/Assets/".
        int i = n.LastIndexOf("/Assets/", IgnoreCase);
        if (i < 0) throw new FileNotFoundException("DIRECT_MAP_ASSET_OUTSIDE_ROOT", path);
        string r = n.Substring(i + "/Assets/".Length);
        bool semantic = r.StartsWith("Arena/ClassicOriginal/Presentation/Profiles/", IgnoreCase)
            || r.StartsWith("Arena/ClassicOriginal/Presentation/Registries/", IgnoreCase)
            || Static.Contains(Path.GetFileName(r));
        // Missing files that are neither PNG nor presentation assets are not requested, and the
        // caller's read goes ahead anyway.
        if (png || semantic)
            ArenaDirectContentRequestV01.RequireAsset(r);
    }
}
