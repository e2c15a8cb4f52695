/*
 * Draws the custom-spell maker panel shown while a Magic service is active, and routes its input.
 * Each frame DrawSourceSpellmaker checks its state, prices a canonicalized copy of the draft,
 * composes the screen, then gives input to exactly one mode in fixed priority: reset confirmation,
 * name entry, effect editor, or the main control list. The main list has controls 0–6 plus one
 * control per effect. The editor works on a flat row list that BuildSourceSpellmakerRows rebuilds
 * on every call, so row indices always match the current draft. The modes share
 * activeSpellmakerDraft, the two selection indices, the mode flags and spellmakerAdjustmentFrame,
 * which allows only one value change per frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        private void DrawSourceSpellmaker()
        {
            // The panel cannot run without a draft, a game, or an active Magic service. If any is
            // missing, the spellmaker state is discarded and the service panel is shown instead.
            if (activeSpellmakerDraft == null || game == null ||
                PlayableController?.ActiveService?.Family != ArenaServiceFamilyV01.Magic)
            {
                ResetSourceSpellmaker();
                SwitchSourcePanel("SERVICE");
                return;
            }
            // An open spellbook modal takes the whole frame, so nothing below draws or reads
            // input.
            if (DrawSourceSpellbookModal()) return;

            var rows = BuildSourceSpellmakerRows(activeSpellmakerDraft);
            // The rows always include a DONE EDITING row, so the count is at least 1 and the clamp
            // range is valid. The clamp also pulls the selection back when removing an effect
            // shortens the list.
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, rows.Count - 1);
            // Controls run from 0 to 6, then one per effect from 7 upward. With two effects the
            // valid range is 0..8.
            selectedSpellmakerControl = Math.Clamp(selectedSpellmakerControl, 0, 6 + activeSpellmakerDraft.Effects.Count);
            uint price = 0; int cost = 0; string error = "";
            var displayedTarget = activeSpellmakerDraft.Target;
            var displayedElement = activeSpellmakerDraft.Element;
            // An empty draft is not priced, so it shows price 0 and cost 0. When effects exist,
            // the canonicalized preview supplies the target and element shown, which may differ
            // from the raw draft values.
            if (activeSpellmakerDraft.Effects.Count > 0)
            {
                try
                {
                    var candidate = SpellmakerPreviewSpecification(activeSpellmakerDraft);
                    string serialized = PlayableController.SerializeMagesGuildCustomSpell(candidate);
                    price = PlayableController.QuoteMagesGuildCustomSpell(serialized);
                    cost = ArenaGlobalRpgMathV01.CastingCost(candidate.StoredPointCost, game.Rpg.StoredLevel);
                    displayedTarget = candidate.Target;
                    displayedElement = candidate.Element;
                }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
                {
                    error = ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(ex.Message);
                }
            }
            string[] effectLines = activeSpellmakerDraft.Effects.Select(effect =>
            {
                string sub = ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype).OriginalName;
                return $"{registry.Effect((int)effect.EffectId).OriginalName}" +
                    (sub.Length == 0 ? "" : $": {sub}");
            }).ToArray();
            // The lambda ignores the index; it only needs the draft for the spell-wide flag bits.
            string[] effectSummaries = activeSpellmakerDraft.Effects.Select((effect, index) =>
                BuildCompactSpellmakerEffectSummary(effect, activeSpellmakerDraft)).ToArray();
            // The status has a fixed priority: the name-entry hint first, then a pricing error,
            // then the last stored status.
            string status = spellmakerNameEntryActive
                ? "Type spell name. Enter accepts; Escape leaves name entry."
                : error.Length != 0 ? error : spellmakerStatus;
            // Passing -1 as the highlighted control hides the main-list highlight while the effect
            // editor overlay is open.
            vanilla.ComposeSpellmaker(game.CharacterName, game.Rpg.DisplayLevel, game.Rpg.Gold,
                activeSpellmakerDraft.Name, SpellmakerTargetLabel(displayedTarget),
                displayedElement.ToString(), price, cost, effectLines, effectSummaries,
                spellmakerEditorOpen ? -1 : selectedSpellmakerControl, spellmakerNameEntryActive, status);
            // The reset confirmation is modal and returns before any other input is read. Back
            // closes it without discarding. Navigation, Left or Right toggles between Yes and No.
            // Activate or a click on Yes/No commits the choice.
            if (spellmakerResetRequested)
            {
                vanilla.OverlayServicePurchaseConfirmation("Discard this spell and start a new one?", spellmakerResetAccepted);
                if (ConsumeSourceMenuBack())
                {
                    spellmakerResetRequested = false;
                    return;
                }
                if (ConsumeSourceMenuNavigation(false) != 0 || IntentDown(ArenaInputIntentV01.Left) ||
                    IntentDown(ArenaInputIntentV01.Right))
                    if (ConsumeSpellmakerAdjustment()) spellmakerResetAccepted = !spellmakerResetAccepted;
                // If a toggle already used this frame's adjustment, Activate in the same frame is
                // ignored.
                bool activated = IntentDown(ArenaInputIntentV01.Activate) && ConsumeSpellmakerAdjustment();
                if (TryConsumeSourcePointer(0, out var resetPointer))
                {
                    if (ArenaClassicGameStartRendererV01.ServicePurchaseYesRectangle.Contains(resetPointer))
                    { spellmakerResetAccepted = true; activated = true; }
                    else if (ArenaClassicGameStartRendererV01.ServicePurchaseNoRectangle.Contains(resetPointer))
                    { spellmakerResetAccepted = false; activated = true; }
                }
                if (activated)
                {
                    spellmakerResetRequested = false;
                    // Only an accepted reset replaces the draft; declining just closes the prompt.
                    if (spellmakerResetAccepted) InitializeSourceSpellmakerDraft(
                        "Choose Effects to add an effect.");
                }
                return;
            }
            if (spellmakerNameEntryActive) { HandleSpellmakerNameEntry(); return; }
            if (spellmakerEditorOpen) { DrawSpellmakerEffectEditor(rows); return; }
            if (ConsumeSourceMenuBack()) { LeaveSourceSpellmaker(); return; }
            int move = ConsumeSourceMenuNavigation(false);
            // Navigation is clamped rather than wrapped, so it stops at control 0 and at the last
            // effect control.
            if (move != 0) selectedSpellmakerControl = Math.Clamp(selectedSpellmakerControl + move, 0, 6 + effectLines.Length);
            int keyChange = IntentDown(ArenaInputIntentV01.Left) ? -1 : IntentDown(ArenaInputIntentV01.Right) ? 1 : 0;
            // Left and Right change only the Target (1) and Element (2) controls, in either
            // direction. Other controls ignore them.
            if (keyChange != 0 && selectedSpellmakerControl is 1 or 2 && ConsumeSpellmakerAdjustment())
            { ActivateSpellmakerControl(selectedSpellmakerControl, keyChange); return; }
            if (IntentDown(ArenaInputIntentV01.Activate) && ConsumeSpellmakerAdjustment()) { ActivateSpellmakerControl(selectedSpellmakerControl, 1); return; }
            if (!TryConsumeSourcePointer(0, out var pointer)) return;
            // Each control's rectangle is hit-tested in order. The first one that contains the
            // click is selected and activated forward.
            for (int control = 0; control < 7 + effectLines.Length; control++)
                if (ArenaClassicGameStartRendererV01.SpellmakerControlRectangle(control).Contains(pointer))
                {
                    selectedSpellmakerControl = control;
                    ActivateSpellmakerControl(control, 1);
                    return;
                }
        }

        /// <summary>
        /// Any target value not listed falls back to its enum name.
        /// </summary>
        private static string SpellmakerTargetLabel(ArenaSpellTargetV01 target) => target switch
        {
            ArenaSpellTargetV01.CasterOnly => "Caster only",
            ArenaSpellTargetV01.TargetTouch => "1 Target, Touch",
            ArenaSpellTargetV01.TargetRange => "1 Target at Range",
            ArenaSpellTargetV01.AreaCaster => "Area - Centered on Caster",
            ArenaSpellTargetV01.AreaRangeExplosion => "Area - at Range, Explosion",
            _ => target.ToString(),
        };

        /// <summary>
        /// The direction argument matters only for Target and Element; Name is always applied with
        /// +1.
        /// </summary>
        private void ActivateSpellmakerControl(int control, int direction)
        {
            if (activeSpellmakerDraft == null) return;
            switch (control)
            {
                case 0: ApplySpellmakerRow(new(){Kind=ArenaSpellmakerRowKindV01.Name},1); break;
                case 1: ApplySpellmakerRow(new(){Kind=ArenaSpellmakerRowKindV01.Target},direction); break;
                case 2: ApplySpellmakerRow(new(){Kind=ArenaSpellmakerRowKindV01.Element},direction); break;
                // Opening the reset prompt always starts with No selected, so a stray Activate
                // cannot discard the spell.
                case 4: spellmakerResetRequested=true; spellmakerResetAccepted=false; break;
                case 5: CommitSourceSpellmaker(); break;
                case 6: LeaveSourceSpellmaker(); break;
                // Control 3 and every effect control (7 and up) end here and open the effect
                // editor. Control 3 starts on row 0. An effect control starts on that effect's
                // header row; if that row is not found, it falls back to row 0. For example,
                // control 8 selects the header of effect index 1.
                default:
                    spellmakerEditorOpen=true;
                    var rows=BuildSourceSpellmakerRows(activeSpellmakerDraft);
                    int effectIndex=control-7;
                    selectedInventoryRow=control >= 7
                        ? Math.Max(0,rows.FindIndex(row=>row.Kind==ArenaSpellmakerRowKindV01.Effect && row.EffectIndex==effectIndex))
                        : 0;
                    // Hands the classic input helper the left mouse button state at the moment the
                    // editor opens.
                    classicInput.EnterState(Input.GetMouseButton(0));
                    break;
            }
        }

        /// <summary>
        /// The overlay shows the rows plus a price line computed from a fresh preview, so edits
        /// show up in the next frame's price.
        /// </summary>
        private void DrawSpellmakerEffectEditor(List<ArenaSpellmakerRowV01> rows)
        {
            vanilla.OverlaySpellmakerEditor(rows.Select(row => row.Label).ToArray(),
                selectedInventoryRow, SpellmakerPreviewDetail(activeSpellmakerDraft));
            if (ConsumeSourceMenuBack()) { spellmakerEditorOpen = false; return; }
            int move = ConsumeSourceMenuNavigation(false);
            if (move != 0) selectedInventoryRow = Math.Clamp(selectedInventoryRow + move, 0, rows.Count - 1);
            // In the editor, Activate counts as +1, the same as Right.
            int amount = IntentDown(ArenaInputIntentV01.Left) ? -1
                : IntentDown(ArenaInputIntentV01.Right) || IntentDown(ArenaInputIntentV01.Activate) ? 1 : 0;
            // The row under the selection is applied with the chosen amount. The code returns at
            // once because the change can alter the row list.
            if (amount != 0 && ConsumeSpellmakerAdjustment())
            { ApplySpellmakerRow(rows[selectedInventoryRow], amount); return; }
            if (!TryConsumeSourcePointer(0, out var pointer)) return;
            if (ArenaClassicGameStartRendererV01.SpellmakerEditorDoneRectangle.Contains(pointer))
            { spellmakerEditorOpen = false; return; }
            if (ArenaClassicGameStartRendererV01.SpellmakerEditorUpRectangle.Contains(pointer))
            { selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1); return; }
            if (ArenaClassicGameStartRendererV01.SpellmakerEditorDownRectangle.Contains(pointer))
            { selectedInventoryRow = Math.Min(rows.Count - 1, selectedInventoryRow + 1); return; }
            // Up to 9 rows are visible at a time, starting at a scroll offset worked out from the
            // selection and row count. Visible slot v maps to row first + v.
            int first = ArenaClassicGameStartRendererV01.SpellmakerEditorStart(selectedInventoryRow, rows.Count);
            for (int visible = 0; visible < 9 && first + visible < rows.Count; visible++)
            {
                if (!ArenaClassicGameStartRendererV01.SpellmakerEditorRowRectangle(visible).Contains(pointer)) continue;
                selectedInventoryRow = first + visible;
                // A click on the left adjust arrow decreases the value. A click on the right
                // arrow, or anywhere on an action row (add, remove, done), applies +1. A click
                // elsewhere on a value row only selects it.
                if (ArenaClassicGameStartRendererV01.SpellmakerEditorAdjustRectangle(visible, false).Contains(pointer))
                { ApplySpellmakerRow(rows[selectedInventoryRow], -1); return; }
                if (ArenaClassicGameStartRendererV01.SpellmakerEditorAdjustRectangle(visible, true).Contains(pointer) ||
                    rows[selectedInventoryRow].Kind is ArenaSpellmakerRowKindV01.AddEffect
                        or ArenaSpellmakerRowKindV01.RemoveEffect or ArenaSpellmakerRowKindV01.Return)
                    ApplySpellmakerRow(rows[selectedInventoryRow], 1);
                return;
            }
        }

        /// <summary>
        /// Only one adjustment goes through per Unity frame. If this routine runs more than once in
        /// a frame, as IMGUI does across Layout and Repaint events, a single key press still
        /// changes a value only once.
        /// </summary>
        private bool ConsumeSpellmakerAdjustment()
        {
            if (spellmakerAdjustmentFrame == Time.frameCount) return false;
            spellmakerAdjustmentFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// This is the same exit as the failed-state guard: discard the spellmaker state, then
        /// return to the service panel.
        /// </summary>
        private void LeaveSourceSpellmaker()
        {
            ResetSourceSpellmaker();
            SwitchSourcePanel("SERVICE");
        }

        /// <summary>
        /// Each effect adds a header row, a subtype row, one row per formula parameter, and
        /// optional light and break-on-hit flag rows. The list ends with ADD EFFECT, REMOVE LAST
        /// EFFECT and DONE EDITING. Example: one effect with two parameters and a light mask gives
        /// 5 rows, plus ADD, REMOVE and DONE, for 8 in total.
        /// </summary>
        private List<ArenaSpellmakerRowV01> BuildSourceSpellmakerRows(ArenaCustomSpellSpecificationV01 specification)
        {
            var rows = new List<ArenaSpellmakerRowV01>();
            for (int effectIndex = 0; effectIndex < specification.Effects.Count; effectIndex++)
            {
                var effect = specification.Effects[effectIndex];
                var definition = registry.Effect((int)effect.EffectId);
                var subtype = ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype);
                var formula = ArenaSpellmakerRuntimeV01.FormulaProfile(subtype.FormulaId);
                rows.Add(new(){Label=$"EFFECT {effectIndex + 1}: {definition.OriginalName}",Kind=ArenaSpellmakerRowKindV01.Effect,EffectIndex=effectIndex});
                rows.Add(new(){Label="  SUBTYPE: " + (subtype.OriginalName.Length == 0 ? "DEFAULT" : subtype.OriginalName),
                    Kind=ArenaSpellmakerRowKindV01.Subtype,EffectIndex=effectIndex});
                // ParameterIndex indexes P0..P5 directly, so formula rules must use indices 0–5.
                ushort[] values = { effect.P0, effect.P1, effect.P2, effect.P3, effect.P4, effect.P5 };
                foreach (var rule in formula.Parameters)
                    rows.Add(new(){Label=$"  {SpellmakerParameterLabel(subtype.DescriptionTemplateId, rule.ParameterIndex)}: {values[rule.ParameterIndex]}",
                        Kind=ArenaSpellmakerRowKindV01.Parameter,EffectIndex=effectIndex,ParameterIndex=rule.ParameterIndex});
                // The flag bits live on the spell, not on the effect, and each formula only
                // supplies a mask. Two effects whose masks share a bit therefore always show the
                // same setting.
                if (formula.BehaviorFlagsLowMask != 0)
                    rows.Add(new(){Label="  LIGHT: " + ((specification.BehaviorFlagsLow & formula.BehaviorFlagsLowMask) != 0 ? "PROJECTILE" : "FOLLOWS CASTER"),
                        Kind=ArenaSpellmakerRowKindV01.LowFlag,EffectIndex=effectIndex});
                if (formula.BehaviorFlagsHighMask != 0)
                    rows.Add(new(){Label="  BREAK ON HOSTILE HIT: " + ((specification.BehaviorFlagsHigh & formula.BehaviorFlagsHighMask) != 0 ? "YES" : "NO"),
                        Kind=ArenaSpellmakerRowKindV01.HighFlag,EffectIndex=effectIndex});
            }
            // ADD EFFECT appears only below three effects, and only when at least one effect id is
            // still compatible with the draft.
            if (specification.Effects.Count < 3 && CompatibleSpellmakerEffectIds(specification, -1).Count != 0)
                rows.Add(new(){Label="ADD EFFECT",Kind=ArenaSpellmakerRowKindV01.AddEffect});
            if (specification.Effects.Count > 0) rows.Add(new(){Label="REMOVE LAST EFFECT",Kind=ArenaSpellmakerRowKindV01.RemoveEffect});
            rows.Add(new(){Label="DONE EDITING",Kind=ArenaSpellmakerRowKindV01.Return});
            return rows;
        }

        /// <summary>
        /// This is the one-line version of the editor rows for the main screen, in the same order:
        /// parameters, then light, then break flag. For example, it might read "Min: 5; Max: 10;
        /// Caster".
        /// </summary>
        private string BuildCompactSpellmakerEffectSummary(ArenaSpellEffectSlotV01 effect, ArenaCustomSpellSpecificationV01 specification)
        {
            var subtype = ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype);
            var formula = ArenaSpellmakerRuntimeV01.FormulaProfile(subtype.FormulaId);
            ushort[] values = { effect.P0, effect.P1, effect.P2, effect.P3, effect.P4, effect.P5 };
            var parts = new List<string>();
            foreach (var rule in formula.Parameters)
                parts.Add($"{SpellmakerCompactParameterLabel(subtype.DescriptionTemplateId, rule.ParameterIndex)}: {values[rule.ParameterIndex]}");
            if (formula.BehaviorFlagsLowMask != 0)
                parts.Add((specification.BehaviorFlagsLow & formula.BehaviorFlagsLowMask) != 0 ? "Projectile" : "Caster");
            if (formula.BehaviorFlagsHighMask != 0)
                parts.Add("Break:" + ((specification.BehaviorFlagsHigh & formula.BehaviorFlagsHighMask) != 0 ? "Y" : "N"));
            return string.Join("; ", parts);
        }

        /// <summary>
        /// The template groups are checked in order, and the first match wins. The grouping must
        /// match SpellmakerParameterLabel so that short and long labels describe the same
        /// parameter.
        /// </summary>
        private static string SpellmakerCompactParameterLabel(int template, int parameter)
        {
            // The minimum/maximum-range family labels all six parameter slots. Any index outside
            // 0–5 gets "Amt".
            if (template is 6 or 7 or 8 or 18 or 19 or SourceRestPresentationTicksPerCycle or 24 or 30) return parameter switch
            {
                0 => "Min", 1 => "Max", 2 => "+Min", 3 => "+Max", 4 => "/Lvls", 5 => "Dur", _ => "Amt",
            };
            if (template is 10 or 22) return "Walls";
            if (template is 11 or 23) return "Floors";
            if (template == 31) return "Amt";
            if (template == 35) return parameter == 0 ? "Light" : "Rnds/lvl";
            if (template == 38) return parameter switch { 0 => "HP/pulse", 1 => "Rnds/pulse", _ => "Rnds/lvl" };
            if (template is 27 or 29) return parameter switch { 0 => "Pts", 1 => "Rec", 4 => "RecInt", _ => "Rnds/lvl" };
            if (template is 33 or 34) return parameter switch { 0 => "Base", 1 => "+Rnds", _ => "/Lvls" };
            if (template is 9 or 32) return parameter switch { 0 => "HP", 1 => "+HP", _ => "/Lvls" };
            // Templates not matched above share this layout. Slots 0, 2 and 5 vary by template,
            // and slots 1, 3 and 4 are the same for all.
            return parameter switch
            {
                0 => template == 28 ? "Res%" : "Chance%",
                1 => "+%",
                2 => template is 0 or 4 ? "Loss" : template == 1 ? "Dmg/pulse" : "Lvls/dur",
                3 => "Int",
                4 => "/Lvls",
                5 => template == 26 ? "Rad" : template is 0 or 1 or 4 ? "Rnds/lvl" : "Dur",
                _ => "Amt",
            };
        }

        /// <summary>
        /// This is the full-length label set for the editor rows, template for template matching
        /// the compact labels.
        /// </summary>
        private static string SpellmakerParameterLabel(int template, int parameter)
        {
            if (template is 6 or 7 or 8 or 18 or 19 or SourceRestPresentationTicksPerCycle or 24 or 30) return parameter switch
            {
                0 => "Minimum amount", 1 => "Maximum amount", 2 => "Bonus minimum",
                3 => "Bonus maximum", 4 => "Levels per bonus", 5 => "Duration (rounds)", _ => "Amount",
            };
            if (template is 10 or 22) return "Walls";
            if (template is 11 or 23) return "Floors";
            if (template == 31) return "Amount transferred";
            if (template == 35) return parameter == 0 ? "Light intensity" : "Rounds per level";
            if (template == 38) return parameter switch
            {
                0 => "Health per pulse", 1 => "Rounds per pulse", _ => "Rounds per level",
            };
            if (template is 27 or 29) return parameter switch
            {
                0 => "Attribute points", 1 => "Recovery per interval", 4 => "Recovery interval (rounds)", _ => "Rounds per level",
            };
            if (template is 33 or 34) return parameter switch
            {
                0 => "Base rounds", 1 => "Bonus rounds", _ => "Levels per bonus",
            };
            if (template is 9 or 32) return parameter switch
            {
                0 => "Hit points", 1 => "Bonus hit points", _ => "Levels per bonus",
            };
            return parameter switch
            {
                0 => template == 28 ? "Resistance (%)" : "Chance (%)",
                1 => "Bonus (%)",
                2 => template is 0 or 4 ? "Attribute loss" : template == 1 ? "Damage per pulse" : "Levels per duration",
                3 => "Interval (rounds)",
                4 => "Levels per bonus",
                5 => template == 26 ? "Radius (meters)" : template is 0 or 1 or 4 ? "Rounds per level" : "Duration (rounds)",
                _ => "Amount",
            };
        }

        /// <summary>
        /// The copy leaves the player's draft untouched. It renumbers effect slots 0..n-1 in list
        /// order and substitutes "Preview" for a blank name, so an unnamed draft can still be
        /// priced. The controller's canonical form is returned; it may adjust target or element.
        /// </summary>
        private ArenaCustomSpellSpecificationV01 SpellmakerPreviewSpecification(
            ArenaCustomSpellSpecificationV01 specification)
        {
            var draft = new ArenaCustomSpellSpecificationV01
            {
                Name = string.IsNullOrWhiteSpace(specification.Name) ? "Preview" : specification.Name,
                Target = specification.Target,
                Element = specification.Element,
                BehaviorFlagsLow = specification.BehaviorFlagsLow,
                BehaviorFlagsHigh = specification.BehaviorFlagsHigh,
                Effects = specification.Effects.Select((effect, index) => effect with { Slot = index }).ToList(),
            };
            return PlayableController.CanonicalizeMagesGuildCustomSpell(draft);
        }

        /// <summary>
        /// This runs the same preview, serialize, quote and casting-cost steps as the main screen,
        /// with the player's gold added. Errors become a player-visible message instead of an
        /// exception.
        /// </summary>
        private string SpellmakerPreviewDetail(ArenaCustomSpellSpecificationV01 specification)
        {
            if (PlayableController == null || game == null) return "SPELLMAKER UNAVAILABLE";
            try
            {
                var draft = SpellmakerPreviewSpecification(specification);
                string serialized = PlayableController.SerializeMagesGuildCustomSpell(draft);
                uint price = PlayableController.QuoteMagesGuildCustomSpell(serialized);
                // The casting cost comes from the spell's stored point cost scaled by the
                // character's stored level, not the displayed level.
                int spellPoints = ArenaGlobalRpgMathV01.CastingCost(draft.StoredPointCost, game.Rpg.StoredLevel);
                return $"Price: {price}   Spell points: {spellPoints}   Gold: {game.Rpg.Gold}";
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
            { return ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(ex.Message); }
        }

        private void HandleSpellmakerNameEntry()
        {
            if (activeSpellmakerDraft == null) return;
            // Only KeyDown events are handled, so keys held or released do not repeat into the
            // name.
            var e = Event.current; if (e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                // A blank or whitespace-only name is rejected and name entry stays open. An
                // accepted name is trimmed before the mode closes.
                if (string.IsNullOrWhiteSpace(activeSpellmakerDraft.Name)) spellmakerStatus = "You must name this spell!\r";
                else { activeSpellmakerDraft.Name = activeSpellmakerDraft.Name.Trim(); spellmakerNameEntryActive = false; spellmakerStatus = "NAME ACCEPTED"; }
                e.Use();
            }
            else if (e.keyCode == KeyCode.Escape) { spellmakerNameEntryActive = false; spellmakerStatus = "NAME ENTRY CANCELLED"; e.Use(); }
            else if (e.keyCode == KeyCode.Backspace) { if (activeSpellmakerDraft.Name.Length>0)activeSpellmakerDraft.Name=activeSpellmakerDraft.Name[..^1]; e.Use(); }
            else if (e.character is >= ' ' and <= '~' && activeSpellmakerDraft.Name.Length < 31) { activeSpellmakerDraft.Name += e.character; e.Use(); }
        }
    }
}
