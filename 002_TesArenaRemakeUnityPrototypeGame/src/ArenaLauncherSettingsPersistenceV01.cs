using System;
using System.IO;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Reads and writes the launcher settings file. Loading never throws for a bad file: it reports
/// LOADED, DEFAULTS_NO_FILE or DEFAULTS_CORRUPT_FILE and returns defaults for the last two.
/// </summary>
public static class ArenaLauncherSettingsPersistenceV01
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static string Save(ArenaLauncherSettingsV01 settings)
    {
        settings.Validate();
        return JsonSerializer.Serialize(settings, Options);
    }

    public static ArenaLauncherSettingsV01 LoadOrDefaults(string json, out string disposition)
    {
        if (string.IsNullOrWhiteSpace(json)) { disposition = "DEFAULTS_NO_FILE"; return new(); }
        try
        {
            var value = JsonSerializer.Deserialize<ArenaLauncherSettingsV01>(json, Options)
                ?? throw new InvalidDataException("Launcher settings payload is empty.");
            value.Validate();
            disposition = "LOADED";
            return value;
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException)
        {
            disposition = "DEFAULTS_CORRUPT_FILE";
            return new();
        }
    }
}
