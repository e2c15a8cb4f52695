using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The quest runtime's presentation queue: a quest event queues text and audio requests on the
/// runtime state, and the presentation completes each one once, by its event id.
/// Events are handled as transactions: each transaction id commits once and is recorded in
/// CompletedTransactionIds. Quests restored from an original save become quest instances with a
/// journal entry whose stable id is "QUEST:" + the quest instance id.
/// </summary>
public static class ArenaQuestRuntimeV01
{
    /// <summary>
    /// Removes the pending text request of eventId and records the event as presented. False when
    /// no such request is pending, so a request is never completed twice.
    /// </summary>
    public static bool CompleteText(ArenaQuestRuntimeStateV01 state, string eventId)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var pending = state.PendingTextRequests.FirstOrDefault(value =>
            string.Equals(value.EventId, eventId, StringComparison.Ordinal));
        if (pending == null)
            return false;
        state.PendingTextRequests.Remove(pending);
        if (!state.PresentedTextEventIds.Contains(eventId, StringComparer.Ordinal))
            state.PresentedTextEventIds.Add(eventId);
        return true;
    }

    /// <summary>
    /// The provinces whose artifact quest the runtime already holds, one bit per province index
    /// (bit 0 province 0 … bit 8 the Imperial Province). Instances outside 0 to 8 add nothing.
    /// </summary>
    public static ushort ArtifactSelectionHistory(ArenaQuestRegistryV01 registry, ArenaQuestRuntimeStateV01 state)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        int mask = 0;
        foreach (ArenaQuestInstanceRuntimeStateV01 instance in state.QuestInstances.Values)
        {
            bool artifact = instance.Family is ArenaQuestFamilyV01.Artifact or ArenaQuestFamilyV01.ArtifactQuest
                or ArenaQuestFamilyV01.ArtifactFetch or ArenaQuestFamilyV01.ArtifactRetrieval;
            if (artifact && instance.SourceProvinceIndex is >= 0 and < 9)
                mask |= 1 << instance.SourceProvinceIndex;
        }
        return (ushort)mask;
    }

    /// <summary>Removes the pending audio request of eventId; false when none is pending.</summary>
    public static bool CompleteAudio(ArenaQuestRuntimeStateV01 state, string eventId)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var pending = state.PendingAudioRequests.FirstOrDefault(value =>
            string.Equals(value.EventId, eventId, StringComparison.Ordinal));
        if (pending == null)
            return false;
        state.PendingAudioRequests.Remove(pending);
        return true;
    }
    /// <summary>
    /// Handles one quest event as a transaction. A transaction id already committed commits
    /// nothing again. Arrivals reveal their location; time events expire quests whose deadline
    /// has passed (offers expire, accepted quests fail); objective events mark the named quest's
    /// objective done; a turn-in completes an accepted quest whose objective is done and pays its
    /// reward; a completed cinematic leaves the pending list. A generated offer request without
    /// candidates asks for them (the shell fills them in and dispatches once more); the rules that
    /// pick the candidate, reward and deadline are not in the code base, so a request with
    /// candidates is refused. Neither commits. Other events commit without a quest change.
    /// </summary>
    public static ArenaQuestTransactionResultV01 Handle(
        ArenaQuestRegistryV01 registry,
        ArenaQuestRuntimeStateV01 state,
        ArenaJournalStateV01 journal,
        ArenaQuestEventV01 questEvent)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (journal == null) throw new ArgumentNullException(nameof(journal));
        if (questEvent == null) throw new ArgumentNullException(nameof(questEvent));
        if (string.IsNullOrWhiteSpace(questEvent.TransactionId)) throw new ArgumentException("QUEST_TRANSACTION_ID_REQUIRED", nameof(questEvent));
        state.ReconcileAfterLoad();
        var result = new ArenaQuestTransactionResultV01 { TransactionId = questEvent.TransactionId };
        if (state.CompletedTransactionIds.Contains(questEvent.TransactionId, StringComparer.Ordinal))
        {
            result.Code = "QUEST_TRANSACTION_ALREADY_COMMITTED";
            return result;
        }

        switch (questEvent.Kind)
        {
            case ArenaQuestEventKindV01.PlayerEnteredLocation:
            case ArenaQuestEventKindV01.EnteredLocation:
            case ArenaQuestEventKindV01.LocationArrived:
            case ArenaQuestEventKindV01.ExactLocationArrival:
                if (!string.IsNullOrWhiteSpace(questEvent.LocationId) && !state.RevealedLocationIds.Contains(questEvent.LocationId, StringComparer.Ordinal))
                    state.RevealedLocationIds.Add(questEvent.LocationId);
                result.Code = "QUEST_LOCATION_ARRIVAL_RECORDED";
                break;
            case ArenaQuestEventKindV01.WorldTimeAdvanced:
            case ArenaQuestEventKindV01.TimeAdvance:
                result.Code = "QUEST_DEADLINES_CHECKED:" + ExpireOverdue(state, journal, questEvent.WorldMinutes);
                break;
            case ArenaQuestEventKindV01.GeneratedQuestObjectiveCompleted:
            case ArenaQuestEventKindV01.FoundQuestItem:
            case ArenaQuestEventKindV01.RescuedActor:
            case ArenaQuestEventKindV01.PlayerAcquiredItem:
            case ArenaQuestEventKindV01.PlayerDefeatedActor:
                if (!state.QuestInstances.TryGetValue(questEvent.QuestId ?? "", out var objectiveQuest) || objectiveQuest.Lifecycle != ArenaQuestLifecycleV01.Active)
                {
                    result.Code = "QUEST_EVENT_RECORDED";
                    break;
                }
                objectiveQuest.ObjectiveCompleted = true;
                result.Code = "QUEST_OBJECTIVE_COMPLETED:" + objectiveQuest.QuestInstanceId;
                break;
            case ArenaQuestEventKindV01.GeneratedQuestTurnedIn:
                if (!state.QuestInstances.TryGetValue(questEvent.QuestId ?? "", out var turnedIn)
                    || turnedIn.Lifecycle != ArenaQuestLifecycleV01.Active || !turnedIn.ObjectiveCompleted)
                {
                    result.Code = "QUEST_TURN_IN_NOT_READY";
                    return result;
                }
                turnedIn.Lifecycle = ArenaQuestLifecycleV01.Completed;
                result.GoldDelta = turnedIn.RewardGold;
                SetJournalStatus(journal, turnedIn.QuestInstanceId, ArenaJournalStatusV01.Completed);
                result.Code = "QUEST_COMPLETED:" + turnedIn.QuestInstanceId;
                break;
            case ArenaQuestEventKindV01.GenerateOfferAndAccept:
                result.Code = questEvent.GeneratedQuestRequest?.EligibleCandidates.Count > 0
                    ? "GENERATED_QUEST_OFFER_RULE_UNAVAILABLE" : "GENERATED_QUEST_CANDIDATES_REQUIRED";
                return result;
            case ArenaQuestEventKindV01.CinematicCompleted:
                state.Cinematics.Pending.RemoveAll(value => string.Equals(value.EventId, questEvent.EventId, StringComparison.Ordinal));
                result.Code = "QUEST_CINEMATIC_COMPLETED";
                break;
            default:
                result.Code = "QUEST_EVENT_RECORDED";
                break;
        }

        state.CompletedTransactionIds.Add(questEvent.TransactionId);
        result.Committed = true;
        return result;
    }

    /// <summary>
    /// Restores the artifact quest of an original save. Before the first dungeon is known the
    /// quest is still at its informant (offered, with the informant's deadline); once known it is
    /// accepted, leads to the first dungeon (origin) and, when the second is known too, to the
    /// artifact's dungeon (destination). The saved local dungeon names are kept (names already in
    /// the state win). Restoring the same record again changes nothing; another record under the
    /// same id throws.
    /// </summary>
    public static void RestoreOriginalArtifactQuest(
        ArenaQuestRegistryV01 registry,
        ArenaNewGameStateV01 game,
        ArenaGeneratedQuestOfferV01 offer,
        ArenaWorldLocationDefinitionV02 origin,
        ArenaWorldLocationDefinitionV02 destination,
        bool initialKnown,
        bool secondKnown,
        bool mapAcquired,
        string recordSha256,
        long savedWorldMinutes,
        string hint,
        IReadOnlyDictionary<string, string> savedNames)
    {
        if (game == null) throw new ArgumentNullException(nameof(game));
        if (initialKnown != (origin != null) || secondKnown != (destination != null) || (secondKnown && !initialKnown))
            throw new InvalidDataException("ARTIFACT_QUEST_RESTORE_STAGE_INVALID");
        var state = game.Universal.Engines.QuestRuntime;
        var instance = BeginRestore(registry, state, offer, recordSha256, savedWorldMinutes);
        if (instance == null) return;
        foreach (var saved in savedNames ?? new Dictionary<string, string>())
            state.OriginalLocalDungeonNames.TryAdd(saved.Key, saved.Value);
        instance.Lifecycle = initialKnown ? ArenaQuestLifecycleV01.Active : ArenaQuestLifecycleV01.Offered;
        instance.DeadlineWorldMinutes = initialKnown ? null : offer.DeadlineWorldMinutes;
        instance.DestinationLocationId = origin?.LocationId ?? "";
        instance.TargetMapId = origin?.DestinationMapId ?? "";
        instance.SecondaryDestinationLocationId = destination?.LocationId ?? "";
        instance.SecondaryTargetMapId = destination?.DestinationMapId ?? "";
        // Plain choice: flag bit 3 of the record is read as "the dungeon map has been taken".
        instance.ArtifactMapAcquired = mapAcquired;
        foreach (var revealed in new[] { origin?.LocationId, destination?.LocationId })
        {
            if (!string.IsNullOrEmpty(revealed) && !state.RevealedLocationIds.Contains(revealed, StringComparer.Ordinal))
                state.RevealedLocationIds.Add(revealed);
        }
        CommitRestore(game, instance, hint, savedWorldMinutes);
    }

    /// <summary>
    /// Restores one city (tavern) quest of an original save. Original lifecycle 1 is an offer still
    /// open, 2 an accepted quest; completed marks an accepted quest whose objective is done. The
    /// journal entry carries the quest's details from its start.
    /// </summary>
    public static void RestoreOriginalCityQuest(
        ArenaQuestRegistryV01 registry,
        ArenaNewGameStateV01 game,
        ArenaGeneratedQuestOfferV01 offer,
        int originalLifecycle,
        bool objectiveCompleted,
        string recordSha256,
        long startWorldMinutes,
        string details)
    {
        if (game == null) throw new ArgumentNullException(nameof(game));
        if (originalLifecycle is not (1 or 2)) throw new InvalidDataException("CITY_QUEST_RESTORE_LIFECYCLE_INVALID:" + originalLifecycle);
        var instance = BeginRestore(registry, game.Universal.Engines.QuestRuntime, offer, recordSha256, startWorldMinutes);
        if (instance == null) return;
        instance.Lifecycle = originalLifecycle == 2 ? ArenaQuestLifecycleV01.Active : ArenaQuestLifecycleV01.Offered;
        instance.ObjectiveCompleted = objectiveCompleted;
        CommitRestore(game, instance, details, startWorldMinutes);
    }

    /// <summary>
    /// Restores one accepted palace quest of an original save. A quest that failed in the original
    /// (a retry time is given) is restored as failed, with its journal entry failed; otherwise it is
    /// accepted, with its objective done when objectiveCompleted.
    /// </summary>
    public static void RestoreOriginalPalaceQuest(
        ArenaQuestRegistryV01 registry,
        ArenaNewGameStateV01 game,
        ArenaGeneratedQuestOfferV01 offer,
        bool objectiveCompleted,
        long acceptedWorldMinutes,
        string journalText,
        long? retryWorldMinutes)
    {
        if (game == null) throw new ArgumentNullException(nameof(game));
        if (objectiveCompleted && retryWorldMinutes.HasValue) throw new InvalidDataException("PALACE_QUEST_RESTORE_STATE_INVALID");
        // The palace migration checks the record hash of an accepted quest itself; the offer
        // carries none, so an instance already under this id is simply kept.
        var instance = BeginRestore(registry, game.Universal.Engines.QuestRuntime, offer, "", acceptedWorldMinutes);
        if (instance == null) return;
        instance.Lifecycle = retryWorldMinutes.HasValue ? ArenaQuestLifecycleV01.Failed : ArenaQuestLifecycleV01.Active;
        instance.ObjectiveCompleted = objectiveCompleted;
        instance.RetryWorldMinutes = retryWorldMinutes;
        CommitRestore(game, instance, journalText, acceptedWorldMinutes);
    }

    /// <summary>
    /// After a load, the informant deadline belongs only to artifact quests still at their
    /// informant: accepted ones drop it, an informant offer without one throws, and the journal
    /// entry of an artifact quest that expired or failed is marked failed.
    /// </summary>
    public static void ReconcileArtifactInformantDeadlinesAfterLoad(ArenaQuestRuntimeStateV01 state, ArenaJournalStateV01 journal)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (journal == null) throw new ArgumentNullException(nameof(journal));
        state.ReconcileAfterLoad();
        foreach (var instance in state.QuestInstances.Values.Where(value => value.Family == ArenaQuestFamilyV01.Artifact))
        {
            switch (instance.Lifecycle)
            {
                case ArenaQuestLifecycleV01.Offered:
                case ArenaQuestLifecycleV01.Rumored:
                    if (!instance.DeadlineWorldMinutes.HasValue)
                        throw new InvalidDataException("ARTIFACT_INFORMANT_DEADLINE_MISSING:" + instance.QuestInstanceId);
                    break;
                case ArenaQuestLifecycleV01.Expired:
                case ArenaQuestLifecycleV01.Failed:
                    SetJournalStatus(journal, instance.QuestInstanceId, ArenaJournalStatusV01.Failed);
                    break;
                default:
                    instance.DeadlineWorldMinutes = null;
                    break;
            }
        }
    }

    private static ArenaQuestInstanceRuntimeStateV01 BeginRestore(
        ArenaQuestRegistryV01 registry,
        ArenaQuestRuntimeStateV01 state,
        ArenaGeneratedQuestOfferV01 offer,
        string recordSha256,
        long startWorldMinutes)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (offer == null) throw new ArgumentNullException(nameof(offer));
        if (string.IsNullOrWhiteSpace(offer.QuestInstanceId)) throw new InvalidDataException("QUEST_RESTORE_IDENTITY_MISSING");
        state.ReconcileAfterLoad();
        if (state.QuestInstances.TryGetValue(offer.QuestInstanceId, out var existing))
        {
            if (!string.IsNullOrEmpty(recordSha256) && !string.Equals(existing.OriginalDosRecordSha256, recordSha256, StringComparison.Ordinal))
                throw new InvalidDataException("QUEST_RESTORE_IDENTITY_CONFLICT:" + offer.QuestInstanceId);
            return null;
        }
        return new ArenaQuestInstanceRuntimeStateV01
        {
            QuestInstanceId = offer.QuestInstanceId,
            DefinitionId = offer.DefinitionId,
            Family = offer.Family,
            ArtifactDungeonAllocationVersion = offer.ArtifactDungeonAllocationVersion,
            ArtifactMapItemId = offer.ArtifactMapItemId,
            DeadlineWorldMinutes = offer.DeadlineWorldMinutes,
            DestinationLocationId = offer.DestinationLocationId,
            DialogueContext = offer.DialogueContext?.Clone() ?? new(),
            GiverRoleId = offer.GiverRoleId,
            ObjectiveKind = offer.ObjectiveKind,
            OfferPriceGold = offer.OfferPriceGold,
            OriginLocationId = offer.OriginLocationId,
            OriginMapId = offer.OriginMapId,
            OriginalDosRecordSha256 = recordSha256 ?? "",
            OriginalGiverBuildingIdentity = offer.OriginalGiverBuildingIdentity,
            QuestRngState = offer.QuestRngState,
            RewardGold = offer.RewardGold,
            SourceCandidatePoolIndex = offer.SourceCandidatePoolIndex,
            SourceDestinationSlot = offer.SourceDestinationSlot,
            SourceProvinceIndex = offer.SourceProvinceIndex,
            SourceTargetRowIndex = offer.SourceTargetRowIndex,
            SourceTargetTypeId = offer.SourceTargetTypeId,
            SourceTypeIndex = offer.SourceTypeIndex,
            SpeakerName = offer.SpeakerName,
            StartedWorldMinutes = startWorldMinutes,
            TargetActorId = offer.TargetActorId,
            TargetBuildingInstanceId = offer.TargetBuildingInstanceId,
            TargetItemId = offer.TargetItemId,
            TargetMapId = offer.TargetMapId,
            UniqueRewardId = offer.UniqueRewardId
        };
    }

    private static void CommitRestore(ArenaNewGameStateV01 game, ArenaQuestInstanceRuntimeStateV01 instance, string journalText, long timeToken)
    {
        game.Universal.Engines.QuestRuntime.QuestInstances[instance.QuestInstanceId] = instance;
        if (string.IsNullOrWhiteSpace(journalText)) return;
        game.Journal.Entries.RemoveAll(value => string.Equals(value.StableId, JournalId(instance.QuestInstanceId), StringComparison.Ordinal));
        game.Journal.Entries.Add(new ArenaJournalEntryV01
        {
            StableId = JournalId(instance.QuestInstanceId),
            Status = instance.Lifecycle == ArenaQuestLifecycleV01.Failed ? ArenaJournalStatusV01.Failed : ArenaJournalStatusV01.Active,
            Text = journalText,
            TimeToken = timeToken,
            SemanticReferences = new List<string> { instance.QuestInstanceId }
        });
    }

    private static int ExpireOverdue(ArenaQuestRuntimeStateV01 state, ArenaJournalStateV01 journal, long worldMinutes)
    {
        int expired = 0;
        foreach (var instance in state.QuestInstances.Values.OrderBy(value => value.QuestInstanceId, StringComparer.Ordinal))
        {
            if (instance.DeadlineWorldMinutes is not { } deadline || deadline > worldMinutes) continue;
            if (instance.Lifecycle is ArenaQuestLifecycleV01.Offered or ArenaQuestLifecycleV01.Rumored)
                instance.Lifecycle = ArenaQuestLifecycleV01.Expired;
            else if (instance.Lifecycle == ArenaQuestLifecycleV01.Active)
                instance.Lifecycle = ArenaQuestLifecycleV01.Failed;
            else
                continue;
            SetJournalStatus(journal, instance.QuestInstanceId, ArenaJournalStatusV01.Failed);
            expired++;
        }
        return expired;
    }

    private static void SetJournalStatus(ArenaJournalStateV01 journal, string questInstanceId, ArenaJournalStatusV01 status)
    {
        foreach (var entry in journal.Entries.Where(value => string.Equals(value.StableId, JournalId(questInstanceId), StringComparison.Ordinal)))
            entry.Status = status;
    }

    private static string JournalId(string questInstanceId) => "QUEST:" + questInstanceId;
}
