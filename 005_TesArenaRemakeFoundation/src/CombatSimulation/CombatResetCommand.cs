namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Request to restore the frozen fixture state; Command is the text recorded in the reset
    /// event.
    /// </summary>
    public sealed class CombatResetCommand
    {
        public CombatResetCommand()
            : this("RESET")
        {
        }

        public CombatResetCommand(string command)
        {
            Command = command;
        }

        public string Command { get; }
    }
}
