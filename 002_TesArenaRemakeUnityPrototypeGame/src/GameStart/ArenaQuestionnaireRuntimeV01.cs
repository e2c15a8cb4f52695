/*
 * Picks ten questions without repetition from a pool, using the given generator, and scores
 * answers against class profiles. Score counts the a, b and c answers, then picks the class whose
 * profile has the smallest total absolute difference from those counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The class questionnaire: ten questions drawn without repetition from the draft's seeded
/// generator, and the class whose answer profile lies nearest (sum of differences per letter)
/// to the given answers, the lowest class id winning a tie.
/// </summary>
public static class ArenaQuestionnaireRuntimeV01
{
    public const int QuestionCount = 10;

    public static IReadOnlyList<ArenaQuestionV01> SelectQuestions(IReadOnlyList<ArenaQuestionV01> questions, ArenaRpgRngV01 rng)
    {
        if (questions == null) throw new ArgumentNullException(nameof(questions));
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        if (questions.Count < QuestionCount) throw new InvalidOperationException("QUESTIONNAIRE_TOO_FEW_QUESTIONS:" + questions.Count);
        // Copying into a working pool leaves the caller's list intact while drawn questions are
        // removed.
        var pool = questions.ToList();
        var selected = new List<ArenaQuestionV01>(QuestionCount);
        while (selected.Count < QuestionCount)
        {
            int index = rng.NextBelow(pool.Count);
            selected.Add(pool[index]);
            // Removing the drawn question keeps it from being drawn again.
            pool.RemoveAt(index);
        }
        return selected;
    }

    public static ArenaQuestionnaireScoreV01 Score(IReadOnlyList<ArenaQuestionV01> questions, IReadOnlyList<char> answers,
        IReadOnlyList<ArenaQuestionnaireClassVectorV01> classVectors)
    {
        if (questions == null) throw new ArgumentNullException(nameof(questions));
        if (answers == null) throw new ArgumentNullException(nameof(answers));
        if (classVectors == null || classVectors.Count == 0) throw new InvalidOperationException("QUESTIONNAIRE_CLASS_VECTORS_REQUIRED");
        // Answers pair with questions by position, so the counts must match.
        if (answers.Count != questions.Count) throw new ArgumentException("QUESTIONNAIRE_ANSWER_COUNT_MISMATCH", nameof(answers));
        int a = 0, b = 0, c = 0;
        for (int index = 0; index < answers.Count; index++)
        {
            char label = char.ToLowerInvariant(answers[index]);
            // An answer must be one of that question's own labels, compared case-insensitively.
            if (!questions[index].Answers.Any(value => char.ToLowerInvariant(value.Label) == label))
                throw new ArgumentException("QUESTIONNAIRE_ANSWER_UNKNOWN:" + label, nameof(answers));
            if (label == 'a') a++; else if (label == 'b') b++; else if (label == 'c') c++;
        }
        // For example, counts a 5, b 3, c 2 are 2 from a profile (4, 4, 2) and 0 from (5, 3, 2),
        // so the second wins; equal distances fall to the lower class id.
        var best = classVectors
            .OrderBy(value => Math.Abs(value.A - a) + Math.Abs(value.B - b) + Math.Abs(value.C - c))
            .ThenBy(value => value.ClassId)
            .First();
        return new ArenaQuestionnaireScoreV01(a, b, c, best.ClassId);
    }
}
