using TesArenaRemake.Foundation.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.GameStart;

/// <summary>
/// A generated (tavern or palace) offer as the shell dispatches it: the first request, without
/// candidates, is answered with a request for them; the second, with candidates, is refused because
/// the original offer rules (candidate, reward, deadline) are not in the code base. Neither commits,
/// so the shell never reports an offer that was not made.
/// </summary>
public sealed class GeneratedQuestOfferTests
{
    [Fact]
    public void TheShellsTwoStepOffer_AsksForCandidatesThenRefusesWithoutCommitting()
    {
        var game = new ArenaNewGameStateV01();
        var state = game.Universal.Engines.QuestRuntime;
        var request = new ArenaGeneratedQuestGenerationRequestV01
        {
            QuestInstanceId = "ARENA-GENERATED-Tavern-RIHAD-0001",
            Family = ArenaQuestFamilyV01.Tavern,
            OriginLocationId = "ARENA-MAP-LOCATION-P00-S00",
            OriginMapId = "TAVERN-MAP",
            QuestAvailable = true
        };
        ArenaQuestTransactionResultV01 Dispatch() => ArenaQuestRuntimeV01.Handle(new ArenaQuestRegistryV01(), state, game.Journal,
            new ArenaQuestEventV01
            {
                Kind = ArenaQuestEventKindV01.GenerateOfferAndAccept,
                // The narrative's id: committed count + 1, so both dispatches share it while neither commits.
                TransactionId = $"ARENA-QUEST-TX-{state.CompletedTransactionIds.Count + 1:00000000}-GenerateOfferAndAccept",
                GeneratedQuestRequest = request
            });

        var first = Dispatch();
        Assert.False(first.Committed);
        Assert.Equal("GENERATED_QUEST_CANDIDATES_REQUIRED", first.Code);

        request.EligibleCandidates.Add(new ArenaGeneratedQuestCandidateV01
        {
            DestinationLocationId = "ARENA-MAP-LOCATION-P00-S00",
            TargetMapId = "EQUIP-MAP",
            SourcePoolIndex = 1
        });
        var second = Dispatch();
        Assert.False(second.Committed);
        Assert.Equal("GENERATED_QUEST_OFFER_RULE_UNAVAILABLE", second.Code);
        Assert.Empty(state.CompletedTransactionIds);
        Assert.Empty(state.QuestInstances);
    }

    [Fact]
    public void AnOptionalTokenContractWithTheEmptyFallbackIsValid()
    {
        new ArenaQuestDialogueTokenContractV01
        {
            Token = "%nt", ContextOwner = "QUEST", InputType = "STRING", MandatoryContext = false,
            FormatBehavior = "PLAIN_TEXT", MissingContextBehavior = "TERMINAL_FALLBACK_EMPTY"
        }.Validate();
    }
}
