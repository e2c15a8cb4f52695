namespace TesArenaRemake.Foundation.GameStart;

/// <summary>One answer of a questionnaire question: its letter (a, b, c) and its text.</summary>
public sealed record ArenaQuestionAnswerV01(char Label, string Text);
