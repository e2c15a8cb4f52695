namespace TesArenaRemake.Foundation.GameStart;

/// <summary>The questionnaire's result: the answer counts per letter and the class they select.</summary>
public sealed record ArenaQuestionnaireScoreV01(int A, int B, int C, int ClassId);
