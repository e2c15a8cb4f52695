namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>One image drawn on the paper doll: a frame of a classic UI source.</summary>
public sealed record ArenaPaperDollLayerV01(string SourceName, int FrameIndex);
