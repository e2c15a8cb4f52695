using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        private static readonly string[] AnalogControllerBindings =
        {
            "LeftStickUp", "LeftStickDown", "LeftStickLeft", "LeftStickRight",
            "RightStick", "Right", "Left", "Up", "Down",
            "LeftTrigger", "RightTrigger",
            "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
        };
        public static readonly RectInt LauncherParchmentRectangle = new(8, 6, 304, 188);
        public static readonly RectInt LauncherPlayRectangle = new(95, 157, 130, 29);
        public static readonly RectInt LauncherOriginalGameRectangle = new(20, 43, 130, 23);
        public static readonly RectInt LauncherDisplayRectangle = new(170, 43, 130, 23);
        public static readonly RectInt LauncherControlsRectangle = new(20, 73, 130, 23);
        public static readonly RectInt LauncherAudioRectangle = new(170, 73, 130, 23);
        public static readonly RectInt LauncherGameplayRectangle = new(20, 103, 280, 23);
        public static readonly RectInt LauncherModsRectangle = new(20, 103, 280, 23);
        public static readonly RectInt LauncherHomeModsRectangle = new(14, 162, 74, 20);
        public static readonly RectInt LauncherBackRectangle = new(220, 173, 85, 17);
        public static readonly RectInt LauncherOriginalPathFieldRectangle = new(15, 55, 290, 20);
        public static readonly RectInt LauncherOriginalAutoDetectRectangle = new(14, 85, 92, 22);
        public static readonly RectInt LauncherOriginalBrowseRectangle = new(114, 85, 92, 22);
        public static readonly RectInt LauncherOriginalValidateRectangle = new(214, 85, 92, 22);
        public static readonly RectInt LauncherControlsBindingViewportRectangle = new(13, 102, 294, 61);
        public static readonly RectInt LauncherControlsResetRectangle = new(13, 173, 105, 17);
        public static readonly RectInt LauncherControlsPreviousRectangle = new(122, 173, 43, 17);
        public static readonly RectInt LauncherControlsNextRectangle = new(171, 173, 43, 17);
        public static readonly Color32 LauncherPlayFill = new(128, 0, 0, 255);
        public static readonly Color32 LauncherPlayHoverFill = new(190, 18, 18, 255);
        public static readonly Color32 LauncherPlayText = new(251, 239, 77, 255);
        public static readonly Color32 LauncherValidatedFill = new(18, 92, 36, 255);
        public static readonly Color32 LauncherValidatedHoverFill = new(28, 128, 52, 255);
        public static readonly Color32 LauncherValidatedBorder = new(105, 190, 92, 255);
        public static readonly string[] RiaVisionTextPages =
        {
            "Do not fear for it is I, Ria Silmane. {NAME}, listen to me,\nthere are no others left to carry on this fight. You have\nbeen left in this cell to die. Jagar Tharn, Imperial Battle",
            "Mage of Tamriel has taken on the guise of the true Emperor.\nHe does not see you as a threat, being only a minor part of\nthe Imperial Court. In that act of arrogance, he has made",
            "his first mistake. Look to the north wall of this cell. You\nwill find a ruby key which will unlock the door. Take it and\nmake your escape. The passages here were once used by Tharn",
            "to hide treasures he had stolen from the Emperor's coffers.\nIf you wish, you can gather enough to support yourself away\nfrom the Imperial Seat. Be careful, there are many creatures",
            "which inhabit the sewers now, vile rats and goblins. It is\ntoo late for me, for I am already dead. Only my powers as a\nSorceress keep me between this life and the next. That power",
            "however is waning. Do not succumb to greed or you may find\nthese tunnels to be your final resting place as well. I can\nstill work my magic to a certain extent. If you travel west",
            "from this cell, then south, you will find a Shift Gate. It\nwill transport you far enough from the center of the Empire\nthat you should be safe. If you survive these sewers you",
            "will see me again. Remember, {NAME}, Tharn has taken on the\nguise of the Emperor. No one will gainsay his word for\nyours. I will come to you again in your dreams, so it is",
            "imperative that you rest from time to time. In that way I\nwill be able to communicate with you and lend my aid. You\nare entering a dangerous arena, my friend, one in which the",
            "players are beings beyond your mortal comprehension. I do\nnot envy your role. There is however a power within you as\nyet untapped. Look for me when you have gained experience in",
            "the world. You are my last and best hope...",
        };
        /// <summary>
        /// Pages keep their embedded line breaks. Joining them with a space turns each page
        /// boundary into a space, not a newline.
        /// </summary>
        public static readonly string RiaVisionText = string.Join(" ", RiaVisionTextPages);
        public static readonly string[] RiaSubtitleBlocks =
        {
            "Do not fear for it is I, Ria Silmane. {NAME}, listen to me.",
            "There are no others left to carry on this fight. You have been left in this cell to die.",
            "Jagar Tharn, Imperial Battle Mage of Tamriel has taken on the guise of the true Emperor.",
            "He does not see you as a threat, being only a minor part of the Imperial Court. In that act of arrogance, he has made his first mistake.",
            "Look to the north wall of this cell. You will find a ruby key which will unlock the door.",
            "Take it and make your escape.",
            "The passages here were once used by Tharn to hide treasures he had stolen from the Emperor's coffers.",
            "If you wish, you can gather enough to support yourself away from the Imperial Seat.",
            "Be careful, there are many creatures which inhabit the sewers now, vile rats and goblins.",
            "It is too late for me, for I am already dead. Only my powers as a Sorceress keep me between this life and the next.",
            "That power however is waning.",
            "Do not succumb to greed or you may find these tunnels to be your final resting place as well. I can still work my magic to a certain extent.",
            "If you travel west from this cell, then south, you will find a Shift Gate.",
            "It will transport you far enough from the center of the Empire that you should be safe.",
            "If you survive these sewers you will see me again.",
            "Remember, {NAME}, Tharn has taken on the guise of the Emperor. No one will gainsay his word for yours.",
            "I will come to you again in your dreams, so it is imperative that you rest from time to time.",
            "In that way I will be able to communicate with you and lend my aid. You are entering a dangerous arena, my friend, one in which the players are beings beyond your mortal comprehension.",
            "I do not envy your role. There is however a power within you as yet untapped.",
            "Look for me when you have gained experience in the world.",
            "You are my last and best hope...",
        };
        /// <summary>
        /// Index-aligned with RiaVoiceClipDurations and RiaSubtitleBlocks: 21 entries each. Adding
        /// or removing a clip means changing all three together.
        /// </summary>
        public static readonly string[] RiaVoiceClipNames =
        {
            "1400_00A", "1400_00B", "1400_01A", "1400_01B", "1400_02A", "1400_02B", "1400_03A",
            "1400_03B", "1400_04A", "1400_04B", "1400_05A", "1400_05B", "1400_06A", "1400_06B",
            "1400_07A", "1400_07B", "1400_08A", "1400_08B", "1400_09A", "1400_09B", "1400_10A",
        };
        /// <summary>
        /// Durations in seconds, one per entry of RiaVoiceClipNames at the same index.
        /// </summary>
        public static readonly double[] RiaVoiceClipDurations =
        {
            7.166611d, 5.563215d, 6.479631d, 6.206127d, 7.233988d, 5.715951d, 4.84571d,
            6.731824d, 6.508048d, 6.313353d, 7.090576d, 6.277722d, 7.005328d, 5.572206d,
            7.126651d, 6.32967d, 6.643024d, 6.355422d, 6.398379d, 6.829948d, 4.88123d,
        };
        public static readonly string[] EarlyDungeonDeathTextPages =
        {
            "With you died our last hope for justice. Tharn is now free to do as he will. It saddens me to see the beautiful land of Tamriel rotting from within.",
            "Goodbye, {NAME}. I wish you peace in the afterworld...",
        };
        /// <summary>
        /// Three clips for two text pages, so clip index does not map to page index. Keep the
        /// durations array below the same length.
        /// </summary>
        public static readonly string[] EarlyDungeonDeathVoiceClipNames = { "1402_00A", "1402_00B", "1402_01A" };
        public static readonly double[] EarlyDungeonDeathVoiceClipDurations = { 6.419247d, 6.817183d, 2.217227d };
        /// <summary>
        /// Enum.GetValues repeats a value for every enum member that shares it, so Distinct keeps
        /// each key code once.
        /// </summary>
        private static readonly KeyCode[] RebindingKeys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Distinct().ToArray();
        private static readonly KeyCode[] KeyboardMenuKeys = { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space, KeyCode.Escape, KeyCode.Tab };
        private static readonly string[] ProvinceNames = { "High Rock", "Hammerfell", "Skyrim", "Morrowind", "Summurset Isle", "Valenwood", "Elsweyr", "Black Marsh" };
        private static readonly string[] RacePlurals = { "Bretons", "Redguards", "Nords", "Dark Elves", "High Elves", "Wood Elves", "Khajiit", "Argonians" };
        /// <summary>
        /// Entry 1 is taken from the renderer so the keyboard target for the settings button stays
        /// in step with where it is drawn. The rest are fixed rectangles in the same screen space.
        /// </summary>
        private static readonly RectInt[] KeyboardPauseTargets =
        {
            new(257, 118, 63, 29), ArenaClassicGameStartRendererV01.PauseSettingsButtonRectangle, new(65, 118, 64, 29),
            new(129, 118, 64, 29), new(0, 118, 65, 29), new(193, 118, 64, 29),
            new(46, 79, 17, 10), new(46, 104, 17, 10), new(119, 79, 17, 10), new(119, 104, 17, 10),
        };
        private static readonly KeyCode[] OriginalOptionKeys = { KeyCode.N, KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F8 };
        /// <summary>
        /// Built once when the type is initialised and shared by every instance.
        /// </summary>
        private static readonly IReadOnlyList<Vector2Int>[,] WildernessPreloadOffsetCache = BuildWildernessPreloadOffsetCache();
        private static ControllerHardwareKind cachedControllerHardware = ControllerHardwareKind.WindowsXInput;
        /// <summary>
        /// -1 never equals a real frame count, so the first hardware query always recomputes rather
        /// than trusting the default above.
        /// </summary>
        private static int cachedControllerHardwareFrame = -1;
        // not built: nothing calls these four, and their struct is declared only in the left-out ArenaGameStartShellV01.PlayableWorldEntryTypes.cs
