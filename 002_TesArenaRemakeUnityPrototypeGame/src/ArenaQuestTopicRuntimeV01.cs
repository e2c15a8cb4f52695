using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Quest topics a citizen can be asked about, and their answers. The registry holds the main-quest
/// clue sections 1305 to 1314, but the first commit holds no rule for which topics are offered or
/// which clue answers one, so no topic is offered and no answer is given (null, the shell's "no answer").
/// </summary>
public static class ArenaQuestTopicRuntimeV01
{
    public static IReadOnlyList<ArenaQuestCitizenTopicV01> ActiveTopics(ArenaQuestRegistryV01 registry, ArenaQuestRuntimeStateV01 state)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        return Array.Empty<ArenaQuestCitizenTopicV01>();
    }

    public static string Resolve(ArenaQuestRegistryV01 registry, ArenaQuestRuntimeStateV01 state, string topicId,
        ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng, string rulerTitle, IReadOnlyList<string> dungeons)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        return null;
    }
}
