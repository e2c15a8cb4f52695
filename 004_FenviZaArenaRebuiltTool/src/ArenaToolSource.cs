/*
 * Command-line front end that picks one operation from the first argument and runs it with options
 * read from the rest. Each handler parses its options with Value, Values or LongValue, calls one
 * operation that returns a report, and can write that report to a --report file. It then prints
 * the report as JSON to stdout and turns the report's Result into the exit code. Options are found
 * by name anywhere after the verb and matched case-insensitively, so their order does not matter.
 * An exception thrown inside Main's try block becomes a JSON failure object on stderr.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace FenviZa.ArenaRebuilt.Tool;

public static class Program
{
    /// <summary>
    /// Exit codes: 0 means help was printed or the report passed, 2 means the command ran but its
    /// report did not pass, and 3 means an exception reached the catch below.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            // These help words are matched exactly and before the lower-casing below, so a
            // different casing such as "HELP" reaches the switch and falls through to the
            // unknown-command error.
            if (args.Length == 0 || args[0] is "help" or "--help" or "-h")
            {
                PrintHelp();
                return 0;
            }
            // Each handler receives args[1..], so the verb itself is never seen by the option
            // lookups. Four verbs share Hydrate and differ only in the operation label passed in,
            // and launch-gate and launch share LaunchGate and differ only in startGame.
            switch (args[0].ToLowerInvariant())
            {
                case "detect": return Detect(args[1..]);
                case "validate": return Validate(args[1..]);
                case "extract-source": return ExtractSource(args[1..]);
                case "unpack-acd": return UnpackAcd(args[1..]);
                case "self-test": return SelfTest(args[1..]);
                case "hydrate": return Hydrate("HYDRATE", args[1..]);
                case "repair": return Hydrate("REPAIR", args[1..]);
                case "rebuild": return Hydrate("REBUILD", args[1..]);
                case "change-source": return Hydrate("CHANGE_SOURCE", args[1..]);
                case "verify-staged-store": return VerifyStagedStore(args[1..]);
                case "verify-store": return VerifyStore(args[1..]);
                case "launch-gate": return LaunchGate(args[1..], startGame: false);
                case "launch": return LaunchGate(args[1..], startGame: true);
                case "hydration-self-test": return HydrationSelfTestCommand(args[1..]);
                case "plan-install": return PlanInstall(args[1..]);
                case "stage-engine": return StageEngine(args[1..]);
                case "update-install": return UpdateInstall(args[1..]);
                case "uninstall-retained": return UninstallRetained(args[1..]);
                case "installer-package-self-test":
                    return InstallerPackageSelfTestCommand(args[1..]);
                default:
                    // Thrown rather than printed, so an unknown verb takes the same path as any
                    // other failure: JSON on stderr and exit code 3.
                    throw new ArgumentException("Unknown command: " + args[0]);
            }
        }
        catch (Exception exception)
        {
            // The failure object carries only the exception's type name and message, serialized
            // with the same JsonFile.Options the report writers use.
            Console.Error.WriteLine(JsonSerializer.Serialize(new
            {
                result = "FAIL",
                error_type = exception.GetType().Name,
                error = exception.Message
            }, JsonFile.Options));
            return 3;
        }
    }

    /// <summary>
    /// --candidate may repeat or be absent, in which case Discover receives an empty list. Unlike
    /// the other commands, success here is the result "CANDIDATES_FOUND" rather than "PASS".
    /// </summary>
    private static int Detect(string[] args)
    {
        var report = ArenaSourceDiscovery.Discover(Values(args, "--candidate"));
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
        {
            // The report file is written before anything is printed, so if this write throws,
            // stdout stays empty and the catch in Main returns 3.
            JsonFile.WriteAtomicRetained(reportPath, report);
        }
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "CANDIDATES_FOUND" ? 0 : 2;
    }

    private static int Validate(string[] args)
    {
        var manifestPath = Value(args, "--manifest");
        var sourcePath = Value(args, "--source");
        var reportPath = Value(args, "--report", required: false);
        // --required-only is a bare flag with no value. It is detected by case-insensitive
        // membership anywhere in args, not through Value.
        var requiredOnly = args.Contains(
            "--required-only", StringComparer.OrdinalIgnoreCase);
        var manifest = JsonFile.Read<SourceValidationManifest>(manifestPath);
        var report = ArenaSourceValidator.Validate(
            manifest, sourcePath, requiredOnly);
        if (!string.IsNullOrWhiteSpace(reportPath))
        {
            JsonFile.WriteAtomicRetained(reportPath, report);
        }
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int SelfTest(string[] args)
    {
        var report = ToolSelfTest.Run(Value(args, "--root"));
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int ExtractSource(string[] args)
    {
        var manifest = JsonFile.Read<SourceValidationManifest>(Value(args, "--manifest"));
        var source = Value(args, "--source");
        var output = Value(args, "--output");
        var report = ArenaSourceExtractor.Extract(manifest, source, output);
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
            JsonFile.WriteAtomicRetained(reportPath, report);
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int UnpackAcd(string[] args)
    {
        var source = Value(args, "--source");
        var output = Value(args, "--output");
        var report = ArenaExeUnpacker.Unpack(source, output);
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
            JsonFile.WriteAtomicRetained(reportPath, report);
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int Hydrate(string operation, string[] args)
    {
        // All options are required except --builder-command, which falls back to "materialize".
        // This works because Value returns null for a missing optional option.
        var options = new HydrationOperationOptions(
            operation,
            Value(args, "--source"),
            Value(args, "--install-root"),
            Value(args, "--requirements"),
            Value(args, "--source-manifest"),
            Value(args, "--runtime-registry"),
            Value(args, "--target-manifest"),
            Value(args, "--builder"),
            Value(args, "--builder-command", required: false) ?? "materialize");
        var report = HydrationTransaction.Run(options);
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
        {
            JsonFile.WriteAtomicRetained(reportPath, report);
        }
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int VerifyStore(string[] args)
    {
        // Works from an install root. VerifyStagedStore below instead takes an explicit --store
        // path and calls Verify rather than VerifyCurrent.
        var report = HydratedStoreVerifier.VerifyCurrent(
            Value(args, "--install-root"),
            Value(args, "--runtime-registry"),
            Value(args, "--target-manifest"));
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
            JsonFile.WriteAtomicRetained(reportPath, report);
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int VerifyStagedStore(string[] args)
    {
        var report = HydratedStoreVerifier.Verify(
            Value(args, "--store"),
            Value(args, "--runtime-registry"),
            Value(args, "--target-manifest"));
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
            JsonFile.WriteAtomicRetained(reportPath, report);
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int LaunchGate(string[] args, bool startGame)
    {
        // --game is required only for launch, where startGame is true. For launch-gate it may be
        // missing, and null is passed on.
        var game = Value(args, "--game", startGame);
        // --wait is a bare flag like --required-only. --game-arg is collected with Values, so it
        // can repeat to pass several arguments in order.
        var wait = args.Contains("--wait", StringComparer.OrdinalIgnoreCase);
        var report = HydrationLaunchGate.Evaluate(
            Value(args, "--install-root"),
            Value(args, "--runtime-registry"),
            Value(args, "--target-manifest"),
            game,
            Values(args, "--game-arg"),
            startGame,
            wait);
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
            JsonFile.WriteAtomicRetained(reportPath, report);
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int HydrationSelfTestCommand(string[] args)
    {
        var report = HydrationSelfTest.Run(Value(args, "--root"));
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int PlanInstall(string[] args)
    {
        // plan-install and stage-engine build identical options through StageOptions and differ
        // only in calling Plan or Stage.
        var report = EnginePayloadStager.Plan(StageOptions(args));
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
        {
            JsonFile.WriteAtomicRetained(reportPath, report);
        }
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int StageEngine(string[] args)
    {
        var report = EnginePayloadStager.Stage(StageOptions(args));
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
        {
            JsonFile.WriteAtomicRetained(reportPath, report);
        }
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int UpdateInstall(string[] args)
    {
        // Uses the same option set as staging. The help text describes --output here as an
        // existing owned install rather than a new directory.
        var report = InstallationLifecycle.Update(StageOptions(args));
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
            JsonFile.WriteAtomicRetained(reportPath, report);
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int UninstallRetained(string[] args)
    {
        var report = InstallationLifecycle.UninstallRetained(Value(args, "--install-root"));
        var reportPath = Value(args, "--report", required: false);
        if (!string.IsNullOrWhiteSpace(reportPath))
            JsonFile.WriteAtomicRetained(reportPath, report);
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    private static int InstallerPackageSelfTestCommand(string[] args)
    {
        var report = InstallerPackageSelfTest.Run(Value(args, "--root"));
        Console.Write(JsonFile.Serialize(report));
        return report.Result == "PASS" ? 0 : 2;
    }

    /// <summary>
    /// The reserve defaults to 8589934592 bytes, which is 8 × 1024 × 1024 × 1024, or 8 GiB.
    /// update-install also accepts --hydrated-reserve-bytes through this method, although its help
    /// line does not list it.
    /// </summary>
    private static EnginePayloadStageOptions StageOptions(string[] args)
    {
        return new EnginePayloadStageOptions(
            Value(args, "--engine-payload"),
            Value(args, "--engine-inventory"),
            Value(args, "--installer-runtime"),
            Value(args, "--installer-runtime-inventory"),
            Value(args, "--output"),
            LongValue(args, "--hydrated-reserve-bytes",
                8589934592L));
    }

    /// <summary>
    /// Only the first occurrence counts: ["--source","a","--source","b"] yields "a". The following
    /// token is returned as-is, even if it starts with dashes.
    /// </summary>
    private static string Value(string[] args, string name, bool required = true)
    {
        var index = Array.FindIndex(args, value =>
            string.Equals(value, name, StringComparison.OrdinalIgnoreCase));
        // A name that is last in args, or whose next token is empty or whitespace, is treated as
        // missing.
        if (index >= 0 && index + 1 < args.Length && !string.IsNullOrWhiteSpace(args[index + 1]))
            return args[index + 1];
        if (required) throw new ArgumentException("Required option missing: " + name);
        // The null-forgiving return lets callers test optional options for null or supply a
        // default with ??, as Hydrate and LongValue do.
        return null!;
    }

    /// <summary>
    /// Collects every occurrence of a repeatable option in order. For example,
    /// ["--candidate","a","--x","--candidate","b"] gives ["a","b"]. An occurrence with no usable
    /// next token adds nothing.
    /// </summary>
    private static List<string> Values(string[] args, string name)
    {
        var result = new List<string>();
        for (var index = 0; index < args.Length; index++)
        {
            if (!string.Equals(args[index], name,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (index + 1 < args.Length &&
                !string.IsNullOrWhiteSpace(args[index + 1]))
            {
                // The pre-increment consumes the value, so a value that happens to equal the
                // option name is not read again as another occurrence.
                result.Add(args[++index]);
            }
        }
        return result;
    }

    /// <summary>
    /// A missing option gives the default. A value that is present but not a whole number, or is
    /// negative such as "-1", throws, and Main reports that as exit code 3. Zero is accepted.
    /// </summary>
    private static long LongValue(string[] args, string name, long defaultValue)
    {
        var text = Value(args, name, false);
        if (text is null) return defaultValue;
        if (!long.TryParse(text, out var value) || value < 0)
        {
            throw new ArgumentException("Option must be a non-negative integer: " + name);
        }
        return value;
    }

    /// <summary>
    /// Usage goes to stdout, and help returns exit code 0. Square brackets mark optional options,
    /// and "..." marks options that may repeat.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("Arena Rebuilt 0.9.0 source and hydration tool");
        Console.WriteLine("  detect [--candidate PATH ...] [--report FILE]");
        Console.WriteLine("  validate --manifest FILE --source PATH [--report FILE] [--required-only]");
        Console.WriteLine("  extract-source --manifest FILE --source PATH --output NEW_DIRECTORY [--report FILE]");
        Console.WriteLine("  unpack-acd --source ACD.EXE --output NEW_FILE [--report FILE]");
        Console.WriteLine("  self-test --root NEW_OR_EMPTY_DIRECTORY");
        Console.WriteLine("  hydrate|repair|rebuild|change-source --source PATH --install-root PATH");
        Console.WriteLine("    --requirements FILE --source-manifest FILE --runtime-registry FILE");
        Console.WriteLine("    --target-manifest FILE --builder FILE [--builder-command NAME] [--report FILE]");
        Console.WriteLine("  verify-staged-store --store PATH --runtime-registry FILE --target-manifest FILE");
        Console.WriteLine("    [--report FILE]");
        Console.WriteLine("  verify-store --install-root PATH --runtime-registry FILE --target-manifest FILE");
        Console.WriteLine("  launch-gate --install-root PATH --runtime-registry FILE --target-manifest FILE");
        Console.WriteLine("  launch --install-root PATH --runtime-registry FILE --target-manifest FILE");
        Console.WriteLine("    --game FILE [--game-arg VALUE ...] [--wait] [--report FILE]");
        Console.WriteLine("  hydration-self-test --root NEW_OR_EMPTY_DIRECTORY");
        Console.WriteLine("  plan-install|stage-engine --engine-payload DIRECTORY --engine-inventory FILE");
        Console.WriteLine("    --installer-runtime DIRECTORY --installer-runtime-inventory FILE");
        Console.WriteLine("    --output NEW_DIRECTORY [--hydrated-reserve-bytes BYTES] [--report FILE]");
        Console.WriteLine("  update-install --engine-payload DIRECTORY --engine-inventory FILE");
        Console.WriteLine("    --installer-runtime DIRECTORY --installer-runtime-inventory FILE");
        Console.WriteLine("    --output EXISTING_OWNED_INSTALL [--report FILE]");
        Console.WriteLine("  uninstall-retained --install-root EXISTING_OWNED_INSTALL [--report FILE]");
        Console.WriteLine("  installer-package-self-test --root NEW_OR_EMPTY_DIRECTORY");
    }
}
