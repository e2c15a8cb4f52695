/*
 * Runs two shop-panel flows for the game-start shell: a yes/no confirmation before a service
 * purchase, and the Mages Guild spellmaker editor that builds a custom spell draft. A chosen
 * service entry either goes straight to ExecuteSourceServiceEntry or waits in the pending-purchase
 * fields until DrawSourceServicePurchaseConfirmation resolves it. From there it commits a theft, a
 * previewed commerce request, or opens the spellmaker. The spellmaker redraws each frame from
 * activeSpellmakerDraft by rebuilding its row list, and input on the selected row is routed
 * through ApplySpellmakerRow, which edits the draft in place. Both flows report to the player
 * through selectedItemInformation, spellmakerStatus and AddMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.Access;
using TesArenaRemake.Foundation.ArenaScripts;
using TesArenaRemake.Foundation.Characters.Pickpocketing;
using TesArenaRemake.Foundation.GameMechanics;
using TesArenaRemake.Foundation.GameLoop;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.NoGame.Scenes;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.SourceAssets;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using UnityCursor = UnityEngine.Cursor;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    private void DrawSourceServicePurchaseConfirmation(
      IReadOnlyList<ArenaClassicInventoryLineV02> lines)
    {
      // Called every frame while a purchase waits for an answer, so the pending entry must already
      // be set; a missing entry is treated as a broken state and throws.
      ArenaServiceMenuEntryV01 entry = pendingServicePurchaseEntry ?? throw new InvalidOperationException("SOURCE_SHOP_PURCHASE_CONFIRMATION_MISSING");
      // A negotiated price, when one was stored, wins over the list price shown on the entry.
      uint price = pendingServicePurchasePrice ?? entry.Price;
      // The service list is recomposed underneath so the prompt overlays the current shop screen.
      // The highlighted choice comes from pendingServicePurchaseAccept.
      vanilla.ComposeServiceInventory(lines, selectedInventoryRow, "", game?.Rpg.Gold ?? 0U, game?.Rpg.DisplayLevel);
      vanilla.OverlayServicePurchaseConfirmation(ArenaSourceShopPurchaseFlowV01.ConfirmationPrompt(entry.Kind, price, entry.DurationDays), pendingServicePurchaseAccept);
      Event current = Event.current;
      // Y and N answer directly and consume the key event so no later handler in the same frame
      // sees it.
      bool accepted = current.type == UnityEngine.EventType.KeyDown && current.keyCode == KeyCode.Y;
      bool declined = current.type == UnityEngine.EventType.KeyDown && current.keyCode == KeyCode.N;
      if (accepted || declined)
      {
        current.Use();
        ResolveSourceServicePurchaseConfirmation(accepted);
      }
      else if (ConsumeSourceMenuBack())
      {
        ResolveSourceServicePurchaseConfirmation(false);
      }
      else
      {
        // With only two choices, any navigation step in either direction flips the highlight
        // between yes and no.
        if (ConsumeSourceMenuNavigation() != 0)
          pendingServicePurchaseAccept = !pendingServicePurchaseAccept;
        if (IntentDown(ArenaInputIntentV01.MenuActivate))
        {
          ResolveSourceServicePurchaseConfirmation(pendingServicePurchaseAccept);
        }
        else
        {
          // Without a left click there is nothing more to handle this frame. A click outside both
          // the yes and the no rectangles is ignored and the prompt stays open.
          if (!TryConsumeSourcePointer(0, out Vector2Int pointer))
            return;
          if (ArenaClassicGameStartRendererV01.ServicePurchaseYesRectangle.Contains(pointer))
          {
            ResolveSourceServicePurchaseConfirmation(true);
          }
          else
          {
            if (!ArenaClassicGameStartRendererV01.ServicePurchaseNoRectangle.Contains(pointer))
              return;
            ResolveSourceServicePurchaseConfirmation(false);
          }
        }
      }
    }

    private bool ResolveSourceServicePurchaseConfirmation(bool accept)
    {
      // The pending fields are read into locals first because the reset below clears them before
      // the purchase runs.
      ArenaServiceMenuEntryV01 entry = pendingServicePurchaseEntry ?? throw new InvalidOperationException("SOURCE_SHOP_PURCHASE_CONFIRMATION_MISSING");
      string id = pendingServicePurchaseNegotiationId;
      uint? price = pendingServicePurchasePrice;
      // On a decline, any open negotiation is abandoned here. On an accept it is kept alive and
      // its id is handed to ExecuteSourceServiceEntry, which abandons it itself if the purchase
      // fails.
      ResetSourceServicePurchaseConfirmation(!accept);
      if (!accept)
      {
        selectedItemInformation = "";
        return false;
      }
      return ExecuteSourceServiceEntry(entry, id, price);
    }

    /// <summary>
    /// Clears the pending purchase so the next confirmation starts clean, with the highlight back
    /// on yes.
    /// </summary>
    private void ResetSourceServicePurchaseConfirmation(bool abandonNegotiation)
    {
      // An empty negotiation id means no negotiation was opened, so there is nothing to abandon.
      if (abandonNegotiation && pendingServicePurchaseNegotiationId.Length != 0)
        PlayableController?.AbandonActiveServiceNegotiation(pendingServicePurchaseNegotiationId);
      pendingServicePurchaseEntry = null;
      pendingServicePurchaseNegotiationId = "";
      pendingServicePurchasePrice = new uint?();
      pendingServicePurchaseAccept = true;
    }

    /// <summary>
    /// Returns true only when something was actually committed. Spell creation opens the spellmaker
    /// instead of buying, and sneaking into an inn room or stealing stock bypass the commerce
    /// request path.
    /// </summary>
    private bool ExecuteSourceServiceEntry(
      ArenaServiceMenuEntryV01 entry,
      string negotiationId = "",
      uint? negotiatedPrice = null)
    {
        if (PlayableController == null) return false;
        if (entry.Kind == ArenaCommerceTransactionKindV01.SpellCreation)
          return BeginSourceSpellmaker();
        if (entry.SneakRoom)
        {
          // Theft results are shown as the raw result code followed by the player's current gold.
          ArenaTheftTransactionReceiptV01 receipt = PlayableController.AttemptActiveInnRoomSneak(entry.RoomIndex, entry.DurationDays);
          selectedItemInformation = receipt.ResultCode + " — GOLD " + (game?.Rpg.Gold ?? 0U).ToString();
          AddMessage(receipt.ResultCode);
          return receipt.Committed;
        }
        if (entry.StealStock)
        {
          ArenaTheftTransactionReceiptV01 theftReceipt = PlayableController.AttemptActiveServiceStockTheft(entry.StockEntryId);
          selectedItemInformation = theftReceipt.ResultCode + " — GOLD " + (game?.Rpg.Gold ?? 0U).ToString();
          AddMessage(theftReceipt.ResultCode);
          return theftReceipt.Committed;
        }
        // Builds a full request from the entry; fields a given kind does not use are copied
        // through unchanged. The negotiated price replaces the entry price when present.
        ArenaCommerceTransactionRequestV01 request = PlayableController.CreateActiveServiceRequest(entry.Kind);
        request.QuotedPrice = negotiatedPrice ?? entry.Price;
        request.NegotiationId = negotiationId;
        request.StockEntryId = entry.StockEntryId;
        request.ItemInstanceId = entry.ItemInstanceId;
        request.RoomIndex = entry.RoomIndex;
        request.DurationDays = entry.DurationDays;
        request.CureMask = entry.CureMask;
        request.SpellId = entry.SpellId;
        request.DrinkOriginalId = entry.DrinkOriginalId;
        // The preview runs before the commit so a refusal can be reported without changing game
        // state.
        ArenaCommerceTransactionPreviewV01 preview = PlayableController.PreviewActiveService(request);
        if (!preview.WouldCommit)
        {
          // Kinds that go through the confirmation prompt get a player-facing failure text; other
          // kinds show the raw result code.
          string failure = ArenaSourceShopPurchaseFlowV01.RequiresConfirmation(entry.Kind) ? ArenaSourceShopPurchaseFlowV01.PlayerVisibleFailure(entry.Kind, preview.ResultCode) : preview.ResultCode;
          selectedItemInformation = failure;
          AddMessage(failure);
          // A failed preview ends any negotiation tied to this purchase so it is not left open.
          if (negotiationId.Length != 0)
            PlayableController.AbandonActiveServiceNegotiation(negotiationId);
          return false;
        }
        ArenaCommerceTransactionReceiptV01 commerceReceipt = PlayableController.CommitActiveService(request);
        // After a drink is committed, the message depends on whether the gameplay status now
        // reports intoxication.
        if (commerceReceipt.Committed && entry.Kind == ArenaCommerceTransactionKindV01.Drink)
          AddMessage(PlayableController.CurrentGameplayStatus().Intoxicated ? "Drunk" : "Drink purchased.");
        // A successful purchase that needed confirmation clears the info line. Every other outcome
        // writes a line: a player-facing failure for confirmation kinds, otherwise the result code
        // with gold after the transaction, e.g. code X and 120 gold give "X — GOLD 120".
        if (commerceReceipt.Committed && ArenaSourceShopPurchaseFlowV01.RequiresConfirmation(entry.Kind))
        {
          selectedItemInformation = "";
        }
        else
        {
          selectedItemInformation = ArenaSourceShopPurchaseFlowV01.RequiresConfirmation(entry.Kind) ? ArenaSourceShopPurchaseFlowV01.PlayerVisibleFailure(entry.Kind, commerceReceipt.ResultCode) : string.Format("{0} — GOLD {1}", commerceReceipt.ResultCode, commerceReceipt.GoldAfter);
          AddMessage(selectedItemInformation);
        }
        if (!commerceReceipt.Committed && negotiationId.Length != 0)
          PlayableController.AbandonActiveServiceNegotiation(negotiationId);
        return commerceReceipt.Committed;
    }

    /// <summary>
    /// Opens the spellmaker only while a Mages Guild service is active and the player's class is
    /// spell-capable; otherwise it leaves a status code in the info line and returns false.
    /// </summary>
    private bool BeginSourceSpellmaker()
    {
      if ((PlayableController?.ActiveService?.Family != ArenaServiceFamilyV01.MagesGuild) || game == null)
      {
        selectedItemInformation = "ACTIVE_MAGES_GUILD_REQUIRED";
        return false;
      }
      if (!registry.Class(game.Rpg.ClassId).SpellCapable)
      {
        selectedItemInformation = "CLASS_CANNOT_CREATE_SPELLS";
        return false;
      }
      InitializeSourceSpellmakerDraft("SELECT A FIELD — LEFT/RIGHT CHANGE — ENTER CONFIRM");
      activePanel = "SPELLMAKER";
      selectedItemInformation = "";
      // Passes whether the left mouse button is held right now, so the classic input state starts
      // out knowing the button may already be down.
      classicInput.EnterState(Input.GetMouseButton(0));
      return true;
    }

    /// <summary>
    /// Starts from a blank draft with name entry off and the cursor on the first row. The status
    /// text is what the detail line shows next to the preview.
    /// </summary>
    private void InitializeSourceSpellmakerDraft(string status)
    {
      activeSpellmakerDraft = ArenaSourceSpellmakerAuthorityV01.CreateBlankDraft();
      spellmakerNameEntryActive = false;
      spellmakerStatus = status;
      selectedInventoryRow = 0;
    }

    private void DrawSourceSpellmaker()
    {
      // Checked every frame. If the draft is gone, the game is missing, or the active service is
      // no longer the Mages Guild, the editor is torn down and the service panel returns.
      if (activeSpellmakerDraft == null || game == null || (PlayableController?.ActiveService?.Family != ArenaServiceFamilyV01.MagesGuild))
      {
        ResetSourceSpellmaker();
        SwitchSourcePanel("SERVICE");
      }
      else
      {
        // Rows are rebuilt from the draft every frame, so their count changes as effects and
        // parameters change. The cursor is clamped again in case it now points past the end.
        List<ArenaSpellmakerRowV01> sourceSpellmakerRows = BuildSourceSpellmakerRows(activeSpellmakerDraft);
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, sourceSpellmakerRows.Count - 1));
        string detail = SpellmakerPreviewDetail(activeSpellmakerDraft);
        // While a name is being typed, the detail line shows typing help in place of the price
        // preview.
        if (spellmakerNameEntryActive)
          detail = "TYPE SPELL NAME — ENTER ACCEPTS — ESCAPE CANCELS";
        else if (!string.IsNullOrWhiteSpace(spellmakerStatus))
          detail = detail + " — " + spellmakerStatus;
        vanilla.ComposeInventory(
          sourceSpellmakerRows.Select(row => new ArenaClassicInventoryLineV02(row.Label, ArenaClassicGameStartRendererV01.SheetText, "")).ToArray(),
          selectedInventoryRow,
          "SPELLMAKER",
          detail,
          null,
          game?.Rpg.DisplayLevel,
          game?.Rpg.Gold);
        // Name entry takes all keyboard input; menu navigation, activation and pointer clicks are
        // skipped until it ends.
        if (spellmakerNameEntryActive)
        {
          HandleSpellmakerNameEntry();
        }
        else
        {
          if (ConsumeSourceMenuBack())
          {
            ResetSourceSpellmaker();
            SwitchSourcePanel("SERVICE");
          }
          else
          {
            int step = ConsumeSourceMenuNavigation();
            // BuildSourceSpellmakerRows always yields at least five rows (name, target, element,
            // done, return), so the upper clamp bound is never negative.
            if (step != 0)
              selectedInventoryRow = Math.Clamp(selectedInventoryRow + step, 0, sourceSpellmakerRows.Count - 1);
            // Left and right change the selected field backward or forward, and activate acts as a
            // forward step. Because each check is separate, more than one can apply in the same
            // frame.
            if (IntentDown(ArenaInputIntentV01.MovePrevious))
              ApplySpellmakerRow(sourceSpellmakerRows[selectedInventoryRow], -1);
            if (IntentDown(ArenaInputIntentV01.MoveNext))
              ApplySpellmakerRow(sourceSpellmakerRows[selectedInventoryRow], 1);
            if (IntentDown(ArenaInputIntentV01.MenuActivate))
              ApplySpellmakerRow(sourceSpellmakerRows[selectedInventoryRow], 1);
            if (!TryConsumeSourcePointer(0, out Vector2Int pointer))
              return;
            if (ArenaClassicGameStartRendererV01.InventoryScrollUpRectangle.Contains(pointer))
              selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1);
            else if (ArenaClassicGameStartRendererV01.InventoryScrollDownRectangle.Contains(pointer))
              selectedInventoryRow = Math.Min(sourceSpellmakerRows.Count - 1, selectedInventoryRow + 1);
            else if (ArenaClassicGameStartRendererV01.InventoryListRectangle.Contains(pointer))
            {
              // The first click on a list row only selects it; a click on the row that is already
              // selected applies it forward.
              int inventoryRow = selectedInventoryRow;
              selectedInventoryRow = InventoryRowAt(pointer, sourceSpellmakerRows.Count);
              if (inventoryRow != selectedInventoryRow)
                return;
              ApplySpellmakerRow(sourceSpellmakerRows[selectedInventoryRow], 1);
            }
            else
            {
              // A click inside the rectangle at x 0, y 180 with width 57 leaves the spellmaker
              // just as Escape does. Clicks anywhere else are ignored.
              if (!new RectInt(0, 180, 57, SourceRestPresentationTicksPerCycle).Contains(pointer))
                return;
              ResetSourceSpellmaker();
              SwitchSourcePanel("SERVICE");
            }
          }
        }
      }
    }

    /// <summary>
    /// Row order is name, target, element, then for each effect its effect, subtype, one row per
    /// profile parameter and optional flag rows, followed by add, remove, done and return. Rows
    /// carry their effect and parameter indices so ApplySpellmakerRow can find what to edit.
    /// </summary>
    private List<ArenaSpellmakerRowV01> BuildSourceSpellmakerRows(
      ArenaCustomSpellSpecificationV01 specification)
    {
      List<ArenaSpellmakerRowV01> rows = new List<ArenaSpellmakerRowV01>();
      rows.Add(new ArenaSpellmakerRowV01()
      {
        Label = ("NAME: " + specification.Name),
        Kind = ArenaSpellmakerRowKindV01.Name
      });
      rows.Add(new ArenaSpellmakerRowV01()
      {
        Label = string.Format("TARGET: {0}", specification.Target),
        Kind = ArenaSpellmakerRowKindV01.Target
      });
      rows.Add(new ArenaSpellmakerRowV01()
      {
        Label = string.Format("ELEMENT: {0}", specification.Element),
        Kind = ArenaSpellmakerRowKindV01.Element
      });
      for (int effectIndex = 0; effectIndex < specification.Effects.Count; ++effectIndex)
      {
        ArenaSpellEffectSlotV01 effect = specification.Effects[effectIndex];
        ArenaEffectDefinitionV01 effectDefinition = registry.Effect(effect.EffectId);
        // The subtype selects a formula profile. That profile decides which parameters and option
        // flags the effect exposes.
        ArenaSpellmakerSubtypeDefinitionV01 subtype = ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype);
        ArenaSpellmakerFormulaProfileV01 profile = ArenaSpellmakerRuntimeV01.FormulaProfile(subtype.FormulaId);
        rows.Add(new ArenaSpellmakerRowV01()
        {
          Label = string.Format("EFFECT {0}: {1}", effectIndex + 1, effectDefinition.OriginalName),
          Kind = ArenaSpellmakerRowKindV01.Effect,
          EffectIndex = effectIndex
        });
        rows.Add(new ArenaSpellmakerRowV01()
        {
          Label = "  SUBTYPE: " + (subtype.OriginalName.Length == 0 ? "DEFAULT" : subtype.OriginalName),
          Kind = ArenaSpellmakerRowKindV01.Subtype,
          EffectIndex = effectIndex
        });
        // Parameters are indexed by ParameterIndex into these six slot values, so a profile's
        // indices must lie in 0 to 5.
        ushort[] values = new ushort[6]
        {
          effect.P0,
          effect.P1,
          effect.P2,
          effect.P3,
          effect.P4,
          effect.P5
        };
        foreach (ArenaSpellmakerParameterRuleV01 parameter in profile.Parameters)
        {
          ArenaSpellmakerRowV01 parameterRow = new ArenaSpellmakerRowV01();
          parameterRow.Label = string.Format("  PARAMETER {0}: {1}  [{2}-{3} STEP {4}]", parameter.ParameterIndex, values[parameter.ParameterIndex], parameter.Minimum, parameter.Maximum, parameter.Step);
          parameterRow.Kind = ArenaSpellmakerRowKindV01.Parameter;
          parameterRow.EffectIndex = effectIndex;
          parameterRow.ParameterIndex = parameter.ParameterIndex;
          rows.Add(parameterRow);
        }
        // Option flags live on the spell as a whole, not on each effect; the row shows the
        // profile's mask in hex. For example, mask 0x04 is shown as "OPTION 04" and reads ON when
        // that bit is set in the spell's low flags.
        if (profile.BehaviorFlagsLowMask != (byte) 0)
          rows.Add(new ArenaSpellmakerRowV01()
          {
            Label = string.Format("  OPTION {0:X2}: ", profile.BehaviorFlagsLowMask) + ((specification.BehaviorFlagsLow & profile.BehaviorFlagsLowMask) == (byte) 0 ? "OFF" : "ON"),
            Kind = ArenaSpellmakerRowKindV01.LowFlag,
            EffectIndex = effectIndex
          });
        if (profile.BehaviorFlagsHighMask != (byte) 0)
          rows.Add(new ArenaSpellmakerRowV01()
          {
            Label = string.Format("  OPTION {0:X2}: ", profile.BehaviorFlagsHighMask) + ((specification.BehaviorFlagsHigh & profile.BehaviorFlagsHighMask) == (byte) 0 ? "OFF" : "ON"),
            Kind = ArenaSpellmakerRowKindV01.HighFlag,
            EffectIndex = effectIndex
          });
      }
      // Adding is offered only below three effects and only when some compatible effect exists.
      // Removal needs more than one effect, so a spell always keeps at least one.
      if (specification.Effects.Count < 3 && CompatibleSpellmakerEffectIds(specification).Count != 0)
        rows.Add(new ArenaSpellmakerRowV01()
        {
          Label = "ADD EFFECT",
          Kind = ArenaSpellmakerRowKindV01.AddEffect
        });
      if (specification.Effects.Count > 1)
        rows.Add(new ArenaSpellmakerRowV01()
        {
          Label = "REMOVE LAST EFFECT",
          Kind = ArenaSpellmakerRowKindV01.RemoveEffect
        });
      rows.Add(new ArenaSpellmakerRowV01()
      {
        Label = "DONE",
        Kind = ArenaSpellmakerRowKindV01.Create
      });
      rows.Add(new ArenaSpellmakerRowV01()
      {
        Label = "RETURN TO GUILD",
        Kind = ArenaSpellmakerRowKindV01.Return
      });
      return rows;
    }

    /// <summary>
    /// Produces the price, casting cost and gold line by canonicalizing the draft, serializing it,
    /// and quoting the serialized form. An invalid draft therefore shows up as a status message
    /// instead of a price.
    /// </summary>
    private string SpellmakerPreviewDetail(
      ArenaCustomSpellSpecificationV01 specification)
    {
      if (PlayableController == null || game == null)
        return "SPELLMAKER UNAVAILABLE";
      try
      {
        ArenaCustomSpellSpecificationV01 canonical = PlayableController.CanonicalizeMagesGuildCustomSpell(specification);
        string blob = PlayableController.SerializeMagesGuildCustomSpell(canonical);
        uint price = PlayableController.QuoteMagesGuildCustomSpell(blob);
        // Spell points come from the canonical stored cost scaled by the player's stored level
        // through the casting-cost formula.
        return string.Format("PRICE {0} — SPELL POINTS {1} — GOLD {2}", price, ArenaGlobalRpgMathV01.CastingCost(canonical.StoredPointCost, game.Rpg.StoredLevel), game.Rpg.Gold);
      }
      catch (Exception ex) when (ex is InvalidDataException || ex is InvalidOperationException || ex is ArgumentException)
      {
        return ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(ex.Message);
      }
    }

    /// <summary>
    /// Handles one key event per call. Enter accepts a non-blank name after trimming it, Escape
    /// leaves entry but keeps whatever was typed, and Backspace drops the last character.
    /// </summary>
    private void HandleSpellmakerNameEntry()
    {
      if (activeSpellmakerDraft == null)
        return;
      Event current = Event.current;
      if (current.type != UnityEngine.EventType.KeyDown)
        return;
      KeyCode keyCode = current.keyCode;
      if (keyCode == KeyCode.Return || keyCode == KeyCode.KeypadEnter)
      {
        if (string.IsNullOrWhiteSpace(activeSpellmakerDraft.Name))
        {
          // A blank name keeps name entry open so the player must type something or press Escape.
          spellmakerStatus = "You must name this spell!\r";
        }
        else
        {
          activeSpellmakerDraft.Name = activeSpellmakerDraft.Name.Trim();
          spellmakerNameEntryActive = false;
          spellmakerStatus = "NAME ACCEPTED";
        }
        current.Use();
      }
      else if (current.keyCode == KeyCode.Escape)
      {
        spellmakerNameEntryActive = false;
        spellmakerStatus = "NAME ENTRY CANCELLED";
        current.Use();
      }
      else if (current.keyCode == KeyCode.Backspace)
      {
        if (activeSpellmakerDraft.Name.Length != 0)
          activeSpellmakerDraft.Name = activeSpellmakerDraft.Name.Substring(0, activeSpellmakerDraft.Name.Length - 1);
        current.Use();
      }
      else
      {
        char character = current.character;
        // Only printable ASCII from space to tilde is accepted, and names stop growing at 31
        // characters; rejected keys are left unconsumed.
        if (character < ' ' || character > '~' || activeSpellmakerDraft.Name.Length >= 31)
          return;
        ArenaCustomSpellSpecificationV01 draft = activeSpellmakerDraft;
        string name = draft.Name;
        character = current.character;
        string typed = character.ToString();
        draft.Name = name + typed;
        current.Use();
      }
    }

    /// <summary>
    /// Direction is -1 for backward and +1 for forward or activate. Most edits change the draft in
    /// place and set the status to UPDATED, and the next frame's rebuild and preview reflect the
    /// change.
    /// </summary>
    private void ApplySpellmakerRow(ArenaSpellmakerRowV01 row, int direction)
    {
      if (activeSpellmakerDraft == null || PlayableController == null)
        return;
      try
      {
        switch (row.Kind)
        {
          case ArenaSpellmakerRowKindV01.Name:
            spellmakerNameEntryActive = true;
            spellmakerStatus = "";
            break;
          case ArenaSpellmakerRowKindV01.Target:
            // Target and element step through their enum values, wrapping between bounds 0 and 4
            // for target and 0 and 5 for element.
            activeSpellmakerDraft.Target = (ArenaSpellTargetV01) Wrap((int) activeSpellmakerDraft.Target + direction, 0, 4);
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.Element:
            activeSpellmakerDraft.Element = (ArenaSpellElementV01) Wrap((int) activeSpellmakerDraft.Element + direction, 0, 5);
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.Effect:
            CycleSpellmakerEffect(row.EffectIndex, direction);
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.Subtype:
            CycleSpellmakerSubtype(row.EffectIndex, direction);
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.Parameter:
            AdjustSpellmakerParameter(row.EffectIndex, row.ParameterIndex, direction);
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.LowFlag:
            ArenaSpellEffectSlotV01 lowFlagEffect = activeSpellmakerDraft.Effects[row.EffectIndex];
            // The toggled bits are the mask from the formula profile of this row's effect, so
            // flipping an option affects only those bits of the spell-wide flag byte.
            byte behaviorFlagsLowMask = ArenaSpellmakerRuntimeV01.FormulaProfile(ArenaSpellmakerRuntimeV01.Subtype(registry, lowFlagEffect.EffectId, lowFlagEffect.Subtype).FormulaId).BehaviorFlagsLowMask;
            activeSpellmakerDraft.BehaviorFlagsLow ^= behaviorFlagsLowMask;
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.HighFlag:
            ArenaSpellEffectSlotV01 highFlagEffect = activeSpellmakerDraft.Effects[row.EffectIndex];
            byte behaviorFlagsHighMask = ArenaSpellmakerRuntimeV01.FormulaProfile(ArenaSpellmakerRuntimeV01.Subtype(registry, highFlagEffect.EffectId, highFlagEffect.Subtype).FormulaId).BehaviorFlagsHighMask;
            activeSpellmakerDraft.BehaviorFlagsHigh ^= behaviorFlagsHighMask;
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.AddEffect:
            // The add row is built only when a compatible effect exists, so First has an element
            // here. The new slot takes the first compatible effect with default settings.
            byte sourceEffectId = CompatibleSpellmakerEffectIds(activeSpellmakerDraft).First<byte>();
            activeSpellmakerDraft.Effects.Add(ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, activeSpellmakerDraft.Effects.Count, sourceEffectId));
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.RemoveEffect:
            // The remove row appears only with more than one effect, so this never empties the
            // list.
            activeSpellmakerDraft.Effects.RemoveAt(activeSpellmakerDraft.Effects.Count - 1);
            spellmakerStatus = "UPDATED";
            break;
          case ArenaSpellmakerRowKindV01.Create:
            CommitSourceSpellmaker();
            break;
          case ArenaSpellmakerRowKindV01.Return:
            ResetSourceSpellmaker();
            SwitchSourcePanel("SERVICE");
            break;
        }
      }
      catch (Exception ex) when (ex is InvalidDataException || ex is InvalidOperationException || ex is ArgumentException)
      {
        spellmakerStatus = ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(ex.Message);
      }
    }

    /// <summary>
    /// Replaces the effect at this slot with the next or previous compatible effect, wrapping
    /// around the list. The slot is rebuilt from defaults, so its subtype and parameters reset.
    /// </summary>
    private void CycleSpellmakerEffect(int effectIndex, int direction)
    {
      if (activeSpellmakerDraft == null)
        return;
      List<byte> list = CompatibleSpellmakerEffectIds(activeSpellmakerDraft, effectIndex);
      if (list.Count == 0)
        return;
      // When the current effect is not in the list, IndexOf gives -1 and the step moves from
      // there.
      int index = list.IndexOf(activeSpellmakerDraft.Effects[effectIndex].EffectId);
      byte sourceEffectId = list[Wrap(index + direction, 0, list.Count - 1)];
      activeSpellmakerDraft.Effects[effectIndex] = ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, effectIndex, sourceEffectId);
      // Flags are normalized afterwards because the new effect's profile may expose different
      // option bits.
      NormalizeSpellmakerBehaviorFlags();
    }
}
