/*
 * Holds the nested helper types that the game-start shell uses across its partial class. Enums
 * name the launcher pages, service menu stages and spellmaker rows. Small classes carry captured
 * context for predicates and projections: location and quest-pool filters, door-id matching,
 * usable-item and spell-line building. One enumerator steps the map loader's incremental direct
 * bootstrap preparation and stops as soon as the session or game it began for is no longer
 * current. An async state machine requests a narrated voice clip, rejects it on cancellation or a
 * changed voice generation, validates it and converts its samples to floats.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        private enum ArenaLauncherPageV01
        {
            Home, SettingsHome, OriginalGame, Display, Controls, Audio, Gameplay
        }

        private enum ArenaSourceServiceMenuStageV01
        {
            LegacyAll, Root,
            EquipmentBuyKind, EquipmentBuyWeapon, EquipmentBuyArmor, EquipmentSell, EquipmentRepair, EquipmentSteal,
            MagesGuildBuyKind, MagesGuildBuyPotions, MagesGuildBuyMagicItems, MagesGuildBuySpells,
            MagesGuildDetectMagic, MagesGuildSteal
        }
        private enum ArenaSpellmakerRowKindV01
        {
            Name, Target, Element, Effect, Subtype, Parameter, LowFlag, HighFlag,
            AddEffect, RemoveEffect, Create, Return
        }
        private sealed partial class ay
        {
            /// <summary>
            /// Copies the request held by this instance onto the quest event's
            /// GeneratedQuestRequest.
            /// </summary>
            internal void sz(ArenaQuestEventV01 questEvent) { questEvent.GeneratedQuestRequest = request; }
        }
        private sealed class ba
        {
            public ArenaWorldLocationDefinitionV02 origin;
            public ArenaQuestFamilyV01 family;
            public string originId;
            public ArenaGameStartShellV01 tb;
            public Func<ArenaProductionMapPackageCatalogEntryV01, (string, string, int, int)> tc;
            /// <summary>
            /// A location passes only if it is active, not a bootstrap location, in the origin's
            /// province and has a source slot from 0 to 31. PersonalTask accepts any such location;
            /// other families accept only the origin itself. Example: a same-province location at
            /// slot 32 fails for every family.
            /// </summary>
            internal bool td(ArenaWorldLocationDefinitionV02 value)
            {
                if (value.Active && !value.IsBootstrapLocation && value.ProvinceIndex == origin.ProvinceIndex) { int a = value.SourceSlot; if (a >= 0 && a < 32) { return family == ArenaQuestFamilyV01.PersonalTask || value.LocationId == originId; } }return false;
            }
            /// <summary>
            /// The success flag from TryGeneratedQuestPool is not checked, so Item3 holds whatever
            /// the out parameter receives. Item4 comes from the shell's GeneratedQuestSourceRow for
            /// the same entry.
            /// </summary>
            internal (string, string, int, int) te(ArenaProductionMapPackageCatalogEntryV01 value) { ArenaGameStartShellV01.TryGeneratedQuestPool(value.Materialization.Descriptor.SourceMifName, out int a); return (value.MapId, value.LocationId, a, tb.GeneratedQuestSourceRow(value)); }
            /// <summary>
            /// Same active, non-bootstrap and same-province test as td, but only slots 34 through
            /// 41 inclusive pass. Slots 32 and 33 fit neither range.
            /// </summary>
            internal bool tf(ArenaWorldLocationDefinitionV02 value)
            {
                if (value.Active && !value.IsBootstrapLocation && value.ProvinceIndex == origin.ProvinceIndex) { int a = value.SourceSlot; return a >= 34 && a <= 41; }return false;
            }
        }
        private sealed class bb
        {
            public ArenaWorldLocationDefinitionV02 destination;
            /// <summary>
            /// Matches interiors whose parent id equals the destination id by ordinal comparison
            /// and whose MIF name maps to a generated quest pool.
            /// </summary>
            internal bool tg(ArenaSettlementInteriorInstanceV01 value) { return string.Equals(value.ParentLocationId, destination.LocationId, StringComparison.Ordinal) && ArenaGameStartShellV01.TryGeneratedQuestPool(value.SourceMifName, out _); }
            /// <summary>
            /// The null checks on Materialization and Descriptor run first, so an entry without a
            /// descriptor returns false before its MIF name is read.
            /// </summary>
            internal bool th(ArenaProductionMapPackageCatalogEntryV01 value) { return value.Materialization?.Descriptor != null && string.Equals(value.Materialization.Descriptor.TargetParentLocationId, destination.LocationId, StringComparison.Ordinal) && ArenaGameStartShellV01.TryGeneratedQuestPool(value.Materialization.Descriptor.SourceMifName, out _); }
        }
        private sealed class bc
        {
            public int requiredPool;
            /// <summary>
            /// Keeps tuples built by te whose pool, Item3, equals requiredPool.
            /// </summary>
            internal bool ti((string, string, int, int) value) { return value.Item3 == requiredPool; }
        }
        [StructLayout(LayoutKind.Auto)]
        private struct bi
        {
            public HashSet<string> candidateKeys;
            public List<string> candidates;
            public HashSet<string> steamRootKeys;
            public List<string> steamRoots;
        }
        private sealed class bg
        {
            public ArenaGameStartShellV01 tr;
            public long expectedSession;
            public long expectedCharacter;
            /// <summary>
            /// Passes each progress report on together with the session and character ids captured
            /// when preparation began.
            /// </summary>
            internal void ts(ArenaDirectBootstrapPreparationProgressV01 progress) { tr.PublishDirectBootstrapStatusV01(expectedSession, expectedCharacter, progress); }
        }
        private sealed class df : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// State values: 0 not started, 1 resumed after a yield, -3 running with the inner
            /// enumerator held, -1 finished or released.
            /// </summary>
            private int state;
            private object current;
            public ArenaGameStartShellV01 xp;
            public long expectedSession;
            public long expectedCharacter;
            private ArenaGameStartShellV01.bg progressSink;
            private System.Collections.IEnumerator preparation;
            private Exception failure;
            private bool abandoned;
            [System.Diagnostics.DebuggerHiddenAttribute]
            public df(int state) { this.state = state; }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose()
            {
                // Only states -3 and 1 hold the inner preparation enumerator, so only those
                // release it.
                int a = state;
                if (a == -3
                || a == 1)
                {
                    try {
                    }
                    finally
                    {
                        ReleasePreparation();
                    }
                }
            }

            /// <summary>
            /// Any exception from Advance disposes this enumerator before it propagates, so the
            /// inner preparation is released even on failure.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                try
                {
                    return Advance();
                }
                catch
                {
                    ((System.IDisposable)this).Dispose();
                    throw;
                }
            }

            private bool Advance()
            {
                ArenaGameStartShellV01 shell = xp;
                switch (state)
                {
                    case 0:
                        // Setting -1 first means that returning or throwing below leaves the
                        // enumerator finished.
                        state = -1;
                        progressSink = new ArenaGameStartShellV01.bg();
                        progressSink.tr = xp;
                        progressSink.expectedSession = expectedSession;
                        progressSink.expectedCharacter = expectedCharacter;
                        // When the direct source runtime is inactive the sequence ends at once
                        // with no items.
                        if (!ArenaDirectSourceRuntimeV01.Active) { return false; }
                        if (shell.MapLoader == null) { throw new InvalidOperationException("DIRECT_BOOTSTRAP_MAP_LOADER_REQUIRED"); }
                        // The progress sink's ts is passed as the callback, so every progress
                        // report carries the captured session and character ids.
                        preparation = shell.MapLoader.PrepareDirectBootstrapIncrementally(progressSink.ts);
                        failure = null;
                        abandoned = false;
                        state = -3;
                        break;
                    case 1:
                        state = -3;
                        break;
                    default:
                        return false;
                }

                bool hasNext;
                object next;
                // An inner exception is recorded rather than thrown here, so the inner enumerator
                // is released before the wrapping exception is raised.
                try
                {
                    hasNext = preparation.MoveNext();
                    next = hasNext ? preparation.Current : null;
                }
                catch (Exception exception)
                {
                    failure = exception;
                    hasNext = false;
                    next = null;
                }

                if (hasNext)
                {
                    // After each inner step the shell's session must still match the captured ids
                    // and a game must exist; otherwise the run is abandoned without an error.
                    if (!shell.session.IsCurrent(progressSink.expectedSession, progressSink.expectedCharacter) || shell.game is null)
                    {
                        abandoned = true;
                    }
                    else
                    {
                        // Yields the inner enumerator's item unchanged and waits in state 1 for
                        // the next MoveNext.
                        current = next;
                        state = 1;
                        return true;
                    }
                }

                // Reached on normal completion, on a recorded failure or on abandonment.
                ReleasePreparation();
                // Abandonment is only set when a step succeeded, so failure is still null on that
                // path.
                if (abandoned) { return false; }
                if (failure == null) { return false; }
                shell.Status = "DUNGEON PREPARATION FAILED: " + failure.Message;
                shell.EmitLifecycleTrace("BOOTSTRAP_ADOPT_FAILED", failure);
                // The thrown exception passes through MoveNext's catch; Dispose then finds state
                // -1 and does not release the inner enumerator a second time.
                throw new InvalidOperationException("NEW_GAME_DIRECT_BOOTSTRAP_PREPARATION_FAILED", failure);
            }

            private void ReleasePreparation()
            {
                // State is reset before disposal so that later Dispose or MoveNext calls do
                // nothing.
                state = -1;
                (preparation as IDisposable)?.Dispose();
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get { return current; }
            }
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct dg : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// State values: -1 running, 0 awaiting the clip request, -2 completed with a result or
            /// exception.
            /// </summary>
            public int xv;
            public AsyncTaskMethodBuilder<ArenaGameStartShellV01.SourceVoicePreparedClip> xw;
            public Func<string, CancellationToken, Task<ArenaNarrativeSpeechClipProductV01>> request;
            public string clipName;
            public CancellationToken cancellationToken;
            public long generation;
            public ArenaGameStartShellV01 xx;
            public double expectedDuration;
            public string expectedSourceIdentity;
            public int index;
            private System.Runtime.CompilerServices.ConfiguredTaskAwaitable<ArenaNarrativeSpeechClipProductV01>.ConfiguredTaskAwaiter pendingAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int state = xv;
                ArenaGameStartShellV01 shell = xx;
                ArenaGameStartShellV01.SourceVoicePreparedClip result;
                try {
                    System.Runtime.CompilerServices.ConfiguredTaskAwaitable<ArenaNarrativeSpeechClipProductV01>.ConfiguredTaskAwaiter awaiter;
                    if (state != 0)
                    {
                        // On the first entry the request starts; ConfigureAwait(false) lets its
                        // continuation run without the captured synchronization context.
                        awaiter = request(clipName, cancellationToken).ConfigureAwait(false).GetAwaiter();
                        // An incomplete request stores its awaiter, sets state 0 and schedules
                        // MoveNext to run again when the request finishes.
                        if (!awaiter.IsCompleted)
                        {
                            int xvLocal = 0;
                            state = xvLocal;
                            xv = xvLocal;
                            pendingAwaiter = awaiter;
                            xw.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // On resume the stored awaiter is taken and the field cleared, and state
                        // returns to -1.
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<ArenaNarrativeSpeechClipProductV01>.ConfiguredTaskAwaiter);
                        int xvLocal2 = -1;
                        state = xvLocal2;
                        xv = xvLocal2;
                    }
                    // GetResult rethrows any fault or cancellation from the request, which ends in
                    // the catch below.
                    ArenaNarrativeSpeechClipProductV01 product = awaiter.GetResult();
                    cancellationToken.ThrowIfCancellationRequested();
                    // If the shell's voice generation has changed since this request began, the
                    // clip is discarded as cancelled; Interlocked.Read gives an atomic read of the
                    // long.
                    if (generation != Interlocked.Read(ref shell.riaVoiceGeneration)) { throw new OperationCanceledException(cancellationToken); }
                    ArenaGameStartShellV01.ValidateSourceVoiceProduct(product, clipName, expectedDuration, expectedSourceIdentity);
                    float[] floats = new float[product.Samples.Length];
                    // Divides each sample by 32768 to scale it to floats. Example: 16384 becomes
                    // 0.5 and -32768 becomes -1.0.
                    for (int i = 0; i < floats.Length; i++) { floats[i] = product.Samples[i] / 32768f; }
                    // Cancellation is checked again because the conversion loop can be long for
                    // large clips.
                    cancellationToken.ThrowIfCancellationRequested();
                    result = new ArenaGameStartShellV01.SourceVoicePreparedClip(index, clipName, expectedDuration, product, floats, null);
                }
                catch (Exception exception)
                {
                    // Every failure, cancellation included, ends in state -2 and faults the
                    // returned task.
                    xv = -2;
                    xw.SetException(exception);
                    return;
                }
                xv = -2;
                xw.SetResult(result);
            }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                xw.SetStateMachine(stateMachine);
            }
        }

        private sealed class bm
        {
            public ArenaGameStartShellV01 tx;
            public ArenaNewGameStateV01 activeGame;
            internal bool ty(ArenaItemInstanceV01 item)
            {
                // Looks up the item's definition with Require and treats the item as unequipped
                // when no playable controller exists.
                return ArenaGameStartShellV01.IsSelectableUseItem(tx.itemCatalog.Require(item.ItemDefinitionId), item, tx.PlayableController?.State.ItemRuntime.Equipment.IsEquipped(item.ItemInstanceId) ?? false);
            }
            /// <summary>
            /// Builds a line of the spell's name, two spaces and its casting cost, computed from
            /// the stored point cost and the game's stored level.
            /// </summary>
            internal ArenaClassicInventoryLineV02 tz(ArenaSpellDefinitionV01 spell) { return new ArenaClassicInventoryLineV02(string.Format("{0}  {1}", spell.OriginalName, ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, activeGame.Rpg.StoredLevel)), ArenaClassicGameStartRendererV01.SheetText, ""); }
        }
        private sealed class bk
        {
            public string doorId;
            internal bool tv(ArenaDoorStateV01 value)
            {
                // Matches a door state by its stable id using ordinal string equality.
                return value.StableDoorId == doorId;
            }
        }
        private enum SourceVoicePhase { Idle, PreparingFirst, Playing, Buffering, Paused, Failed }

        [StructLayout(LayoutKind.Auto)]
        private struct bs
        {
            public List<string> lines;
            public bool hasCondition;
        }
    }
}
