/*
 * Validates and stores a wilderness gate's binding (map, level, source cell, asset id, direction,
 * authority) and passes interaction activations to an injected sink. Bind checks inputs, builds a
 * composite GateId and resets both counters. Activation can only succeed after BindActivationSink
 * has supplied a sink.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Typed state/activation holder for a wilderness gate. Activation sink receives
    /// an explicit entrant Collider; this component owns no global registry lookup.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaWildernessGateRuntimeV01 : MonoBehaviour
    {
        public string GateId = "";
        public string MapId = "";
        public string LevelId = "";
        public int SourceX;
        public int SourceY;
        public string SourceAssetId = "";
        public ArenaWildernessGateDirectionV01 Direction;
        public string Authority = "";
        public int ActivationAttemptCount;
        public int AcceptedActivationCount;
        private IArenaWildernessGateActivationSinkV01 activationSink;

        public void Bind(string mapId, string levelId, int sourceX, int sourceY,
            string sourceAssetId, ArenaWildernessGateDirectionV01 direction,
            string authority)
        {
            // The asset check depends on direction: SettlementToWilderness needs a settlement gate
            // asset, and any other direction needs a return gate asset.
            bool assetOk = direction == ArenaWildernessGateDirectionV01.SettlementToWilderness
                ? Foundation.ArenaWildernessProductRuntimeV01.IsSettlementGateAssetId(sourceAssetId)
                : Foundation.ArenaWildernessProductRuntimeV01.IsWildernessReturnGateAssetId(sourceAssetId);
            if (string.IsNullOrWhiteSpace(mapId) || string.IsNullOrWhiteSpace(levelId)
                || sourceX < 0 || sourceY < 0 || !assetOk || string.IsNullOrWhiteSpace(authority))
            {
                // Thrown before any field is assigned, so a failed Bind leaves the earlier binding
                // unchanged.
                throw new InvalidOperationException("WILDERNESS_GATE_BINDING_INVALID");
            }
            MapId = mapId; LevelId = levelId; SourceX = sourceX; SourceY = sourceY;
            SourceAssetId = sourceAssetId; Direction = direction; Authority = authority;
            // Example: map "m", level "l", x 7, y 12 and asset "a" give
            // "m:l:wilderness-gate:007:012:a". D3 pads to three digits but does not cut longer
            // values.
            GateId = string.Format("{0}:{1}:wilderness-gate:{2:D3}:{3:D3}:{4}",
                mapId, levelId, sourceX, sourceY, sourceAssetId);
            // Rebinding clears the counts from any earlier binding.
            ActivationAttemptCount = 0; AcceptedActivationCount = 0;
        }
        public void BindActivationSink(IArenaWildernessGateActivationSinkV01 sink) { activationSink = sink; }

        public bool TryActivateFromInteraction(Collider entrant)
        {
            // The sink is read once, so both calls below use the same instance.
            IArenaWildernessGateActivationSinkV01 sink = activationSink;
            // Entrants the sink does not recognise are refused without counting as attempts.
            if (sink == null || entrant == null || !sink.IsWildernessGateEntrant(entrant)) return false;
            ActivationAttemptCount++;
            // An attempt is counted even when the sink refuses it, so attempts can exceed accepted
            // activations.
            if (!sink.TryActivateWildernessGate(this, entrant)) return false;
            AcceptedActivationCount++;
            return true;
        }
    }
}
