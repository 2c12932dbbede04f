/*
 * Moves items between a player's inventory and a storage container called the Core. If this client
 * owns the Core, the transfer runs at once; otherwise it becomes a request to the owner, tracked
 * in the shared Pending table until Complete handles the reply. Every placement is first planned
 * with StorageTransferPlanner against a snapshot of occupied cells, and only then applied.
 * Deposits put clones into the Core and shrink the player's original stacks afterwards, by the
 * per-source counts the Core accepted. Items cross the network as a Base64 string of a saved
 * temporary Inventory, and accepted counts travel as a semicolon list of "index:amount" pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneStorage
{
    internal static class RuneStorageTransfers
    {
        /// <summary>
        /// Upper bound on the Base64 length of a payload, checked both after encoding and before
        /// decoding, so an oversized string is rejected before conversion; 512 * 1024 gives 524,288
        /// characters.
        /// </summary>
        internal const int MaxPayloadCharacters = 512 * 1024;
        /// <summary>
        /// Cap on item entries in one payload; at 64 columns per row, 1024 items fill 16 rows of
        /// the temporary package inventory.
        /// </summary>
        internal const int MaxItemsPerPayload = 1024;

        /// <summary>
        /// Found by name through Harmony's AccessTools, which yields null when no Changed(bool,
        /// bool) overload exists; NotifyChanged then does nothing.
        /// </summary>
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// Requests sent to a Core owner and not yet answered, keyed by request id with ordinal
        /// comparison; an entry leaves in Complete, or when sending the deposit request fails.
        /// </summary>
        private static readonly Dictionary<string, PendingTransfer> Pending = new Dictionary<string, PendingTransfer>(StringComparer.Ordinal);

        /// <summary>
        /// Gives the string sent over the network for a kind; TryParseWireName is its inverse, and
        /// any kind not listed falls through to "withdraw".
        /// </summary>
        internal static string WireName(RuneStorageTransferKind kind)
        {
            switch (kind)
            {
                case RuneStorageTransferKind.DepositAll: return "deposit-all";
                case RuneStorageTransferKind.DepositIdentity: return "deposit-identity";
                case RuneStorageTransferKind.DepositExact: return "deposit-exact";
                default: return "withdraw";
            }
        }

        /// <summary>
        /// The string switch matches exactly and case-sensitively; for an unknown name, kind is set
        /// to DepositAll only to fill the out parameter, so callers must check the return value.
        /// </summary>
        internal static bool TryParseWireName(string value, out RuneStorageTransferKind kind)
        {
            switch (value)
            {
                case "deposit-all": kind = RuneStorageTransferKind.DepositAll; return true;
                case "deposit-identity": kind = RuneStorageTransferKind.DepositIdentity; return true;
                case "deposit-exact": kind = RuneStorageTransferKind.DepositExact; return true;
                case "withdraw": kind = RuneStorageTransferKind.Withdraw; return true;
                default: kind = RuneStorageTransferKind.DepositAll; return false;
            }
        }

        /// <summary>
        /// Compares Core markers by reference across every pending entry, which limits this client
        /// to one outstanding request per Core.
        /// </summary>
        internal static bool HasPendingTransfer(RuneStorageCoreMarker core)
        {
            return Pending.Values.Any(pending => pending.Core == core);
        }

        /// <summary>
        /// Returns a message for the player; waiting is set true only when a request went to a
        /// remote owner and Complete will give the final result later. Only Withdraw and
        /// DepositExact check amount, because DepositAll and DepositIdentity move everything they
        /// find. An expectedQuantity of 0 or more is the stored count the caller saw, and -1 skips
        /// that check.
        /// </summary>
        internal static string Start(Player player, RuneStorageTerminalMarker terminal, RuneStorageTransferKind kind, string identity, int amount, int expectedQuantity, out bool waiting)
        {
            waiting = false;
            if (kind == RuneStorageTransferKind.Withdraw || kind == RuneStorageTransferKind.DepositExact)
                if (amount <= 0) return "Enter an amount greater than zero.";

            RuneStorageCoreMarker marker;
            Container core;
            string problem;
            // TryResolve supplies the marker and container together, or a problem text that is
            // returned unchanged.
            if (!RuneStorageCoreAccess.TryResolve(player, terminal, out marker, out core, out problem)) return problem;
            Inventory playerInventory = player.GetInventory();
            Inventory coreInventory = core.GetInventory();
            if (playerInventory == null || coreInventory == null) return "A player or Core inventory is unavailable. No items were moved.";
            // This runs before the ownership branch, so while a remote request for this Core is
            // pending, even a local transfer is refused.
            if (HasPendingTransfer(marker)) return "A transfer is already waiting for the Core owner. Wait for it to finish.";

            // Owners change the Core directly within this call; other clients send a request and
            // leave the player's inventory unchanged until Complete.
            if (core.IsOwner()) return RunOnOwnedCore(player, marker, core, kind, identity, amount, expectedQuantity);
            return StartRemote(player, marker, core, kind, identity, amount, expectedQuantity, out waiting);
        }

        /// <summary>
        /// Runs a full transfer under a Core operation token; the finally block releases the token
        /// on every exit, including early returns and caught exceptions.
        /// </summary>
        private static string RunOnOwnedCore(Player player, RuneStorageCoreMarker marker, Container core, RuneStorageTransferKind kind, string identity, int amount, int expectedQuantity)
        {
            Inventory playerInventory = player.GetInventory();
            Inventory coreInventory = core.GetInventory();
            int token;
            // A busy Core is refused at once rather than waited on.
            if (!RuneStorageTransactions.TryBeginCoreOperation(marker, out token)) return "The Core is already handling a transfer. Try again in a moment.";
            try
            {
                if (kind == RuneStorageTransferKind.Withdraw)
                    return LocalWithdraw(player, playerInventory, coreInventory, identity, amount, expectedQuantity);

                string sourceLimitation;
                // Null means there is nothing to deposit, and sourceLimitation then holds the
                // reason; otherwise it may hold notes that DepositMessage appends.
                List<SourceChunk> sources = CollectSources(playerInventory, kind, identity, amount, out sourceLimitation);
                if (sources == null) return sourceLimitation;

                // The Core receives clones sized to each chunk, so the player's stacks are not
                // touched until the accepted counts are known.
                List<ItemDrop.ItemData> copies = sources.Select(source => CopyWithAmount(source.Original, source.Amount)).ToList();
                string shortfall;
                // DepositAll and DepositIdentity may place part of the items; DepositExact places
                // all of them or none.
                int[] accepted = CommitDepositToCore(coreInventory, copies, kind != RuneStorageTransferKind.DepositExact, out shortfall);
                // accepted is indexed like copies, and copies like sources, so each count reduces
                // the original it was cloned from.
                RemoveAcceptedFromSources(playerInventory, sources, accepted);
                return DepositMessage(accepted, sourceLimitation, shortfall);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("RuneStorage local transfer failed: " + exception);
                return "The transfer stopped after an inventory error. Check both inventories before retrying.";
            }
            finally { RuneStorageTransactions.EndCoreOperation(token); }
        }

        /// <summary>
        /// Withdraws while owning the Core: it checks that the player can hold the whole target,
        /// then removes it from the Core and places the clones, dropping any leftovers at
        /// feetPosition.
        /// </summary>
        private static string LocalWithdraw(Player player, Inventory playerInventory, Inventory coreInventory, string identity, int amount, int expectedQuantity)
        {
            // A point one unit in front of the player and half a unit up, where units that do not
            // fit are dropped.
            Vector3 feetPosition = player.transform.position + player.transform.forward + Vector3.up * 0.5f;
            List<ItemDrop.ItemData> coreStacks = CoreStacks(coreInventory, identity);
            // Negative stacks count as zero, and summing as long avoids int overflow across many
            // stacks.
            long available = coreStacks.Sum(item => (long)Math.Max(0, item.m_stack));
            if (coreStacks.Count == 0) return "That item changed or is no longer stored. The list has been refreshed.";
            // Example: the list showed 40, so expectedQuantity is 40, but the Core now holds 35;
            // the method returns "now 35" and moves nothing.
            if (expectedQuantity >= 0 && available != expectedQuantity) return "The stored quantity changed (now " + available + "). The list has been refreshed; try again.";

            // Example: amount 50 with 35 available gives a target of 35; the cast cannot overflow
            // because the result is at most amount, an int.
            int target = (int)Math.Min(amount, available);
            // The first stack's max stack size stands for every stack of this identity in the room
            // check.
            int maxStack = coreStacks[0].m_shared.m_maxStackSize;
            // A dry run against the player's current cells, with the whole target as a single
            // chunk at index 0.
            StorageTransferPlan playerPlan = StorageTransferPlanner.Plan(playerInventory.GetWidth(), playerInventory.GetHeight(), CellsOf(playerInventory),
                new[] { new StorageChunk(0, identity, maxStack, target) });
            // Nothing has changed yet, so refusing here leaves both inventories as they were.
            if (!playerPlan.IsComplete) return "Your inventory has room for only " + playerPlan.TotalPlanned + " of " + target + ". No items were moved.";

            // The clones are made before RemoveFromCore shrinks the same stacks; both walk
            // coreStacks in the same order, so they cover the same units.
            List<ItemDrop.ItemData> copies = CopiesFromCore(coreStacks, target);
            RemoveFromCore(coreInventory, coreStacks, target);
            int undelivered = PlaceCopies(playerInventory, copies, feetPosition);
            string result = "Withdrew " + (target - undelivered) + " item(s).";
            // Example: amount 50 with 35 stored, all placed, gives "Withdrew 35 item(s). Only 35
            // were stored."
            if (available < amount) result = "Withdrew " + (target - undelivered) + " item(s). Only " + available + " were stored.";
            return undelivered > 0 ? result + " " + undelivered + " could not be placed." : result;
        }

        /// <summary>
        /// Client side for a Core this client does not own. A withdrawal only checks room and sends
        /// a request. A deposit chooses sources, serializes clones of them and keeps the sources in
        /// the pending entry, so Complete can remove the accepted amounts later.
        /// </summary>
        private static string StartRemote(Player player, RuneStorageCoreMarker marker, Container core, RuneStorageTransferKind kind, string identity, int amount, int expectedQuantity, out bool waiting)
        {
            waiting = false;
            Inventory playerInventory = player.GetInventory();
            Inventory coreInventory = core.GetInventory();
            // Thirty-two hex digits with no dashes (the "N" format), used to match the owner's
            // reply to this entry.
            string requestId = Guid.NewGuid().ToString("N");
            PendingTransfer pending = new PendingTransfer { Core = marker, Player = player, Kind = kind };

            if (kind == RuneStorageTransferKind.Withdraw)
            {
                List<ItemDrop.ItemData> coreStacks = CoreStacks(coreInventory, identity);
                if (coreStacks.Count == 0) return "That item changed or is no longer stored. The list has been refreshed.";
                // The target is capped by this client's view of the Core; the owner recomputes it
                // against its own inventory.
                int target = (int)Math.Min(amount, coreStacks.Sum(item => (long)Math.Max(0, item.m_stack)));
                StorageTransferPlan playerPlan = StorageTransferPlanner.Plan(playerInventory.GetWidth(), playerInventory.GetHeight(), CellsOf(playerInventory),
                    new[] { new StorageChunk(0, identity, coreStacks[0].m_shared.m_maxStackSize, target) });
                // The owner cannot see the player's free space, so this check runs here; Complete
                // still drops anything that no longer fits.
                if (!playerPlan.IsComplete) return "Your inventory has room for only " + playerPlan.TotalPlanned + " of " + target + ". No items were moved.";
                // A withdrawal's entry is stored only after the send succeeds, while a deposit's
                // entry is stored first and removed if the send fails.
                if (!marker.SendTransferRequest(WireName(kind), identity, target, expectedQuantity, string.Empty, requestId)) return "The Core's network request path is not ready. No items were moved.";
                // pending.Sources stays null for withdrawals; Complete reads it only for deposits.
                Pending[requestId] = pending;
                waiting = true;
                return "Sent the withdrawal to the Core owner. Waiting for confirmation...";
            }

            string sourceLimitation;
            List<SourceChunk> sources = CollectSources(playerInventory, kind, identity, amount, out sourceLimitation);
            if (sources == null) return sourceLimitation;
            // The clones carry the chosen amounts, while the originals stay in the player's
            // inventory until Complete.
            List<ItemDrop.ItemData> items = sources.Select(source => CopyWithAmount(source.Original, source.Amount)).ToList();
            // Null means too many items, a rejected slot or an oversized string; sources is
            // non-empty here, so the empty-string result cannot occur.
            string encoded = SerializeItems(items);
            if (encoded == null) return "These items could not be packaged for the Core owner. No items were moved.";
            pending.Sources = sources;
            // The entry is registered before sending so a reply can find it, and removed again if
            // the send fails.
            Pending[requestId] = pending;
            // The amount sent is the total of all clones, and -1 disables the quantity check; a
            // null identity (DepositAll) is sent as an empty string.
            if (!marker.SendTransferRequest(WireName(kind), identity ?? string.Empty, items.Sum(item => item.m_stack), -1, encoded, requestId))
            {
                Pending.Remove(requestId);
                return "The Core's network request path is not ready. No items were moved.";
            }
            waiting = true;
            return "Sent the deposit to the Core owner. Waiting for confirmation...";
        }

        /// <summary>
        /// Runs on the Core owner for another client's request, reporting through out parameters.
        /// responsePayload carries serialized items for a withdrawal, or accepted counts for a
        /// deposit. The defaults are set first, so every early return reports failure with an empty
        /// payload.
        /// </summary>
        internal static void HandleRemoteRequest(RuneStorageCoreMarker marker, Container core, Player player, string kindName, string identity, int amount, int expectedQuantity, string payload,
            out bool ok, out string message, out string responsePayload)
        {
            ok = false;
            message = "The request failed validation. No items were moved.";
            responsePayload = string.Empty;
            RuneStorageTransferKind kind;
            if (!TryParseWireName(kindName, out kind))
            {
                message = "Unknown transfer type. No items were moved.";
                return;
            }
            // Ownership is checked again here because the request arrives from another client.
            if (!core.IsOwner())
            {
                message = "The Core owner must validate this transfer. No items were moved.";
                return;
            }
            Inventory coreInventory = core.GetInventory();
            if (coreInventory == null)
            {
                message = "The Core's native inventory could not be found. No items were moved.";
                return;
            }
            int token;
            // Uses the same token guard as the local path; a busy Core answers with failure
            // instead of queueing the request.
            if (!RuneStorageTransactions.TryBeginCoreOperation(marker, out token))
            {
                message = "The Core is already handling another operation. Try again in a moment.";
                return;
            }
            try
            {
                // The Core stacks are reduced here and the units are shipped in responsePayload;
                // the requester places them in Complete.
                if (kind == RuneStorageTransferKind.Withdraw)
                {
                    List<ItemDrop.ItemData> coreStacks = CoreStacks(coreInventory, identity);
                    long available = coreStacks.Sum(item => (long)Math.Max(0, item.m_stack));
                    if (coreStacks.Count == 0) { message = "That item changed or is no longer stored. The list has been refreshed."; return; }
                    if (expectedQuantity >= 0 && available != expectedQuantity)
                    {
                        message = "The stored quantity changed (now " + available + "). The list has been refreshed; try again.";
                        return;
                    }
                    // A target of 0 or less is possible when the amount received is zero or
                    // negative, since Start's check ran on the sender.
                    int target = (int)Math.Min(amount, available);
                    if (target <= 0) { message = "Enter an amount greater than zero."; return; }
                    // The items are serialized before removal, so a packaging failure returns with
                    // the Core unchanged.
                    string encoded = SerializeItems(CopiesFromCore(coreStacks, target));
                    if (encoded == null) { message = "These items could not be packaged for transfer. No items were moved."; return; }
                    RemoveFromCore(coreInventory, coreStacks, target);
                    responsePayload = encoded;
                    ok = true;
                    message = "Sent " + target + " item(s) from the Core.";
                    return;
                }

                // Null covers an unreadable payload, and an empty list means there is nothing to
                // store; both are refused before the Core is touched.
                List<ItemDrop.ItemData> items = DeserializeItems(payload);
                if (items == null || items.Count == 0) { message = "The deposit could not be read. No items were moved."; return; }
                // Identity kinds need every item to match the requested identity, or the whole
                // deposit is refused; DepositAll accepts any mix.
                if (kind != RuneStorageTransferKind.DepositAll && items.Any(copy => !string.Equals(RuneStorageItemGroups.GetIdentity(copy), identity, StringComparison.Ordinal)))
                {
                    message = "The deposited items did not match the requested item. No items were moved.";
                    return;
                }
                string shortfall;
                int[] accepted = CommitDepositToCore(coreInventory, items, kind != RuneStorageTransferKind.DepositExact, out shortfall);
                // Partial placement still counts as success, as long as at least one unit landed.
                ok = accepted.Sum() > 0;
                // Counts are indexed by position in the deserialized list; the requester reads
                // them against its Sources list by the same positions.
                responsePayload = EncodeAccepted(accepted);
                // When nothing was placed, the planner's shortfall text is returned if there is
                // one, otherwise a generic refusal.
                message = ok ? DepositMessage(accepted, null, shortfall) : shortfall ?? "The Core could not accept these items. No items were moved.";
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("RuneStorage remote transfer failed: " + exception);
                message = "The transfer stopped after an inventory error. Check the Core before retrying.";
            }
            finally { RuneStorageTransactions.EndCoreOperation(token); }
        }

        /// <summary>
        /// Runs on the requester when the owner replies. A reply is used only if its id is pending
        /// and it comes from the same Core marker, and the entry is removed before anything is
        /// applied, so a repeated reply is ignored.
        /// </summary>
        internal static string Complete(RuneStorageCoreMarker marker, string requestId, bool ok, string message, string payload)
        {
            PendingTransfer pending;
            if (string.IsNullOrEmpty(requestId) || !Pending.TryGetValue(requestId, out pending) || pending.Core != marker)
                return "That transfer result was no longer expected and was ignored.";
            Pending.Remove(requestId);
            if (pending.Player == null) return "Your character was not available for the transfer result. Check both inventories.";
            Inventory playerInventory = pending.Player.GetInventory();
            if (playerInventory == null) return "Your inventory was not available for the transfer result. Check both inventories.";
            try
            {
                if (pending.Kind == RuneStorageTransferKind.Withdraw)
                {
                    // The owner removes nothing when a withdrawal fails, so its message is passed
                    // through.
                    if (!ok) return message;
                    List<ItemDrop.ItemData> copies = DeserializeItems(payload);
                    if (copies == null) return "The withdrawn items could not be read. Check the Core and your inventory.";
                    Vector3 feetPosition = pending.Player.transform.position + pending.Player.transform.forward + Vector3.up * 0.5f;
                    // Units that do not fit are dropped one unit in front of the player, as in
                    // LocalWithdraw.
                    int undelivered = PlaceCopies(playerInventory, copies, feetPosition);
                    return undelivered > 0 ? message + " Items that did not fit were dropped at your feet." : message;
                }
                if (!ok) return message;
                // Missing or malformed entries decode as zero, which leaves those source items
                // with the player.
                int[] accepted = DecodeAccepted(payload, pending.Sources.Count);
                // The player's original stacks shrink only here, after the owner has confirmed.
                RemoveAcceptedFromSources(playerInventory, pending.Sources, accepted);
                return message;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("RuneStorage transfer result failed: " + exception);
                return "The transfer result stopped after an inventory error. Check both inventories before retrying.";
            }
        }

        /// <summary>
        /// Skips null, empty and equipped items; DepositAll takes the rest, and identity kinds take
        /// only ordinal matches. It then takes from the candidates in inventory order until the
        /// target is met. It returns null with a reason when nothing qualifies, otherwise the
        /// chunks and an optional note.
        /// </summary>
        private static List<SourceChunk> CollectSources(Inventory playerInventory, RuneStorageTransferKind kind, string identity, int amount, out string message)
        {
            message = null;
            bool skippedEquipped = false;
            List<ItemDrop.ItemData> candidates = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in playerInventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                if (item.m_equipped) { skippedEquipped = true; continue; }
                if (kind == RuneStorageTransferKind.DepositAll || string.Equals(RuneStorageItemGroups.GetIdentity(item), identity, StringComparison.Ordinal))
                    candidates.Add(item);
            }
            long available = candidates.Sum(item => (long)item.m_stack);
            if (available == 0)
            {
                message = kind == RuneStorageTransferKind.DepositAll ? "No unequipped items to deposit." : "That item changed or is no longer in your inventory. The list has been refreshed.";
                return null;
            }
            // Example: DepositExact with amount 25 and two stacks of 20 gives a target of 25 and
            // chunks of 20 and 5, while DepositIdentity would take all 40.
            int target = (int)(kind == RuneStorageTransferKind.DepositExact ? Math.Min(available, amount) : available);
            List<SourceChunk> sources = new List<SourceChunk>();
            foreach (ItemDrop.ItemData item in candidates)
            {
                if (target <= 0) break;
                int take = Math.Min(target, item.m_stack);
                sources.Add(new SourceChunk { Original = item, Amount = take });
                target -= take;
            }
            List<string> notes = new List<string>();
            if (kind == RuneStorageTransferKind.DepositExact && available < amount) notes.Add("Only " + available + " were in your inventory.");
            if (skippedEquipped) notes.Add("Equipped items stay with you.");
            message = notes.Count > 0 ? string.Join(" ", notes) : null;
            return sources;
        }

        /// <summary>
        /// Places clones into the Core following the plan and returns the units accepted per copy
        /// index. If partial placement is not allowed and the plan falls short, nothing is placed.
        /// A stale merge target or a rejected AddItem stops the loop, keeping the units already
        /// placed.
        /// </summary>
        private static int[] CommitDepositToCore(Inventory coreInventory, IReadOnlyList<ItemDrop.ItemData> copies, bool allowPartial, out string shortfall)
        {
            shortfall = null;
            int[] accepted = new int[copies.Count];
            StorageChunk[] chunks = new StorageChunk[copies.Count];
            for (int index = 0; index < copies.Count; index++)
            {
                ItemDrop.ItemData copy = copies[index];
                // Each chunk's index is its list position, so every placement maps back to its
                // copy and to its slot in accepted.
                chunks[index] = new StorageChunk(index, RuneStorageItemGroups.GetIdentity(copy), copy.m_shared.m_maxStackSize, copy.m_stack);
            }
            StorageTransferPlan plan = StorageTransferPlanner.Plan(coreInventory.GetWidth(), coreInventory.GetHeight(), CellsOf(coreInventory), chunks);
            if (!allowPartial && !plan.IsComplete)
            {
                shortfall = "The Core has room for only " + plan.TotalPlanned + " of " + plan.TotalRequested + ". No items were moved.";
                return accepted;
            }

            foreach (StoragePlacement placement in plan.Placements)
            {
                ItemDrop.ItemData copy = copies[placement.ChunkIndex];
                if (placement.MergesIntoExisting)
                {
                    ItemDrop.ItemData target = coreInventory.GetItemAt(placement.X, placement.Y);
                    // The plan was made from a snapshot, so the cell is checked again: it must
                    // still hold a stack with room for this placement's amount.
                    if (target == null || target.m_shared == null || target.m_shared.m_maxStackSize - target.m_stack < placement.Amount)
                    { shortfall = "The Core changed while depositing; stopped with a partial deposit."; break; }
                    target.m_stack += placement.Amount;
                }
                else
                {
                    // A fresh clone goes into each placement, because one copy may be split across
                    // several cells.
                    ItemDrop.ItemData inserted = copy.Clone();
                    inserted.m_stack = placement.Amount;
                    if (!coreInventory.AddItem(inserted, new Vector2i(placement.X, placement.Y)))
                    { shortfall = "The Core rejected an item position; stopped with a partial deposit."; break; }
                }
                accepted[placement.ChunkIndex] += placement.Amount;
            }
            // The change notification fires only when something landed.
            if (accepted.Any(amount => amount > 0)) NotifyChanged(coreInventory);
            return accepted;
        }

        /// <summary>
        /// Places clones into an inventory following the plan and returns the units it did not
        /// place. Placement stops at the first failure, and if dropAt is given every unplaced unit
        /// is spawned there as a drop, otherwise it is only counted. The copies themselves are
        /// never inserted, only clones of them.
        /// </summary>
        internal static int PlaceCopies(Inventory inventory, IReadOnlyList<ItemDrop.ItemData> copies, Vector3? dropAt)
        {
            StorageChunk[] chunks = new StorageChunk[copies.Count];
            for (int index = 0; index < copies.Count; index++)
                chunks[index] = new StorageChunk(index, RuneStorageItemGroups.GetIdentity(copies[index]), copies[index].m_shared.m_maxStackSize, copies[index].m_stack);
            StorageTransferPlan plan = StorageTransferPlanner.Plan(inventory.GetWidth(), inventory.GetHeight(), CellsOf(inventory), chunks);
            int[] delivered = new int[copies.Count];
            foreach (StoragePlacement placement in plan.Placements)
            {
                ItemDrop.ItemData copy = copies[placement.ChunkIndex];
                if (placement.MergesIntoExisting)
                {
                    ItemDrop.ItemData target = inventory.GetItemAt(placement.X, placement.Y);
                    if (target == null || target.m_shared == null) break;
                    if (target.m_shared.m_maxStackSize - target.m_stack < placement.Amount) break;
                    target.m_stack += placement.Amount;
                }
                else
                {
                    ItemDrop.ItemData inserted = copy.Clone();
                    inserted.m_stack = placement.Amount;
                    if (!inventory.AddItem(inserted, new Vector2i(placement.X, placement.Y))) break;
                }
                delivered[placement.ChunkIndex] += placement.Amount;
            }
            // The notification fires even if nothing was placed.
            NotifyChanged(inventory);
            int undelivered = 0;
            for (int index = 0; index < copies.Count; index++)
            {
                // Example: a copy of 30 with 20 delivered leaves 10, which are counted and dropped
                // at dropAt.
                int remaining = copies[index].m_stack - delivered[index];
                if (remaining <= 0) continue;
                undelivered += remaining;
                if (dropAt.HasValue)
                {
                    ItemDrop.ItemData drop = copies[index].Clone();
                    drop.m_stack = remaining;
                    ItemDrop.DropItem(drop, remaining, dropAt.Value, Quaternion.identity);
                }
            }
            return undelivered;
        }

        /// <summary>
        /// Walks the stacks in the given order, cloning until target units are covered; example:
        /// stacks of 20 and 20 with a target of 25 give clones of 20 and 5.
        /// </summary>
        private static List<ItemDrop.ItemData> CopiesFromCore(List<ItemDrop.ItemData> coreStacks, int target)
        {
            List<ItemDrop.ItemData> copies = new List<ItemDrop.ItemData>();
            int remaining = target;
            foreach (ItemDrop.ItemData stack in coreStacks)
            {
                if (remaining <= 0) break;
                if (stack.m_stack <= 0) continue;
                int take = Math.Min(remaining, stack.m_stack);
                ItemDrop.ItemData copy = stack.Clone();
                copy.m_stack = take;
                copies.Add(copy);
                remaining -= take;
            }
            return copies;
        }

        /// <summary>
        /// Repeats CopiesFromCore's walk, so the units removed are the units copied; stacks that
        /// reach zero are removed, and a partly taken stack is reduced in place.
        /// </summary>
        private static void RemoveFromCore(Inventory coreInventory, List<ItemDrop.ItemData> coreStacks, int target)
        {
            int remaining = target;
            foreach (ItemDrop.ItemData stack in coreStacks)
            {
                if (remaining <= 0) break;
                if (stack.m_stack <= 0) continue;
                int take = Math.Min(remaining, stack.m_stack);
                stack.m_stack -= take;
                if (stack.m_stack <= 0 && !coreInventory.RemoveItem(stack))
                    Plugin.Log.LogError("RuneStorage could not remove an emptied Core stack; it is left at zero quantity.");
                remaining -= take;
            }
            NotifyChanged(coreInventory);
        }

        /// <summary>
        /// Reduces each source original by the count at the same index. It first checks by
        /// reference that the stack is still in the inventory, because a remote reply can arrive
        /// after the inventory changed. The amount is capped at the current stack, and taking all
        /// of it removes the item.
        /// </summary>
        private static void RemoveAcceptedFromSources(Inventory playerInventory, List<SourceChunk> sources, int[] accepted)
        {
            for (int index = 0; index < sources.Count && index < accepted.Length; index++)
            {
                int amount = accepted[index];
                if (amount <= 0) continue;
                ItemDrop.ItemData item = sources[index].Original;
                bool itemStillBelongsToPlayer = playerInventory.GetAllItems().Any(candidate => candidate == item);
                if (!itemStillBelongsToPlayer)
                { Plugin.Log.LogError("RuneStorage could not find " + amount + " accepted item(s) in the player's inventory; check both inventories."); continue; }
                int take = Math.Min(amount, item.m_stack);
                if (take >= item.m_stack) playerInventory.RemoveItem(item);
                else item.m_stack -= take;
            }
            NotifyChanged(playerInventory);
        }

        /// <summary>
        /// Sorted by row, then by column, so withdrawals take from the top-left stacks first.
        /// </summary>
        private static List<ItemDrop.ItemData> CoreStacks(Inventory coreInventory, string identity)
        {
            return coreInventory.GetAllItems().Where(item => item != null && item.m_shared != null && item.m_stack > 0 && string.Equals(RuneStorageItemGroups.GetIdentity(item), identity, StringComparison.Ordinal))
                .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
        }

        /// <summary>
        /// Snapshot of occupied cells for the planner; a null identity becomes an empty string.
        /// </summary>
        private static List<StorageCell> CellsOf(Inventory inventory)
        {
            return inventory.GetAllItems().Where(item => item != null && item.m_shared != null && item.m_stack > 0)
                .Select(item => new StorageCell(item.m_gridPos.x, item.m_gridPos.y, RuneStorageItemGroups.GetIdentity(item) ?? string.Empty, item.m_stack, item.m_shared.m_maxStackSize)).ToList();
        }

        /// <summary>
        /// Clones first, so changing the stack count never touches the original.
        /// </summary>
        private static ItemDrop.ItemData CopyWithAmount(ItemDrop.ItemData original, int amount)
        {
            ItemDrop.ItemData copy = original.Clone();
            copy.m_stack = amount;
            return copy;
        }

        /// <summary>
        /// Starts with the total, or with the shortfall if nothing was accepted; a partial
        /// shortfall comes after the total, and the note comes last. Example: {20, 5} with the note
        /// "Equipped items stay with you." gives "Deposited 25 item(s). Equipped items stay with
        /// you."
        /// </summary>
        private static string DepositMessage(int[] accepted, string note, string shortfall)
        {
            int total = accepted.Sum();
            List<string> parts = new List<string>();
            parts.Add(shortfall != null && total == 0 ? shortfall : "Deposited " + total + " item(s).");
            if (shortfall != null && total > 0) parts.Add(shortfall);
            if (!string.IsNullOrEmpty(note)) parts.Add(note);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Calls Changed(true, false) on the inventory through reflection; it does nothing if the
        /// method was not found.
        /// </summary>
        internal static void NotifyChanged(Inventory inventory)
        {
            InventoryChanged?.Invoke(inventory, new object[] { true, false });
        }

        /// <summary>
        /// Puts each item in its own slot of a temporary 64-column inventory, saves it to a
        /// ZPackage and Base64-encodes the bytes. Rows are count/64 rounded up: 65 items need 2
        /// rows. Empty input gives an empty string; too many items, a failed add or an oversized
        /// result gives null.
        /// </summary>
        internal static string SerializeItems(IReadOnlyList<ItemDrop.ItemData> items)
        {
            if (items == null || items.Count == 0) return string.Empty;
            if (items.Count > MaxItemsPerPayload) return null;
            Inventory package = new Inventory("RuneStorageTransfer", null, 64, (items.Count + 63) / 64);
            for (int index = 0; index < items.Count; index++)
                if (!package.AddItem(items[index], new Vector2i(index % 64, index / 64))) return null;
            ZPackage data = new ZPackage();
            package.Save(data);
            string encoded = Convert.ToBase64String(data.GetArray());
            if (encoded.Length > MaxPayloadCharacters)
                return null;
            return encoded;
        }

        /// <summary>
        /// Decodes into a temporary 64 by 64 inventory, more than the 16 rows the item cap needs,
        /// and keeps only non-empty stacks. It returns null for empty or oversized input, for too
        /// many items, or after logging any exception from decoding or loading.
        /// </summary>
        internal static List<ItemDrop.ItemData> DeserializeItems(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return null;
            if (encoded.Length > MaxPayloadCharacters)
                return null;
            try
            {
                ZPackage data = new ZPackage(Convert.FromBase64String(encoded));
                Inventory package = new Inventory("RuneStorageTransfer", null, 64, 64);
                package.Load(data);
                List<ItemDrop.ItemData> items = package.GetAllItems().Where(item => item != null && item.m_shared != null && item.m_stack > 0).ToList();
                return items.Count <= MaxItemsPerPayload ? items : null;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("RuneStorage could not read a transfer payload: " + exception.GetBaseException());
                return null;
            }
        }

        /// <summary>
        /// Writes "index:amount" pairs joined by ';' using invariant culture; example: {20, 0, 5}
        /// gives "0:20;1:0;2:5".
        /// </summary>
        private static string EncodeAccepted(int[] accepted)
        {
            return string.Join(";", accepted.Select((amount, index) => index.ToString(CultureInfo.InvariantCulture) + ":" + amount.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Skips malformed entries, indexes out of range and amounts of 0 or less, and a later
        /// duplicate index overwrites an earlier one. Example: "0:20;2:5" with count 3 gives {20,
        /// 0, 5}.
        /// </summary>
        private static int[] DecodeAccepted(string encoded, int count)
        {
            int[] accepted = new int[count];
            if (string.IsNullOrEmpty(encoded)) return accepted;
            foreach (string entry in encoded.Split(';'))
            {
                string[] pair = entry.Split(':');
                int index;
                int amount;
                if (pair.Length == 2 && int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) && index >= 0 && index < count && amount > 0)
                    accepted[index] = amount;
            }
            return accepted;
        }

        /// <summary>
        /// One piece of a player stack chosen for a deposit: the original item reference and how
        /// many of its units to take.
        /// </summary>
        private sealed class SourceChunk { internal ItemDrop.ItemData Original; internal int Amount; }
        /// <summary>
        /// Requester-side record of a request in flight; Sources is set only for deposits.
        /// </summary>
        private sealed class PendingTransfer { internal RuneStorageCoreMarker Core; internal Player Player; internal RuneStorageTransferKind Kind; internal List<SourceChunk> Sources; }
    }
}
