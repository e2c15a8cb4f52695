using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// Central runtime host for the mod management system.
///
/// Responsibilities:
/// - Non-recursive discovery over the mods folder.
/// - Persisted enabled set + persisted load order (JSON under a path chosen by the caller).
/// - Resolves the active set and indexes data patches, asset, rule and UI string overrides.
/// - Exposes read-only state (discovered, active and rejected mods, diagnostics, logs).
/// </summary>
public sealed class ArenaModRuntimeHostV01
{
    public static ArenaModRuntimeHostV01 Active { get; } = new ArenaModRuntimeHostV01();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly List<ArenaLoadedModPackageV01> discovered = new();
    private readonly List<ArenaLoadedModPackageV01> activeMods = new();
    private readonly List<ArenaLoadedModPackageV01> rejectedMods = new();
    private readonly List<ArenaModDiagnosticV01> diagnostics = new();
    private readonly Dictionary<(ArenaModDomainV01 Domain, string TargetId), List<ArenaModDataPatchRecordV01>> patchIndex = new();
    private readonly Dictionary<string, (byte[] Bytes, string ModId)> textureOverrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (byte[] Bytes, string ModId)> audioOverrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> ruleOverrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> uiStringOverrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ArenaModEventKindV01, List<(string ModId, Action<ArenaModEventArgsV01> Callback)>> eventHandlers = new();
    private readonly List<IArenaModV01> loadedScripts = new();
    private readonly Dictionary<string, Dictionary<string, string>> liveModSaveData = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> modLogs = new();

    public string ModsDirectory { get; private set; } = string.Empty;
    public string ConfigPath { get; private set; } = string.Empty;
    public ArenaModsUserConfigV01 UserConfig { get; private set; } = new();

    public IReadOnlyList<ArenaLoadedModPackageV01> DiscoveredMods => discovered;
    public IReadOnlyList<ArenaLoadedModPackageV01> ActiveMods => activeMods;
    public IReadOnlyList<ArenaLoadedModPackageV01> RejectedMods => rejectedMods;
    public IReadOnlyList<ArenaModDiagnosticV01> Diagnostics => diagnostics;
    public IReadOnlyList<string> ModLogs => modLogs;
    public bool HasActiveMods => activeMods.Count > 0;

    public void Reset()
    {
        foreach (var script in loadedScripts)
        {
            try { script.OnUnload(); } catch (Exception ex) { modLogs.Add("UNLOAD_ERROR:" + ex.Message); }
        }

        loadedScripts.Clear();
        discovered.Clear();
        activeMods.Clear();
        rejectedMods.Clear();
        diagnostics.Clear();
        patchIndex.Clear();
        textureOverrides.Clear();
        audioOverrides.Clear();
        ruleOverrides.Clear();
        uiStringOverrides.Clear();
        eventHandlers.Clear();
        liveModSaveData.Clear();
    }

    public void InitializeFromDirectories(string modsDirectory, string configPath, bool enableAllByDefault = false)
    {
        Reset();

        ModsDirectory = modsDirectory ?? string.Empty;
        ConfigPath = configPath ?? string.Empty;
        UserConfig = LoadOrCreateUserConfig(ConfigPath);

        if (!string.IsNullOrWhiteSpace(ModsDirectory) && Directory.Exists(ModsDirectory))
        {
            // Non-recursive: only *.armod files and directories that themselves contain mod.json
            var candidates = new List<string>();
            candidates.AddRange(Directory.GetFiles(ModsDirectory, "*.armod", SearchOption.TopDirectoryOnly));
            candidates.AddRange(Directory.GetDirectories(ModsDirectory, "*", SearchOption.TopDirectoryOnly)
                .Where(d => File.Exists(Path.Combine(d, "mod.json"))));
            candidates.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (var path in candidates)
            {
                discovered.Add(ArenaArmodPackageReaderV01.LoadFromPath(path));
            }
        }

        if (enableAllByDefault && UserConfig.EnabledModIds.Count == 0 && discovered.Count > 0)
        {
            foreach (var mod in discovered)
            {
                if (mod.IsValid && !UserConfig.EnabledModIds.Contains(mod.Manifest.Id, StringComparer.OrdinalIgnoreCase))
                {
                    UserConfig.EnabledModIds.Add(mod.Manifest.Id);
                }
            }
        }

        ApplyCurrentSelection();
    }

