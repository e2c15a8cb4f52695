namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// Range of one spellmaker formula parameter: the value at ParameterIndex moves between
    /// Minimum and Maximum in steps of Step.
    /// </summary>
    public sealed record ArenaSpellmakerParameterRuleV01(
        int ParameterIndex,
        int Minimum,
        int Maximum,
        int Step);
}
