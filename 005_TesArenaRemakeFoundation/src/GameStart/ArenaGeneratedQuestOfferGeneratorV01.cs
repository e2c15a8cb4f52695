using System;
using System.IO;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The original quest offer generator's rules that the DOS save import and the royal offer replay:
/// the recipient name seed, the generated dialogue values, the committed palace factory and the
/// local rescue's first route target. Those rules are not in the code base, so each member
/// refuses with its own ..._RULE_UNAVAILABLE code after checking its arguments; the importers
/// stage every record before they restore any, so a refusal restores nothing.
/// </summary>
public static class ArenaGeneratedQuestOfferGeneratorV01
{
    public static uint OriginalRecipientNameSeed(uint ownerSeed, uint startWorldMinutes, ushort targetWord, ushort relationWord)
    {
        throw new InvalidDataException("GENERATED_QUEST_RECIPIENT_NAME_SEED_RULE_UNAVAILABLE");
    }

    public static void SetOriginalGeneratedDialogueValues(ArenaQuestDialogueContextSnapshotV01 context,
        ArenaQuestFamilyV01 family, int sourceTypeIndex, int relationCode, int contextCoefficient,
        int constructorBandIndex, int rewardBandIndex, int opponentCode, int targetWord,
        ArenaGeneratedQuestCandidateV01 candidate)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        throw new InvalidDataException("GENERATED_QUEST_DIALOGUE_VALUES_RULE_UNAVAILABLE");
    }

    public static ArenaGeneratedQuestOfferV01 RestoreCommittedPalaceFactory(ArenaQuestRegistryV01 registry,
        ArenaGeneratedQuestGenerationRequestV01 request, ArenaGeneratedQuestFactoryV01 factory,
        int? dialogueTemplateIndex, string dialogueTemplate)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (factory == null) throw new ArgumentNullException(nameof(factory));
        throw new InvalidDataException("GENERATED_QUEST_PALACE_FACTORY_REPLAY_RULE_UNAVAILABLE");
    }

    public static (int ProvinceIndex, int SourceSlot) LocalRescueInitialRouteTarget(int provinceIndex, int sourceSlot)
    {
        if (provinceIndex is < 0 or > 8) throw new ArgumentOutOfRangeException(nameof(provinceIndex));
        if (sourceSlot is < 0 or > 31) throw new ArgumentOutOfRangeException(nameof(sourceSlot));
        throw new InvalidDataException("GENERATED_QUEST_LOCAL_RESCUE_ROUTE_RULE_UNAVAILABLE");
    }
}