#if ARENA_REBUILT_DUPLICATE_COPY
        /// <summary>
        /// Surrounding whitespace is removed, then quotes, so values like " \"C:\\Games\" " reduce
        /// to the bare path. Null or empty results are ignored. A path already seen is not added
        /// again, and the list keeps first-seen order.
        /// </summary>
        private static void AddOriginalGameCandidate(string value, ref OriginalGamePathSearch search) { string cleaned = value?.Trim().Trim('"') ?? ""; if (cleaned.Length > 0 && search.candidateKeys.Add(cleaned)) search.candidates.Add(cleaned); }
        /// <summary>
        /// Same cleaning and de-duplication as for game candidates, kept in a separate list so
        /// library roots can be expanded later.
        /// </summary>
        private static void AddSteamRoot(string value, ref OriginalGamePathSearch search) { string cleaned = value?.Trim().Trim('"') ?? ""; if (cleaned.Length > 0 && search.steamRootKeys.Add(cleaned)) search.steamRoots.Add(cleaned); }
        /// <summary>
        /// Both folder names are tried under the library's steamapps/common, since either may hold
        /// the install.
        /// </summary>
        private static void AddSteamCandidates(string libraryRoot, ref OriginalGamePathSearch search) { AddOriginalGameCandidate(Path.Combine(libraryRoot, "steamapps", "common", "The Elder Scrolls Arena"), ref search); AddOriginalGameCandidate(Path.Combine(libraryRoot, "steamapps", "common", "Arena"), ref search); }
        /// <summary>
        /// An empty root is skipped because Path.Combine("", "Steam") would give a relative path
        /// that resolves against the working directory.
        /// </summary>
        private static void AddKnownStoreRoots(string programRoot, ref OriginalGamePathSearch search) { if (programRoot.Length == 0) return; AddSteamRoot(Path.Combine(programRoot, "Steam"), ref search); AddOriginalGameCandidate(Path.Combine(programRoot, "GOG Galaxy", "Games", "The Elder Scrolls Arena"), ref search); AddOriginalGameCandidate(Path.Combine(programRoot, "GOG Galaxy", "Games", "Arena"), ref search); AddOriginalGameCandidate(Path.Combine(programRoot, "Bethesda.net Launcher", "games", "Arena"), ref search); AddOriginalGameCandidate(Path.Combine(programRoot, "Bethesda Softworks", "Arena"), ref search); }
