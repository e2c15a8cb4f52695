using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Outcome of checking the selected original game folder (or a verified hydrated store) in the
/// launcher. CanPlay opens the play button; Disposition names the outcome; MissingRequirements
/// lists what was not found.
/// </summary>
public sealed record ArenaLauncherInstallValidationV01(
    string SelectedPath,
    string ResolvedPath,
    bool RequiredFilesPresent,
    bool SourceRecognized,
    bool CanPlay,
    string Disposition,
    IReadOnlyList<string> MissingRequirements,
    string Edition = "",
    string Detail = "");
