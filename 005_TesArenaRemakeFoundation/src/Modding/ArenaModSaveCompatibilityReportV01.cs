using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// Result of comparing a save's mod list with the active mods. Kind names the first problem
/// found, in the order missing, version, content hash.
/// </summary>
public sealed class ArenaModSaveCompatibilityReportV01
{
    public ArenaModSaveCompatibilityKindV01 Kind { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<string> MissingModIds { get; } = new();
    public List<string> VersionMismatchDetails { get; } = new();
    public List<string> HashChangedModIds { get; } = new();
    /// <summary>Only a fully compatible save loads without a notice.</summary>
    public bool SafeWithoutPrompt => Kind == ArenaModSaveCompatibilityKindV01.Compatible;
}