#endif
        private string DescribeRuleEffect(ArenaSpellEffectSlotV01 effect)
        {
            string selected = ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype).OriginalName;
            // When the selected subtype has no name, only the effect name is shown, without the ":
            // " separator.
            return registry.Effect(effect.EffectId).OriginalName + (selected.Length == 0 ? "" : ": " + selected);
        }
        private string DescribeComposerEffect(ArenaSpellEffectSlotV01 effect, int index)
            => BuildCompactSpellmakerEffectSummary(effect, activeSpellmakerDraft);
        private ushort SelectedMinimum(ArenaSpellEffectSlotV01 effect) => ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype).MinimumTarget;
        private bool SelectedElementRequired(ArenaSpellEffectSlotV01 effect) => registry.Effect(effect.EffectId).ElementSelectorRequired;
        /// <summary>
        /// WeightRaw is divided by 256 with integer division before multiplying by quantity, so
        /// each unit's fraction is dropped. Example: WeightRaw 640 gives 640 / 256 = 2, and
        /// quantity 3 gives 6. A missing weight counts as 0, and a negative one is clamped to 0.
        /// </summary>
        private int ItemWeightContribution(ArenaItemInstanceV01 item) => Math.Max(0, itemCatalog.Require(item.ItemDefinitionId).WeightRaw.GetValueOrDefault()) / 256 * item.Quantity;
        // not built: nothing calls it, and its struct is declared only in the left-out ArenaGameStartShellV01.PlayableWorldEntryTypes.cs
