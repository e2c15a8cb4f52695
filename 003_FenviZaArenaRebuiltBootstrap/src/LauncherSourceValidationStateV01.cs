/*
 * Tracks the launcher's selected source through missing, selected, validating, validated, invalid
 * and changed phases, and gates the start of play. A revision counter rises on each selection,
 * validation start and invalidation. CompleteValidation applies its result only when given the
 * current revision, so results from a superseded attempt are dropped. Play needs a validated
 * phase, a validated source equal to the current one, and no existing play claim.
 */
namespace FenviZa.ArenaRebuilt.Bootstrap;

internal sealed class LauncherSourceValidationStateV01
{
    private string selectedSource = string.Empty;
    private string validatedSource = string.Empty;
    /// <summary>
    /// Stamps each selection, validation start and invalidation so late completions can be
    /// detected.
    /// </summary>
    private long revision;
    private bool playClaimed;

    public LauncherSourceValidationPhaseV01 Phase { get; private set; }

    public string FailureReason { get; private set; } = string.Empty;

    public int ValidationAttempts { get; private set; }

    public bool PlayInProgress => playClaimed;

    public long SelectSource(string source)
    {
        // Selecting any source, even the same one, discards prior validation and any play claim.
        revision++;
        selectedSource = Normalize(source);
        validatedSource = string.Empty;
        playClaimed = false;
        FailureReason = string.Empty;
        Phase = selectedSource.Length == 0
            ? LauncherSourceValidationPhaseV01.Missing
            : LauncherSourceValidationPhaseV01.Selected;
        return revision;
    }

    public long BeginValidation()
    {
        // Validation needs a non-empty selection.
        if (selectedSource.Length == 0)
        {
            throw new InvalidOperationException(
                "LAUNCHER_SOURCE_PATH_REQUIRED");
        }

        revision++;
        ValidationAttempts++;
        validatedSource = string.Empty;
        FailureReason = string.Empty;
        Phase = LauncherSourceValidationPhaseV01.Validating;
        return revision;
    }

    public void CompleteValidation(
        long attemptRevision,
        bool success,
        string failureReason)
    {
        // For example, BeginValidation returns 5, then SelectSource raises the revision to 6.
        // Completing with 5 then changes nothing.
        if (attemptRevision != revision
            || Phase != LauncherSourceValidationPhaseV01.Validating)
        {
            return;
        }

        if (success)
        {
            validatedSource = selectedSource;
            FailureReason = string.Empty;
            Phase = LauncherSourceValidationPhaseV01.Validated;
            return;
        }

        // A failed validation also releases any play claim and substitutes a default reason when
        // none is given.
        validatedSource = string.Empty;
        playClaimed = false;
        FailureReason = string.IsNullOrWhiteSpace(failureReason)
            ? "CURRENT_SOURCE_VALIDATION_FAILED"
            : failureReason.Trim();
        Phase = LauncherSourceValidationPhaseV01.Invalid;
    }

    public void Invalidate(string failureReason)
    {
        revision++;
        validatedSource = string.Empty;
        playClaimed = false;
        FailureReason = string.IsNullOrWhiteSpace(failureReason)
            ? "CURRENT_SOURCE_NO_LONGER_VALID"
            : failureReason.Trim();
        // With no selection, Phase goes to Missing; otherwise it goes to SourceChanged until the
        // source is validated again.
        Phase = selectedSource.Length == 0
            ? LauncherSourceValidationPhaseV01.Missing
            : LauncherSourceValidationPhaseV01.SourceChanged;
    }

    /// <summary>
    /// Compares normalized forms case-insensitively, so "C:\Game\" and "c:/game" match.
    /// </summary>
    public bool CanPlay(string currentSource)
        => Phase == LauncherSourceValidationPhaseV01.Validated
           && selectedSource.Length > 0
           && string.Equals(
               selectedSource,
               validatedSource,
               StringComparison.OrdinalIgnoreCase)
           && string.Equals(
               selectedSource,
               Normalize(currentSource),
               StringComparison.OrdinalIgnoreCase);

    public bool TryBeginPlay(string currentSource)
    {
        // A held claim blocks a second start until ReleasePlayClaim, a new selection, a failed
        // validation or Invalidate clears it.
        if (playClaimed || !CanPlay(currentSource))
        {
            return false;
        }

        playClaimed = true;
        return true;
    }

    public void ReleasePlayClaim()
    {
        playClaimed = false;
    }

    private static string Normalize(string value)
    {
        // Turns backslashes into slashes and drops trailing slashes only above three characters.
        // "C:\Game\" becomes "C:/Game", while "C:\" stays "C:/".
        var normalized = (value?.Trim() ?? string.Empty).Replace('\\', '/');
        return normalized.Length <= 3 ? normalized : normalized.TrimEnd('/');
    }
}
