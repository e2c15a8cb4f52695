/*
 * Runtime behaviours and serializable bindings for inspecting a compiled starting dungeon's placed
 * population. ArenaPopulationReviewRuntime reads function keys to freeze, reset and label actors.
 * On E it raycasts from the main camera into the ArenaPopulationInteractionRuntime on or above the
 * collider it hits. Each interaction hands off to an ArenaStartingDungeonPlayableController in its
 * parents when one exists, and otherwise resolves the interaction locally by kind. The visual
 * geometry helpers and binding classes describe sprite presentation. The texture cache turns
 * validated RGBA products from the active source session into point-filtered textures, keyed by
 * normalized asset key and wrap mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Interaction state for one placed entity: what kind it is, where it came from in the source
    /// level, and whether it has been used up.
    /// </summary>
    public sealed class ArenaPopulationInteractionRuntime : MonoBehaviour
    {
        public ArenaPopulationInteractionKind Kind;
        public string StableInstanceId = string.Empty;
        public string SourceRecordId = string.Empty;
        public string RuntimeAction = string.Empty;
        public string SemanticRole = string.Empty;
        public int OriginalEntityIndex = -1;
        public int SourceLevelIndex = -1;
        public int SourceCellX = -1, SourceCellY = -1, SourceItemId = -1;
        public ArenaServiceFamilyV01 ServiceFamily;
        public string ServiceProfileId = string.Empty;
        public string LootAuthorityStatus = string.Empty;
        public string LootTableReference = string.Empty;
        /// <summary>
        /// Starts true and is only recalculated by ProjectContainer.
        /// </summary>
        public bool IsEmpty = true;
        public bool HideWhenLooted;
        public bool InventoryBackendPresent;
        public string ItemId = string.Empty;
        public int DoorKeyId = -1;
        public bool Consumed;
        public string LastInteraction = string.Empty;
        /// <summary>
        /// Captured in Awake so ResetInteraction returns to the authored value rather than to
        /// false.
        /// </summary>
        private bool initialConsumed;
        private ArenaStartingDungeonPlayableController playableController;
        /// <summary>
        /// The pattern test binds tighter than ||, so containers and both NPC kinds are always
        /// available, while every other kind is available only until consumed.
        /// </summary>
        public bool InteractionAvailable => Kind is ArenaPopulationInteractionKind.Container or ArenaPopulationInteractionKind.ServiceNpc or ArenaPopulationInteractionKind.CitizenNpc || !Consumed;
        /// <summary>
        /// Found once here; when present, Interact passes every call to it and the local rules
        /// below are never used.
        /// </summary>
        private void Awake() { initialConsumed = Consumed; playableController = GetComponentInParent<ArenaStartingDungeonPlayableController>(); }
        public bool Interact()
        {
            // Delegation comes before any kind check, so with a controller bound none of the
            // fallback messages or state changes below happen.
            if (playableController != null) return playableController.HandleInteraction(this);
            if (Kind == ArenaPopulationInteractionKind.TriggerHook) { LastInteraction = "DISABLED_AUTHORITY_PENDING"; return false; }
            if (Kind == ArenaPopulationInteractionKind.ServiceNpc) { LastInteraction = "SERVICE_CONTROLLER_NOT_BOUND"; return false; }
            if (Kind == ArenaPopulationInteractionKind.CitizenNpc) { LastInteraction = "CITIZEN_DIALOGUE_CONTROLLER_NOT_BOUND"; return false; }
            // Containers and NPC kinds are handled above or are always available, so this only
            // rejects a second use of a pickup-style kind.
            if (!InteractionAvailable) { LastInteraction = "ALREADY_CONSUMED"; return false; }
            // A container succeeds only when it is not flagged empty, and it is never consumed or
            // hidden on this path.
            if (Kind == ArenaPopulationInteractionKind.Container) { LastInteraction = IsEmpty ? "SOURCE_LOOT_CONTROLLER_NOT_BOUND" : "CONTENTS_PRESENT"; return !IsEmpty; }
            // Every remaining kind acts as a pickup. For example, ItemId "x" records
            // "PICKED_UP:x", sets Consumed and deactivates the object.
            LastInteraction = "PICKED_UP:" + ItemId;
            Consumed = true;
            gameObject.SetActive(false);
            return true;
        }
        public void ConsumeFromAuthority(string result)
        {
            // Containers and NPCs stay reusable after an authority result, and all other kinds
            // become consumed.
            Consumed = Kind is not ArenaPopulationInteractionKind.Container and not ArenaPopulationInteractionKind.ServiceNpc and not ArenaPopulationInteractionKind.CitizenNpc;
            LastInteraction = result;
            // Only these two kinds are hidden, so other consumed kinds remain visible.
            if (Kind is ArenaPopulationInteractionKind.FixedItem or ArenaPopulationInteractionKind.QuestItemAnchor) gameObject.SetActive(false);
        }
        public void ResetInteraction()
        {
            Consumed = initialConsumed;
            LastInteraction = string.Empty;
            // Mirrors ConsumeFromAuthority by reactivating only FixedItem and QuestItemAnchor
            // objects.
            if (Kind is ArenaPopulationInteractionKind.FixedItem or ArenaPopulationInteractionKind.QuestItemAnchor) gameObject.SetActive(true);
        }
        public void ProjectContainer(ArenaContainerInstanceV01 container)
        {
            // Empty only once loot has been generated and nothing remains. A container whose loot
            // was never generated counts as not empty.
            IsEmpty = container.LootGenerated && container.Contents.Count == 0;
            LastInteraction = container.Looted ? "The container is empty." : string.Empty;
            if (Kind == ArenaPopulationInteractionKind.Container && HideWhenLooted)
            {
                // Hidden only when both looted and empty. Renderers and colliders, inactive
                // children included, switch together, so a hidden container cannot be hit by the
                // interaction raycast either.
                var visible = !container.Looted || !IsEmpty;
                foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
                foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = visible;
            }
        }
    }

    /// <summary>
    /// Inspection controller on the dungeon root. F7 toggles freeze, F8 resets everything, F9
    /// toggles stable-id labels, F10 toggles the overlay flag, and E interacts when no playable
    /// controller sits on this object.
    /// </summary>
    public sealed class ArenaPopulationReviewRuntime : MonoBehaviour
    {
        /// <summary>
        /// Defaults to frozen, which matches the initial Status text.
        /// </summary>
        public bool SimulationFrozen = true;
        public bool StableLabelsVisible;
        public bool EncounterOverlayVisible;
        public string Status = "SAFE INSPECTION — ACTOR SIMULATION FROZEN";
        private ArenaPopulationCompilerRuntimeV01 compiler;
        private ArenaStartingDungeonPlayableController playableController;
        private void Awake() { compiler = GetComponent<ArenaPopulationCompilerRuntimeV01>(); playableController = GetComponent<ArenaStartingDungeonPlayableController>(); }
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F7)) SetFrozen(!SimulationFrozen);
            if (Input.GetKeyDown(KeyCode.F8)) ResetAll();
            if (Input.GetKeyDown(KeyCode.F9)) StableLabelsVisible = !StableLabelsVisible;
            if (Input.GetKeyDown(KeyCode.F10)) EncounterOverlayVisible = !EncounterOverlayVisible;
            if (playableController == null && Input.GetKeyDown(KeyCode.E)) TryInteract();
        }
        public void SetFrozen(bool frozen)
        {
            SimulationFrozen = frozen;
            // Includes inactive children, so actors that are currently hidden also get the new
            // frozen state.
            foreach (var visual in GetComponentsInChildren<ArenaPopulationActorRuntime>(true)) visual.SetFrozen(frozen);
            playableController?.SetSimulationFrozen(frozen);
            Status = frozen ? "SAFE INSPECTION — ACTOR SIMULATION FROZEN" : "VANILLA ACTOR SIMULATION ACTIVE";
        }
        public void ResetAll()
        {
            // The playable controller's frozen state wins when one exists, so a full reset keeps
            // the current freeze setting instead of forcing one.
            var frozen = playableController?.SimulationFrozen ?? SimulationFrozen;
            SimulationFrozen = frozen;
            foreach (var visual in GetComponentsInChildren<ArenaPopulationActorRuntime>(true)) visual.ResetActor(frozen);
            foreach (var interaction in GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)) interaction.ResetInteraction();
            // Actors and interactions are reset before the playable runtime.
            playableController?.ResetPlayableRuntime();
            Status = SimulationFrozen ? "POPULATION RESET — SIMULATION FROZEN" : "POPULATION RESET — SIMULATION ACTIVE";
        }
        public bool TryInteract()
        {
            var camera = Camera.main; if (camera == null) return false;
            // Casts a 1.5-unit ray along the camera's forward axis against all layers, with
            // trigger colliders counting as hits. Only the first hit is used, so any collider in
            // front of an interactable blocks it.
            if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out var hit, 1.5f, ~0, QueryTriggerInteraction.Collide)) return false;
            // The parent search lets a hit on a child collider resolve to the interaction
            // component higher up.
            var interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>(); if (interaction == null) return false;
            var result = interaction.Interact(); Status = interaction.LastInteraction; return result;
        }
        private void OnGUI()
        {
            GUI.Label(new Rect(12, 12, 800, 24), "COMPILER-GENERATED STARTING DUNGEON — POPULATION / ENTITY / ITEM REVIEW V01");
            GUI.Label(new Rect(12, 34, 800, 24), "RANDOM LOOT DISABLED — AUTHORITY PENDING • NO MANUAL ENTITY PLACEMENT");
            GUI.Label(new Rect(12, 56, 1000, 24), Status + " • F7 FREEZE/RESUME • F8 FULL RUNTIME RESET • R POSITION ONLY • F9 LABELS • F10 SPAWN OVERLAY");
            if (!StableLabelsVisible) return;
            var camera = Camera.main; if (camera == null) return;
            foreach (var actor in GetComponentsInChildren<ArenaPopulationActorRuntime>(true).Where(value => value.gameObject.activeInHierarchy))
            {
                // The label sits 0.45 units above the actor's pivot. A point with z <= 0 is behind
                // the camera and is skipped. GUI y runs top-down, hence Screen.height - point.y.
                // The 180-wide rect is shifted by 90 to centre it.
                var point = camera.WorldToScreenPoint(actor.transform.position + (Vector3.up * 0.45f));
                if (point.z <= 0) continue;
                GUI.Label(new Rect(point.x - 90, Screen.height - point.y, 180, 20), actor.StableInstanceId);
            }
        }
    }

    /// <summary>
    /// Converts source sprite pixels to world units at 128 pixels per unit times WorldScale, and
    /// squashes animated heights by 200/256 = 0.78125. A 64x128 texture at WorldScale 1 is 0.5 wide
    /// and 0.78125 tall.
    /// </summary>
    public static class ArenaPopulationVisualGeometryV01
    {
        public const float SourceAnimatedVerticalScale = 200f / 256f;
        public static float Width(Texture2D texture, ArenaPopulationVisualBindingV01 visual) => texture.width / 128f * visual.WorldScale;
        public static float AnimatedHeight(Texture2D texture, ArenaPopulationVisualBindingV01 visual) => texture.height / 128f * visual.WorldScale * SourceAnimatedVerticalScale;
        public static float AnimatedVerticalOffset(float value) => value * SourceAnimatedVerticalScale;
    }

    [Serializable] public sealed class ArenaPopulationVisualBindingV01
    {
        public Material BaseMaterial;
        public string StableVisualId = string.Empty, SourcePrefix = string.Empty, SourceAssetId = string.Empty;
        public string PresentationKind = "DIRECTIONAL_ACTOR", FramePlayback = "SOURCE_STATE_BOUND";
        public Texture2D[] Direction1 = Array.Empty<Texture2D>(), Direction2 = Array.Empty<Texture2D>(), Direction3 = Array.Empty<Texture2D>(), Direction4 = Array.Empty<Texture2D>(), Direction5 = Array.Empty<Texture2D>(), Direction6 = Array.Empty<Texture2D>();
        /// <summary>
        /// Any direction outside 1..6, such as 0 or 7, falls back to Direction1.
        /// </summary>
        public Texture2D[] Direction(int fileDirection) => fileDirection switch { 1 => Direction1, 2 => Direction2, 3 => Direction3, 4 => Direction4, 5 => Direction5, 6 => Direction6, _ => Direction1 };
        public float WorldScale = 1f;
        public string Pivot = "BOTTOM_CENTER", Transparency = "INDEX_0_BINARY_CUTOUT", Lighting = "DISTANCE_LIT_CUTOUT";
    }

    [Serializable]
    public sealed class ArenaHumanoidPresentationComponentBindingV01
    {
        public ArenaPopulationVisualBindingV01 Visual;
        public int SourceXOffset;
        public int SourceYOffset;
    }

    [Serializable]
    public sealed class ArenaHumanoidPresentationRuntimeBindingV01
    {
        public string ResolverId = string.Empty;
        public string SourceAttackAction = string.Empty;
        public string AuthorityStatus = string.Empty;
        public ArenaHumanoidPresentationComponentBindingV01[] WalkDirections = Array.Empty<ArenaHumanoidPresentationComponentBindingV01>();
        public ArenaHumanoidPresentationComponentBindingV01 AttackBody;
        public ArenaHumanoidPresentationComponentBindingV01 AttackWeaponOverlay;
        public ArenaHumanoidPresentationComponentBindingV01 ShieldOverlay;
        public ArenaPopulationVisualBindingV01 DeathBody;
        public ArenaHumanoidPresentationComponentBindingV01 Anchor
        {
            get
            {
                // Anything other than exactly five walk directions throws, and the first walk
                // entry serves as the anchor.
                if (WalkDirections.Length != 5) throw new InvalidOperationException("Humanoid presentation requires five walking directions.");
                return WalkDirections[0];
            }
        }
    }

    /// <summary>
    /// Process-wide cache of source presentation textures, owned by whichever runtime content
    /// service is active.
    /// </summary>
    internal static class ArenaSourcePresentationTextureCacheV01
    {
        /// <summary>
        /// The key pairs the asset key with the wrap mode, so the same asset loaded with two wrap
        /// modes becomes two textures.
        /// </summary>
        private static readonly Dictionary<(string Key, TextureWrapMode Wrap), Texture2D> Textures = new();
        private static object? sourceOwner;

        public static Texture2D[] Load(IReadOnlyList<string> assetKeys, TextureWrapMode wrap)
        {
            if (assetKeys == null) throw new ArgumentNullException(nameof(assetKeys));
            if (!ArenaDirectSourceRuntimeV01.Active) throw new InvalidOperationException("SOURCE_PRESENTATION_SESSION_REQUIRED");
            var owner = ArenaDirectSourceRuntimeV01.RuntimeContentService;
            // When the content service object changes, every cached texture is destroyed and the
            // cache is rebuilt for the new owner.
            if (!ReferenceEquals(sourceOwner, owner))
            {
                foreach (var cached in Textures.Values) DestroyOwned(cached);
                Textures.Clear();
                sourceOwner = owner;
            }
            // Backslashes become slashes and case is folded, so "A\B" and "a/b" share one entry.
            var normalized = assetKeys.Select(key => key.Replace('\\', '/').ToLowerInvariant()).ToArray();
            // Unity-null entries (destroyed textures) count as missing too. Duplicates are
            // collapsed with order kept, so each key is requested once and products can be matched
            // to keys by index.
            var missingKeys = normalized.Where(key => !Textures.TryGetValue((key, wrap), out var cached) || cached == null).Distinct(StringComparer.Ordinal).ToArray();
            if (missingKeys.Length > 0)
            {
                var products = ArenaRuntimeVisualContentProviderV01.RequireActiveVisualProducts(missingKeys);
                // The provider must return exactly one product per requested key, and the index
                // check below also requires the same order.
                if (products.Count != missingKeys.Length) throw new InvalidDataException("SOURCE_PRESENTATION_BATCH_COUNT_MISMATCH");
                var loadedTextures = new List<(string Key, Texture2D Texture)>(products.Count);
                try
                {
                    for (var index = 0; index < products.Count; index++)
                    {
                        // Rejects a product unless its size is positive, its byte length equals
                        // width*height*4 (computed as long to avoid int overflow), its key matches
                        // case-insensitively and it comes from the current source session.
                        var product = products[index]; if (product.Width <= 0 || product.Height <= 0 || product.Rgba32.Length != (long)product.Width * product.Height * 4L || !string.Equals(product.AssetKey, missingKeys[index], StringComparison.OrdinalIgnoreCase) || !string.Equals(product.SourceSessionIdentity, ArenaDirectSourceRuntimeV01.SourceSessionIdentity, StringComparison.Ordinal)) throw new InvalidDataException("SOURCE_PRESENTATION_PRODUCT_INVALID");
                        var rowBytes = checked(product.Width * 4);
                        var flipped = new byte[product.Rgba32.Length];
                        // Copies rows in reverse to flip the image vertically, because Unity raw
                        // texture data starts at the bottom row. With height 4, source row 0 lands
                        // in row 3.
                        for (var row = 0; row < product.Height; row++) Buffer.BlockCopy(product.Rgba32, row * rowBytes, flipped, (product.Height - 1 - row) * rowBytes, rowBytes);
                        var texture = new Texture2D(product.Width, product.Height, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(product.AssetKey), filterMode = FilterMode.Point, wrapMode = wrap, anisoLevel = 0, hideFlags = HideFlags.DontSave };
                        // Tracked before its data is loaded so the catch can destroy it if loading
                        // throws.
                        loadedTextures.Add((missingKeys[index], texture));
                        // No mipmaps, and the CPU-side copy is released, which leaves the texture
                        // unreadable from script.
                        texture.LoadRawTextureData(flipped); texture.Apply(false, true);
                    }
                }
                catch { foreach (var (_, texture) in loadedTextures) DestroyOwned(texture); throw; }
                // Textures only enter the cache after the whole batch succeeds. On any failure the
                // catch destroys this batch's textures and rethrows, leaving the cache as it was.
                foreach (var (key, texture) in loadedTextures) Textures[(key, wrap)] = texture;
            }
            // Returns one texture per requested key in the caller's order, repeats included.
            return normalized.Select(key => Textures[(key, wrap)]).ToArray();
        }

        private static void DestroyOwned(Texture2D? texture)
        {
            if (texture == null) return;
            // Destroy is deferred and works in play mode. Outside play mode DestroyImmediate is
            // used instead.
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture); else UnityEngine.Object.DestroyImmediate(texture);
        }
    }

    [Serializable]
    public sealed class ArenaSpellVfxFamilyBindingV01
    {
        public string FamilyCode = string.Empty;
        public Texture2D[] ProjectileFrames = Array.Empty<Texture2D>();
        public Texture2D[] ExplosionFrames = Array.Empty<Texture2D>();
    }

    [Serializable]
    public sealed class ArenaSpellOverlayBindingV01
    {
        public ArenaSpellElementV01 Element;
        public Texture2D[] Frames = Array.Empty<Texture2D>();
    }

    /// <summary>
    /// Immutable record of a spell impact: the hit point, the collider struck and the index of its
    /// effect family.
    /// </summary>
    public sealed class ArenaSpellVfxImpactV01
    {
        public Vector3 Position { get; }
        public Collider Collider { get; }
        public int FamilyIndex { get; }
        public ArenaSpellVfxImpactV01(Vector3 position, Collider collider, int familyIndex)
        {
            Position = position;
            Collider = collider;
            FamilyIndex = familyIndex;
        }
    }
}
