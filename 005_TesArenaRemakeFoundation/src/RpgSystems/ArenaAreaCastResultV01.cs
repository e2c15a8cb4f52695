using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The outcome of an area spell: the resolution, the magicka it cost, how many candidates the
/// area selected, each selected recipient's own result, and a telemetry code.
/// </summary>
public sealed class ArenaAreaCastResultV01
{
    public ArenaEffectResolutionV01 Resolution { get; set; }
    public int MagickaCost { get; set; }
    public int RecipientsSelected { get; set; }
    public IReadOnlyList<ArenaCastResultV01> RecipientResults { get; set; } = Array.Empty<ArenaCastResultV01>();
    public string Telemetry { get; set; } = "";
}
