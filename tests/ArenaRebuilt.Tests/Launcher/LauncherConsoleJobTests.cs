/*
 * Runs the built net48 launcher as a child process under mono with one of its console switches.
 * Each test checks the exit code and the JSON report the launcher prints to standard output. Both
 * tests point it at empty or nearly empty temp folders, so each run ends with exit code 2, a FAIL
 * result and the name of the missing file. RunLauncher starts the process and collects its output.
 * LauncherPath finds the executable by walking up from the test output folder to the solution
 * file.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace ArenaRebuilt.Tests.Launcher;

/// <summary>
/// The launcher's two console modes, run as the built net48 program under Mono (installed by
/// .ci/run). No original files and no embedded source manifest exist here, so both refuse.
/// </summary>
public sealed class LauncherConsoleJobTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "arena-launcher-tests", Guid.NewGuid().ToString("N"));

    public LauncherConsoleJobTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void ValidateDirectSource_OnAnEmptyPackage_PrintsFailAndExits2()
    {
        var package = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;

        // The package folder exists but holds no direct-source pointer.
        var (exitCode, output) = RunLauncher("--validate-direct-source", package);

        Assert.Equal(2, exitCode);
        using var report = JsonDocument.Parse(output);
        Assert.Equal("FAIL", report.RootElement.GetProperty("result").GetString());
        Assert.Equal("FileNotFoundException:DIRECT_SOURCE_POINTER_MISSING", report.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void PrepareDirectSource_WhileTheSourceCheckRefuses_PrintsTheValidationReportAndExits2()
    {
        // The source is an ARENA folder that contains only GLOBAL.BSA.
        var source = Directory.CreateDirectory(Path.Combine(root, "source", "ARENA")).FullName;
        File.WriteAllBytes(Path.Combine(source, "GLOBAL.BSA"), new byte[64]);
        var package = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;

        var (exitCode, output) = RunLauncher("--prepare-direct-source", source, package);

        Assert.Equal(2, exitCode);
        using var report = JsonDocument.Parse(output);
        Assert.Equal("FAIL", report.RootElement.GetProperty("result").GetString());
        Assert.Equal("CURRENT_ORIGINAL_SOURCE_VALIDATION_REJECTED", report.RootElement.GetProperty("disposition").GetString());
        // The check of the original files needs the embedded manifest, which is not shipped.
        Assert.Equal("FileNotFoundException:EMBEDDED_SOURCE_MANIFEST_MISSING", report.RootElement.GetProperty("error").GetString());
        // A refused source check must leave no pointer file in the package.
        Assert.False(File.Exists(Path.Combine(package, "GameFiles", "direct-source.json")));
    }

    static (int ExitCode, string Output) RunLauncher(params string[] arguments)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // ArgumentList passes each argument separately, so paths containing spaces reach the
        // launcher intact. The executable path goes first, ahead of the launcher's own switches.
        start.ArgumentList.Add(LauncherPath());
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("mono did not start");
        // Standard error is drained asynchronously while standard output is read to the end, so
        // neither pipe can fill up and block the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Waits at most two minutes; on timeout the failure message includes whatever the launcher
        // wrote to standard error.
        Assert.True(process.WaitForExit(120_000), "The launcher did not exit: " + error.Result);
        return (process.ExitCode, output);
    }

    /// <summary>
    /// The launcher built in the same configuration as the tests (bin/CONFIG/net10.0 here).
    /// </summary>
    static string LauncherPath()
    {
        // The trailing separator is trimmed so the DirectoryInfo names the framework folder
        // itself. Its parent is then the configuration folder, for example CONFIG in
        // bin/CONFIG/net10.0.
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = testOutput.Parent!.Name;
        var directory = testOutput;
        // Climbs to the first ancestor that contains ArenaRebuilt.sln. If none does, the result is
        // null and the next assertion fails.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "ArenaRebuilt.sln")))
            directory = directory.Parent;
        Assert.NotNull(directory);
        // This is the launcher project's net48 output for the same configuration the tests were
        // built in.
        var path = Path.Combine(directory!.FullName, "003_FenviZaArenaRebuiltBootstrap", "bin", configuration, "net48", "Arena Rebuilt.exe");
        Assert.True(File.Exists(path), "Launcher not built: " + path);
        return path;
    }
}
