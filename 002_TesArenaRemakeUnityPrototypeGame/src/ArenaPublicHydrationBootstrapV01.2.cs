/*
 * Runs once after assemblies load, before any scene, and decides whether the game may continue. A
 * direct launch has no launch-session nonce in the environment. If the install root also holds the
 * launcher executable, the code starts that launcher, marks the boot rejected and exits with code
 * 0. Otherwise verification is handed to the direct source gate. Any exception on either path
 * marks rejection, logs the error, shows an error dialog unless in batch mode, and exits with code
 * 72.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public static class ArenaPublicHydrationBootstrapV01
    {
        public const int HydrationGateFailureExitCode = 72;
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr window, string text,
            string caption, uint type);
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void VerifyBeforeAnyScene()
        {
            try
            {
                // The install root is the parent of the data folder; a null parent throws, so the
                // catch path handles it.
                var installRoot = Path.GetDirectoryName(
                    Path.GetFullPath(Application.dataPath))
                        ?? throw new DirectoryNotFoundException(
                        "PUBLIC_INSTALL_ROOT_UNRESOLVED");
                if (TryHandOffDirectLaunchToPointer(installRoot))
                {
                    ArenaPublicRuntimeBootGuardV01.MarkRejected();
                    Environment.Exit(0);
                    return;
                }
                ArenaPublicDirectSourceGateV01.VerifyAndActivate(installRoot);
            }
            catch (Exception error)
            {
                ArenaPublicRuntimeBootGuardV01.MarkRejected();
                const string safeMessage =
                    "Arena Rebuilt needs your original Arena game files. Open " +
                    "Arena Rebuilt, choose the folder containing your original " +
                    "game, and click Play.";
                Debug.LogError("PUBLIC_HYDRATION_GATE_BLOCKED: " + error);
                if (!Application.isBatchMode)
                    MessageBox(IntPtr.Zero, safeMessage,
                        "Arena Rebuilt 0.9.0", 0x00000010);
                Environment.Exit(HydrationGateFailureExitCode);
            }
        }
        private static bool TryHandOffDirectLaunchToPointer(string installRoot)
        {
            // A non-blank nonce means a launch session started the game, so no hand-off happens; a
            // whitespace-only value counts as absent.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(
                "ARENA_REBUILT_LAUNCH_SESSION_NONCE")))
                return false;
            var pointer = Path.Combine(installRoot, "Arena Rebuilt.exe");
            if (!File.Exists(pointer))
                return false;
            var info = new ProcessStartInfo
            { FileName = pointer, WorkingDirectory = installRoot,
              UseShellExecute = true };
            // A null result from Process.Start is treated as failure, which the caller turns into
            // exit code 72.
            if (Process.Start(info) == null)
                throw new InvalidOperationException(
                    "ARENA_POINTER_HANDOFF_PROCESS_NOT_STARTED");
            Debug.Log("DIRECT_GAME_LAUNCH_REDIRECTED_TO_ARENA_POINTER");
            return true;
        }
    }
}
