/*
 * Developer review controls for the generated population. F7 toggles actor freezing, F8 runs a
 * full reset, F9 toggles actor id labels and F10 toggles the encounter overlay flag. E raycasts
 * for an interaction only when no ArenaStartingDungeonPlayableController sits on the same object.
 * Status carries the latest result and is drawn by OnGUI together with the optional labels.
 */
#nullable disable
#pragma warning disable 0169,0649
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

public sealed class ArenaPopulationReviewRuntime : MonoBehaviour
{
    public bool SimulationFrozen = true, StableLabelsVisible, EncounterOverlayVisible;
    public string Status = "SAFE INSPECTION — ACTOR SIMULATION FROZEN";
    ArenaPopulationCompilerRuntimeV01 compiler; ArenaStartingDungeonPlayableController playableController;
    void Awake() { compiler = GetComponent<ArenaPopulationCompilerRuntimeV01>(); playableController = GetComponent<ArenaStartingDungeonPlayableController>(); }
    void Update() { if (Input.GetKeyDown(KeyCode.F7)) SetFrozen(!SimulationFrozen); if (Input.GetKeyDown(KeyCode.F8)) ResetAll(); if (Input.GetKeyDown(KeyCode.F9)) StableLabelsVisible = !StableLabelsVisible; if (Input.GetKeyDown(KeyCode.F10)) EncounterOverlayVisible = !EncounterOverlayVisible; if (playableController == null && Input.GetKeyDown(KeyCode.E)) TryInteract(); }
    public void SetFrozen(bool frozen) { SimulationFrozen = frozen; foreach (var actor in GetComponentsInChildren<ArenaPopulationActorRuntime>(true)) actor.SetFrozen(frozen); playableController?.SetSimulationFrozen(frozen); Status = frozen ? "SAFE INSPECTION — ACTOR SIMULATION FROZEN" : "VANILLA ACTOR SIMULATION ACTIVE"; }
    public void ResetAll()
    {
        // Takes the controller's freeze state when one exists, so the reset matches it instead of
        // this component's own flag.
        var frozen = playableController?.SimulationFrozen ?? SimulationFrozen;
        SimulationFrozen = frozen;
        // Resets run in order: actors first, then interactions, then the playable runtime.
        foreach (var actor in GetComponentsInChildren<ArenaPopulationActorRuntime>(true)) actor.ResetActor(frozen);
        foreach (var interaction in GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)) interaction.ResetInteraction();
        playableController?.ResetPlayableRuntime();
        Status = SimulationFrozen ? "POPULATION RESET — SIMULATION FROZEN" : "POPULATION RESET — SIMULATION ACTIVE";
    }
    public bool TryInteract()
    {
        var camera = Camera.main; if (camera == null) return false;
        // Casts 1.5 units along the camera's forward on all layers, and trigger colliders count as
        // hits.
        if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out var hit, 1.5f, ~0, QueryTriggerInteraction.Collide)) return false;
        // Searches from the hit collider upward, so a child collider still resolves to its
        // interaction component.
        var interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>(); if (interaction == null) return false;
        var result = interaction.Interact(); Status = interaction.LastInteraction; return result;
    }
    /// <summary>
    /// Labels sit 0.45 units above each active actor and are drawn only when it is in front of the
    /// camera (z &gt; 0). Screen y is flipped because GUI y grows downward.
    /// </summary>
    void OnGUI() { GUI.Label(new Rect(12, 12, 800, 24), "COMPILER-GENERATED STARTING DUNGEON — POPULATION / ENTITY / ITEM REVIEW V01"); GUI.Label(new Rect(12, 34, 800, 24), "RANDOM LOOT DISABLED — AUTHORITY PENDING • NO MANUAL ENTITY PLACEMENT"); GUI.Label(new Rect(12, 56, 1000, 24), Status + " • F7 FREEZE/RESUME • F8 FULL RUNTIME RESET • R POSITION ONLY • F9 LABELS • F10 SPAWN OVERLAY"); if (!StableLabelsVisible) return; var camera = Camera.main; if (camera == null) return; foreach (var actor in GetComponentsInChildren<ArenaPopulationActorRuntime>(true).Where(value => value.gameObject.activeInHierarchy)) { var sp = camera.WorldToScreenPoint(actor.transform.position + Vector3.up * 0.45f); if (sp.z > 0f) GUI.Label(new Rect(sp.x - 90f, Screen.height - sp.y, 180f, 20f), actor.StableInstanceId); } }
}
