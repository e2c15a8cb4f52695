/*
 * Plays the first-person weapon or hand art as index sequences into per-family 320x200 frame
 * arrays, stepping them at 16 source frames per second. Play*, RestoreState and Hide start or snap
 * a state. Update advances the sequence and, at the end, turns DRAWING into READY, SHEATHING and
 * BOW_RELEASE into HIDDEN, and attacks back to READY. Draw and sheath ends also raise one-shot
 * flags that callers read with ConsumeReadyCompletion and ConsumeSheathCompletion. Frame families
 * are validated by count and size, and empty ones are filled once from a lazily bound provider.
 * Drawing uses IMGUI: OnGUI draws directly until ConfigurePresentation hands drawing to a HUD that
 * calls DrawInHud.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// First-person viewmodel consumer of PlayableRuntime.
    /// Actor data still owns current equipment; this component owns only its
    /// event-driven frame-presentation state.
    /// </summary>
    public sealed class ArenaFirstPersonViewmodelRuntime : MonoBehaviour
    {
        public const int PresentationGuiDepth = 50;
        /// <summary>
        /// The world view covers logical rows 0..146 of a 200-row source picture. Unarmed and bow
        /// art shows through row 145, melee art through row 146.
        /// </summary>
        public const int LogicalWorldHeight = 147;
        public const int UnarmedVisibleBottomLogicalRow = 146;
        public const float SourceFramesPerSecond = 16f;
        public const float ModernMinimalScaleMultiplier = 1.5f;
        public bool Visible;
        public Texture2D[] UnarmedFrames = Array.Empty<Texture2D>();
        public Texture2D[] StaffFrames = Array.Empty<Texture2D>();
        public Texture2D[] SwordFrames = Array.Empty<Texture2D>();
        public Texture2D[] AxeFrames = Array.Empty<Texture2D>();
        public Texture2D[] MaceFrames = Array.Empty<Texture2D>();
        public Texture2D[] HammerFrames = Array.Empty<Texture2D>();
        public Texture2D[] ArrowFrames = Array.Empty<Texture2D>();
        /// <summary>
        /// Index into the current family's frames. -1 means nothing is drawn.
        /// </summary>
        public int CurrentFrame = -1;
        public string CurrentFamily = "SHEATHED";
        public string CurrentState = "SHEATHED";
        public ArenaAttackFamilyV02 CurrentAttackFamily { get; private set; } = ArenaAttackFamilyV02.None;
        public int SequenceIndex { get; private set; } = -1;
        public int SequenceLength => sequence.Length;
        public bool PresentationSuppressed => presentationSuppressed;
        public bool LazyHydratedFamilyProviderBound => lazyHydratedFamilyProvider != null;
        public int LazyFamilyMaterializationCount { get; private set; }
        /// <summary>
        /// Counts the families whose arrays are non-empty, whether assigned directly or filled by
        /// the lazy provider.
        /// </summary>
        public int LoadedFamilyCount => new[] { UnarmedFrames, StaffFrames, SwordFrames, AxeFrames, MaceFrames,
            HammerFrames, ArrowFrames }.Count(frames => frames.Length != 0);

        int[] sequence = Array.Empty<int>();
        ArenaHudProfileV01 presentationProfile = ArenaHudProfileV01.Classic;
        float presentationUiScale = 1f;
        int appearanceRaceId = -1;

        private float elapsed;
        private bool looping;
        private bool readyCompletionPending;
        private bool sheathCompletionPending;
        private bool presentationSuppressed;
        private bool composedByHud;
        private bool appearanceFemale;
        private Func<string, Texture2D[]> lazyHydratedFamilyProvider;

        private void Awake()
        {
            // Start is too late for the first first-person frame; asset access
            // remains lazy on normal registry queries.
            ArenaHydratedPlayerPresentationAssetsV01.Bind(this);
        }

        private void Start()
        {
            // Fails on the first frame if unarmed art is neither assigned nor obtainable from a
            // bound provider.
            RequireFamilyFrames("UNARMED");
        }

        public void BindLazyHydratedFamilyProvider(Func<string, Texture2D[]> provider)
        {
            lazyHydratedFamilyProvider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public static string ResolveFamily(string weaponId)
        {
            string id = weaponId ?? "";
            // Order matters because ids can contain several keys. Bows win first, then WAR-HAMMER,
            // the axes, MACE or FLAIL, and STAFF. Any other id containing "WEAPON-" becomes SWORD,
            // and everything else, null included, becomes UNARMED.
            if (id.Contains("SHORT-BOW", StringComparison.OrdinalIgnoreCase) ||
                id.Contains("LONG-BOW", StringComparison.OrdinalIgnoreCase))
            {
                return "BOW";
            }
            if (id.Contains("WAR-HAMMER", StringComparison.OrdinalIgnoreCase))
            {
                return "HAMMER";
            }
            if (id.Contains("WAR-AXE", StringComparison.OrdinalIgnoreCase) ||
                id.Contains("BATTLE-AXE", StringComparison.OrdinalIgnoreCase))
            {
                return "AXE";
            }
            if (id.Contains("MACE", StringComparison.OrdinalIgnoreCase) ||
                id.Contains("FLAIL", StringComparison.OrdinalIgnoreCase))
            {
                return "MACE";
            }
            if (id.Contains("STAFF", StringComparison.OrdinalIgnoreCase))
            {
                return "STAFF";
            }
            return id.Contains("WEAPON-", StringComparison.OrdinalIgnoreCase) ? "SWORD" : "UNARMED";
        }

        public void PlayReady(string weaponId)
        {
            // Melee families draw with frames 30..32 and unarmed or bow with 10..12. Each ends on
            // its family's idle frame.
            Play(weaponId, new[] { 30, 31, 32 }, new[] { 10, 11, 12 }, false, "DRAWING");
        }

        public void PlaySheath(string weaponId)
        {
            Play(weaponId, new[] { 32, 31, 30 }, new[] { 12, 11, 10 }, false, "SHEATHING");
        }

        public void PlayBowRelease()
        {
            // Indexes into the ARROWS family (9 frames). The release ends hidden and raises no
            // completion flag.
            sequence = new[] { 4, 3, 0 };
            CurrentFamily = "ARROWS";
            CurrentState = "BOW_RELEASE";
            elapsed = 0f;
            looping = false;
            Visible = true;
            CurrentFrame = sequence[0];
            SequenceIndex = 0;
            readyCompletionPending = false;
            sheathCompletionPending = false;
        }

        public void PlayAttack(string weaponId, ArenaAttackIntent intent)
        {
            PlayAttack(weaponId, ArenaAttackFamilyRegistryV02.FromLegacy(intent));
        }

        public void PlayAttack(string weaponId, ArenaAttackFamilyV02 family)
        {
            CurrentAttackFamily = family;
            var authority = ArenaAttackFamilyRegistryV02.Require(family);
            var source = Enumerable.Range(
                authority.SourceFirstFrame,
                authority.SourceFrameCount).ToArray();
            // Unarmed art has two five-frame swings, 0..4 for thrust, stab and claw and 5..9 for
            // the other families. Melee art uses the frame range the attack registry gives for the
            // family.
            int unarmedFirst = family == ArenaAttackFamilyV02.Thrust ||
                               family == ArenaAttackFamilyV02.Stab ||
                               family == ArenaAttackFamilyV02.Claw
                    ? 0
                    : 5;
            var unarmed = Enumerable.Range(unarmedFirst, 5).ToArray();
            Play(weaponId, source, unarmed, false, "ATTACK_" + family.ToString().ToUpperInvariant());
        }

        public void RestoreState(string weaponId, ArenaWeaponState state)
        {
            CurrentFamily = ResolveFamily(weaponId);
            // Snaps to READY at the idle frame or to HIDDEN with no animation, and drops any
            // pending completion, so a completion raised earlier is lost.
            bool ready = state == ArenaWeaponState.Ready;
            CurrentState = ready ? "READY" : "HIDDEN";
            Visible = ready;
            CurrentFrame = ready ? IdleFrame(CurrentFamily) : -1;
            sequence = Array.Empty<int>();
            elapsed = 0f;
            SequenceIndex = -1;
            readyCompletionPending = false;
            sheathCompletionPending = false;
        }

        public void Hide(string weaponId = "") => RestoreState(weaponId, ArenaWeaponState.Sheathed);

        public bool ConsumeReadyCompletion()
        {
            // Read-and-clear, so each finished draw is reported to exactly one caller once.
            bool consumed = readyCompletionPending;
            readyCompletionPending = false;
            return consumed;
        }

        public bool ConsumeSheathCompletion()
        {
            bool consumed = sheathCompletionPending;
            sheathCompletionPending = false;
            return consumed;
        }

        public static Rect WorldViewportRect(int screenWidth, int screenHeight)
        {
            ArenaClassicViewportGeometryV01 geometry = new(screenWidth, screenHeight);
            // Logical 320x147 world area mapped to screen pixels by the classic viewport geometry.
            ArenaViewportRectangleV01 rect = geometry.LogicalRect(0f, 0f, 320f, 147f);
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public static Rect ModernMinimalDestinationRect(
            int screenWidth,
            int screenHeight,
            float requestedUiScale,
            string family = "")
        {
            if (screenWidth <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(screenWidth));
            }
            if (screenHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(screenHeight));
            }

            var clientRect = new ArenaClassicViewportGeometryV01(screenWidth, screenHeight).ClientRect;
            // The extra 50% makes the modern weapon layer visibly larger.
            const float windowScale = ModernMinimalScaleMultiplier;
            // Example: with an 800x600 client rect the weapon layer is 1200x900.
            float width = clientRect.Width * windowScale;
            float height = clientRect.Height * windowScale;
            int visibleBottom = family == "UNARMED" || family == "BOW"
                ? UnarmedVisibleBottomLogicalRow : LogicalWorldHeight;
            // Continuing the example, a sword keeps 900*147/200 = 661.5 pixels above the screen
            // bottom, so y = screenHeight - 661.5 and x = (800-1200)/2 = -200.
            float unarmedVisibleBottomPixels = height * (visibleBottom / 200f);

            // The last visible source row sits on the bottom edge of the screen,
            // horizontally centred.
            return new Rect(
                (screenWidth - width) * 0.5f,
                screenHeight - unarmedVisibleBottomPixels,
                width,
                height);
        }

        public static Rect ClassicDestinationRect(int screenWidth, int screenHeight, string family = "")
        {
            var clientRect = new ArenaClassicViewportGeometryV01(screenWidth, screenHeight).ClientRect;
            int visibleBottom = family == "UNARMED" || family == "BOW"
                ? UnarmedVisibleBottomLogicalRow : LogicalWorldHeight;
            // Unarmed and bow art is pushed down by one source row, for example 3 pixels on a
            // 600-pixel client height. Other families get 0. The rect is relative to the viewport
            // group that DrawInHud opens.
            float cameraBleed = clientRect.Height * (
                (LogicalWorldHeight - visibleBottom) / 200f);
            return new Rect(0f, cameraBleed, clientRect.Width, clientRect.Height);
        }

        public void ConfigurePresentation(
            ArenaHudProfileV01 hudProfile,
            float requestedUiScale,
            bool suppressPresentation = false)
        {
            presentationProfile = hudProfile;
            // The stored scale is clamped to 0.75..2.5.
            presentationUiScale = Mathf.Clamp(requestedUiScale, 0.75f, 2.5f);
            presentationSuppressed = suppressPresentation;
            // After this, OnGUI stops drawing and the HUD owns the DrawInHud call.
            composedByHud = true;
        }

        public void ConfigureAppearance(bool female, int raceId)
        {
            appearanceFemale = female;
            appearanceRaceId = raceId;
        }

        public Texture2D[] RequireCurrentFramesForPresentation()
        {
            return Visible && CurrentFrame >= 0 ? RequireFamilyFrames(CurrentFamily)
                : Array.Empty<Texture2D>();
        }

        private void Play(string weaponId, int[] melee, int[] unarmed, bool loop, string state)
        {
            CurrentFamily = ResolveFamily(weaponId);
            sequence = CurrentFamily is "UNARMED" or "BOW" ? unarmed : melee;
            CurrentState = state;
            elapsed = 0f;
            looping = loop;
            Visible = true;
            // The first frame shows at once. Update then moves one entry per 1/16 second.
            CurrentFrame = sequence[0];
            SequenceIndex = 0;
            readyCompletionPending = false;
            sheathCompletionPending = false;
        }

        private void Update()
        {
            if (!Visible || sequence.Length == 0)
            {
                return;
            }

            elapsed += Time.deltaTime;
            // Steps come from total elapsed time, not from a per-frame count, so a long frame can
            // skip entries or jump straight to completion. A three-entry sequence finishes once
            // elapsed reaches 3/16 = 0.1875 s.
            int step = Mathf.FloorToInt(elapsed * SourceFramesPerSecond);
            if (looping)
            {
                step %= sequence.Length;
            }
            else if (step >= sequence.Length)
            {
                // Clearing the sequence stops Update from advancing until another Play call.
                sequence = Array.Empty<int>();
                SequenceIndex = -1;
                if (CurrentState == "SHEATHING")
                {
                    CurrentState = "HIDDEN";
                    Visible = false;
                    CurrentFrame = -1;
                    sheathCompletionPending = true;
                }
                else if (CurrentState == "DRAWING")
                {
                    CurrentFrame = IdleFrame(CurrentFamily);
                    CurrentState = "READY";
                    readyCompletionPending = true;
                }
                else if (CurrentState == "BOW_RELEASE")
                {
                    CurrentState = "HIDDEN";
                    Visible = false;
                    CurrentFrame = -1;
                }
                else
                {
                    // Attacks and any other state settle back to READY on the family's idle frame.
                    CurrentState = "READY";
                    CurrentFrame = IdleFrame(CurrentFamily);
                }
                return;
            }

            SequenceIndex = step;
            CurrentFrame = sequence[step];
        }

        private void OnGUI()
        {
            if (composedByHud)
            {
                return;
            }

            // GUI.depth is restored in finally so a throw while drawing doesn't leave later IMGUI
            // code at this depth.
            int previousDepth = GUI.depth;
            try
            {
                GUI.depth = PresentationGuiDepth;
                DrawInHud();
            }
            finally
            {
                GUI.depth = previousDepth;
            }
        }

        public void DrawInHud()
        {
            if (presentationSuppressed || !Visible || CurrentFrame < 0)
            {
                return;
            }

            // The family frames are passed through the racial and sex appearance lookup. An index
            // past its result or a null entry draws nothing instead of throwing.
            var frames = ArenaHydratedPlayerPresentationAssetsV01.RacialViewmodelFrames(
                CurrentFamily, appearanceFemale, appearanceRaceId,
                RequireCurrentFramesForPresentation());
            if (CurrentFrame >= frames.Length || frames[CurrentFrame] == null)
            {
                return;
            }

            if (presentationProfile == ArenaHudProfileV01.ModernMinimal)
            {
                GUI.DrawTexture(
                    ModernMinimalDestinationRect(
                        Screen.width, Screen.height, presentationUiScale, CurrentFamily),
                    frames[CurrentFrame],
                    ScaleMode.StretchToFill,
                    alphaBlend: true);
                return;
            }

            // In the classic profile, drawing happens inside a group at the world viewport, so the
            // art is clipped to the 320x147 area.
            Rect viewport = WorldViewportRect(Screen.width, Screen.height);
            GUI.BeginGroup(viewport);
            try
            {
                GUI.DrawTexture(
                    ClassicDestinationRect(Screen.width, Screen.height, CurrentFamily),
                    frames[CurrentFrame],
                    ScaleMode.StretchToFill,
                    alphaBlend: true);
            }
            finally
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// The last frame of the ready sequence: 12 for unarmed and bow art (13 frames), 32 for
        /// melee (33 frames).
        /// </summary>
        private static int IdleFrame(string family) => family is "UNARMED" or "BOW" ? 12 : 32;

        public Texture2D ClassicCursorFrame(int frame)
        {
            // The unsigned cast rejects negative frames and frames of 9 or more in one comparison,
            // since -1 becomes 4294967295.
            if ((uint)frame >= 9u)
            {
                return null;
            }
            return RequireFamilyFrames("ARROWS")[frame];
        }

        private Texture2D[] RequireFamilyFrames(string requestedFamily)
        {
            // Bow art is drawn from the unarmed family.
            string family = requestedFamily == "BOW" ? "UNARMED" : requestedFamily;
            var frames = family switch
            {
                "UNARMED" => UnarmedFrames,
                "STAFF" => StaffFrames,
                "SWORD" => SwordFrames,
                "AXE" => AxeFrames,
                "MACE" => MaceFrames,
                "HAMMER" => HammerFrames,
                "ARROWS" => ArrowFrames,
                _ => throw new InvalidOperationException(
                    "VIEWMODEL_PRESENTATION_FAMILY_UNOWNED:" + requestedFamily)
            };
            // Every family must hold exactly 13 (unarmed), 9 (arrows) or 33 (melee) textures of
            // 320x200.
            int expected = family == "UNARMED" ? 13 : family == "ARROWS" ? 9 : 33;
            if (frames.Length != 0)
            {
                ValidateFamilyFrames(family, frames, expected);
                return frames;
            }

            // An empty family is materialised from the provider and stored in its field, so the
            // provider runs at most once per family that validates. An empty or wrong result
            // throws and the field stays empty.
            var provider = lazyHydratedFamilyProvider
                ?? throw new InvalidOperationException("VIEWMODEL_LAZY_HYDRATED_FAMILY_PROVIDER_REQUIRED:" + family);
            var materialized = provider(family) ?? throw new InvalidOperationException(
                "VIEWMODEL_LAZY_HYDRATED_FAMILY_RESULT_NULL:" + family);
            ValidateFamilyFrames(family, materialized, expected);
            switch (family)
            {
                case "UNARMED": UnarmedFrames = materialized; break;
                case "STAFF": StaffFrames = materialized; break;
                case "SWORD": SwordFrames = materialized; break;
                case "AXE": AxeFrames = materialized; break;
                case "MACE": MaceFrames = materialized; break;
                case "HAMMER": HammerFrames = materialized; break;
                case "ARROWS": ArrowFrames = materialized; break;
            }
            LazyFamilyMaterializationCount++;
            return materialized;
        }

        private static void ValidateFamilyFrames(string family, Texture2D[] frames, int expected)
        {
            // One wrong count, null entry or size other than 320x200 rejects the whole family.
            if (frames.Length != expected || frames.Any(frame =>
                    frame == null || frame.width != 320 || frame.height != 200))
            {
                throw new InvalidOperationException("VIEWMODEL_PRESENTATION_FAMILY_INVALID:" + family);
            }
        }
    }
}
