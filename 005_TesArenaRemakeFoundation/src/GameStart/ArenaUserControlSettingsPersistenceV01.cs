/*
 * Defines the persisted subset of user control settings and converts it to and from JSON. Capture
 * copies mouse, wheel, speed-tier and rebinding values out of ArenaGameSettingsV01, and Apply
 * copies them back. Both validate and deep-copy the rebinding lists. Save validates before
 * serializing. LoadOrDefaults returns defaults for blank input or for JSON, data or operation
 * errors, and reports which case happened through a disposition string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaUserControlSettingsV01
{
    /// <summary>
    /// Written with the data and checked by Validate, so a file carrying any other schema id or
    /// version loads as defaults.
    /// </summary>
    public string SchemaId { get; set; } = "ARENA_USER_CONTROL_SETTINGS_V01";
    public int SchemaVersion { get; set; } = 1;
    public float MouseSensitivity { get; set; } = 1f;
    public bool InvertMouseY { get; set; }
    public bool InvertMovementSpeedWheel { get; set; }
    /// <summary>
    /// A fresh instance is saved and loaded as-is, so these defaults go through the same tier
    /// validation as loaded values.
    /// </summary>
    public int SelectedMovementSpeedTier { get; set; } = 8;
    public int DefaultMovementSpeedTier { get; set; } = 8;
    public ArenaRebindingSchemaV01 Rebindings { get; set; } = new();

    public void Validate()
    {
        if (SchemaId != "ARENA_USER_CONTROL_SETTINGS_V01" || SchemaVersion is not 1) throw new InvalidDataException("User control settings schema is incompatible.");
        // Accepted range is above 0 up to and including 10: 0 fails, 10 passes.
        if (MouseSensitivity is <= 0 or > 10) throw new InvalidDataException("Mouse sensitivity is outside the supported range.");
        ArenaMovementSpeedTierRuntimeV01.Validate(SelectedMovementSpeedTier);
        ArenaMovementSpeedTierRuntimeV01.Validate(DefaultMovementSpeedTier);
        // Deserialized JSON can set Rebindings to null despite the initializer, hence the explicit
        // check.
        if (Rebindings is null) throw new InvalidDataException("User control bindings are missing.");
        Rebindings.Validate();
    }

    public static ArenaUserControlSettingsV01 Capture(ArenaGameSettingsV01 source)
    {
        // Validating the source first means invalid game settings are never captured.
        source.Validate();
        return new ArenaUserControlSettingsV01
        {
            MouseSensitivity = source.MouseSensitivity,
            InvertMouseY = source.InvertMouseY,
            InvertMovementSpeedWheel = source.InvertMovementSpeedWheel,
            SelectedMovementSpeedTier = source.SelectedMovementSpeedTier,
            DefaultMovementSpeedTier = source.DefaultMovementSpeedTier,
            Rebindings = CloneRebindings(source.Rebindings)
        };
    }

    /// <summary>Transfers the known user-control settings onto the game settings.</summary>
    public void Apply(ArenaGameSettingsV01 destination)
    {
        // Validating before any assignment keeps invalid values from reaching the destination; the
        // destination is then checked as a whole after the copy.
        Validate();
        destination.MouseSensitivity = MouseSensitivity;
        destination.InvertMouseY = InvertMouseY;
        destination.InvertMovementSpeedWheel = InvertMovementSpeedWheel;
        destination.SelectedMovementSpeedTier = SelectedMovementSpeedTier;
        destination.DefaultMovementSpeedTier = DefaultMovementSpeedTier;
        // Copied rather than shared, so later edits to either side do not leak into the other.
        destination.Rebindings = CloneRebindings(Rebindings);
        destination.Validate();
    }

    /// <summary>Creates an independent override/clear collection so UI edits are not shared by reference with runtime state before persistence.</summary>
    private static ArenaRebindingSchemaV01 CloneRebindings(ArenaRebindingSchemaV01 source) => new()
    {
        SchemaId = source.SchemaId,
        Overrides = source.Overrides.Select(value => new ArenaControlBindingOverrideV01 { Profile = value.Profile, Binding = value.Binding, Intent = value.Intent, Slot = value.Slot }).ToList(),
        ClearedBindings = source.ClearedBindings.Select(value => new ArenaControlBindingClearV01 { Profile = value.Profile, Intent = value.Intent, Slot = value.Slot }).ToList()
    };
}

public static class ArenaUserControlSettingsPersistenceV01
{
    /// <summary>
    /// Save and LoadOrDefaults share these options, so camelCase property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static string Save(ArenaUserControlSettingsV01 settings)
    {
        settings.Validate();
        return JsonSerializer.Serialize(settings, Options);
    }

    public static ArenaUserControlSettingsV01 LoadOrDefaults(string? json, out string disposition)
    {
        // Null, empty or whitespace-only text yields defaults with DEFAULTS_NO_FILE.
        if (string.IsNullOrWhiteSpace(json)) { disposition = "DEFAULTS_NO_FILE"; return new(); }
        try
        {
            // JSON consisting of null deserializes to null and is turned into
            // InvalidDataException, so it also falls back to defaults.
            var value = JsonSerializer.Deserialize<ArenaUserControlSettingsV01>(json, Options) ?? throw new InvalidDataException("User control settings payload is empty.");
            // Entries whose enum values are not defined by the running platform are pruned; anything else invalid falls back to defaults.
            if (value.Rebindings?.Overrides is null || value.Rebindings.ClearedBindings is null || value.Rebindings.Overrides.Any(value => value is null) || value.Rebindings.ClearedBindings.Any(value => value is null)) throw new InvalidDataException("User control bindings are incomplete.");
            value.Rebindings.Overrides.RemoveAll(value => !Enum.IsDefined(typeof(ArenaControlProfileV01), value.Profile) || !Enum.IsDefined(typeof(ArenaInputIntentV01), value.Intent) || !Enum.IsDefined(typeof(ArenaInputBindingSlotV01), value.Slot));
            value.Rebindings.ClearedBindings.RemoveAll(value => !Enum.IsDefined(typeof(ArenaControlProfileV01), value.Profile) || !Enum.IsDefined(typeof(ArenaInputIntentV01), value.Intent) || !Enum.IsDefined(typeof(ArenaInputBindingSlotV01), value.Slot));
            // Validation runs on the pruned lists.
            value.Validate();
            disposition = "LOADED";
            return value;
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException)
        {
            // Only these three exception types become defaults; any other exception propagates to
            // the caller.
            disposition = "DEFAULTS_CORRUPT_FILE";
            return new();
        }
    }
}
