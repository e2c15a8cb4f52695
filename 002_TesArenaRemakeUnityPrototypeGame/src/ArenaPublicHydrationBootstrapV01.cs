/*
 * Runs a launch gate when the game starts, before any scene loads. If the game was started
 * directly (no launch-session nonce set) and an outer launcher executable exists, it starts that
 * launcher and exits with code 0. Otherwise it runs the direct-source gate against the install
 * root. Any exception along either path marks the boot guard rejected, logs the error, shows a
 * macOS alert unless running in batch mode, and exits with code 72.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public static class ArenaPublicHydrationBootstrapV01
    {
        /// <summary>
        /// This exit code marks a gate failure, so it is kept apart from the 0 used after a
        /// successful hand-off.
        /// </summary>
        public const int HydrationGateFailureExitCode = 72;

        /// <summary>
        /// AfterAssembliesLoaded runs before the first scene loads, so no scene code runs ahead of
        /// this check.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void VerifyBeforeAnyScene()
        {
            try
            {
                var installRoot = ArenaPlatformPathsV01.ResolveInstallRoot(Application.dataPath);
                if (TryHandOffDirectLaunchToPointer(installRoot))
                {
                    // The guard is marked rejected even on a successful hand-off, because this
                    // process exits and the launcher continues instead.
                    ArenaPublicRuntimeBootGuardV01.MarkRejected();
                    System.Environment.Exit(0);
                    return;
                }
                // This is reached only when no hand-off happened; anything it throws lands in the
                // catch below.
                ArenaPublicDirectSourceGateV01.VerifyAndActivate(installRoot);
            }
            catch (Exception exception)
            {
                ArenaPublicRuntimeBootGuardV01.MarkRejected();
                const string message =
                    "Arena Rebuilt needs your original Arena game files. " +
                    "Open Arena Rebuilt, choose the folder containing your original game, and click Play.";
                UnityEngine.Debug.LogError("PUBLIC_HYDRATION_GATE_BLOCKED: " + exception);
                // Batch mode has no user to see a dialog. ShowMacAlert swallows its own errors, so
                // the exit below still runs.
                if (!Application.isBatchMode) ShowMacAlert("Arena Rebuilt 1.0", message);
                System.Environment.Exit(HydrationGateFailureExitCode);
            }
        }

        private static bool TryHandOffDirectLaunchToPointer(string installRoot)
        {
            // A set nonce means the launcher already started this run, so returning false here
            // prevents an endless relaunch loop.
            if (!string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(
                    "ARENA_REBUILT_LAUNCH_SESSION_NONCE"))) return false;
            var pointer = ArenaPlatformPathsV01.ResolveOuterLauncherExecutable(installRoot);
            // Without a launcher file, startup falls through to direct verification instead of
            // failing.
            if (!System.IO.File.Exists(pointer)) return false;
            var started = Process.Start(new ProcessStartInfo
            {
                FileName = pointer,
                WorkingDirectory = ArenaPlatformPathsV01.ResolveMutableStateRoot(installRoot),
                UseShellExecute = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            });
            // A null process is thrown as an error, which leads to exit code 72 rather than 0.
            if (started == null)
            {
                throw new InvalidOperationException("ARENA_POINTER_HANDOFF_PROCESS_NOT_STARTED");
            }
            UnityEngine.Debug.Log("DIRECT_GAME_LAUNCH_REDIRECTED_TO_ARENA_POINTER");
            return true;
        }

        private static void ShowMacAlert(string title, string message)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    UseShellExecute = false,
                };
                // The title and message go after "--" as argv items rather than being spliced into
                // the script text, so quotes in them cannot change the script.
                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add("on run argv");
                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add("display alert (item 1 of argv) message (item 2 of argv) as critical");
                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add("end run");
                startInfo.ArgumentList.Add("--");
                startInfo.ArgumentList.Add(title);
                startInfo.ArgumentList.Add(message);
                using var process = Process.Start(startInfo);
                // Waits until the alert is dismissed or 15 seconds pass, and only then does the
                // caller exit.
                process?.WaitForExit(15_000);
            }
            catch
            {
                // The log above and non-zero exit remain the dependable fallback.
            }
        }
    }
}
