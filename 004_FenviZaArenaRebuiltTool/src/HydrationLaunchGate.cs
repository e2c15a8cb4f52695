/*
 * Gates the game launch on the installed hydrated store. Evaluate runs
 * HydratedStoreVerifier.VerifyCurrent first and stops with BLOCKED on anything but PASS. Only then
 * does it mark the launch allowed and, if startGame is set, start the executable from its own
 * folder, optionally waiting for it to exit. Exceptions become FAIL with the exception type and
 * message.
 */
using System.Diagnostics;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Decides whether the game may start: only when the current hydrated store verifies against the
/// runtime registry and target manifest. With nothing installed the result is BLOCKED, not an
/// exception. When asked, it starts the game and, with wait, reports its exit code.
/// </summary>
public static class HydrationLaunchGate
{
    public static LaunchGateReport Evaluate(string installRoot, string runtimeRegistryPath, string targetManifestPath,
        string? gameExecutable, IEnumerable<string>? gameArguments, bool startGame, bool wait)
    {
        var report = new LaunchGateReport();
        try
        {
            report.HydrationVerification = HydratedStoreVerifier.VerifyCurrent(installRoot, runtimeRegistryPath, targetManifestPath);
            // A FAIL from the verifier is reported here as BLOCKED, carrying the verifier's error,
            // or a generic code when it gave none.
            if (report.HydrationVerification.Result != "PASS")
            {
                report.Result = "BLOCKED";
                report.Error = string.IsNullOrEmpty(report.HydrationVerification.Error)
                    ? "HYDRATED_STORE_VERIFICATION_FAILED"
                    : report.HydrationVerification.Error;
                return report;
            }
            // Set before the launch attempt, so a FAIL from a missing or unstartable executable
            // still shows LaunchAllowed as true.
            report.LaunchAllowed = true;
            if (!startGame)
            {
                report.Result = "PASS";
                return report;
            }
            var game = Path.GetFullPath(gameExecutable ?? throw new ArgumentException("A game executable is required to launch."));
            report.GameExecutable = game;
            if (!File.Exists(game)) throw new FileNotFoundException("GAME_EXECUTABLE_MISSING", game);
            var start = new ProcessStartInfo
            {
                FileName = game,
                WorkingDirectory = Path.GetDirectoryName(game)!,
                UseShellExecute = false
            };
            // ArgumentList passes each argument as one separate item; a null list adds none.
            foreach (var argument in gameArguments ?? []) start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("GAME_PROCESS_NOT_STARTED");
            report.GameStarted = true;
            report.GameProcessId = process.Id;
            if (wait)
            {
                // Blocks the caller until the game exits; without wait, GameExitCode is not set.
                process.WaitForExit();
                report.GameExitCode = process.ExitCode;
            }
            report.Result = "PASS";
        }
        catch (Exception exception)
        {
            report.Result = "FAIL";
            report.Error = exception.GetType().Name + ": " + exception.Message;
        }
        return report;
    }
}
