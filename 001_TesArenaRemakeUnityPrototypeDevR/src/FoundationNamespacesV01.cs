// The first commit imports these namespaces (using directives in this part), but none of their
// types is in this snapshot. Declaring them empty lets the using directives bind; a type added
// to one of them later simply joins it.
namespace TesArenaRemake.Foundation.Assets { }
namespace TesArenaRemake.Foundation.Audio { }
namespace TesArenaRemake.Foundation.CitizenRuntime { }
namespace TesArenaRemake.Foundation.Climate { }
namespace TesArenaRemake.Foundation.Combat { }
namespace TesArenaRemake.Foundation.CombatRuntime { }
namespace TesArenaRemake.Foundation.ContentData { }
namespace TesArenaRemake.Foundation.Core { }
namespace TesArenaRemake.Foundation.Dungeon { }
namespace TesArenaRemake.Foundation.EffectRuntime { }
namespace TesArenaRemake.Foundation.ExteriorHeightfield { }
namespace TesArenaRemake.Foundation.GameStart.Inventory { }
namespace TesArenaRemake.Foundation.Gameplay.Infiltration { }
namespace TesArenaRemake.Foundation.Gameplay.Interaction { }
namespace TesArenaRemake.Foundation.Gameplay.Inventory { }
namespace TesArenaRemake.Foundation.Gameplay.Trigger { }
namespace TesArenaRemake.Foundation.Graphics { }
namespace TesArenaRemake.Foundation.Interactions { }
namespace TesArenaRemake.Foundation.InteriorGeometry { }
namespace TesArenaRemake.Foundation.InteriorRuntime { }
namespace TesArenaRemake.Foundation.Journal { }
namespace TesArenaRemake.Foundation.Localization { }
namespace TesArenaRemake.Foundation.NPC { }
namespace TesArenaRemake.Foundation.Navigation { }
namespace TesArenaRemake.Foundation.Nomenclature { }
namespace TesArenaRemake.Foundation.Progression { }
namespace TesArenaRemake.Foundation.Quest { }
namespace TesArenaRemake.Foundation.Rng { }
namespace TesArenaRemake.Foundation.Save { }
namespace TesArenaRemake.Foundation.SourceMedia { }
namespace TesArenaRemake.Foundation.SourceProvenance { }
namespace TesArenaRemake.Foundation.WorldGeneration { }
namespace TesArenaRemake.Unity.Integration { }
