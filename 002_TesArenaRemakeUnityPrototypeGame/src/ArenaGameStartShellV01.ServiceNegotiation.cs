/*
 * Runs the shop, inn and temple service flow: typing an inn stay length, bargaining over a price,
 * confirming a purchase, and carrying out the service through PlayableController. The inn duration
 * step prices the room and passes the entry to BeginSourceServiceNegotiation.
 * DrawSourceServiceNegotiation then switches between a choice menu and a counter-offer text field
 * until the offer is accepted, refused or cancelled. Accepted entries go to
 * ExecuteSourceServiceEntry, which runs a preview before committing. BeginSourceServiceEntry can
 * instead hold an entry in the pending-confirmation fields until the yes/no overlay resolves it.
 * The pending inn, active-negotiation and pending-purchase fields are shared across these methods,
 * so each path reads the values it needs before clearing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using UnityEngine.Audio;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 :
        MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Keyboard handler for the inn stay-length prompt. It does nothing unless an inn entry is
        /// waiting and the event is a key press. Each key it handles is consumed so other GUI
        /// handlers do not also act on it.
        /// </summary>
        private void HandleSourceInnDurationInput(Event input)
        {
            if (pendingInnDurationEntry == null || input.type != EventType.KeyDown)
                return;
            if (input.keyCode == KeyCode.Escape)
            {
                // Escape drops the pending entry and its text without pricing or negotiating
                // anything.
                pendingInnDurationEntry = null;
                pendingInnDurationText = "";
                input.Use();
                return;
            }
            if (input.keyCode == KeyCode.Backspace)
            {
                // Removes the last typed digit with the C# range operator; backspacing an empty
                // field is a no-op that still consumes the key.
                if (pendingInnDurationText.Length > 0)
                    pendingInnDurationText = pendingInnDurationText[..^1];
                input.Use();
                return;
            }
            if (input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter)
            {
                // When the action gate refuses, the key stays unconsumed and the pending entry and
                // text are kept, so the player can press Enter again.
                if (!TryConsumeSourceServiceAction())
                    return;
                var entry = pendingInnDurationEntry;
                var text = pendingInnDurationText;
                // Pending state is cleared before parsing, so text that fails to parse also ends
                // the prompt silently.
                pendingInnDurationEntry = null;
                pendingInnDurationText = "";
                input.Use();
                // A failed parse returns with the entry already discarded, so no price is quoted
                // and no negotiation starts.
                if (!ArenaTownServiceAuthorityV01.TryParseInnDurationDays(text, out var days))
                    return;
                entry.DurationDays = days;
                entry.InnDurationSelected = true;
                // The room price comes from the controller's quote for this room index and stay
                // length, not from the menu's list price.
                entry.Price = PlayableController.QuoteActiveInnRoom(entry.RoomIndex, days);
                // Builds the label from the room name plus the stay length, with a plural suffix.
                // For example, 1 gives "- 1 DAY" and 3 gives "- 3 DAYS".
                entry.Label = ArenaSourceServiceMenuAuthorityV01.InnRoomNames[entry.RoomIndex] +
                    $" - {days} DAY{(days == 1 ? "" : "S")}";
                BeginSourceServiceNegotiation(entry);
                return;
            }
            char character = input.character;
            if (character >= '0' && character <= '9')
            {
                // Only digit keys are accepted, with at most two characters, so the longest stay
                // that can be typed is 99. Keys that are not handled fall through unconsumed.
                if (pendingInnDurationText.Length < 2)
                    pendingInnDurationText += input.character;
                input.Use();
            }
        }

        /// <summary>
        /// Draws the bargaining screen and handles its input on each GUI pass. It needs
        /// activeServiceNegotiation to be set, because session.State is read without a null check.
        /// While the choice menu is open, input picks a menu option. Otherwise the player types a
        /// counter offer.
        /// </summary>
        private void DrawSourceServiceNegotiation(IReadOnlyList<ArenaClassicInventoryLineV02> lines)
        {
            var session = activeServiceNegotiation;
            // A message in selectedItemInformation, such as an error or a new offer, takes
            // priority over the default offer and remaining-attempts text.
            string information = !string.IsNullOrWhiteSpace(selectedItemInformation)
                ? selectedItemInformation
                : $"Offer: {session.State.CurrentOffer} gold.\nOffers remaining: {session.State.RemainingAttempts}.";
            vanilla.ComposeServiceInventory(lines, selectedInventoryRow,
                information, game?.Rpg.Gold ?? 0,
                game?.Rpg.DisplayLevel);
            if (activeServiceNegotiationChoiceOpen)
            {
                string prompt = $"OFFER {session.State.CurrentOffer} GOLD";
                var choices = ArenaSourceServiceMenuAuthorityV01.NegotiationChoices;
                vanilla.OverlayServiceMenu(prompt, choices,
                    activeServiceNegotiationChoice, 1f);
                if (ConsumeSourceMenuBack())
                {
                    // Backing out of the menu is handled as choice 2, which ends in the cancel
                    // branch of ResolveSourceServiceNegotiationChoice.
                    ResolveSourceServiceNegotiationChoice(2);
                    return;
                }
                int movement = ConsumeSourceMenuNavigation();
                if (movement != 0)
                    activeServiceNegotiationChoice = Mathf.Clamp(
                        activeServiceNegotiationChoice + movement, 0,
                        choices.Count - 1);
                if (ConsumeSourceServiceConfirm())
                {
                    ResolveSourceServiceNegotiationChoice(
                        activeServiceNegotiationChoice);
                    return;
                }
                // The frame stamp lets a pointer click resolve at most one service action per
                // frame. It is set before the hit test, so a click that misses every choice still
                // uses up the frame.
                if (sourceServiceConfirmFrame != Time.frameCount &&
                    TryConsumeSourcePointer(0, out var itemPoint))
                {
                    sourceServiceConfirmFrame = Time.frameCount;
                    for (int index = 0; index < choices.Count; index++)
                        if (vanilla.ServiceMenuChoiceRectangle(prompt, choices,
                            index).Contains(itemPoint))
                        {
                            ResolveSourceServiceNegotiationChoice(index);
                            return;
                        }
                }
                // Returning here keeps menu mode from also reading the counter-offer keys below.
                return;
            }
            vanilla.OverlayServiceCounterOffer("Enter counter offer :",
                activeServiceNegotiationOffer);
            var input = Event.current;
            if (input.type != EventType.KeyDown)
                return;
            if (input.keyCode == KeyCode.Escape)
            {
                // Escape in the text field returns to the menu with choice 1 highlighted and
                // clears the typed offer. The negotiation itself stays open.
                activeServiceNegotiationChoiceOpen = true;
                activeServiceNegotiationChoice = 1;
                activeServiceNegotiationOffer = "";
                input.Use();
                return;
            }
            if (input.keyCode == KeyCode.Backspace)
            {
                if (activeServiceNegotiationOffer.Length > 0)
                    activeServiceNegotiationOffer =
                        activeServiceNegotiationOffer[..^1];
                input.Use();
                return;
            }
            if (input.keyCode == KeyCode.Return ||
                input.keyCode == KeyCode.KeypadEnter)
            {
                if (!TryConsumeSourceServiceAction())
                    return;
                // ushort.TryParse limits offers to 0..65535, and an empty field fails too. The
                // typed text is kept so the player can correct it.
                if (!ushort.TryParse(activeServiceNegotiationOffer, out var offer))
                {
                    selectedItemInformation =
                        "Enter an offer from 0 to 65535.";
                    input.Use();
                    return;
                }
                try
                {
                    // Submits the player's offer. A counter-offer shows the new price and
                    // remaining attempts, then reopens the menu with choice 0 (accept)
                    // highlighted.
                    var outcome = PlayableController.SubmitActiveServiceNegotiation(
                        session.NegotiationId, offer);
                    if (outcome.Disposition ==
                        ArenaNegotiationDisposition.Counteroffer)
                    {
                        selectedItemInformation =
                            $"Offer: {outcome.DisplayedPrice} gold.\nOffers remaining: {outcome.RemainingAttempts}.";
                        activeServiceNegotiationOffer = "";
                        activeServiceNegotiationChoiceOpen = true;
                        activeServiceNegotiationChoice = 0;
                    }
                    else if (outcome.Disposition ==
                        ArenaNegotiationDisposition.Accepted)
                    {
                        // The entry and id are copied before the reset because
                        // ResetSourceServiceNegotiation nulls the fields that execution needs.
                        var entry = activeServiceNegotiationEntry;
                        var negotiationId = session.NegotiationId;
                        ResetSourceServiceNegotiation();
                        ExecuteSourceServiceEntry(entry, negotiationId,
                            outcome.TransactionPrice);
                    }
                    else
                    {
                        // Any other disposition is shown as a refusal. The local session is
                        // cleared without calling the controller again.
                        selectedItemInformation = "Your offer was refused.";
                        ResetSourceServiceNegotiation();
                    }
                }
                catch (InvalidOperationException error)
                {
                    // Only InvalidOperationException is caught here. The controller-side
                    // negotiation is abandoned before the failure is shown and local state is
                    // reset, and other exception types propagate.
                    PlayableController?.AbandonActiveServiceNegotiation(
                        session.NegotiationId);
                    ShowSourceServiceFailure(error);
                    ResetSourceServiceNegotiation();
                }
                input.Use();
                return;
            }
            char character = input.character;
            // Digits are appended up to five characters. A value such as 99999 fits the field but
            // fails the ushort parse on Enter.
            if (character >= '0' && character <= '9' &&
                activeServiceNegotiationOffer.Length < 5)
            {
                // A lone leading zero is replaced, so typing "0" then "7" gives "7", not "07".
                if (activeServiceNegotiationOffer == "0")
                    activeServiceNegotiationOffer = "";
                activeServiceNegotiationOffer += input.character;
                input.Use();
            }
        }

        /// <summary>
        /// Maps a menu index to an action: 0 accepts the merchant's current offer, 1 opens
        /// counter-offer entry, and any other value cancels. It throws when no negotiation is
        /// active.
        /// </summary>
        private void ResolveSourceServiceNegotiationChoice(int choice)
        {
            var session = activeServiceNegotiation ??
                throw new InvalidOperationException(
                    "SOURCE_SERVICE_NEGOTIATION_MISSING");
            switch (choice)
            {
                case 0:
                    // Accepting submits the merchant's own current offer back as the player's
                    // offer. Any result other than Accepted is thrown as an error, and the callers
                    // in this class do not catch it.
                    var accepted = PlayableController.SubmitActiveServiceNegotiation(
                        session.NegotiationId, session.State.CurrentOffer);
                    if (accepted.Disposition !=
                        ArenaNegotiationDisposition.Accepted)
                        throw new InvalidOperationException(
                            "SOURCE_CURRENT_OFFER_ACCEPTANCE_FAILED");
                    var entry = activeServiceNegotiationEntry;
                    var negotiationId = session.NegotiationId;
                    ResetSourceServiceNegotiation();
                    ExecuteSourceServiceEntry(entry, negotiationId,
                        accepted.TransactionPrice);
                    break;
                case 1:
                    // Switches to text-entry mode with an empty field and clears the information
                    // line, so the default offer text is shown again.
                    activeServiceNegotiationChoiceOpen = false;
                    activeServiceNegotiationOffer = "";
                    selectedItemInformation = "";
                    // Passes whether the left mouse button is currently held into the input state
                    // for the new mode.
                    classicInput.EnterState(Input.GetMouseButton(0));
                    break;
                default:
                    try
                    {
                        // A normal cancel is tried first. If the controller rejects it with
                        // InvalidOperationException, the negotiation is abandoned instead so the
                        // local reset below still happens.
                        PlayableController?.CancelActiveServiceNegotiation(
                            session.NegotiationId);
                    }
                    catch (InvalidOperationException)
                    {
                        PlayableController?.AbandonActiveServiceNegotiation(
                            session.NegotiationId);
                    }
                    selectedItemInformation = "Bargaining cancelled.";
                    ResetSourceServiceNegotiation();
                    break;
            }
        }

        private void ShowSourceServiceFailure(InvalidOperationException error)
        {
            // The raw error code goes to the log. The player sees the translated text both in the
            // panel and in the message list.
            Debug.LogWarning($"Service negotiation failed: {error.Message}");
            selectedItemInformation =
                ArenaSourceShopPurchaseFlowV01.PlayerVisibleServiceResult(
                    error.Message);
            AddMessage(selectedItemInformation,
                ArenaPlayerMessageTypeV03.PreservedSourcePage);
        }

        /// <summary>
        /// Clears the inn-duration prompt and all bargaining state. The pending purchase
        /// confirmation fields are not touched.
        /// </summary>
        private void ResetSourceServiceNegotiation()
        {
            pendingInnDurationEntry = null;
            pendingInnDurationText = "";
            activeServiceNegotiation = null;
            activeServiceNegotiationEntry = null;
            activeServiceNegotiationOffer = "";
            activeServiceNegotiationChoiceOpen = false;
            activeServiceNegotiationChoice = 0;
        }

        /// <summary>
        /// Entry point for a chosen service. It runs pre-checks, then either executes the entry at
        /// once or opens the yes/no confirmation. When confirmation opens it returns false, because
        /// nothing has been committed yet.
        /// </summary>
        private bool BeginSourceServiceEntry(ArenaServiceMenuEntryV01 entry,
            string negotiationId = "", uint? negotiatedPrice = null)
        {
            // Identifying an item that is already identified is rejected with a message. The "==
            // true" comparison treats a null controller as "not identified" and lets the entry
            // continue.
            if (entry.Kind == ArenaCommerceTransactionKindV01.SpellIdentification &&
                PlayableController?.CanonicalInventory.Any(item =>
                    item.ItemInstanceId == entry.ItemInstanceId &&
                    item.Identified) == true)
            {
                selectedItemInformation =
                    ArenaSourceShopPurchaseFlowV01.PlayerVisibleServiceResult(
                        "ITEM_NOT_UNIDENTIFIED");
                AddMessage(selectedItemInformation,
                    ArenaPlayerMessageTypeV03.PreservedSourcePage);
                return false;
            }
            if (entry.Kind == ArenaCommerceTransactionKindV01.Repair)
            {
                // SingleOrDefault throws if two inventory items share the instance id. An item
                // that is not found skips this check and continues.
                var item = PlayableController?.CanonicalInventory.SingleOrDefault(
                    value => value.ItemInstanceId == entry.ItemInstanceId);
                if (item != null &&
                    !ArenaCommerceRuntimeV01.NeedsRepair(item))
                {
                    selectedItemInformation =
                        $"Your {SourceServiceItemName(entry)} does not need any repairing.";
                    AddMessage(selectedItemInformation,
                        ArenaPlayerMessageTypeV03.PreservedSourcePage);
                    return false;
                }
            }
            // The equipped flag feeds the confirmation rule. A null controller counts as not
            // equipped.
            bool equipped = PlayableController?.State.ItemRuntime.Equipment.IsEquipped(
                entry.ItemInstanceId) == true;
            if (!ArenaSourceShopPurchaseFlowV01.RequiresConfirmation(
                    entry.Kind, equipped))
                return ExecuteSourceServiceEntry(entry, negotiationId,
                    negotiatedPrice);
            // Only one confirmation can be pending at a time. Starting a second one throws instead
            // of overwriting the first.
            if (pendingServicePurchaseEntry != null)
                throw new InvalidOperationException(
                    "SOURCE_SHOP_PURCHASE_CONFIRMATION_ALREADY_ACTIVE");
            pendingServicePurchaseEntry = entry;
            pendingServicePurchaseNegotiationId = negotiationId;
            pendingServicePurchasePrice = negotiatedPrice;
            // The overlay opens with "yes" highlighted. Negotiation id and price are kept so they
            // can be passed to execution later.
            pendingServicePurchaseAccept = true;
            selectedItemInformation = "";
            classicInput.EnterState(Input.GetMouseButton(0));
            return false;
        }

        /// <summary>
        /// Draws the yes/no confirmation overlay and routes keys, menu input and clicks to
        /// ResolveSourceServicePurchaseConfirmation. It throws if no entry is pending.
        /// </summary>
        private void DrawSourceServicePurchaseConfirmation(
            IReadOnlyList<ArenaClassicInventoryLineV02> lines)
        {
            var entry = pendingServicePurchaseEntry ??
                throw new InvalidOperationException(
                    "SOURCE_SHOP_PURCHASE_CONFIRMATION_MISSING");
            // A bargained price, when present, replaces the entry's list price in the prompt.
            uint displayedPrice = pendingServicePurchasePrice ?? entry.Price;
            vanilla.ComposeServiceInventory(lines, selectedInventoryRow,
                "", game?.Rpg.Gold ?? 0, game?.Rpg.DisplayLevel);
            vanilla.OverlayServicePurchaseConfirmation(
                entry.Kind == ArenaCommerceTransactionKindV01.EquippedSale
                    ? ArenaSourceShopPurchaseFlowV01.EquippedSalePrompt(
                        SourceServiceItemName(entry))
                    : ArenaSourceShopPurchaseFlowV01.ConfirmationPrompt(
                        entry.Kind, displayedPrice, entry.DurationDays),
                pendingServicePurchaseAccept);
            var input = Event.current;
            // Y and N resolve directly, but only when the action gate allows it. Otherwise control
            // falls through to the menu controls below.
            bool yesKey = input.type == EventType.KeyDown && input.keyCode == KeyCode.Y;
            bool noKey = input.type == EventType.KeyDown && input.keyCode == KeyCode.N;
            if ((yesKey || noKey) && TryConsumeSourceServiceAction())
            {
                input.Use();
                ResolveSourceServicePurchaseConfirmation(yesKey);
                return;
            }
            if (ConsumeSourceMenuBack())
            {
                ResolveSourceServicePurchaseConfirmation(false);
                return;
            }
            if (ConsumeSourceMenuNavigation() != 0)
                pendingServicePurchaseAccept = !pendingServicePurchaseAccept;
            if (ConsumeSourceServiceConfirm())
            {
                ResolveSourceServicePurchaseConfirmation(
                    pendingServicePurchaseAccept);
                return;
            }
            // A click inside neither rectangle uses up the frame but resolves nothing.
            if (sourceServiceConfirmFrame == Time.frameCount ||
                !TryConsumeSourcePointer(0, out var point))
                return;
            sourceServiceConfirmFrame = Time.frameCount;
            if (ArenaClassicGameStartRendererV01.ServicePurchaseYesRectangle.Contains(point))
                ResolveSourceServicePurchaseConfirmation(true);
            else if (ArenaClassicGameStartRendererV01.ServicePurchaseNoRectangle.Contains(point))
                ResolveSourceServicePurchaseConfirmation(false);
        }

        /// <summary>
        /// Ends the confirmation. Pending values are read before the reset because the reset clears
        /// them. Declining abandons any linked negotiation. Accepting executes the entry and marks
        /// an equipped sale as confirmed, so execution does not send it back for confirmation
        /// again.
        /// </summary>
        private bool ResolveSourceServicePurchaseConfirmation(bool accept)
        {
            var entry = pendingServicePurchaseEntry ??
                throw new InvalidOperationException(
                    "SOURCE_SHOP_PURCHASE_CONFIRMATION_MISSING");
            string negotiationId = pendingServicePurchaseNegotiationId;
            uint? negotiatedPrice = pendingServicePurchasePrice;
            ResetSourceServicePurchaseConfirmation(abandonNegotiation: !accept);
            if (!accept)
            {
                selectedItemInformation = "";
                return false;
            }
            return ExecuteSourceServiceEntry(entry, negotiationId,
                negotiatedPrice,
                entry.Kind == ArenaCommerceTransactionKindV01.EquippedSale);
        }

        private void ResetSourceServicePurchaseConfirmation(bool abandonNegotiation)
        {
            // Only calls abandon when a negotiation id is recorded. An empty id means the entry
            // was never bargained over.
            if (abandonNegotiation && pendingServicePurchaseNegotiationId.Length != 0)
                PlayableController?.AbandonActiveServiceNegotiation(
                    pendingServicePurchaseNegotiationId);
            pendingServicePurchaseEntry = null;
            pendingServicePurchaseNegotiationId = "";
            pendingServicePurchasePrice = null;
            pendingServicePurchaseAccept = true;
        }

        /// <summary>
        /// Picks a display name in this order: the inn room's label, then the room name for an
        /// in-range sneak index, then the inventory item by instance id, then the active service's
        /// stock by stock id. If all of these fail it returns "item".
        /// </summary>
        private string SourceServiceItemName(ArenaServiceMenuEntryV01 entry)
        {
            if (entry.Kind == ArenaCommerceTransactionKindV01.InnRoom)
                return entry.Label;
            if (entry.SneakRoom && entry.RoomIndex >= 0 &&
                entry.RoomIndex < ArenaSourceServiceMenuAuthorityV01.InnRoomNames.Count)
                return ArenaSourceServiceMenuAuthorityV01.InnRoomNames[entry.RoomIndex];
            var item = PlayableController?.CanonicalInventory.FirstOrDefault(
                value => value.ItemInstanceId == entry.ItemInstanceId) ??
                PlayableController?.ActiveService?.Stock.FirstOrDefault(
                    value => value.StockEntryId == entry.StockEntryId)?.Item;
            return item == null
                ? "item"
                : ArenaSourceItemPresentationV01.DisplayName(item,
                    itemCatalog.Require(item.ItemDefinitionId));
        }

        /// <summary>
        /// Performs a service entry and returns true only when the controller reports it as
        /// committed. Without a controller it returns false and does nothing.
        /// </summary>
        private bool ExecuteSourceServiceEntry(ArenaServiceMenuEntryV01 entry,
            string negotiationId = "", uint? negotiatedPrice = null,
            bool equippedSaleConfirmed = false)
        {
            if (PlayableController == null)
                return false;
            // An equipped item sold without the confirmed flag goes back through
            // BeginSourceServiceEntry, which applies the confirmation rules.
            if (entry.Kind == ArenaCommerceTransactionKindV01.EquippedSale &&
                !equippedSaleConfirmed &&
                PlayableController.State.ItemRuntime.Equipment.IsEquipped(
                    entry.ItemInstanceId))
                return BeginSourceServiceEntry(entry, negotiationId,
                    negotiatedPrice);
            // Spellmaking does not use the request pipeline and opens the spellmaker panel
            // instead.
            if (entry.Kind == ArenaCommerceTransactionKindV01.SpellmakingPurchase)
                return BeginSourceSpellmaker();
            string itemName = SourceServiceItemName(entry);
            string playerName = game?.CharacterName ?? "";
            if (entry.SneakRoom)
            {
                // Sneaking into a room is a theft attempt. If it is noticed the panel closes;
                // otherwise the menu returns to its root stage.
                var theftResult = PlayableController.AttemptActiveInnRoomSneak(
                    entry.RoomIndex, entry.DurationDays,
                    entry.ChooseSneakRoomOnSuccess);
                selectedItemInformation =
                    ArenaSourceShopPurchaseFlowV01.PlayerVisibleTheftResult(
                        theftResult.ResultCode, itemName);
                AddMessage(selectedItemInformation,
                    ArenaPlayerMessageTypeV03.PreservedSourcePage);
                if (theftResult.Noticed)
                    CloseSourcePanel();
                else
                    SetSourceServiceMenuStage(
                        ArenaSourceServiceMenuStageV01.Root);
                return theftResult.Committed;
            }
            if (entry.StealStock)
            {
                // Stock theft closes the panel when noticed. If it is not noticed, the menu stage
                // stays as it is.
                var theftResult = PlayableController.AttemptActiveServiceStockTheft(
                    entry.StockEntryId);
                selectedItemInformation =
                    ArenaSourceShopPurchaseFlowV01.PlayerVisibleTheftResult(
                        theftResult.ResultCode, itemName);
                AddMessage(selectedItemInformation,
                    ArenaPlayerMessageTypeV03.PreservedSourcePage);
                if (theftResult.Noticed)
                    CloseSourcePanel();
                return theftResult.Committed;
            }
            var request = PlayableController.CreateActiveServiceRequest(entry.Kind);
            // A bargained price overrides the list price. For example, an entry priced at 120 and
            // negotiated down to 95 is quoted at 95.
            request.QuotedPrice = negotiatedPrice ?? entry.Price;
            request.NegotiationId = negotiationId;
            request.EquippedSaleConfirmed = equippedSaleConfirmed;
            request.StockEntryId = entry.StockEntryId;
            request.ItemInstanceId = entry.ItemInstanceId;
            request.RoomIndex = entry.RoomIndex;
            request.DurationDays = entry.DurationDays;
            request.CureMask = entry.CureMask;
            request.SpellId = entry.SpellId;
            request.DrinkOriginalId = entry.DrinkOriginalId;
            // A dry run comes first, so a request that would fail is reported and its negotiation
            // abandoned without attempting a commit.
            var preview = PlayableController.PreviewActiveService(request);
            if (!preview.WouldCommit)
            {
                string failedMessage =
                    ArenaSourceShopPurchaseFlowV01.PlayerVisibleFailure(
                        entry.Kind, preview.ResultCode, playerName, itemName,
                        entry.CureMask);
                selectedItemInformation = failedMessage;
                AddMessage(failedMessage,
                    ArenaPlayerMessageTypeV03.PreservedSourcePage);
                if (negotiationId.Length != 0)
                    PlayableController.AbandonActiveServiceNegotiation(
                        negotiationId);
                return false;
            }
            var receipt = PlayableController.CommitActiveService(request);
            // Committed purchases and repairs show no message. Every other outcome, including
            // successful commits of other kinds, is turned into text from the receipt's result
            // code and posted.
            bool silentSuccess = receipt.Committed &&
                (entry.Kind == ArenaCommerceTransactionKindV01.Purchase ||
                 entry.Kind == ArenaCommerceTransactionKindV01.Repair);
            selectedItemInformation = silentSuccess
                ? ""
                : ArenaSourceShopPurchaseFlowV01.PlayerVisibleFailure(
                    entry.Kind, receipt.ResultCode, playerName, itemName,
                    entry.CureMask);
            if (!silentSuccess)
                AddMessage(selectedItemInformation,
                    ArenaPlayerMessageTypeV03.PreservedSourcePage);
            // A failed commit abandons the linked negotiation, the same as a failed preview does.
            if (!receipt.Committed && negotiationId.Length != 0)
                PlayableController.AbandonActiveServiceNegotiation(negotiationId);
            // After a successful consume the menu goes back to its root stage.
            if (receipt.Committed && entry.Kind ==
                ArenaCommerceTransactionKindV01.Consume)
                SetSourceServiceMenuStage(ArenaSourceServiceMenuStageV01.Root);
            return receipt.Committed;
        }

        /// <summary>
        /// Opens the spellmaker only while a Magic-family service is active and game data exists,
        /// and only for a class that can cast spells. Failed checks set a message and return false.
        /// </summary>
        private bool BeginSourceSpellmaker()
        {
            if (PlayableController?.ActiveService?.Family !=
                    ArenaServiceFamilyV01.Magic ||
                game == null)
            {
                selectedItemInformation = "Visit a Mages Guild to create a spell.";
                return false;
            }
            var classRecord = registry.Class(game.Rpg.ClassId);
            if (!classRecord.SpellCapable)
            {
                selectedItemInformation = "Your class cannot create spells.";
                return false;
            }
            InitializeSourceSpellmakerDraft(
                "Choose Spell Name, Target, Save Vs. or Effects. Buy Spell adds it to your spellbook.");
            // Switching the panel to the spellmaker and resetting input state moves the screen to
            // spell creation.
            activePanel = "SPELLMAKER";
            selectedItemInformation = "";
            classicInput.EnterState(Input.GetMouseButton(0));
            return true;
        }

        /// <summary>
        /// Starts a new blank draft, discarding any earlier one, and resets every spellmaker
        /// editing flag, the selected control and the row selection.
        /// </summary>
        private void InitializeSourceSpellmakerDraft(string status)
        {
            activeSpellmakerDraft =
                ArenaSourceSpellmakerAuthorityV01.CreateBlankDraft();
            spellmakerNameEntryActive = false;
            spellmakerEditorOpen = false;
            spellmakerResetRequested = false;
            spellmakerResetAccepted = false;
            selectedSpellmakerControl = 0;
            spellmakerStatus = status;
            selectedInventoryRow = 0;
        }
    }
}
