/*
 * Adds a read-only list of citizen target entries to the nested menu-option record, as one part of
 * the partial controller class and the partial record.
 */
using System.Collections.Generic;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        private sealed partial record CitizenWhereIsMenuOptionV01
        {
            /// <summary>
            /// Init-only, so it is set only in an object initializer or a with-expression; with no
            /// initializer it stays null when omitted.
            /// </summary>
            public IReadOnlyList<ArenaCitizenWhereIsTargetV01> NamedTargets { get; init; }
        }
    }
}