#if ARENA_REBUILT_DUPLICATE_COPY
        private static void AddCharacterCondition(string adjective, ref CharacterSheetEvidence evidence) { evidence.lines.Add("You are " + adjective + "."); evidence.hasCondition = true; }
#endif
        /// <summary>
        /// Null or whitespace ids resolve to null. An id matches either the destination map id or
        /// the location id, both compared ordinally, and the first match in list order wins.
        /// </summary>
        private ArenaWorldLocationDefinitionV02 ResolveTravelLocation(string id) => string.IsNullOrWhiteSpace(id) ? null : travelLocations.Locations.FirstOrDefault(value => string.Equals(value.DestinationMapId, id, StringComparison.Ordinal) || string.Equals(value.LocationId, id, StringComparison.Ordinal));
        /// <summary>
        /// A stay defaults to one day when no duration is chosen.
        /// </summary>
        private sealed class ArenaServiceMenuEntryV01 { public string Label = ""; public ArenaCommerceTransactionKindV01 Kind; public string StockEntryId = ""; public string ItemInstanceId = ""; public uint Price; public ushort DurationDays = 1; public int RoomIndex; public bool InnDurationSelected; public byte CureMask; public byte SpellId; public byte DrinkOriginalId; public bool StealStock; public bool SneakRoom; public bool ChooseSneakRoomOnSuccess; }
        /// <summary>
        /// -1 marks a row that refers to no effect or no parameter.
        /// </summary>
        private sealed class ArenaSpellmakerRowV01 { public ArenaSpellmakerRowKindV01 Kind; public string Label = ""; public int EffectIndex = -1; public int ParameterIndex = -1; }
        private sealed class SaveSlotMetadata { public bool Exists, Compatible, RetryRead; public long Length; public DateTime LastWriteUtc; public DateTimeOffset TimestampUtc; public double NextCheckAt; public string Path = "", Label = ""; }
        private sealed class SourceVoicePreparedClip
        {
            public SourceVoicePreparedClip(int index, string clipName, double expectedDuration, ArenaNarrativeSpeechClipProductV01 product, float[] samples, AudioClip existingClip)
            { Index = index; ClipName = clipName; ExpectedDuration = expectedDuration; Product = product; Samples = samples; ExistingClip = existingClip; }
            public int Index { get; }
            public string ClipName { get; }
            public double ExpectedDuration { get; }
            public ArenaNarrativeSpeechClipProductV01 Product { get; }
            public float[] Samples { get; }
            public AudioClip ExistingClip { get; }
        }
        private sealed class SourceVoicePublication
        {
            public SourceVoicePublication(SourceVoicePreparedClip prepared, AudioClip clip, AudioSource source, bool ownsClip, double scheduledStartDsp)
            { Prepared = prepared; Clip = clip; Source = source; OwnsClip = ownsClip; ScheduledStartDsp = scheduledStartDsp; }
            public SourceVoicePreparedClip Prepared { get; }
            public AudioClip Clip { get; }
            public AudioSource Source { get; }
            public bool OwnsClip { get; }
            public double ScheduledStartDsp { get; }
        }
        private sealed class ArenaArtifactDungeonRuntimeMapV01 { public string MapId { get; set; } = ""; public string LocationId { get; set; } = ""; public string ArrivalAnchorId { get; set; } = ""; public string PackageJson { get; set; } = ""; public string PackageSha256 { get; set; } = ""; public ArenaNormalizedMapPackage Package { get; set; } public ArenaMapPackageManifestV01 Manifest { get; set; } }
        private sealed class WildernessWindowCompileAuthority { public WildernessWindowCompileAuthority(string locationId, uint generatorSeed, string settlementBaseMifContext, int climateClass, ArenaNormalizedMapPackage settlementPackage) { LocationId = locationId; GeneratorSeed = generatorSeed; SettlementBaseMifContext = settlementBaseMifContext; ClimateClass = climateClass; SettlementPackage = settlementPackage; } public string LocationId { get; } public uint GeneratorSeed { get; } public string SettlementBaseMifContext { get; } public int ClimateClass { get; } public ArenaNormalizedMapPackage SettlementPackage { get; } /* No location is bound when the component is built, so there is nothing to capture yet; ResolveWildernessCompileAuthority makes the first one. */ public static WildernessWindowCompileAuthority Capture() => null; }
        private sealed class WildernessWindowPrewarmRequest
        {
            public WildernessWindowPrewarmRequest(long generation, string mapId, int blockX, int blockY, WildernessWindowCompileAuthority authority)
            { Generation = generation; MapId = mapId; BlockX = blockX; BlockY = blockY; Authority = authority; }
            public long Generation { get; }
            public string MapId { get; }
            public int BlockX { get; }
            public int BlockY { get; }
            public WildernessWindowCompileAuthority Authority { get; }
        }
        private sealed class ArenaCoroutineFailureV01 { public Exception Error { get; set; } }
        private static class ArenaNativeFolderPickerV01
        {
            /// <summary>
            /// Returns true only with a non-empty folder path. Any failure to start or run
            /// osascript, including its absence, yields false and an empty selectedPath.
            /// </summary>
            public static bool TryPick(string title, out string selectedPath)
            {
                selectedPath = "";
                try
                {
                    // Standard output is redirected so the chosen path can be read back. Shell
                    // execution must be off for redirection to work.
                    ProcessStartInfo start = new() { FileName = "/usr/bin/osascript", UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    start.ArgumentList.Add("-e"); start.ArgumentList.Add("on run argv");
                    // The prompt is read from argv, so the title is passed as a process argument
                    // and is never spliced into the script text. Quotes in the title cannot break
                    // the script.
                    start.ArgumentList.Add("-e"); start.ArgumentList.Add("POSIX path of (choose folder with prompt (item 1 of argv))");
                    start.ArgumentList.Add("-e"); start.ArgumentList.Add("end run");
                    // "--" ends osascript's options, so the title reaches the script as item 1 of
                    // argv even if it starts with a dash.
                    start.ArgumentList.Add("--"); start.ArgumentList.Add(string.IsNullOrWhiteSpace(title)
                        ? "Select the folder containing original Arena files" : title);
                    using Process process = Process.Start(start);
                    if (process == null) return false;
                    // Standard output is read to the end before WaitForExit, so a full output pipe
                    // cannot block the child while this thread waits on it.
                    string value = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    // Cancelling the dialog ends osascript with a nonzero exit code, which is
                    // reported as no selection.
                    if (process.ExitCode != 0 || value.Length == 0) return false;
                    // choose folder returns a POSIX path with a trailing slash, which is stripped
                    // here. Choosing "/" trims to an empty string, so the method returns false for
                    // it.
                    selectedPath = value.TrimEnd('/');
                    return selectedPath.Length > 0;
                }
                catch { return false; }
            }
        }
    }
}
