/*
 * Animates and draws the first-person hands or weapon sprite as a sequence of full-screen 320x200
 * frames. The Play methods pick a frame sequence for the family resolved from a weapon id, and
 * Update advances it at 16 frames per second. When a sequence ends, Update settles into an idle or
 * hidden state and raises a one-shot completion flag that callers read through the Consume
 * methods. Frame arrays are either assigned directly or filled on first use by a bound provider,
 * and every set is checked for count and size before use. Drawing happens in OnGUI unless
 * ConfigurePresentation hands it to the HUD, which then calls DrawInHud.
 */
using System;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaFirstPersonViewmodelRuntime : MonoBehaviour
    {
        /// <summary>
        /// GUI depth that OnGUI sets only while it draws; the previous depth is restored
        /// afterwards.
        /// </summary>
        public const int PresentationGuiDepth = 50;
        /// <summary>
        /// Rows of the 200-row logical frame; divided by 200, they give the share of a frame's
        /// height that sits above its bottom anchor.
        /// </summary>
        public const int LogicalWorldHeight = 147, UnarmedVisibleBottomLogicalRow = 146, ClassicWeaponHorizontalOffsetLogicalPixels = 0;
        /// <summary>
        /// Frame index is floor(elapsed * 16), so 0.2 s in gives index 3. The modern layout scales
        /// the viewport width by 1.5, capped at the screen width.
        /// </summary>
        public const float SourceFramesPerSecond = 16f, ModernMinimalScaleMultiplier = 1.5f;
        /// <summary>
        /// One array per family. An empty array means not loaded yet, and RequireFamilyFrames then
        /// fills it from the provider. Unarmed needs 13 frames, arrows 9, bow 2 and the others 33.
        /// </summary>
        public Texture2D[] UnarmedFrames = Array.Empty<Texture2D>(), StaffFrames = Array.Empty<Texture2D>(), SwordFrames = Array.Empty<Texture2D>(),
            AxeFrames = Array.Empty<Texture2D>(), MaceFrames = Array.Empty<Texture2D>(), HammerFrames = Array.Empty<Texture2D>(), ArrowFrames = Array.Empty<Texture2D>(), BowFrames = Array.Empty<Texture2D>();
        /// <summary>
        /// Seconds before a bow release finishes; PlayBowRelease keeps it at 0.001 or more.
        /// </summary>
        private float bowReloadSeconds = 1f;
        public int SequenceLength => sequence.Length;
        /// <summary>
        /// -1 means no frame is drawn.
        /// </summary>
        public int CurrentFrame = -1;
        public string CurrentFamily = "SHEATHED", CurrentState = "SHEATHED";
        public ArenaAttackFamilyV02 CurrentAttackFamily { get; private set; } = ArenaAttackFamilyV02.Unarmed;
        /// <summary>
        /// -1 while no sequence is playing.
        /// </summary>
        public int SequenceIndex { get; private set; } = -1;
        public bool Visible;
        public bool PresentationSuppressed => presentationSuppressed;
        private float elapsed;
        /// <summary>
        /// The completion flags stay set until read. composedByHud stops OnGUI from drawing by
        /// itself.
        /// </summary>
        private bool looping, readyCompletionPending, sheathCompletionPending, presentationSuppressed, composedByHud, appearanceFemale;
        private int[] sequence = Array.Empty<int>();
        private ArenaHudProfileV01 presentationProfile = ArenaHudProfileV01.Classic;
        private float presentationUiScale = 1f;
        private int appearanceRaceId = -1;
        private Func<string, Texture2D[]> lazyHydratedFamilyProvider;
        public bool LazyHydratedFamilyProviderBound => lazyHydratedFamilyProvider != null;
        public int LazyFamilyMaterializationCount { get; private set; }
        /// <summary>
        /// Counts how many of the listed arrays hold frames, so it rises as lazy loading fills
        /// them.
        /// </summary>
        public int LoadedFamilyCount => new[] { UnarmedFrames, StaffFrames, SwordFrames, AxeFrames, MaceFrames, HammerFrames, ArrowFrames }.Count(frames => frames.Length > 0);

        private void Awake() => ArenaHydratedPlayerPresentationAssetsV01.Bind(this);
        /// <summary>
        /// Requiring unarmed frames at start makes a missing provider or bad frames throw right
        /// away instead of at the first draw.
        /// </summary>
        private void Start() => RequireFamilyFrames("UNARMED");

        /// <summary>
        /// The provider is called only for a family whose array is still empty, and a null provider
        /// is rejected.
        /// </summary>
        public void BindLazyHydratedFamilyProvider(Func<string, Texture2D[]> provider)
        {
            lazyHydratedFamilyProvider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        /// <summary>
        /// Upper-cases the resolver's result, for example SWORD, to match the family strings used
        /// throughout.
        /// </summary>
        public static string ResolveFamily(string weaponId) => ArenaFirstPersonEquipmentResolverV01.Resolve(weaponId).ToString().ToUpperInvariant();
        /// <summary>
        /// Three frames take 3/16 s at 16 fps. Update then shows idle frame 32 (12 unarmed) and
        /// sets the ready completion.
        /// </summary>
        public void PlayReady(string weaponId) => Play(weaponId, new[] { 30, 31, 32 }, new[] { 10, 11, 12 }, false, "DRAWING");
        /// <summary>
        /// Plays the draw frames in reverse. When the sequence ends, Update hides the sprite and
        /// sets the sheath completion.
        /// </summary>
        public void PlaySheath(string weaponId) => Play(weaponId, new[] { 32, 31, 30 }, new[] { 12, 11, 10 }, false, "SHEATHING");
        /// <summary>
        /// The sequence holds only -1, so nothing is drawn during the reload. Update keeps index 0
        /// until bowReloadSeconds pass, then index 1 ends the sequence and frame 0 is shown as
        /// READY.
        /// </summary>
        public void PlayBowRelease(float reloadSeconds = 1f) { sequence = new[] { -1 }; CurrentFamily = "BOW"; CurrentState = "BOW_RELEASE"; bowReloadSeconds = Mathf.Max(.001f, reloadSeconds); elapsed = 0; looping = false; Visible = true; CurrentFrame = -1; SequenceIndex = 0; readyCompletionPending = sheathCompletionPending = false; }
        public void PlayAttack(string weaponId, ArenaAttackIntent intent) => PlayAttack(weaponId, ArenaAttackFamilyRegistryV02.FromLegacy(intent));
        /// <summary>
        /// Melee frames come from the registry's range. Unarmed frames are 0-4 for Kick, Wake and
        /// Whip, otherwise 5-9. The ATTACK_ state ends in READY with the idle frame.
        /// </summary>
        public void PlayAttack(string weaponId, ArenaAttackFamilyV02 family)
        {
            CurrentAttackFamily = family;
            var attack = ArenaAttackFamilyRegistryV02.Require(family);
            var melee = Enumerable.Range(attack.SourceFirstFrame, attack.SourceFrameCount).ToArray(); var unarmed = family == ArenaAttackFamilyV02.Kick || family == ArenaAttackFamilyV02.Wake || family == ArenaAttackFamilyV02.Whip ? 0 : 5;
            Play(weaponId, melee, Enumerable.Range(unarmed, 5).ToArray(), false, "ATTACK_" + family.ToString().ToUpperInvariant());
        }
        /// <summary>
        /// Jumps straight to a state without animating. Any pending completion is discarded, so a
        /// caller that has not consumed it will never see it.
        /// </summary>
        public void RestoreState(string weaponId, ArenaWeaponState state) { CurrentFamily = ResolveFamily(weaponId); bool ready = state == ArenaWeaponState.Ready; CurrentState = ready ? "READY" : "HIDDEN"; Visible = ready; CurrentFrame = ready ? IdleFrame(CurrentFamily) : -1; sequence = Array.Empty<int>(); elapsed = 0; SequenceIndex = -1; readyCompletionPending = false; sheathCompletionPending = false; }
        /// <summary>
        /// The default empty id is still resolved to a family by RestoreState.
        /// </summary>
        public void Hide(string weaponId = "") => RestoreState(weaponId, ArenaWeaponState.Hidden);
        /// <summary>
        /// Returns true once after a draw finishes, then clears the flag.
        /// </summary>
        public bool ConsumeReadyCompletion() { bool result = readyCompletionPending; readyCompletionPending = false; return result; }
        public bool ConsumeSheathCompletion() { bool result = sheathCompletionPending; sheathCompletionPending = false; return result; }

        /// <summary>
        /// Maps the logical 320x147 world area at the top-left into screen pixels.
        /// </summary>
        public static Rect WorldViewportRect(int screenWidth, int screenHeight)
        {
            var client = new ArenaClassicViewportGeometryV01(screenWidth, screenHeight).LogicalRect(0, 0, 320, LogicalWorldHeight);
            return new Rect(client.X, client.Y, client.Width, client.Height);
        }

        /// <summary>
        /// Centred horizontally; height keeps the viewport's aspect. Example: height 600 puts
        /// 600*147/200 = 441 px above the screen bottom, so y = screenHeight - 441. Unarmed uses
        /// row 146 instead.
        /// </summary>
        public static Rect ModernMinimalDestinationRect(int screenWidth, int screenHeight, float requestedUiScale, string family = "")
        {
            if (screenWidth <= 0) throw new ArgumentOutOfRangeException(nameof(screenWidth));
            if (screenHeight <= 0) throw new ArgumentOutOfRangeException(nameof(screenHeight));
            var viewport = new ArenaClassicViewportGeometryV01(screenWidth, screenHeight).ClientRect;
            float width = Mathf.Min(screenWidth, viewport.Width * ModernMinimalScaleMultiplier);
            float height = viewport.Height * (width / viewport.Width);
            int visibleBottomLogicalRow = family == "UNARMED" ? UnarmedVisibleBottomLogicalRow : LogicalWorldHeight;
            float visibleBottomHeight = height * (visibleBottomLogicalRow / 200f);
            return new Rect((screenWidth - width) * .5f, screenHeight - visibleBottomHeight, width, height);
        }

        /// <summary>
        /// The frame's bottom anchor row sits on the top of the classic HUD. Unarmed and bow frames
        /// start at the client's left edge, and other weapons are right-aligned to the screen.
        /// Attacks with other weapons move to x = 0 for Whip or Wake, centre for Unarmed or Kick,
        /// or the right side otherwise.
        /// </summary>
        public static Rect ClassicDestinationRect(int screenWidth, int screenHeight, string family = "", bool attacking = false, ArenaAttackFamilyV02 attackFamily = ArenaAttackFamilyV02.Unarmed, ArenaHudProfileV01 hudProfile = ArenaHudProfileV01.Classic)
        {
            var client = new ArenaClassicViewportGeometryV01(screenWidth, screenHeight).ClientRect;
            int visibleBottomLogicalRow = family == "UNARMED" ? UnarmedVisibleBottomLogicalRow : LogicalWorldHeight;
            float visibleBottomHeight = client.Height * (visibleBottomLogicalRow / 200f);
            var geometry = new ArenaGameplayPresentationGeometryV01(screenWidth, screenHeight, hudProfile);
            float y = geometry.ClassicHudRect.Y - visibleBottomHeight;
            bool overlayAnchored = family is "UNARMED" or "BOW";
            float x = overlayAnchored ? client.X : screenWidth - client.Width;
            if (attacking && !overlayAnchored) x = attackFamily switch { ArenaAttackFamilyV02.Whip or ArenaAttackFamilyV02.Wake => 0f, ArenaAttackFamilyV02.Unarmed or ArenaAttackFamilyV02.Kick => (screenWidth - client.Width) * .5f, _ => screenWidth - client.Width };
            // A sword placed away from the client's left edge, with HUD side gutters present, is
            // anchored to the screen bottom instead of the HUD top.
            if (family == "SWORD" && geometry.HasClassicHudSideGutters && Mathf.Abs(x - client.X) > .5f)
                y = screenHeight - visibleBottomHeight;
            return new Rect(x, y, client.Width, client.Height);
        }
        /// <summary>
        /// Treats any state starting with ATTACK_ as attacking.
        /// </summary>
        public Rect ClassicFrameDestinationRect(int screenWidth, int screenHeight)
        {
            return ClassicDestinationRect(screenWidth, screenHeight, CurrentFamily, CurrentState.StartsWith("ATTACK_", StringComparison.Ordinal), CurrentAttackFamily, presentationProfile);
        }
        /// <summary>
        /// Clamps the scale to 0.75-2.5. After this call OnGUI no longer draws, so the HUD must
        /// call DrawInHud.
        /// </summary>
        public void ConfigurePresentation(ArenaHudProfileV01 hudProfile, float requestedUiScale, bool suppressPresentation = false) { presentationProfile = hudProfile; presentationUiScale = Mathf.Clamp(requestedUiScale, .75f, 2.5f); presentationSuppressed = suppressPresentation; composedByHud = true; }
        public void ConfigureAppearance(bool female, int raceId) { appearanceFemale = female; appearanceRaceId = raceId; }
        /// <summary>
        /// While hidden, this returns an empty array and skips loading; otherwise it may load
        /// lazily or throw.
        /// </summary>
        public Texture2D[] RequireCurrentFramesForPresentation() => Visible && CurrentFrame >= 0 ? RequireFamilyFrames(CurrentFamily) : Array.Empty<Texture2D>();

        /// <summary>
        /// Bow ignores both given sequences and plays frame 0 alone. Starting a new sequence clears
        /// any unconsumed completion flag.
        /// </summary>
        private void Play(string weaponId, int[] melee, int[] unarmed, bool loop, string state)
        {
            CurrentFamily = ResolveFamily(weaponId);
            sequence = CurrentFamily == "BOW" ? new[] { 0 } : CurrentFamily == "UNARMED" ? unarmed : melee;
            CurrentState = state; elapsed = 0; looping = loop; Visible = true; CurrentFrame = sequence[0]; SequenceIndex = 0; readyCompletionPending = false; sheathCompletionPending = false;
        }
        /// <summary>
        /// The index comes from total elapsed time, so a long frame skips ahead instead of playing
        /// every step. Passing the end empties the sequence and chooses the resting state from the
        /// state that was playing.
        /// </summary>
        private void Update()
        {
            if (!Visible || sequence.Length == 0) return;
            elapsed += Time.deltaTime;
            int index = CurrentState == "BOW_RELEASE" ? (elapsed >= bowReloadSeconds ? 1 : 0) : Mathf.FloorToInt(elapsed * SourceFramesPerSecond);
            if (looping) index %= sequence.Length;
            else if (index >= sequence.Length)
            {
                sequence = Array.Empty<int>(); SequenceIndex = -1;
                if (CurrentState == "SHEATHING") { CurrentState = "HIDDEN"; Visible = false; CurrentFrame = -1; sheathCompletionPending = true; }
                else if (CurrentState == "DRAWING") { CurrentFrame = IdleFrame(CurrentFamily); CurrentState = "READY"; readyCompletionPending = true; }
                else if (CurrentState == "BOW_RELEASE") { CurrentState = "READY"; CurrentFrame = 0; }
                else { CurrentState = "READY"; CurrentFrame = IdleFrame(CurrentFamily); }
                return;
            }
            SequenceIndex = index;
            CurrentFrame = sequence[index];
        }

        /// <summary>
        /// The finally block restores GUI.depth even if drawing throws.
        /// </summary>
        private void OnGUI()
        {
            if (composedByHud) return;
            int previousDepth = GUI.depth;
            try
            {
                GUI.depth = PresentationGuiDepth;
                DrawInHud();
            }
            finally { GUI.depth = previousDepth; }
        }

        /// <summary>
        /// Frames are chosen by sex and race through the assets helper. A missing or out-of-range
        /// frame is skipped instead of drawn.
        /// </summary>
        public void DrawInHud()
        {
            if (presentationSuppressed || !Visible || CurrentFrame < 0) return;
            var frames = ArenaHydratedPlayerPresentationAssetsV01.RacialViewmodelFrames(CurrentFamily, appearanceFemale, appearanceRaceId, RequireCurrentFramesForPresentation());
            if (CurrentFrame >= frames.Length || frames[CurrentFrame] == null) return;
            if (presentationProfile == ArenaHudProfileV01.ModernMinimal) GUI.DrawTexture(ModernMinimalDestinationRect(Screen.width, Screen.height, presentationUiScale, CurrentFamily), frames[CurrentFrame], ScaleMode.StretchToFill, true);
            else GUI.DrawTexture(ClassicFrameDestinationRect(Screen.width, Screen.height), frames[CurrentFrame], ScaleMode.StretchToFill, true);
        }
        /// <summary>
        /// Unarmed 12 and weapon 32 are the last frames of their 13- and 33-frame sets.
        /// </summary>
        private static int IdleFrame(string family) => family == "UNARMED" ? 12 : family == "BOW" ? 0 : 32;
        /// <summary>
        /// The uint cast turns negative values into large ones, so only 0-8 index the nine arrow
        /// frames; anything else returns null.
        /// </summary>
        public Texture2D ClassicCursorFrame(int frame) => (uint)frame < 9 ? RequireFamilyFrames("ARROWS")[frame] : null;

        /// <summary>
        /// Unknown families throw. Arrays that are already loaded are checked again on each call.
        /// An empty array is filled from the provider, checked before it is stored, and counted
        /// once.
        /// </summary>
        private Texture2D[] RequireFamilyFrames(string requestedFamily)
        {
            var frames = requestedFamily switch { "UNARMED" => UnarmedFrames, "STAFF" => StaffFrames, "SWORD" => SwordFrames, "AXE" => AxeFrames, "MACE" => MaceFrames, "HAMMER" => HammerFrames, "ARROWS" => ArrowFrames, "BOW" => BowFrames, _ => throw new InvalidOperationException("VIEWMODEL_PRESENTATION_FAMILY_UNOWNED:" + requestedFamily) };
            int expected = requestedFamily == "UNARMED" ? 13 : requestedFamily == "ARROWS" ? 9 : requestedFamily == "BOW" ? 2 : 33;
            if (frames.Length != 0)
            {
                ValidateFamilyFrames(requestedFamily, frames, expected);
                return frames;
            }

            var provider = lazyHydratedFamilyProvider ?? throw new InvalidOperationException("VIEWMODEL_LAZY_HYDRATED_FAMILY_PROVIDER_REQUIRED:" + requestedFamily);
            frames = provider(requestedFamily) ?? throw new InvalidOperationException("VIEWMODEL_LAZY_HYDRATED_FAMILY_RESULT_NULL:" + requestedFamily);
            ValidateFamilyFrames(requestedFamily, frames, expected);
            switch (requestedFamily)
            {
                case "UNARMED": UnarmedFrames = frames; break;
                case "STAFF": StaffFrames = frames; break;
                case "SWORD": SwordFrames = frames; break;
                case "AXE": AxeFrames = frames; break;
                case "MACE": MaceFrames = frames; break;
                case "HAMMER": HammerFrames = frames; break;
                case "ARROWS": ArrowFrames = frames; break;
                case "BOW": BowFrames = frames; break;
            }
            LazyFamilyMaterializationCount += 1;
            return frames;
        }

        /// <summary>
        /// Needs the exact frame count and every texture non-null and 320x200; otherwise it throws
        /// with the family name.
        /// </summary>
        private static void ValidateFamilyFrames(string family, Texture2D[] frames, int expected)
        {
            if (frames.Length != expected || frames.Any(frame => frame == null || frame.width != 320 || frame.height != 200))
                throw new InvalidOperationException("VIEWMODEL_PRESENTATION_FAMILY_INVALID:" + family);
        }
    }
}
