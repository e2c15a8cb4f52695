using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaGlobalRpgRegistryV01
{
    public object Effect(object arg0) { throw new NotImplementedException(); } // TODO {'ArenaEffectDefinitionV01': 1, '.OriginalName': 5, '.ElementSelectorRequired': 2, '.Subtypes': 1}
    public object Race(object arg0) { throw new NotImplementedException(); } // TODO {'.OriginalName': 10, 'ArenaRaceDefinitionV01': 1}
    public object Class(object arg0) { throw new NotImplementedException(); } // TODO {'.FullClassCode': 6, '.OriginalName': 13, 'ArenaClassDefinitionV01': 2, '.SpellCapable': 1}
    public object Artifact(object arg0) { throw new NotImplementedException(); } // TODO {'.OriginalSpellId': 1, '.OriginalName': 1}
    public List<string> Spells { get; set; } = new(); // coll??
    public ArenaSpellDefinitionV01 Spell(int arg0) { throw new NotImplementedException(); } // TODO {'.OriginalName': 1, 'ArenaSpellDefinitionV01': 2, '.Target': 1}
    public List<string> Attributes { get; set; } = new(); // coll??
    public static ArenaGlobalRpgRegistryV01 LoadFromAuthenticatedArtifacts(object arg0) { throw new NotImplementedException(); } // TODO {'ArenaGlobalRpgRegistryV01': 2}
    public static ArenaGlobalRpgRegistryV01 Load(string arg0) { throw new NotImplementedException(); } // TODO {'ArenaGlobalRpgRegistryV01': 2}
    public List<string> Races { get; set; } = new(); // coll??
    public List<string> Classes { get; set; } = new(); // coll??
    public List<string> MagicEffectRows { get; set; } = new(); // coll??
    public List<string> Shields { get; set; } = new(); // coll??
    public List<string> Qualities { get; set; } = new(); // coll??
    public object Quality(int arg0) { throw new NotImplementedException(); } // TODO {'.OriginalName': 2}
    public List<string> Artifacts { get; set; } = new(); // coll??
    public List<string> Weapons { get; set; } = new(); // coll??
    public List<string> Effects { get; set; } = new(); // coll??
    public object EffectCompatibility { get; set; } // ??
}
