using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Where the installed game's parts are on each platform. The install root is the package folder
/// that holds the game executable, the outer launcher and GameFiles. Unity's data folder sits
/// inside it: beside the executable on Windows and Linux, as the .app's Contents folder on macOS
/// (the install root then holds the .app).
/// </summary>
public static class ArenaPlatformPathsV01
{
    /// <summary>
    /// The outer launcher (003) that validates the original files and starts the game.
    /// </summary>
    public const string OuterLauncherExecutableName = "Arena Rebuilt.exe";

    /// <summary>
    /// The per-architecture folder name the macOS helper payloads use ("arm64" or "x86_64"). Any
    /// other architecture throws.
    /// </summary>
    public static string MacArchitectureSlug => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.Arm64 => "arm64",
        Architecture.X64 => "x86_64",
        _ => throw new PlatformNotSupportedException(
            "MACOS_UNSUPPORTED_ARCH:" + RuntimeInformation.ProcessArchitecture)
    };

    public static string ResolveInstallRoot(string dataPath)
    {
        if (string.IsNullOrWhiteSpace(dataPath))
            throw new DirectoryNotFoundException("PUBLIC_INSTALL_ROOT_UNRESOLVED");
        var data = Path.GetFullPath(dataPath).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(data)
            ?? throw new DirectoryNotFoundException("PUBLIC_INSTALL_ROOT_UNRESOLVED");
        // macOS: <install>/<Name>.app/Contents; the install root is the folder holding the .app.
        if (string.Equals(Path.GetFileName(data), "Contents", StringComparison.Ordinal) &&
            parent.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetDirectoryName(parent)
                ?? throw new DirectoryNotFoundException("PUBLIC_INSTALL_ROOT_UNRESOLVED");
        }
        return parent;
    }

    public static string ResolveOuterLauncherExecutable(string installRoot)
        => Path.Combine(Path.GetFullPath(installRoot), OuterLauncherExecutableName);

    /// <summary>
    /// The folder the game and its launcher write their state under (GameFiles: the source
    /// pointer and the launch sessions). The launcher writes it in the package folder, so it is
    /// the install root.
    /// </summary>
    public static string ResolveMutableStateRoot(string installRoot)
        => Path.GetFullPath(installRoot);

    /// <summary>
    /// The shipped helper runtime (Runtime/hydrator-runtime in the install root). With no install
    /// root given, the root is resolved from Unity's data folder.
    /// </summary>
    public static string ResolveHelperRuntimeRoot(string? installRoot)
    {
        var root = string.IsNullOrWhiteSpace(installRoot)
            ? ResolveInstallRoot(Application.dataPath)
            : Path.GetFullPath(installRoot);
        return Path.Combine(root, "Runtime", "hydrator-runtime");
    }

    /// <summary>
    /// The helper's path for this process's architecture when that file is shipped, else the
    /// shared path when that is shipped. With neither present the architecture's path is
    /// returned, and the caller's file check fails on it.
    /// </summary>
    public static string ResolveMacHelperRelativePath(
        string helperRuntimeRoot,
        string sharedRelativePath,
        string arm64RelativePath,
        string x64RelativePath)
    {
        var architecturePath = MacArchitectureSlug == "arm64" ? arm64RelativePath : x64RelativePath;
        if (File.Exists(Path.Combine(helperRuntimeRoot, architecturePath)))
            return architecturePath;
        if (File.Exists(Path.Combine(helperRuntimeRoot, sharedRelativePath)))
            return sharedRelativePath;
        return architecturePath;
    }
}
