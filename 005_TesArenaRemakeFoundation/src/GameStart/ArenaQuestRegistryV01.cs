using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaQuestRegistryV01
{
    public List<string> ArtifactQuests { get; set; } = new(); // coll??
    public List<string> GeneratedFamilies { get; set; } = new(); // coll??
    public object Artifact(object arg0) { throw new NotImplementedException(); } // TODO {'.ArtifactMapHintText': 1}
    public string SchemaId { get; set; } = "";
    public string CompilerId { get; set; } = "";
    public string SourceRegistrySha256 { get; set; } = "";
    public string MainQuestId { get; set; } = "";
    public string OpeningRiaSectionId { get; set; } = "";
    public string OpeningRiaText { get; set; } = "";
    public string FirstCampaignSectionId { get; set; } = "";
    public string FirstCampaignText { get; set; } = "";
    public string FinalRiaSectionId { get; set; } = "";
    public string FinalRiaText { get; set; } = "";
    public string FinalPalaceJagarSectionId { get; set; } = "";
    public string FinalPalaceJagarText { get; set; } = "";
    public string JewelWarningSectionId { get; set; } = "";
    public string JewelWarningText { get; set; } = "";
    public string EmperorThanksSectionId { get; set; } = "";
    public string EmperorThanksText { get; set; } = "";
    public string ChampionSectionId { get; set; } = "";
    public string ChampionText { get; set; } = "";
    public string EndingReflectionSectionId { get; set; } = "";
    public string EndingReflectionText { get; set; } = "";
    public int JagarBasePercent { get; set; }
    public int JagarAdditionalPercentPerPiece { get; set; }
    public List<string> QuestAudioAssets { get; set; } = new();
    public Dictionary<string, string> MainQuestClueSections { get; set; } = new(); // coll?
    public List<string> MainStages { get; set; } = new(); // coll??
    public List<string> Cinematics { get; set; } = new(); // coll??
    public object CinematicSequences { get; set; } // ??
    public object DialogueTokenContracts { get; set; } // ??
    public void Validate() { throw new NotImplementedException(); } // TODO {'void': 3}
    public void Stage(int arg0) { throw new NotImplementedException(); } // TODO {}
    public ArenaCinematicDefinitionV01 Cinematic(string arg0) { throw new NotImplementedException(); } // TODO {'ArenaCinematicDefinitionV01': 1}
    public ArenaQuestAnchorDefinitionV01 ResolveQuestAnchor(string arg0, int arg1, int arg2, int arg3, int arg4) { throw new NotImplementedException(); } // TODO {'ArenaQuestAnchorDefinitionV01': 1}
}
