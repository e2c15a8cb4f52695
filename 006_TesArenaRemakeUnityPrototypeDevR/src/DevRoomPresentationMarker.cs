/*
 * Unity component that holds a scene's presentation counts and references to the combat fixtures
 * and text displays, and builds a combat controller through reflection. The controller type is
 * found at run time by its assembly-qualified name rather than referenced directly, so combat
 * support is optional. ConfigureCombatPresentation stores the references, drops any cached
 * controller and builds a new one at once. The public command methods look up a method of the same
 * name on the cached controller and call it. If the controller cannot be built, they do nothing.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom;

[DisallowMultipleComponent]
public sealed class DevRoomPresentationMarker : MonoBehaviour
{
    /// <summary>
    /// Type.GetType with throwOnError false returns null when this type or its assembly cannot be
    /// found, which leaves the marker without a controller instead of throwing.
    /// </summary>
    private const string CombatControllerTypeName = "TesArenaRemake.UnityPrototype.DevRoom.Combat.CombatChamberController, TesArenaRemake.UnityPrototype.DevRoom.Combat";
    public int PhysicalGeometryObjects;
    public int PlaceholderPresentationPageSize;
    public string SceneRole = string.Empty;
    public bool ContainsArenaCombatAuthority;
    /// <summary>
    /// Both reference sizes default to the layout profile constants, 1920 by 1080.
    /// </summary>
    public int ResponsiveReferenceWidth = DevRoomResponsiveLayoutProfile.ReferenceWidth;
    public int ResponsiveReferenceHeight = DevRoomResponsiveLayoutProfile.ReferenceHeight;
    public GameObject CombatPlayerFixtureObject;
    public GameObject CombatEnemyFixtureObject;
    public GameObject CombatStaffFixtureObject;
    public TextMesh CombatPlayerHealthDisplay;
    public TextMesh CombatEnemyHealthDisplay;
    public TextMesh CombatArmorDisplay;
    public TextMesh CombatRngDisplay;
    public TextMesh CombatEventDisplay;
    public TextMesh CombatTraceViewer;
    public TextMesh CombatParityDisplay;
    public TextMesh CombatOriginalDifferentialDisplay;
    /// <summary>
    /// Not serialized, so a loaded scene starts with no cached controller and the first access
    /// rebuilds it from the serialized references.
    /// </summary>
    [NonSerialized] private object combatController;

    /// <summary>
    /// Reading this property can create and configure the controller as a side effect, through
    /// GetCombatControllerObject.
    /// </summary>
    public bool HasCombatController => CombatPlayerFixtureObject != null && CombatEnemyFixtureObject != null && CombatStaffFixtureObject != null && GetCombatControllerObject() is not null;

    public void ConfigureCombatPresentation(GameObject player, GameObject enemy, GameObject staff, TextMesh playerHealth, TextMesh enemyHealth, TextMesh armor, TextMesh rng, TextMesh eventDisplay, TextMesh traceViewer, TextMesh parity, TextMesh originalDifferential)
    {
        CombatPlayerFixtureObject = player; CombatEnemyFixtureObject = enemy; CombatStaffFixtureObject = staff;
        CombatPlayerHealthDisplay = playerHealth; CombatEnemyHealthDisplay = enemyHealth; CombatArmorDisplay = armor; CombatRngDisplay = rng; CombatEventDisplay = eventDisplay; CombatTraceViewer = traceViewer; CombatParityDisplay = parity; CombatOriginalDifferentialDisplay = originalDifferential;
        // Clearing the cache makes the next lookup build a controller with the new references;
        // otherwise the old instance, wired to the previous fixtures, would keep being returned.
        combatController = null;
        // Builds eagerly and discards the result; it stays null if any of the eleven references is
        // missing.
        GetCombatControllerObject();
    }

    public object GetCombatControllerObject()
    {
        if (combatController is not null)
        {
            return combatController;
        }
        // All eleven references are required. Unity's overloaded == also treats destroyed objects
        // as null here.
        if (CombatPlayerFixtureObject == null || CombatEnemyFixtureObject == null || CombatStaffFixtureObject == null || CombatPlayerHealthDisplay == null || CombatEnemyHealthDisplay == null || CombatArmorDisplay == null || CombatRngDisplay == null || CombatEventDisplay == null || CombatTraceViewer == null || CombatParityDisplay == null || CombatOriginalDifferentialDisplay == null)
        {
            return null;
        }
        var type = Type.GetType(CombatControllerTypeName, false);
        if (type is null)
        {
            return null;
        }
        // Activator.CreateInstance needs a public parameterless constructor and throws if there is
        // none.
        var instance = Activator.CreateInstance(type);
        var configure = type.GetMethod("ConfigurePresentation", BindingFlags.Instance | BindingFlags.Public);
        if (instance is null || configure is null)
        {
            return null;
        }
        // Argument order must match ConfigurePresentation's parameter list. If Invoke throws, the
        // instance is never cached, so the next call starts over with a new instance.
        configure.Invoke(instance, new object[] { CombatPlayerFixtureObject, CombatEnemyFixtureObject, CombatStaffFixtureObject, CombatPlayerHealthDisplay, CombatEnemyHealthDisplay, CombatArmorDisplay, CombatRngDisplay, CombatEventDisplay, CombatTraceViewer, CombatParityDisplay, CombatOriginalDifferentialDisplay });
        combatController = instance;
        return combatController;
    }

    private void InvokeCombat(string methodName)
    {
        var c = GetCombatControllerObject();
        // Looks up a public instance method by name only and passes no arguments; a missing
        // controller or method makes the call a silent no-op.
        var method = c?.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public);
        method?.Invoke(c, null);
    }

    public void RequestAttack() => InvokeCombat("RequestAttack");
    public void StepEvent() => InvokeCombat("StepEvent");
    public void RunOneAttack() => InvokeCombat("RunOneAttack");
    public void RunToDeath() => InvokeCombat("RunToDeath");
    public void ResetScenario() => InvokeCombat("ResetScenario");
    public void Replay() => InvokeCombat("Replay");
}
