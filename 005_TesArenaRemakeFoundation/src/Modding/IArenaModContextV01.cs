using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// What a script mod may do from OnLoad. Each setter needs the matching capability in the mod's
/// manifest and throws when it is not declared.
/// </summary>
public interface IArenaModContextV01
{
    string ModId { get; }
    string ModVersion { get; }
    string GameVersion { get; }
    IReadOnlyCollection<ArenaModCapabilityV01> Capabilities { get; }

    void Subscribe(ArenaModEventKindV01 kind, Action<ArenaModEventArgsV01> handler);

    void SetRuleOverride(string ruleKey, string jsonValue);

    void SetUiStringOverride(string key, string value);

    void SetSaveData(string key, string jsonValue);

    bool TryGetSaveData(string key, out string jsonValue);

    void Log(string message);
}
