using TesArenaRemake.UnityPrototype.DevRoom;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.DevRoom;

[Collection("Unity stand-in")]
public sealed class DevRoomPresentationMarkerTests : IDisposable
{
    public DevRoomPresentationMarkerTests() => StandInPlayerLoop.Reset();

    public void Dispose() => StandInPlayerLoop.Reset();

    [Fact]
    public void CombatCommandsDoNothingWhileTheCombatAssemblyIsAbsent()
    {
        // The combat chamber controller lives in an assembly this repository does not have.
        var marker = new GameObject("MARKER").AddComponent<DevRoomPresentationMarker>();
        // A local helper gives each text field its own GameObject, so the eight labels stay
        // distinct.
        TextMesh Text(string name) => new GameObject(name).AddComponent<TextMesh>();
        marker.ConfigureCombatPresentation(
            new GameObject("PLAYER"), new GameObject("ENEMY"), new GameObject("STAFF"),
            Text("PLAYER_HEALTH"), Text("ENEMY_HEALTH"), Text("ARMOR"), Text("RNG"), Text("EVENT"),
            Text("TRACE"), Text("PARITY"), Text("DIFFERENTIAL"));

        marker.RequestAttack();
        marker.RunToDeath();

        Assert.False(marker.HasCombatController);
        Assert.Null(marker.GetCombatControllerObject());
    }
}
