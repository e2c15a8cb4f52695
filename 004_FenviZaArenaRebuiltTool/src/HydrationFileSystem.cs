using System.Security.Cryptography;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// File helpers shared by validation, hydration and installation: whole-file SHA-256 in the
/// lower-case hex form the manifests are written in, and manifest-relative paths resolved under a
/// root without ever leaving it. The launcher compiles this file too, so it keeps to APIs that
/// .NET Framework 4.8 also has.
/// </summary>
public static class HydrationFileSystem
{
    public static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(stream));
    }

    /// <summary>
    /// True for exactly 64 hex digits, in either case (comparisons elsewhere ignore case).
    /// </summary>
    public static bool IsSha256(string? value)
    {
        if (value is null || value.Length != 64) return false;
        foreach (var character in value)
        {
            if (!Uri.IsHexDigit(character)) return false;
        }
        return true;
    }

    /// <summary>
    /// Resolves a manifest-relative path ('/' or '\' separated) under root. A rooted path, a drive
    /// or '..' segment, or any result outside root is refused with InvalidDataException.
    /// </summary>
    public static string SafeChildPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
            throw new InvalidDataException("UNSAFE_RELATIVE_PATH:<empty>");
        var portable = relative.Replace('\\', '/');
        if (Path.IsPathRooted(relative) || portable.StartsWith("/", StringComparison.Ordinal) ||
            portable.IndexOf(':') >= 0 || portable.Split('/').Any(part => part == ".."))
            throw new InvalidDataException("UNSAFE_RELATIVE_PATH:" + relative);
        var fullRoot = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine(fullRoot, portable.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, PathComparison))
            throw new InvalidDataException("UNSAFE_RELATIVE_PATH:" + relative);
        return path;
    }

    /// <summary>
    /// The path of a file under root, '/' separated, as manifests record it. A path outside root
    /// is refused.
    /// </summary>
    public static string RelativePortable(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, PathComparison))
            throw new InvalidDataException("PATH_OUTSIDE_ROOT:" + path);
        return fullPath.Substring(fullRoot.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
    }

    private static StringComparison PathComparison =>
        Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string Hex(byte[] bytes)
    {
        var text = new System.Text.StringBuilder(bytes.Length * 2);
        foreach (var value in bytes) text.Append(value.ToString("x2"));
        return text.ToString();
    }
}
