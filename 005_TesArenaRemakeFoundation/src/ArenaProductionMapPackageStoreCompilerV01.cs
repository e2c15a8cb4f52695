using System;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Canonical text of the production map package store: indented snake_case JSON with LF line
/// endings and one trailing LF, the form ArenaCanonicalJsonHashV01 hashes, so the stored text and
/// its hash agree on every platform.
/// </summary>
public static class ArenaProductionMapPackageStoreCompilerV01
{
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    public static string SerializeCanonical<T>(T value)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }
        return JsonSerializer.Serialize(value, CanonicalOptions)
            .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }
}
