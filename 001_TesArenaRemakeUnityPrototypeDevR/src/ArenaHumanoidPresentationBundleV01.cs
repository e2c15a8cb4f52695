using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The source assets that show one humanoid: five walk direction files, the attack body, and
    /// the optional weapon and shield overlays (null when the class has none).
    /// </summary>
    public sealed class ArenaHumanoidPresentationBundleV01
    {
        public string ResolverId { get; init; } = "";
        public string AuthorityStatus { get; init; } = "";
        public IReadOnlyList<string> WalkBodySourceAssets { get; init; } = Array.Empty<string>();
        public string AttackBodySourceAsset { get; init; } = "";
        public string AttackWeaponOverlaySourceAsset { get; init; }
        public string ShieldOverlaySourceAsset { get; init; }
        public string SourceAttackAction { get; init; } = "";
    }
}
