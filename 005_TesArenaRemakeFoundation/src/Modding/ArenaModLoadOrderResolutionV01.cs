/*
 * Holds the result of resolving mod load order: the mods to activate in their final load order,
 * the mods turned away, and the diagnostics gathered while deciding.
 */
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Modding
{
    public sealed class ArenaModLoadOrderResolutionV01
    {
        public IReadOnlyList<ArenaLoadedModPackageV01> ActiveMods { get; }
        public IReadOnlyList<ArenaLoadedModPackageV01> RejectedMods { get; }
        public IReadOnlyList<ArenaModDiagnosticV01> Diagnostics { get; }
        /// <summary>
        /// True if any diagnostic has severity ERROR, in any letter case; a diagnostic with any
        /// other severity string does not count.
        /// </summary>
        public bool HasErrors => Diagnostics.Any(d =>
            string.Equals(d.Severity, "ERROR", System.StringComparison.OrdinalIgnoreCase));

        public ArenaModLoadOrderResolutionV01(
            IReadOnlyList<ArenaLoadedModPackageV01> activeMods,
            IReadOnlyList<ArenaLoadedModPackageV01> rejectedMods,
            IReadOnlyList<ArenaModDiagnosticV01> diagnostics)
        {
            ActiveMods = activeMods;
            RejectedMods = rejectedMods;
            Diagnostics = diagnostics;
        }
    }
}
