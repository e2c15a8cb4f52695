/*
 * Turns binding names into controller, mouse and keyboard input, and formats a few values for the
 * game's IMGUI screens. It also holds the mutable state of the start shell component. Analog
 * bindings become a 0..1 strength, and mouse bindings become raw axis deltas. Button bindings
 * become Unity KeyCodes, with the mapping adjusted when a PlayStation pad is detected on Windows.
 * The fields hold menus, world streaming, audio and HUD state. Many of them start at sentinels
 * (-1, int.MinValue, long.MinValue or an empty string), so the first real value always reads as
 * different.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
namespace TesArenaRemake.UnityPrototype.GameStart;
public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01 {
 // Analog movement controls are read without passing through Unity's axis filtering.
 private static bool TryAnalogBindingStrength(string binding,out float strength){
  // Every controller axis is sampled on each call, whichever binding is asked for. Each lookup
  // therefore reads fresh hardware state.
  float moveX=Input.GetAxisRaw(ControllerMoveHorizontalAxis);
  float moveY=Input.GetAxisRaw(ControllerMoveVerticalAxis);
  var look=ReadControllerLookAxes();
  var dpad=ReadControllerDPadAxes();
  var (leftTrigger,rightTrigger)=ReadControllerTriggers();
  // Trimming and upper-casing makes the match ignore case and stray spaces. Each directional case
  // keeps only one half of its axis. For example, moveY = -0.6 gives LEFTSTICKUP 0 and
  // LEFTSTICKDOWN 0.6.
  switch(binding.Trim().ToUpperInvariant()){
   case"LEFTSTICKUP":strength=Mathf.Max(0f,moveY);break;
   case"LEFTSTICKDOWN":strength=Mathf.Max(0f,-moveY);break;
   case"LEFTSTICKLEFT":strength=Mathf.Max(0f,-moveX);break;
   case"LEFTSTICKRIGHT":strength=Mathf.Max(0f,moveX);break;
   // The whole right stick reports whichever look axis is further from centre. For example, look
   // (-0.3, 0.8) gives 0.8.
   case"RIGHTSTICK":strength=Mathf.Max(Mathf.Abs(look.x),Mathf.Abs(look.y));break;
   case"RIGHT":strength=Mathf.Max(0f,look.x);break;
   case"LEFT":strength=Mathf.Max(0f,-look.x);break;
   case"UP":strength=Mathf.Max(0f,look.y);break;
   case"DOWN":strength=Mathf.Max(0f,-look.y);break;
   case"LEFTTRIGGER":strength=leftTrigger;break;
   case"RIGHTTRIGGER":strength=rightTrigger;break;
   case"DPADUP":strength=Mathf.Max(0f,dpad.y);break;
   case"DPADDOWN":strength=Mathf.Max(0f,-dpad.y);break;
   case"DPADLEFT":strength=Mathf.Max(0f,-dpad.x);break;
   case"DPADRIGHT":strength=Mathf.Max(0f,dpad.x);break;
   default:strength=-1f;break;
  }
  // Matches are clamped into 0..1, so a raw value of 1.2 becomes 1. A miss still assigns 0 to the
  // out value before returning false.
  if(strength>=0f){strength=Mathf.Clamp01(strength);return true;}
  strength=0f;return false;
 }

 /// <summary>
 /// Only the exact, case-sensitive names MouseX and MouseY read a mouse axis. Every other binding
 /// contributes 0.
 /// </summary>
 private static float BindingAxis(string binding){return binding switch{"MouseX"=>Input.GetAxisRaw("Mouse X"),"MouseY"=>Input.GetAxisRaw("Mouse Y"),_=>0f};}
 private static bool TryBindingKey(string binding,out KeyCode key){
  // The hardware kind is queried on every call, so the face-button mapping follows whichever
  // controller is currently detected.
  bool windowsPlayStation=DetectControllerHardwareKind()==ControllerHardwareKind.WindowsPlayStation;
  // Friendly names are rewritten into KeyCode member names. A name that matches no arm here passes
  // through unchanged, so it must already be a KeyCode name, such as "Space". These arms are
  // case-sensitive, unlike the parse that follows.
  string normalized=binding switch{
   "ArrowUp"=>"UpArrow","ArrowDown"=>"DownArrow","ArrowLeft"=>"LeftArrow","ArrowRight"=>"RightArrow",
   "Enter"=>"Return","0"=>"Alpha0","1"=>"Alpha1","2"=>"Alpha2","3"=>"Alpha3","4"=>"Alpha4",
   "5"=>"Alpha5","6"=>"Alpha6","7"=>"Alpha7","8"=>"Alpha8","9"=>"Alpha9",
   // Unity's Windows joystick backend reports PlayStation face buttons in a
   // different order. The neutral actions remain Cross/Circle/Square/Triangle;
   // only the physical hardware KeyCode mapping is corrected.
   "South" or "South.Gameplay" or "South.Menu"=>windowsPlayStation?"JoystickButton1":"JoystickButton0",
   "East" or "East.Gameplay" or "East.Menu"=>windowsPlayStation?"JoystickButton2":"JoystickButton1",
   "West" or "West.Gameplay" or "West.Menu"=>windowsPlayStation?"JoystickButton0":"JoystickButton2",
   "North" or "North.Gameplay" or "North.Menu"=>"JoystickButton3",
   "LeftShoulder"=>"JoystickButton4","RightShoulder"=>"JoystickButton5",
   "View"=>windowsPlayStation?"JoystickButton8":"JoystickButton6",
   "Menu"=>windowsPlayStation?"JoystickButton9":"JoystickButton7",
   "LeftStickButton"=>windowsPlayStation?"JoystickButton10":"JoystickButton8",
   "RightStickButton"=>windowsPlayStation?"JoystickButton11":"JoystickButton9",_=>binding};
  // The parse ignores case. Mapping "0".."9" to Alpha keys above stops digits from being read as
  // the enum's numeric values.
  return System.Enum.TryParse(normalized,true,out key);}

 private string SelectedSpellName(){
  // The method returns "NONE" when there is no game or no spell is selected. The pattern test
  // rejects a null selection without a separate check.
  if(game==null||game.SelectedSpellId is not byte selected)return"NONE";
  // A spell id that cannot be resolved throws InvalidOperationException, which also shows as
  // "NONE". Other exceptions propagate.
  try{return ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry,game.Rpg,selected).OriginalName;}catch(System.InvalidOperationException){return"NONE";}
 }
 /// <summary>
 /// The portrait number comes from the second-to-last dash-separated segment. "a-3-b" gives 3, and
 /// "a-12-b" is clamped to 9. A value with no dash, or a non-numeric segment, gives 0.
 /// </summary>
 private static int ParsePortrait(string value){var p=value.Split('-');return p.Length<2||!int.TryParse(p[^2],out int portrait)?0:Math.Clamp(portrait,0,9);}
 /// <summary>
 /// The requested size is capped at the screen size minus 24 pixels, then centred. On an 800x600
 /// screen, a 1000x400 request gives width 776 at x = 12 and height 400 at y = 100.
 /// </summary>
 private static Rect FitFrame(float width,float height)=>new((Screen.width-Math.Min(width,Screen.width-24f))/2f,
  (Screen.height-Math.Min(height,Screen.height-24f))/2f,Math.Min(width,Screen.width-24f),
  Math.Min(height,Screen.height-24f));
 /// <summary>
 /// The three styles are created together, so titleStyle alone serves as the "already built" flag.
 /// They copy the label style from GUI.skin as it is at the first call.
 /// </summary>
 private void EnsureStyles(){if(titleStyle!=null)return;
  titleStyle=new GUIStyle(GUI.skin.label){fontSize=28,alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold,wordWrap=true};
  headingStyle=new GUIStyle(GUI.skin.label){fontSize=18,alignment=TextAnchor.MiddleCenter,wordWrap=true};
  wrapStyle=new GUIStyle(GUI.skin.label){fontSize=15,wordWrap=true};}

 string launcherModsNotice="";
 public bool DevelopmentGuideVisible=true;
 public bool ProductionProfile=true;
 public string Status="APPLICATION INITIALIZING";
 IReadOnlyList<ArenaQuestionV01> questions=Array.Empty<ArenaQuestionV01>();
 IReadOnlyList<ArenaQuestionnaireClassVectorV01> classVectors=Array.Empty<ArenaQuestionnaireClassVectorV01>();
 ArenaGameSettingsV01 settings=new();
 /// <summary>
 /// Messages and their expiry times are kept in two separate lists.
 /// </summary>
 readonly List<string> messages=new();
 readonly List<float> messageExpiry=new();
 readonly ArenaPlayerMessageQueueV03 messageEvents=new();
 readonly ArenaAttackInputEdgeV03 attackInputEdge=new();
 readonly ArenaModernAttackSelectionRuntimeV01 modernAttackSelection=new();
 string modernAttackWeaponId="";
 readonly List<char> quizAnswers=new();
 IReadOnlyList<ArenaQuestionV01> selectedQuestions=Array.Empty<ArenaQuestionV01>();
 string pendingSpellDeleteRecord="";
 readonly List<int> dosImportSlots=new();
 /// <summary>
 /// Each of the ten slot labels starts as "N. Empty", from "1. Empty" to "10. Empty".
 /// </summary>
 string[] dosImportSlotLabels=Enumerable.Range(1,10).Select(value=>$"{value}. Empty").ToArray();
 string persistenceError="";
 readonly Dictionary<int,SaveSlotMetadata> saveSlotMetadata=new();
 /// <summary>
 /// Resting defaults to 8 hours.
 /// </summary>
 int restHours=8;
 string restDurationEntry="";
 string restElapsedMessage="";
 /// <summary>
 /// The frame-number fields that start at -1 hold no recorded frame until one is stored, because
 /// Unity frame counts are never negative.
 /// </summary>
 int sourceMenuNavigationFrame=-1;
 int sourceMenuBackFrame=-1;
 int sourceWorldMapConfirmFrame=-1;
 int sourceWorldMapSearchOpenedFrame=-1;
 int directClassSelected=-1;
 string activePanel="";
 string sourceBuildingNoticeText="";
 readonly Queue<string> sourceBuildingNoticePages=new();
 int sourceBuildingNoticeOpenedFrame=-1;
 string holidayNoticeMapId="";
 string savePath="";
 string controlSettingsPath="";
 string launcherSettingsPath="";
 bool launcherOpen=true;
 string launcherOriginalArenaPath="";
 int launcherFrameRateLimit=-1;
 string deleteSaveConfirmation="";
 string loadoutBlocker="";
 int classicDirectionalArrowFrame=-1;
 Vector2 controllerVirtualPointer=new(160f,100f);
 string controllerTextEntryContext="";
 int controllerTextEntryInputFrame=-1;
 int controllerTextEntryConfirmFrame=-1;
 int controllerTextEntryBackFrame=-1;
 /// <summary>
 /// The case-insensitive comparer lets binding names that differ only in case share one entry,
 /// which agrees with the case-insensitive analog switch.
 /// </summary>
 readonly Dictionary<string,bool> analogBindingPrevious=new(StringComparer.OrdinalIgnoreCase);
 readonly Dictionary<string,bool> analogBindingDown=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// -1 means no analog sample frame has been recorded yet.
 /// </summary>
 int analogBindingSampleFrame=-1;
 int rebindingUiBlockedUntilFrame=-1;
 string pendingConflictBinding="";
 int raceHoverId=-1;
 int raceDialogFrozenId=-1;
 readonly ArenaClassicInputOwnershipV01 classicInput=new();
 readonly ArenaClassicRaceFlowV01 raceFlow=new();
 readonly ArenaGameSessionTransientStateV01 session=new();
 /// <summary>
 /// The factory is a replaceable field that defaults to the production RNG stream, so the
 /// character-creation RNG source can be swapped.
 /// </summary>
 Func<ArenaRpgRngV01> characterCreationSessionRngFactory=ArenaRpgRngV01.CreateProductionStream;
 ArenaGameplayInputStateV03 gameplayInputState=ArenaGameplayInputStateV03.ForegroundWorldClosed;
 readonly ArenaEarlyDirectBootstrapOwnershipV01 earlyDirectBootstrap=new();
 string loadingOperationMessage="";
 string loadedWorldMapId="";
 string selectedItemInformation="";
 string pendingInnDurationText="";
 string activeServiceNegotiationOffer="";
 int sourceServiceConfirmFrame=-1;
 string pendingServicePurchaseNegotiationId="";
 bool pendingServicePurchaseAccept=true;
 int spellmakerAdjustmentFrame=-1;
 string spellmakerStatus="";
 string lastPlayableStatus="";
 string hudTooltip="";
 bool automapProjectionDirty=true;
 /// <summary>
 /// These arrays have three HUD slots each. Every slot starts with an empty entry list, and every
 /// selection index starts at 0.
 /// </summary>
 readonly IReadOnlyList<ArenaEnhancedHudEntryV01>[] enhancedHudEntries={Array.Empty<ArenaEnhancedHudEntryV01>(),Array.Empty<ArenaEnhancedHudEntryV01>(),Array.Empty<ArenaEnhancedHudEntryV01>()};
 readonly int[] enhancedHudSelection=new int[3];
 int enhancedHudConfirmFrame=-1;
 /// <summary>
 /// -1 starts the map mutation and reveal counters at a value below any count.
 /// </summary>
 long enhancedHudMapMutation=-1;
 int enhancedHudMapRevealCount=-1;
 string currentAutomapPackageMapId="";
 string lastAutomapRevealMapId="";
 string lastAutomapRevealLevelId="";
 /// <summary>
 /// int.MinValue marks "no cell yet", so any real cell coordinate compares as different.
 /// </summary>
 int lastAutomapRevealCellX=int.MinValue;
 int lastAutomapRevealCellY=int.MinValue;
 ArenaAutomapUnsupportedWarningLatchV02 automapUnsupportedWarningLatch=new();
 string automapAnnotationEntry="";
 Vector2Int automapAnnotationCell=new(-1,-1);
 string selectedAutomapAnnotationId="";
 string activeStoryLocationIntroSource="";
 string activeStoryLocationIntroLore="";
 int attributePressedIndex=-1;
 string pendingClassicStatus="";
 readonly ArenaClassicUiResourcesV01 classicUi=new();
 readonly ArenaDirectCinematicFamilyRuntimeV07 directCinematic=new();
 readonly ArenaDirectCinematicSequenceClockV07 directCinematicClock=new();
 readonly List<AudioSource> riaVoiceSources=new();
 readonly List<AudioClip> riaVoiceClips=new();
 /// <summary>
 /// Sorted dictionaries keyed by int enumerate their voice entries in ascending key order. Pending
 /// tasks, ready clips and failures are tracked in separate collections.
 /// </summary>
 readonly SortedDictionary<int,Task<SourceVoicePreparedClip>> riaVoicePending=new();
 readonly SortedDictionary<int,SourceVoicePreparedClip> riaVoiceReady=new();
 readonly SortedDictionary<int,Exception> riaVoiceFailures=new();
 string[] riaVoiceSequenceNames=Array.Empty<string>();
 double[] riaVoiceSequenceDurations=Array.Empty<double>();
 string riaVoiceStatusPrefix="";
 /// <summary>
 /// -1 marks that no voice entry is active and that no terminal failure has been recorded.
 /// </summary>
 int riaVoiceActiveIndex=-1;
 int riaVoiceTerminalFailureIndex=-1;
 int activeQuestSpeechSequenceIndex=-1;
 string pendingLevelUpFanfareTransactionId="";
 string deathSpeechSectionId="1402";string deathSourceName="VISION";IReadOnlyList<string> deathTextPages=EarlyDungeonDeathTextPages;IReadOnlyList<double> deathSubtitleCueDurations=Array.Empty<double>();double deathMediaDuration=15.453657150268555;
 ArenaWorldLocationRegistryV02 travelLocations=new();
 string wildernessSourceRoot="";
 int appliedViewportCameraId=-1;
 int appliedViewportWidth=-1;
 int appliedViewportHeight=-1;
 /// <summary>
 /// Casting -1 into the HUD profile enum, like the -1 field of view and clip values beside it,
 /// starts the applied-viewport record at values outside the usual ones.
 /// </summary>
 ArenaHudProfileV01 appliedViewportHudProfile=(ArenaHudProfileV01)(-1);
 float appliedViewportFieldOfView=-1f;
 float appliedViewportNearClip=-1f;
 float appliedViewportFarClip=-1f;
 /// <summary>
 /// Keys here use ordinal comparison, so map ids must match exactly, including case. A linked list
 /// records key order beside each cache dictionary.
 /// </summary>
 readonly Dictionary<string,ArenaWildernessRuntimeWindowV01> wildernessWindowCache=new(StringComparer.Ordinal);
 readonly LinkedList<string> wildernessWindowCacheOrder=new();
 readonly LinkedList<WildernessWindowPrewarmRequest> wildernessPrewarmQueue=new();
 /// <summary>
 /// This set holds the map ids currently queued for prewarm, alongside the queue of requests
 /// itself.
 /// </summary>
 readonly HashSet<string> wildernessPrewarmQueuedMapIds=new(StringComparer.Ordinal);
 readonly Dictionary<string,Exception> wildernessPrewarmFailures=new(StringComparer.Ordinal);
 string wildernessFailureAuthorityIdentity="";
 string wildernessPresentationPrewarmFailure="";
 string wildernessStreamingSourceLocationId="";
 string wildernessStreamingFailure="";
 readonly Dictionary<string,ArenaPreparedProductionMapUnityV01> wildernessRuntimePreparedCache=new(StringComparer.Ordinal);
 readonly LinkedList<string> wildernessRuntimePreparedOrder=new();
 string activeWildernessRuntimePreparationMapId="";
 readonly Dictionary<string,ArenaWildernessInteriorRuntimeMapV01> wildernessInteriorCache=new(StringComparer.Ordinal);
 readonly Dictionary<string,ArenaArtifactDungeonRuntimeMapV01> artifactDungeonCache=new(StringComparer.Ordinal);
 string cachedSettlementWildernessGateMapId="";
 ArenaWildernessGateRuntimeV01[] cachedSettlementWildernessGates=Array.Empty<ArenaWildernessGateRuntimeV01>();
 string cachedWildernessRuntimeSelectionSourceMapId="";
 /// <summary>
 /// int.MinValue cell coordinates mean no wilderness selection has been cached yet.
 /// </summary>
 int cachedWildernessRuntimeSelectionCellX=int.MinValue;
 int cachedWildernessRuntimeSelectionCellY=int.MinValue;
 string cachedWildernessRuntimeSelectionTargetMapId="";
 string wildernessTraversalSampleMapId="";
 Vector2Int wildernessTraversalHeading=Vector2Int.zero;
 string pendingSettlementGateMapId="";
 string pendingSettlementGateLevelId="";
 string pendingSettlementGateDestinationMapId="";
 string descriptiveTextAuthorityBlocker="";
 string questNarrativeAuthorityBlocker="";
 int sourceQuestDialogueConfirmFrame=-1;
 string sourceDialoguePresentationKey="";
 string deferredQuestTravelLocationId="";
 /// <summary>
 /// Generated quest rows are grouped by parent map id and then by an inner string key, and both
 /// levels use ordinal comparison.
 /// </summary>
 readonly Dictionary<string,Dictionary<string,int>> generatedQuestSourceRowsByParentMap=new(StringComparer.Ordinal);
 readonly Queue<ArenaDescriptiveTextEntryV01> descriptiveTextQueue=new();
 readonly Queue<string> descriptiveTextPageQueue=new();
 string activeDescriptiveText="";
 string activeDescriptiveTextBlock="";
 string lastDescriptiveTextCell="";
 string descriptiveRiddleAnswer="";
 string descriptiveRiddleResponse="";
 /// <summary>
 /// All the original-audio dictionaries and sets compare keys ordinally.
 /// </summary>
 readonly HashSet<string>originalAudioDiagnosticLatches=new(StringComparer.Ordinal);
 readonly Dictionary<string,ArenaAiState>originalAudioActorStates=new(StringComparer.Ordinal);
 readonly Dictionary<string,long>originalAudioActorUpdateSequences=new(StringComparer.Ordinal);
 readonly HashSet<string>originalAudioActiveActorIds=new(StringComparer.Ordinal);
 readonly List<string>originalAudioStaleActorIds=new();
 string originalAudioActorMapIdentity="";
 string originalAudioSoundTableMapId="";
 string originalAudioSoundTableLevelId="";
 string originalAudioContextMapId="";
 string originalAudioContextMapFamily="";
 string originalAudioContextDisplayName="";
 string originalAudioContextLocationId="";
 /// <summary>
 /// long.MinValue and int.MinValue start the cached world minutes and weather at values that mark
 /// "not yet recorded".
 /// </summary>
 long originalAudioContextWorldMinutes=long.MinValue;
 int originalAudioContextWeather=int.MinValue;
 string originalAudioCombatMapId="";
 string originalAudioCombatLevelId="";
 string originalAudioContextPanel="";
 string originalAudioClockLocationId="";
 long originalAudioClockWorldMinutes=long.MinValue;
 string originalAudioCellMapId="";
 string originalAudioCellLevelId="";
 /// <summary>
 /// int.MinValue marks that no audio cell has been recorded for these coordinates.
 /// </summary>
 int originalAudioCellX=int.MinValue;
 int originalAudioCellY=int.MinValue;
 int originalAudioConfirmFrame=-1;
 int originalAudioCancelFrame=-1;
 string originalPregameAudioCueIdentity="";
 /// <summary>
 /// -1 means no keyboard menu intent frame has been recorded.
 /// </summary>
 private int keyboardMenuIntentFrame=-1;
}
