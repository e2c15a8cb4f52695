namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// The result of validating the selected original files: the report, and the receipt that
/// Prepare and Play need. The receipt is null whenever the report did not pass.
/// </summary>
internal sealed record DirectSourceValidationOutcomeV01(
    DirectSourcePreparationReport Report,
    LauncherValidatedSourceReceiptV01? Receipt);
