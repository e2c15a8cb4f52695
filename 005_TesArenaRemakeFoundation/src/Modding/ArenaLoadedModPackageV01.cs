using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// One mod package as read from disk or handed in memory: its manifest, whether it is usable,
/// what reading it found, and its content (data patches, asset and text overrides, an optional
/// script assembly).
/// </summary>
public sealed class ArenaLoadedModPackageV01
{
    public ArenaModManifestV01 Manifest { get; set; } = new();
    public string SourcePath { get; set; } = "";
    public string ContentSha256 { get; set; } = "";
    public bool IsValid { get; set; } = true;
    public List<ArenaModDiagnosticV01> Diagnostics { get; set; } = new();
    public List<ArenaModDataPatchRecordV01> DataPatches { get; set; } = new();
    public Dictionary<string, byte[]> TextureOverrides { get; set; } = new();
    public Dictionary<string, byte[]> AudioOverrides { get; set; } = new();
    public Dictionary<string, string> RuleOverrides { get; set; } = new();
    public Dictionary<string, string> UiStringOverrides { get; set; } = new();
    public byte[] ScriptAssemblyBytes { get; set; }
}
