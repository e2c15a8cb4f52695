namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// Where the selected original-files folder stands in the launcher window: nothing chosen, chosen
/// but not yet checked, being checked, passed, refused, or changed after it passed.
/// </summary>
internal enum LauncherSourceValidationPhaseV01
{
    Missing,
    Selected,
    Validating,
    Validated,
    Invalid,
    SourceChanged
}
