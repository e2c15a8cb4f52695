using System.Reflection;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.GameStart;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.GameStart;

/// <summary>
/// Parts of the shell reached without its first scene: the shell sits on an inactive object (so
/// Awake does not run) and its private steps are called as its frame would call them.
/// </summary>
[Collection("Unity stand-in")]
public sealed class ShellVoiceAndHudInputTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly ArenaGameStartShellV01 shell;

    public ShellVoiceAndHudInputTests()
    {
        StandInPlayerLoop.Reset();
        Input.StandInReset();
        var holder = new GameObject("SHELL");
        holder.SetActive(false);
        shell = holder.AddComponent<ArenaGameStartShellV01>();
    }

    public void Dispose()
    {
        StandInPlayerLoop.Reset();
        Input.StandInReset();
    }

    private object Call(string method, params object[] arguments) => typeof(ArenaGameStartShellV01).GetMethod(method, Private)!.Invoke(shell, arguments);

    private ArenaGameSettingsV01 Settings => (ArenaGameSettingsV01)typeof(ArenaGameStartShellV01).GetField("settings", Private)!.GetValue(shell);

    [Fact]
    public void AVoiceClipFetchedAsynchronously_IsScheduledOnTheNextFrame()
    {
        // One clip of 1 s (100 samples at 100 Hz), answered after the request returns.
        var answer = new TaskCompletionSource<ArenaNarrativeSpeechClipProductV01>();
        Func<string, CancellationToken, Task<ArenaNarrativeSpeechClipProductV01>> request = (_, _) => answer.Task;
        typeof(ArenaGameStartShellV01).GetField("sourceVoiceRequestOverride", Private)!.SetValue(shell, request);
        var scheduled = false;
        Call("ScheduleSourceVoice", new[] { "VOICE1" }, new[] { 1d }, "TEST", (Action<long>)(_ => scheduled = true));

        var hash = new string('a', 64);
        answer.SetResult(new ArenaNarrativeSpeechClipProductV01("VOICE1", hash, "", 100, new short[100], "", hash, hash, hash));
        Call("PumpSourceVoiceQueue");

        Assert.True(scheduled);
    }

    [Fact]
    public void ThePointerHitTest_UsesTheHudTheProfileDraws()
    {
        // 1280x720: the modern minimal message box spans x 870-1266, y 590-694 (GUI, top-left
        // origin); the classic HUD strip is the bottom 53/200 of the centred 960x720 screen.
        Settings.HudProfile = ArenaHudProfileV01.ModernMinimal;
        Input.StandInSetMousePosition(new Vector3(1000f, 720f - 640f, 0f));
        Assert.True((bool)Call("PointerOverGameplayHud"));

        Settings.HudProfile = ArenaHudProfileV01.ClassicArena;
        Input.StandInSetMousePosition(new Vector3(640f, 720f - 700f, 0f));
        Assert.True((bool)Call("PointerOverGameplayHud"));
    }

    [Fact]
    public void AChordCompletedByPressingAlt_FiresOnThatFrame()
    {
        Input.StandInSetKey(KeyCode.LeftArrow, true);
        Input.StandInEndFrame();
        Input.StandInSetKey(KeyCode.LeftAlt, true);

        Assert.True((bool)Call("BindingDown", "Alt+ArrowLeft"));
    }
}
