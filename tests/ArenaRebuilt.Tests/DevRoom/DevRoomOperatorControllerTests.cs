using TesArenaRemake.UnityPrototype.DevRoom;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.DevRoom;

[Collection("Unity stand-in")]
public sealed class DevRoomOperatorControllerTests : IDisposable
{
    private readonly DevRoomOperatorController rig;

    public DevRoomOperatorControllerTests()
    {
        StandInPlayerLoop.Reset();
        var floor = new GameObject("FLOOR");
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);

        // The rig as the game's first scene has it: a CharacterController body with the camera as a child.
        var body = new GameObject("DEV_ROOM_OPERATOR");
        body.AddComponent<CharacterController>();
        var view = new GameObject("VIEW");
        view.transform.SetParent(body.transform, false);
        var camera = view.AddComponent<Camera>();
        rig = body.AddComponent<DevRoomOperatorController>();
        rig.ConfigurePhysicalProfile(2f, 0.4f, 0.3f, DevRoomOperatorController.DefaultMovementSpeed, -20f, 5.5f, true);
        // Facing +X (yaw 90), so "forward" input must move the rig along X.
        rig.Configure(camera, new Vector3(0f, 0.01f, 0f), new Vector3(0f, 90f, 0f));
    }

    public void Dispose() => StandInPlayerLoop.Reset();

    [Fact]
    public void ForwardInputMovesTheRigThroughItsCharacterController()
    {
        StandInPlayerLoop.Tick(0.1f);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        Input.StandInSetAxis("Vertical", 1f);
        for (var frame = 0; frame < 10; frame++) StandInPlayerLoop.Tick(0.1f);

        // Ten frames of 0.1 s at the default 7 units per second, standing on the floor.
        var position = rig.transform.position;
        Assert.InRange(position.x, 6.9f, 7.1f);
        Assert.InRange(position.z, -0.01f, 0.01f);
        Assert.InRange(position.y, -0.01f, 0.05f);
        Assert.True(rig.GetComponent<CharacterController>().isGrounded);
    }

    [Fact]
    public void EscapeFreesTheCursorAndStopsMovementUntilAClickRecapturesIt()
    {
        StandInPlayerLoop.Tick(0.1f);
        Input.StandInSetAxis("Vertical", 1f);
        Input.StandInSetKey(KeyCode.Escape, true);
        StandInPlayerLoop.Tick(0.1f);
        Input.StandInSetKey(KeyCode.Escape, false);
        var stopped = rig.transform.position;
        for (var frame = 0; frame < 5; frame++) StandInPlayerLoop.Tick(0.1f);

        Assert.True(rig.UiInputMode);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Equal(stopped, rig.transform.position);

        // A left click outside UI returns to first person; the next frame moves again.
        Input.StandInSetMouseButton(0, true);
        StandInPlayerLoop.Tick(0.1f);
        Input.StandInSetMouseButton(0, false);
        StandInPlayerLoop.Tick(0.1f);

        Assert.False(rig.UiInputMode);
        Assert.True(rig.transform.position.x > stopped.x + 0.5f);
    }

    [Fact]
    public void InteractKeyActivatesTheNavigationTargetInViewOnly()
    {
        var pages = new[] { new GameObject("PAGE_0"), new GameObject("PAGE_1") };
        var gallery = new GameObject("GALLERY").AddComponent<DevRoomPageController>();
        gallery.Configure(pages, 4, "TEST ROOM");
        // A NEXT_PAGE sign three units ahead (+X) with its collider on a child, as the dev room builds them.
        var sign = new GameObject("SIGN_NEXT");
        var target = sign.AddComponent<DevRoomNavigationTarget>();
        target.Action = "NEXT_PAGE";
        var plate = new GameObject("PLATE");
        plate.transform.SetParent(sign.transform, false);
        plate.transform.position = new Vector3(3f, 1.6f, 0f);
        plate.AddComponent<BoxCollider>().size = new Vector3(0.2f, 1f, 1f);
        rig.ViewCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        StandInPlayerLoop.Tick(0.1f);

        Press(KeyCode.E);
        Assert.Equal(1, gallery.CurrentPageIndex);

        // Turned away (yaw 0 looks along +Z) the ray misses, and with the cursor free nothing is routed.
        rig.ApplyMouseLook(-90f / DevRoomOperatorController.DefaultMouseSensitivity, 0f);
        Assert.False(rig.TryActivateNavigation());
        rig.ApplyMouseLook(90f / DevRoomOperatorController.DefaultMouseSensitivity, 0f);
        rig.SetUiInputMode(true);
        Assert.False(rig.TryActivateNavigation());
        Assert.Equal(1, gallery.CurrentPageIndex);
    }

    private static void Press(KeyCode key)
    {
        Input.StandInSetKey(key, true);
        StandInPlayerLoop.Tick(0.1f);
        Input.StandInSetKey(key, false);
    }
}
