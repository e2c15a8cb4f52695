namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One class's answer profile from CLASSES.DAT: how many of the ten answers lean to each of the
/// three answer letters (a, b, c) for the class with this id.
/// </summary>
public sealed record ArenaQuestionnaireClassVectorV01(int ClassId, int A, int B, int C);
