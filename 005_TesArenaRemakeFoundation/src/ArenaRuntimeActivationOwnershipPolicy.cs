namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Scheme ids of the graybox markers, kept in one place so every marker and the builder that
    /// fills it name the same scheme.
    /// </summary>
    public static class ArenaRuntimeActivationOwnershipPolicy
    {
        public const string TextureExportBridgeScheme = "arena-unity-texture-export-bridge-binding-v1";
        public const string ReplacementAudioScheme = "arena-replacement-audio-v1";
        public const string PlayableReadinessScheme = "arena-graybox-playable-readiness-v1";
        public const string ReplacementCatalogValidationScheme = "arena-replacement-catalog-validation-v1";
        public const string RebuildPlanScheme = "arena-graybox-first-dungeon-rebuild-plan-v1";
    }
}
