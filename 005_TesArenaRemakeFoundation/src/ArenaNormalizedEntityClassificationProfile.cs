using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// How the importer classifies the flats and triggers of a map: which assets are monsters,
    /// plain assets and actor records, which trigger labels mean a chest, and which ids mark the
    /// player start.
    /// </summary>
    public sealed class ArenaNormalizedEntityClassificationProfile
    {
        public ArenaNormalizedEntityClassificationProfile(
            IReadOnlyList<string> monsterAssetIds,
            IReadOnlyList<string> assetIds,
            IReadOnlyList<string> chestTriggerLabels,
            IReadOnlyList<string> playerStartIds,
            IReadOnlyList<string> actorRecordAssets)
        {
            MonsterAssetIds = monsterAssetIds ?? throw new ArgumentNullException(nameof(monsterAssetIds));
            AssetIds = assetIds ?? throw new ArgumentNullException(nameof(assetIds));
            ChestTriggerLabels = chestTriggerLabels ?? throw new ArgumentNullException(nameof(chestTriggerLabels));
            PlayerStartIds = playerStartIds ?? throw new ArgumentNullException(nameof(playerStartIds));
            ActorRecordAssets = actorRecordAssets ?? throw new ArgumentNullException(nameof(actorRecordAssets));
        }

        public IReadOnlyList<string> MonsterAssetIds { get; }
        public IReadOnlyList<string> AssetIds { get; }
        public IReadOnlyList<string> ChestTriggerLabels { get; }
        public IReadOnlyList<string> PlayerStartIds { get; }
        public IReadOnlyList<string> ActorRecordAssets { get; }
    }
}