    /// <summary>
    /// Loads in-memory packages instead of discovering them on disk.
    /// </summary>
    public void LoadPackagesDirectly(
        IEnumerable<ArenaLoadedModPackageV01> packages,
        ISet<string>? enabledIds = null,
        IReadOnlyList<string>? preferredOrder = null)
    {
        Reset();
        discovered.AddRange(packages);
        UserConfig = new ArenaModsUserConfigV01
        {
            EnabledModIds = enabledIds is not null
                ? enabledIds.ToList()
                : discovered.Where(p => p.IsValid).Select(p => p.Manifest.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            LoadOrderIds = preferredOrder is not null ? preferredOrder.ToList() : new List<string>(),
        };
        ApplyCurrentSelection();
    }

    public bool ToggleModEnabled(string modId)
    {
        int index = UserConfig.EnabledModIds.FindIndex(id => string.Equals(id, modId, StringComparison.OrdinalIgnoreCase));
        bool nowEnabled;
        if (index >= 0)
        {
            UserConfig.EnabledModIds.RemoveAt(index);
            nowEnabled = false;
        }
        else
        {
            UserConfig.EnabledModIds.Add(modId);
            nowEnabled = true;
        }

        SaveUserConfig();
        ApplyCurrentSelection();
        return nowEnabled;
    }

    /// <summary>
    /// Reorder the persisted load order by delta (-1 = move earlier, +1 = move later). Returns true when a change applied.
    /// </summary>
    public bool MoveModInLoadOrder(string modId, int delta)
    {
        EnsureLoadOrderContainsDiscovered();
        int index = UserConfig.LoadOrderIds.FindIndex(id => string.Equals(id, modId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        int newIndex = Math.Clamp(index + delta, 0, UserConfig.LoadOrderIds.Count - 1);
        if (newIndex == index)
        {
            return false;
        }

        string moved = UserConfig.LoadOrderIds[index];
        UserConfig.LoadOrderIds.RemoveAt(index);
        UserConfig.LoadOrderIds.Insert(newIndex, moved);
        SaveUserConfig();
        ApplyCurrentSelection();
        return true;
    }

    public bool IsModEnabled(string modId)
    {
        return UserConfig.EnabledModIds.Any(id => string.Equals(id, modId, StringComparison.OrdinalIgnoreCase));
    }

    private void EnsureLoadOrderContainsDiscovered()
    {
        foreach (var mod in discovered)
        {
            if (!UserConfig.LoadOrderIds.Any(id => string.Equals(id, mod.Manifest.Id, StringComparison.OrdinalIgnoreCase)))
            {
                UserConfig.LoadOrderIds.Add(mod.Manifest.Id);
            }
        }
    }

    private void ApplyCurrentSelection()
    {
        foreach (var script in loadedScripts)
        {
            try { script.OnUnload(); } catch { /* third-party mod unload is best-effort */ }
        }

        loadedScripts.Clear();
        activeMods.Clear();
        rejectedMods.Clear();
        diagnostics.Clear();
        patchIndex.Clear();
        textureOverrides.Clear();
        audioOverrides.Clear();
        ruleOverrides.Clear();
        uiStringOverrides.Clear();
        eventHandlers.Clear();

        var enabled = new HashSet<string>(UserConfig.EnabledModIds, StringComparer.OrdinalIgnoreCase);
        var resolution = ArenaModLoadOrderResolverV01.Resolve(discovered, enabled, UserConfig.LoadOrderIds);
        activeMods.AddRange(resolution.ActiveMods);
        rejectedMods.AddRange(resolution.RejectedMods);
        diagnostics.AddRange(resolution.Diagnostics);

        foreach (var mod in activeMods)
        {
            foreach (var patch in mod.DataPatches)
            {
                var key = (patch.Domain, patch.TargetId.ToUpperInvariant());
                if (!patchIndex.TryGetValue(key, out var list))
                {
                    patchIndex[key] = list = new List<ArenaModDataPatchRecordV01>();
                }

                list.Add(patch);
            }

            foreach (var kvp in mod.TextureOverrides)
            {
                textureOverrides[kvp.Key] = (kvp.Value, mod.Manifest.Id);
            }

            foreach (var kvp in mod.AudioOverrides)
            {
                audioOverrides[kvp.Key] = (kvp.Value, mod.Manifest.Id);
            }

            foreach (var kvp in mod.RuleOverrides)
            {
                ruleOverrides[kvp.Key] = kvp.Value;
            }

            foreach (var kvp in mod.UiStringOverrides)
            {
                uiStringOverrides[kvp.Key] = kvp.Value;
            }

            if (mod.ScriptAssemblyBytes is not null && !string.IsNullOrWhiteSpace(mod.Manifest.EntryType))
            {
                TryLoadScriptMod(mod);
            }
        }
    }

    private void TryLoadScriptMod(ArenaLoadedModPackageV01 mod)
    {
        try
        {
            var entryType = Assembly.Load(mod.ScriptAssemblyBytes!).GetType(mod.Manifest.EntryType!, throwOnError: false);
            if (entryType is null)
            {
                diagnostics.Add(new ArenaModDiagnosticV01(
                    "ENTRY_TYPE_NOT_FOUND",
                    "ERROR",
                    mod.Manifest.Id,
                    $"Entry type '{mod.Manifest.EntryType}' not found in '{mod.Manifest.EntryAssembly}'."));
                return;
            }

            object? instance = Activator.CreateInstance(entryType);
            var context = new ModContextBridge(this, mod);
            if (instance is IArenaModV01 script)
            {
                script.OnLoad(context);
                loadedScripts.Add(script);
            }
            else if (instance is not null)
            {
                var onLoad = entryType.GetMethod("OnLoad", BindingFlags.Public | BindingFlags.Instance);
                if (onLoad is null)
                {
                    diagnostics.Add(new ArenaModDiagnosticV01(
                        "ENTRY_SIGNATURE_INVALID",
                        "ERROR",
                        mod.Manifest.Id,
                        $"Entry type '{mod.Manifest.EntryType}' does not expose OnLoad."));
                    return;
                }

                ParameterInfo[] parameters = onLoad.GetParameters();
                if (parameters.Length == 1)
                {
                    object sdkContext = CreateSdkContextProxy(parameters[0].ParameterType, context);
                    onLoad.Invoke(instance, new object[] { sdkContext });
                    loadedScripts.Add(new ReflectedModAdapter(instance));
                }
                else if (parameters.Length == 0)
                {
                    onLoad.Invoke(instance, Array.Empty<object>());
                    loadedScripts.Add(new ReflectedModAdapter(instance));
                }
            }
        }
        catch (Exception ex)
        {
            diagnostics.Add(new ArenaModDiagnosticV01(
                "SCRIPT_LOAD_FAILED",
                "ERROR",
                mod.Manifest.Id,
                "Mod script load failed safely: " + ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// Builds the context object handed to an SDK-based entry type's OnLoad. The bridge is passed as-is when it
    /// satisfies the parameter type; otherwise the SDK's host context adapter is created over delegates to the bridge.
    /// </summary>
    private static object CreateSdkContextProxy(Type sdkContextInterface, ModContextBridge bridge)
    {
        if (sdkContextInterface.IsAssignableFrom(typeof(ModContextBridge)))
        {
            return bridge;
        }

        var adapterType = sdkContextInterface.Assembly.GetType("ArenaRebuilt.ModSdk.ArenaModHostContextAdapterV1");
        if (adapterType is not null)
        {
            Action<string, Action<IDictionary<string, object>>> subscribe = (eventName, callback) =>
            {
                if (Enum.TryParse<ArenaModEventKindV01>(eventName, true, out var kind))
                {
                    bridge.Subscribe(kind, args =>
                    {
                        var values = new Dictionary<string, object>(args.Parameters, StringComparer.OrdinalIgnoreCase)
                        {
                            ["subjectId"] = args.SubjectId,
                            ["overrideText"] = args.OverrideText,
                            ["overrideNumericValue"] = args.OverrideNumericValue,
                            ["cancelled"] = args.Cancelled,
                        };
                        callback(values);

                        if (values.TryGetValue("overrideText", out var text) && text is string overrideText)
                        {
                            args.OverrideText = overrideText;
                        }

                        if (values.TryGetValue("overrideNumericValue", out var numeric) && numeric is double overrideNumeric)
                        {
                            args.OverrideNumericValue = overrideNumeric;
                        }

                        if (values.TryGetValue("cancelled", out var cancelled) && cancelled is bool isCancelled)
                        {
                            args.Cancelled = isCancelled;
                        }
                    });
                }
            };
            Action<string, string> setRuleOverride = bridge.SetRuleOverride;
            Action<string, string> setUiStringOverride = bridge.SetUiStringOverride;
            Action<string, string> setSaveData = bridge.SetSaveData;
            Func<string, string?> getSaveData = key => bridge.TryGetSaveData(key, out var value) ? value : null;
            Action<string> log = bridge.Log;

            return Activator.CreateInstance(adapterType, new object[]
            {
                bridge.ModId, bridge.ModVersion, bridge.GameVersion,
                subscribe, setRuleOverride, setUiStringOverride, setSaveData, getSaveData, log,
            })!;
        }

        throw new InvalidOperationException("Unsupported SDK context contract: " + sdkContextInterface.FullName);
    }

    public bool HasPatchesFor(ArenaModDomainV01 domain, string targetId)
    {
        return patchIndex.ContainsKey((domain, (targetId ?? string.Empty).ToUpperInvariant()));
    }

    public bool HasAnyPatchesInDomain(ArenaModDomainV01 domain)
    {
        return patchIndex.Keys.Any(k => k.Domain == domain);
    }

    public IReadOnlyList<string> ListPatchedTargetIds(ArenaModDomainV01 domain)
    {
        return patchIndex.Keys
            .Where(k => k.Domain == domain)
            .Select(k => k.TargetId)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToArray();
    }

    public string ApplyRegistryRecordsPatches(
        ArenaModDomainV01 domain,
        string rawJson,
        string idPropertyName = "stable_id",
        IReadOnlyList<string>? requiredKeysForAppend = null)
    {
        if (!HasActiveMods || !HasAnyPatchesInDomain(domain) || string.IsNullOrWhiteSpace(rawJson))
        {
            return rawJson;
        }

        try
        {
            if (JsonNode.Parse(rawJson) is not JsonObject root || root["records"] is not JsonArray records)
            {
                return rawJson;
            }

            bool changed = false;
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = records.Count - 1; i >= 0; i--)
            {
                if (records[i] is not JsonObject record)
                {
                    continue;
                }

                string? id = record[idPropertyName]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                seenIds.Add(id!);
                if (HasPatchesFor(domain, id!))
                {
                    var patched = ApplyDataPatchesToNode(domain, id!, record.DeepClone());
                    if (patched is null)
                    {
                        records.RemoveAt(i);
                    }
                    else
                    {
                        records[i] = patched;
                    }

                    changed = true;
                }
            }

            foreach (var targetId in ListPatchedTargetIds(domain))
            {
                if (seenIds.Contains(targetId) || !patchIndex.TryGetValue((domain, targetId), out var patches))
                {
                    continue;
                }

                if (!patches.Any(p => p.Operation == ArenaModPatchOperationV01.Add || p.Operation == ArenaModPatchOperationV01.Replace))
                {
                    continue;
                }

                if (ApplyDataPatchesToNode(domain, targetId, null) is JsonObject addObj)
                {
                    if (addObj[idPropertyName] is null)
                    {
                        addObj[idPropertyName] = patches.Last(p => p.Operation == ArenaModPatchOperationV01.Add || p.Operation == ArenaModPatchOperationV01.Replace).TargetId;
                    }

                    if (requiredKeysForAppend is null || !requiredKeysForAppend.Any(k => !addObj.ContainsKey(k)))
                    {
                        records.Add(addObj);
                        changed = true;
                    }
                }
            }

            return changed ? root.ToJsonString() : rawJson;
        }
        catch (Exception ex)
        {
            modLogs.Add($"REGISTRY_PATCH_FALLBACK:{domain}:{ex.Message}");
            return rawJson;
        }
    }

    public string ApplyDocumentPatches(ArenaModDomainV01 domain, string documentTargetId, string rawJson)
    {
        if (!HasActiveMods || !HasPatchesFor(domain, documentTargetId) || string.IsNullOrWhiteSpace(rawJson))
        {
            return rawJson;
        }

        var baseNode = JsonNode.Parse(rawJson);
        var patched = ApplyDataPatchesToNode(domain, documentTargetId, baseNode);
        if (patched is null)
        {
            return rawJson;
        }

        return patched.ToJsonString();
    }

    public JsonNode? ApplyDataPatchesToNode(ArenaModDomainV01 domain, string targetId, JsonNode? baseNode)
    {
        if (!patchIndex.TryGetValue((domain, (targetId ?? string.Empty).ToUpperInvariant()), out var patches))
        {
            return baseNode;
        }

        JsonNode? current = baseNode;
        foreach (var patch in patches)
        {
            switch (patch.Operation)
            {
                case ArenaModPatchOperationV01.Remove:
                    current = null;
                    break;
                case ArenaModPatchOperationV01.Replace:
                case ArenaModPatchOperationV01.Add:
                    current = JsonNode.Parse(patch.Payload.GetRawText());
                    break;
                case ArenaModPatchOperationV01.Merge:
                    var mergePatch = JsonNode.Parse(patch.Payload.GetRawText());
                    current = DeepMerge(current, mergePatch);
                    break;
            }
        }

        return current;
    }

    public T? ApplyDataOverride<T>(ArenaModDomainV01 domain, string targetId, T baseValue) where T : class
    {
        if (!HasPatchesFor(domain, targetId))
        {
            return baseValue;
        }

        var baseNode = JsonSerializer.SerializeToNode(baseValue, JsonOptions);
        var patched = ApplyDataPatchesToNode(domain, targetId, baseNode);
        if (patched is not null)
        {
            return JsonSerializer.Deserialize<T>(patched, JsonOptions);
        }

        return default;
    }

    public bool TryGetAssetOverrideBytes(ArenaModDomainV01 domain, string assetKey, out byte[] bytes, out string modId)
    {
        string key = (assetKey ?? string.Empty).ToUpperInvariant();
        if (domain == ArenaModDomainV01.Textures && textureOverrides.TryGetValue(key, out var texture))
        {
            bytes = texture.Bytes;
            modId = texture.ModId;
            return true;
        }

        if (domain == ArenaModDomainV01.Audio && audioOverrides.TryGetValue(key, out var audio))
        {
            bytes = audio.Bytes;
            modId = audio.ModId;
            return true;
        }

        bytes = Array.Empty<byte>();
        modId = string.Empty;
        return false;
    }

    public string GetUiString(string key, string fallback = "")
    {
        return uiStringOverrides.TryGetValue(key, out var value) ? value : fallback;
    }

    public double GetRuleDouble(string key, double fallback)
    {
        if (!ruleOverrides.TryGetValue(key, out var raw)
            || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }

        return value;
    }

    public int GetRuleInt(string key, int fallback)
    {
        if (!ruleOverrides.TryGetValue(key, out var raw)
            || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }

        return value;
    }

    public bool GetRuleBool(string key, bool fallback)
    {
        if (!ruleOverrides.TryGetValue(key, out var raw) || !bool.TryParse(raw, out var value))
        {
            return fallback;
        }

        return value;
    }

    public ArenaModEventArgsV01 DispatchEvent(ArenaModEventKindV01 kind, string subjectId = "", Action<ArenaModEventArgsV01>? configure = null)
    {
        var args = new ArenaModEventArgsV01(kind, subjectId);
        configure?.Invoke(args);

        if (!eventHandlers.TryGetValue(kind, out var handlers))
        {
            return args;
        }

        foreach (var (modId, callback) in handlers)
        {
            try
            {
                callback(args);
            }
            catch (Exception ex)
            {
                modLogs.Add($"EVENT_ERROR[{modId}:{kind}]:{ex.Message}");
            }
        }

        return args;
    }

    public ArenaModSaveEnvelopeV01? CaptureSaveEnvelope()
    {
        if (activeMods.Count == 0 && liveModSaveData.Count == 0)
        {
            return null;
        }

        DispatchEvent(ArenaModEventKindV01.SaveWriting);
        var envelope = new ArenaModSaveEnvelopeV01();
        foreach (var mod in activeMods)
        {
            envelope.ActiveMods.Add(new ArenaModSaveRecordV01
            {
                Id = mod.Manifest.Id,
                Version = mod.Manifest.Version,
                ContentSha256 = mod.ContentSha256,
            });
        }

        foreach (var kvp in liveModSaveData)
        {
            if (kvp.Value.Count > 0)
            {
                envelope.ModData[kvp.Key] = new Dictionary<string, string>(kvp.Value, StringComparer.OrdinalIgnoreCase);
            }
        }

        return envelope.IsZeroMod ? null : envelope;
    }

    public ArenaModSaveCompatibilityReportV01 EvaluateSaveCompatibility(ArenaModSaveEnvelopeV01? saveEnvelope)
    {
        var report = new ArenaModSaveCompatibilityReportV01();
        if (saveEnvelope is null || saveEnvelope.IsZeroMod)
        {
            report.Kind = activeMods.Count == 0
                ? ArenaModSaveCompatibilityKindV01.Compatible
                : ArenaModSaveCompatibilityKindV01.ZeroModSaveWithActiveMods;
            report.Summary = activeMods.Count == 0
                ? "Zero-mod save matches zero-mod runtime."
                : $"Zero-mod save loading with {activeMods.Count} active mod(s); baseline state preserved.";
            return report;
        }

        var activeById = activeMods.ToDictionary(m => m.Manifest.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var saved in saveEnvelope.ActiveMods)
        {
            if (!activeById.TryGetValue(saved.Id, out var active))
            {
                report.MissingModIds.Add(saved.Id + "@" + saved.Version);
            }
            else if (!string.Equals(active.Manifest.Version, saved.Version, StringComparison.OrdinalIgnoreCase))
            {
                report.VersionMismatchDetails.Add(saved.Id + ": save=" + saved.Version + ", active=" + active.Manifest.Version);
            }
            else if (!string.IsNullOrEmpty(saved.ContentSha256)
                && !string.Equals(active.ContentSha256, saved.ContentSha256, StringComparison.OrdinalIgnoreCase))
            {
                report.HashChangedModIds.Add(saved.Id);
            }
        }

        if (report.MissingModIds.Count > 0)
        {
            report.Kind = ArenaModSaveCompatibilityKindV01.MissingRequiredMods;
            report.Summary = "Missing mods required by save: " + string.Join(", ", report.MissingModIds);
        }
        else if (report.VersionMismatchDetails.Count > 0)
        {
            report.Kind = ArenaModSaveCompatibilityKindV01.VersionMismatch;
            report.Summary = "Mod version mismatch: " + string.Join("; ", report.VersionMismatchDetails);
        }
        else if (report.HashChangedModIds.Count > 0)
        {
            report.Kind = ArenaModSaveCompatibilityKindV01.ContentHashChanged;
            report.Summary = "Mod content changed since save: " + string.Join(", ", report.HashChangedModIds);
        }
        else
        {
            report.Kind = ArenaModSaveCompatibilityKindV01.Compatible;
            report.Summary = $"All {saveEnvelope.ActiveMods.Count} save mod(s) match active runtime.";
        }

        return report;
    }

    public void RestoreSaveEnvelope(ArenaModSaveEnvelopeV01? saveEnvelope, bool stripMissingModData = false)
    {
        liveModSaveData.Clear();
        if (saveEnvelope is not null)
        {
            var activeIds = new HashSet<string>(activeMods.Select(m => m.Manifest.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in saveEnvelope.ModData)
            {
                if (!stripMissingModData || activeIds.Contains(kvp.Key))
                {
                    liveModSaveData[kvp.Key] = new Dictionary<string, string>(kvp.Value, StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        DispatchEvent(ArenaModEventKindV01.SaveLoaded);
    }

    private static JsonNode? DeepMerge(JsonNode? target, JsonNode? patch)
    {
        if (patch is null)
        {
            return null;
        }

        if (patch is not JsonObject patchObject)
        {
            return patch.DeepClone();
        }

        var merged = target is JsonObject targetObject ? (JsonObject)targetObject.DeepClone() : new JsonObject();
        foreach (var kvp in patchObject)
        {
            if (kvp.Value is null)
            {
                merged.Remove(kvp.Key);
            }
            else if (kvp.Value is JsonObject && merged.TryGetPropertyValue(kvp.Key, out var existing) && existing is JsonObject)
            {
                merged[kvp.Key] = DeepMerge(existing, kvp.Value);
            }
            else
            {
                merged[kvp.Key] = kvp.Value.DeepClone();
            }
        }

        return merged;
    }

    private static ArenaModsUserConfigV01 LoadOrCreateUserConfig(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new ArenaModsUserConfigV01();
        }

        try
        {
            return JsonSerializer.Deserialize<ArenaModsUserConfigV01>(File.ReadAllText(path), JsonOptions) ?? new ArenaModsUserConfigV01();
        }
        catch
        {
            return new ArenaModsUserConfigV01();
        }
    }

    private void SaveUserConfig()
    {
        if (string.IsNullOrWhiteSpace(ConfigPath))
        {
            return;
        }

        string? directory = Path.GetDirectoryName(ConfigPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string tempPath = ConfigPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(UserConfig, JsonOptions), Encoding.UTF8);
        if (File.Exists(ConfigPath))
        {
            File.Replace(tempPath, ConfigPath, null);
            return;
        }

        File.Move(tempPath, ConfigPath);
    }

    private sealed class ModContextBridge : IArenaModContextV01
    {
        private const int MaxSavePayloadBytes = 4 * 1024 * 1024;

        private readonly ArenaModRuntimeHostV01 host;
        private readonly ArenaLoadedModPackageV01 mod;

        public ModContextBridge(ArenaModRuntimeHostV01 host, ArenaLoadedModPackageV01 mod)
        {
            this.host = host;
            this.mod = mod;
        }

        public string ModId => mod.Manifest.Id;
        public string ModVersion => mod.Manifest.Version;
        public string GameVersion => "1.0.0";
        public IReadOnlyCollection<ArenaModCapabilityV01> Capabilities => mod.Manifest.Capabilities;

        public void Subscribe(ArenaModEventKindV01 kind, Action<ArenaModEventArgsV01> handler)
        {
            if (!mod.Manifest.Capabilities.Contains(ArenaModCapabilityV01.GameplayEvents))
            {
                throw new InvalidOperationException("GameplayEvents capability not declared by " + ModId);
            }

            if (!host.eventHandlers.TryGetValue(kind, out var handlers))
            {
                host.eventHandlers[kind] = handlers = new List<(string ModId, Action<ArenaModEventArgsV01> Callback)>();
            }

            handlers.Add((ModId, handler));
        }

        public void SetRuleOverride(string ruleKey, string jsonValue)
        {
            if (!mod.Manifest.Capabilities.Contains(ArenaModCapabilityV01.RulesOverride))
            {
                throw new InvalidOperationException("RulesOverride capability not declared by " + ModId);
            }

            host.ruleOverrides[ruleKey] = jsonValue;
        }

        public void SetUiStringOverride(string key, string value)
        {
            if (!mod.Manifest.Capabilities.Contains(ArenaModCapabilityV01.UiOverride))
            {
                throw new InvalidOperationException("UiOverride capability not declared by " + ModId);
            }

            host.uiStringOverrides[key] = value;
        }

        public void SetSaveData(string key, string jsonValue)
        {
            if (!mod.Manifest.Capabilities.Contains(ArenaModCapabilityV01.SaveNamespace))
            {
                throw new InvalidOperationException("SaveNamespace capability not declared by " + ModId);
            }

            if (!host.liveModSaveData.TryGetValue(ModId, out var data))
            {
                host.liveModSaveData[ModId] = data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            if (Encoding.UTF8.GetByteCount(jsonValue) > MaxSavePayloadBytes)
            {
                throw new InvalidOperationException("Mod save payload exceeds limit.");
            }

            data[key] = jsonValue;
        }

        public bool TryGetSaveData(string key, out string jsonValue)
        {
            if (host.liveModSaveData.TryGetValue(ModId, out var data) && data.TryGetValue(key, out var value))
            {
                jsonValue = value;
                return true;
            }

            jsonValue = string.Empty;
            return false;
        }

        public void Log(string message)
        {
            host.modLogs.Add("[" + ModId + "] " + message);
        }
    }

    private sealed class ReflectedModAdapter : IArenaModV01
    {
        private readonly object instance;

        public ReflectedModAdapter(object instance)
        {
            this.instance = instance;
        }

        public void OnLoad(IArenaModContextV01 context)
        {
        }

        public void OnUnload()
        {
            instance.GetType().GetMethod("OnUnload", BindingFlags.Public | BindingFlags.Instance)?.Invoke(instance, Array.Empty<object>());
        }
    }
}
