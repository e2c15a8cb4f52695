/*
 * Attaches interaction state to a placed population object (item, container, NPC or trigger) and
 * resolves a player interaction. When an ArenaStartingDungeonPlayableController exists in a
 * parent, the controller handles the interaction; otherwise a local fallback only records a status
 * string and hides picked-up items. Awake records the starting Consumed flag so ResetInteraction
 * can restore it, so values set before Awake fix both. For closed source chests,
 * BindSourceChestPresentation captures the closed material, scale and floor height.
 * ProjectContainer then swaps the open-chest visual in or out as container state changes, keeping
 * the chest's base at the same height.
 */
#nullable disable
#pragma warning disable 0169,0649
using System;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

public sealed class ArenaPopulationInteractionRuntime : MonoBehaviour
{
    public string StableInstanceId = ""; public string SourceRecordId = ""; public ArenaPopulationInteractionKind Kind; public ArenaServiceFamilyV01 ServiceFamily; public string RuntimeAction = ""; public string SemanticRole = ""; public int OriginalEntityIndex = -1;
    public int SourceLevelIndex = -1, SourceCellX = -1, SourceCellY = -1, SourceItemId = -1; public string ServiceProfileId = "";
    public string LootAuthorityStatus = "", LootTableReference = "";
    public bool HideWhenLooted, IsEmpty = true; public string ItemId = ""; public int DoorKeyId = -1; public string LastInteraction = "";
    public bool InventoryBackendPresent; public bool Consumed;
    /// <summary>
    /// Consumed as it was when Awake ran, which is the value ResetInteraction restores.
    /// </summary>
    bool initialConsumed;
    ArenaStartingDungeonPlayableController playableController;
    Func<ArenaPopulationVisualBindingV01> openChestVisual;
    Material closedChestMaterial;
    Vector3 closedChestScale;
    float chestBottomY;
    bool openChestPresentationApplied;
    /// <summary>
    /// True for a container whose source record id ends with CHESTC or CHESTC.IMG, in any letter
    /// case.
    /// </summary>
    public bool IsSourceClosedChest => Kind == ArenaPopulationInteractionKind.Container && (SourceRecordId.EndsWith("CHESTC.IMG", StringComparison.OrdinalIgnoreCase) || SourceRecordId.EndsWith("CHESTC", StringComparison.OrdinalIgnoreCase));
    public string OpenChestSourceRecordId
    {
        get
        {
            if (!IsSourceClosedChest)
            {
                return "";
            }
            // The marker is always found here because IsSourceClosedChest passed, so it is never
            // -1. Only the last CHESTC is swapped for CHESTO and the rest is kept, so
            // "X/CHESTC.IMG" becomes "X/CHESTO.IMG".
            var marker = SourceRecordId.LastIndexOf("CHESTC", StringComparison.OrdinalIgnoreCase);
            return SourceRecordId[..marker] + "CHESTO" + SourceRecordId[(marker + "CHESTC".Length)..];
        }
    }
    public void BindSourceChestPresentation(Func<ArenaPopulationVisualBindingV01> resolveOpenVisual)
    {
        if (!IsSourceClosedChest)
        {
            return;
        }
        openChestVisual = resolveOpenVisual;
        var renderer = GetComponent<MeshRenderer>();
        closedChestMaterial = renderer.sharedMaterial;
        closedChestScale = transform.localScale;
        // Treats the quad as centred on its position, so the bottom is the centre minus half the
        // height; e.g. y 0.5 with scale y 1 gives a floor of 0.
        chestBottomY = transform.localPosition.y - (closedChestScale.y * 0.5f);
    }
    /// <summary>
    /// Containers and both NPC kinds are always available; every other kind is available only until
    /// it is consumed.
    /// </summary>
    public bool InteractionAvailable => Kind is ArenaPopulationInteractionKind.Container or ArenaPopulationInteractionKind.ServiceNpc or ArenaPopulationInteractionKind.CitizenNpc || !Consumed;
    void Awake() { initialConsumed = Consumed; playableController = GetComponentInParent<ArenaStartingDungeonPlayableController>(); }
    public bool Interact()
    {
        // When a controller is bound it decides the whole outcome, and none of the fallback
        // branches below run.
        if (playableController != null)
        {
            return playableController.HandleInteraction(this);
        }
        if (Kind == ArenaPopulationInteractionKind.TriggerHook) { LastInteraction = "DISABLED_AUTHORITY_PENDING"; return false; }
        if (Kind == ArenaPopulationInteractionKind.ServiceNpc)
        {
            LastInteraction = "SERVICE_CONTROLLER_NOT_BOUND";
            return false;
        }
        if (Kind == ArenaPopulationInteractionKind.CitizenNpc) { LastInteraction = "CITIZEN_DIALOGUE_CONTROLLER_NOT_BOUND"; return false; }
        if (!InteractionAvailable) { LastInteraction = "ALREADY_CONSUMED"; return false; }
        // A container changes no state here; it reports success only when its contents are not
        // marked empty.
        if (Kind == ArenaPopulationInteractionKind.Container) { LastInteraction = IsEmpty ? "SOURCE_LOOT_CONTROLLER_NOT_BOUND" : "CONTENTS_PRESENT"; return !IsEmpty; }
        LastInteraction = "PICKED_UP:" + ItemId; Consumed = true; gameObject.SetActive(false); return true;
    }
    /// <summary>
    /// Containers and NPCs are never marked consumed, so they stay interactable. Only FixedItem and
    /// QuestItemAnchor objects are hidden.
    /// </summary>
    public void ConsumeFromAuthority(string result) { Consumed = !(Kind is ArenaPopulationInteractionKind.Container or ArenaPopulationInteractionKind.ServiceNpc or ArenaPopulationInteractionKind.CitizenNpc); LastInteraction = result; if (Kind is ArenaPopulationInteractionKind.FixedItem or ArenaPopulationInteractionKind.QuestItemAnchor) gameObject.SetActive(false); }
    public void ResetInteraction()
    {
        Consumed = initialConsumed; LastInteraction = "";
        if (Kind is ArenaPopulationInteractionKind.FixedItem or ArenaPopulationInteractionKind.QuestItemAnchor) gameObject.SetActive(true);
    }
    public void ProjectContainer(ArenaContainerInstanceV01 container)
    {
        // A container counts as empty only after loot is generated and no contents remain; before
        // generation it is treated as non-empty.
        IsEmpty = container.LootGenerated && container.Contents.Count == 0;
        LastInteraction = container.Looted ? "The container is empty." : "";
        if (openChestVisual != null)
        {
            var open = container.Opened || container.LootGenerated;
            // The visual is swapped only when the open state changes, so openChestVisual is not
            // resolved again on repeated projections.
            if (open != openChestPresentationApplied)
            {
                var renderer = GetComponent<MeshRenderer>();
                if (open)
                {
                    var visual = openChestVisual();
                    var texture = visual.Direction1.FirstOrDefault() ?? throw new InvalidOperationException("CHESTO source visual has no frame.");
                    // World height is the texture's pixel height / 128 × WorldScale; e.g. 64 px at
                    // scale 1 gives 0.5.
                    var height = (texture.height / 128f) * visual.WorldScale;
                    renderer.sharedMaterial = visual.BaseMaterial;
                    transform.localScale = new Vector3(ArenaPopulationVisualGeometryV01.Width(texture, visual), height, closedChestScale.z);
                    var position = transform.localPosition;
                    // Re-centres on the new height so the base stays on chestBottomY.
                    position.y = chestBottomY + (height * 0.5f);
                    transform.localPosition = position;
                }
                else
                {
                    renderer.sharedMaterial = closedChestMaterial;
                    transform.localScale = closedChestScale;
                    var position = transform.localPosition;
                    position.y = chestBottomY + (closedChestScale.y * 0.5f);
                    transform.localPosition = position;
                }
                openChestPresentationApplied = open;
            }
        }
        if (Kind == ArenaPopulationInteractionKind.Container && HideWhenLooted)
        {
            // Hidden only when the container is both looted and empty. MeshColliders stay disabled
            // even while the container is visible.
            var visible = !container.Looted || !IsEmpty;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
            foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = visible && collider is not MeshCollider;
        }
    }
}
