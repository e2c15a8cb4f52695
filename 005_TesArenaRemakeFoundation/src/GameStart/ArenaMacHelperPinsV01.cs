/*
 * Holds fixed SHA-256 pins for the macOS helper payloads and picks the one that applies to the
 * running process architecture. ResolveMacPythonPin pairs a Python path, resolved under the helper
 * runtime root from a generic path and both per-architecture paths, with the Arm64 or x64 hash.
 * RequireMacDearkSha256 returns the universal or per-architecture deark hash only after
 * IsValidSha256 accepts it. Any architecture other than Arm64 or x64 throws
 * PlatformNotSupportedException.
 */
using System;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>Immutable macOS payload pins. The UNPOPULATED sentinel deliberately never equals any normalized SHA-256.</summary>
public static class ArenaMacHelperPinsV01
{
    /// <summary>
    /// Contains uppercase letters and underscores, so IsValidSha256 rejects it and an unfilled pin
    /// fails loudly instead of matching a hash.
    /// </summary>
    public const string UnpopulatedSentinel = "UNPOPULATED_REQUIRES_MACOS_NATIVE_HELPER_BUILD";
    public const string MacArm64PythonRelativePath = "python/arm64/bin/python3";
    public const string MacArm64PythonSha256 = "746f3c20e5d05c32d55e36234b2c3213a757eabcbebeed9248a112ba4e9f18dd";
    public const string MacX64PythonRelativePath = "python/x86_64/bin/python3";
    public const string MacX64PythonSha256 = "5545ed1e2f249b437278aa812dff2ff2bf484fea2d415cf242f4e7d886a65131";
    public const string MacAudioMaterializerHelperSha256 = "40e3167de792907d1ea8d06dafff618d53b02314c8b399c751ed0d5e6a1fd6f2";
    public const string MacArm64DearkSha256 = "bc6148b4e095d29bd5ff1868b835c162c7a521c9920e8c220eecf812aade5687";
    public const string MacX64DearkSha256 = "b0cec106cdc5a458ff626dbe98508f71e40b0a0e7f9a66b1126ea834831dc200";
    public const string MacUniversalDearkSha256 = "fa32adae29f24d59285ff2128862959ab14f739753e1a94aa3a8c29f767c969b";

    /// <summary>Resolves the helper runtime's Python relative path and its exact SHA-256 for the running architecture.</summary>
    public static (string RelativePath, string Sha256) ResolveMacPythonPin(string helperRuntimeRoot)
    {
        // Both branches pass the resolver the same candidate paths; only the returned hash depends
        // on architecture.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
            return (ArenaPlatformPathsV01.ResolveMacHelperRelativePath(helperRuntimeRoot, "python/bin/python3", MacArm64PythonRelativePath, MacX64PythonRelativePath), MacArm64PythonSha256);
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64)
            return (ArenaPlatformPathsV01.ResolveMacHelperRelativePath(helperRuntimeRoot, "python/bin/python3", MacArm64PythonRelativePath, MacX64PythonRelativePath), MacX64PythonSha256);
        throw new PlatformNotSupportedException($"MACOS_PYTHON_UNSUPPORTED_ARCH:{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
    }

    public static string RequireMacDearkSha256(bool isUniversal)
    {
        var hash = isUniversal ? MacUniversalDearkSha256 : System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.Arm64 => MacArm64DearkSha256,
            System.Runtime.InteropServices.Architecture.X64 => MacX64DearkSha256,
            _ => throw new PlatformNotSupportedException($"MACOS_DEARK_UNSUPPORTED_ARCH:{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}")
        };
        // The universal pin goes through this same check.
        if (!IsValidSha256(hash)) throw new InvalidDataException("MACOS_DEARK_PIN_UNPOPULATED_OR_INVALID");
        return hash;
    }
    /// <summary>
    /// Only exactly 64 lowercase hex characters pass, so null, uppercase hex or wrong lengths all
    /// fail. Hashes must be lowercase before they are compared.
    /// </summary>
    public static bool IsValidSha256(string? value) => value is { Length: 64 } && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
