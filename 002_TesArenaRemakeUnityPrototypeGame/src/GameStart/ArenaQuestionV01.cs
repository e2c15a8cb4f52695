using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>One question of the class questionnaire: its prompt and its lettered answers.</summary>
public sealed record ArenaQuestionV01(string Prompt, IReadOnlyList<ArenaQuestionAnswerV01> Answers);
