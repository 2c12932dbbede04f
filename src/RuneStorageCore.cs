/*
 * Handles crafting, item-transfer and tier-upgrade requests made against a storage Core in
 * Valheim, using a ZNetView's RPCs. A client calls one of the Send methods, and the peer that owns
 * the Core receives the request. That peer finds the requesting Player from the sender's peer id
 * and requires exactly one nearby Terminal that resolves to this Core. It then hands the work to
 * the crafting, transfer or upgrade helpers and replies to the sender only, with the same request
 * id. A reply is accepted only from the Core's current owner. An upgrade checks the station, item
 * prefabs and payment first; only then, inside a Core transaction, does it consume items, write
 * the new tier to the ZDO and grow the inventory height. A failure partway through marks the Core
 * read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RuneStorage.Core;
using UnityEngine;

namespace RuneStorage
{
    /// <summary>
    /// Component on the Core object. It owns the request/result RPC pairs plus the Core's read-only
    /// flag, its status message and its tier-logging state.
    /// </summary>
    internal sealed class RuneStorageCoreMarker : MonoBehaviour
    {
        /// <summary>
        /// Every peer registers and invokes these RPCs by the same string, so a renamed constant
        /// stops the two ends from matching.
        /// </summary>
        private const string CraftRequestRpc = "RuneStorage_CraftRequest";
        private const string CraftResultRpc = "RuneStorage_CraftResult";
        private const string TransferRequestRpc = "RuneStorage_TransferRequest";
        private const string TransferResultRpc = "RuneStorage_TransferResult";
        private const string UpgradeRequestRpc = "RuneStorage_UpgradeRequest";
        private const string UpgradeResultRpc = "RuneStorage_UpgradeResult";
        /// <summary>
        /// Makes sure SetReadOnly writes its error log once per read-only episode. ClearReadOnly
        /// resets it.
        /// </summary>
        private bool _loadIssueLogged;
        /// <summary>
        /// Starts at 0, so ShouldLogTier(0) returns false on its first call, while any other tier
        /// returns true.
        /// </summary>
        private int _lastLoggedTier;
        private ZNetView _networkView;
        internal bool IsReadOnly { get; private set; }
        internal string StatusMessage { get; private set; }
        /// <summary>
        /// False whenever no ZNetView was found, so a Core without networking never counts as
        /// owned.
        /// </summary>
        internal bool IsOwner => _networkView != null && _networkView.IsOwner();

        /// <summary>
        /// Looks for the ZNetView on this object, then its parents, then its children (including
        /// inactive ones). If none is found, no RPC is registered and every Send method returns
        /// false.
        /// </summary>
        private void Start()
        {
            _networkView = GetComponent<ZNetView>();
            if (_networkView == null) _networkView = GetComponentInParent<ZNetView>();
            if (_networkView == null) _networkView = GetComponentInChildren<ZNetView>(true);
            if (_networkView == null)
            {
                Plugin.Log.LogWarning($"RuneStorage Core '{name}' has no ZNetView for crafting requests.");
                return;
            }
            _networkView.Register<string, bool, string>(CraftRequestRpc, ReceiveCraftRequest);
            _networkView.Register<string, string>(CraftResultRpc, ReceiveCraftResult);
            _networkView.Register<string, string, string, int, int, string>(TransferRequestRpc, ReceiveTransferRequest);
            _networkView.Register<string, bool, string, string>(TransferResultRpc, ReceiveTransferResult);
            _networkView.Register<string, string, string>(UpgradeRequestRpc, ReceiveUpgradeRequest);
            _networkView.Register<string, bool, string>(UpgradeResultRpc, ReceiveUpgradeResult);
        }

        internal ZDO Zdo => _networkView != null ? _networkView.GetZDO() : null;

        /// <summary>
        /// Unregisters the same six names registered in Start. It is skipped when Start found no
        /// view.
        /// </summary>
        private void OnDestroy()
        {
            if (_networkView == null) return;
            _networkView.Unregister(CraftRequestRpc);
            _networkView.Unregister(CraftResultRpc);
            _networkView.Unregister(TransferRequestRpc);
            _networkView.Unregister(TransferResultRpc);
            _networkView.Unregister(UpgradeRequestRpc);
            _networkView.Unregister(UpgradeResultRpc);
        }

        /// <summary>
        /// Returns false without sending when there is no view or no request id, so the caller can
        /// tell that nothing went out.
        /// </summary>
        internal bool SendUpgradeRequest(string requestId, bool paidFromPlayer, string payload)
        {
            if (_networkView == null || string.IsNullOrEmpty(requestId)) return false;
            // The bool is sent as the literal "player" or "core", and ReceiveUpgradeRequest
            // compares against exactly those strings. A null payload becomes empty, which that
            // method rejects for a player-paid upgrade.
            _networkView.InvokeRPC(UpgradeRequestRpc, requestId, paidFromPlayer ? "player" : "core", payload ?? string.Empty);
            return true;
        }

        /// <summary>
        /// Runs only on the owning peer. A request id that is empty or longer than 64 characters is
        /// dropped without any reply. Otherwise exactly one reply is always sent, defaulting to a
        /// validation-failure message with ok false.
        /// </summary>
        private void ReceiveUpgradeRequest(long sender, string requestId, string source, string payload)
        {
            if (_networkView == null || !_networkView.IsOwner() || string.IsNullOrEmpty(requestId) || requestId.Length > 64) return;
            bool ok = false;
            string message = "The upgrade request failed validation. Nothing was upgraded.";
            try
            {
                Player player = FindPlayerForPeer(sender);
                Container core = GetComponent<Container>();
                if (core == null) core = GetComponentInChildren<Container>(true);
                if (player == null) message = "The Core could not verify the requesting player. Nothing was upgraded.";
                else if (core == null) message = "The Core's native inventory could not be found. Nothing was upgraded.";
                else if (!TryFindTerminalForPlayer(player, out RuneStorageTerminalMarker terminal, out string reason)) message = reason;
                else if (source != "core" && source != "player") message = "Unknown payment source. Nothing was upgraded.";
                else if (source == "player" && string.IsNullOrEmpty(payload)) message = "The ingredients for this upgrade were not sent. Nothing was upgraded.";
                else
                {
                    // Only a player-paid upgrade carries items. For a Core-paid upgrade this stays
                    // null and Upgrade takes the cost from the Core inventory itself.
                    List<ItemDrop.ItemData> payment = null;
                    if (source == "player")
                    {
                        payment = RuneStorageTransfers.DeserializeItems(payload);
                        if (payment == null) message = "The ingredients could not be read. Nothing was upgraded.";
                    }
                    // Skipped when a player payload failed to deserialize, so the "could not be
                    // read" message set just above is the one returned.
                    if (source == "core" || payment != null)
                        message = RuneStorageCoreUpgrade.Upgrade(player, terminal, core, this, source == "player" ? RuneStorageUpgradeSource.Player : RuneStorageUpgradeSource.Core, payment, out ok);
                }
            }
            catch (Exception error)
            {
                // Any exception during lookup or upgrade becomes a generic reply with ok forced to
                // false, so the requester still gets an answer.
                Plugin.Log.LogError($"RuneStorage upgrade request validation failed: {error}");
                message = "The upgrade stopped during validation. Check the Core before trying again.";
                ok = false;
            }
            // Addressed to the sender's peer id alone. The echoed request id lets the client pair
            // this reply with its pending request.
            _networkView.InvokeRPC(sender, UpgradeResultRpc, requestId, ok, message ?? string.Empty);
        }

        /// <summary>
        /// Drops any reply whose sender is not the ZDO's current owner. That includes a genuine
        /// reply sent just before ownership moved.
        /// </summary>
        private void ReceiveUpgradeResult(long sender, string requestId, bool ok, string message)
        {
            ZDO zdo = _networkView != null ? _networkView.GetZDO() : null;
            if (zdo == null || zdo.GetOwner() != sender) return;
            RuneStorageTerminalPanel.ReceiveUpgradeStatus(this, requestId, ok, message);
        }

        /// <summary>
        /// Identity and payload may be empty and are sent as empty strings. Kind and request id are
        /// required.
        /// </summary>
        internal bool SendTransferRequest(string kind, string identity, int amount, int expectedQuantity, string payload, string requestId)
        {
            if (_networkView == null || string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(requestId)) return false;
            _networkView.InvokeRPC(TransferRequestRpc, requestId, kind, identity ?? string.Empty, amount, expectedQuantity, payload ?? string.Empty);
            return true;
        }

        /// <summary>
        /// Runs the same owner, request-id, player, Core-container and single-terminal checks as
        /// the upgrade path. HandleRemoteRequest then sets ok, the message and a response payload
        /// that is sent back.
        /// </summary>
        private void ReceiveTransferRequest(long sender, string requestId, string kind, string identity, int amount, int expectedQuantity, string payload)
        {
            if (_networkView == null || !_networkView.IsOwner() || string.IsNullOrEmpty(requestId) || requestId.Length > 64) return;
            bool ok = false;
            string message = "The transfer request failed validation. No items were moved.";
            string response = string.Empty;
            try
            {
                Player player = FindPlayerForPeer(sender);
                Container core = GetComponent<Container>();
                if (core == null) core = GetComponentInChildren<Container>(true);
                if (player == null) message = "The Core could not verify the requesting player. No items were moved.";
                else if (core == null) message = "The Core's native inventory could not be found. No items were moved.";
                else if (!TryFindTerminalForPlayer(player, out RuneStorageTerminalMarker terminal, out string reason)) message = reason;
                else RuneStorageTransfers.HandleRemoteRequest(this, core, player, kind, identity, amount, expectedQuantity, payload, out ok, out message, out response);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"RuneStorage transfer request validation failed: {error}");
                message = "The transfer stopped during validation. Check both inventories before trying again.";
                ok = false;
            }
            // The response payload goes back together with the message, so the requesting client
            // can apply the result of the transfer locally.
            _networkView.InvokeRPC(sender, TransferResultRpc, requestId, ok, message ?? string.Empty, response ?? string.Empty);
        }

        private void ReceiveTransferResult(long sender, string requestId, bool ok, string message, string payload)
        {
            ZDO zdo = _networkView != null ? _networkView.GetZDO() : null;
            if (zdo == null || zdo.GetOwner() != sender) return;
            // Complete runs before the panel is told, and the panel shows whatever status string
            // Complete returns rather than the raw message.
            string status = RuneStorageTransfers.Complete(this, requestId, ok, message, payload);
            RuneStorageTerminalPanel.ReceiveTransferStatus(this, status);
        }

        /// <summary>
        /// Recipe identity and request id are both required. Whether the output goes to the Core
        /// travels as a plain bool.
        /// </summary>
        internal bool SendCraftRequest(string recipeIdentity, bool outputToCore, string requestId)
        {
            if (_networkView == null || string.IsNullOrEmpty(recipeIdentity) || string.IsNullOrEmpty(requestId)) return false;
            _networkView.InvokeRPC(CraftRequestRpc, recipeIdentity, outputToCore, requestId);
            return true;
        }

        /// <summary>
        /// Replies with a single result string and no ok flag. Here the Core container is looked up
        /// only after the player and terminal checks pass, and it is checked for existence only;
        /// Craft is not given it.
        /// </summary>
        private void ReceiveCraftRequest(long sender, string recipeIdentity, bool outputToCore, string requestId)
        {
            if (_networkView == null || !_networkView.IsOwner() || string.IsNullOrEmpty(requestId) || requestId.Length > 64) return;
            string result = "The craft request failed validation. No ingredients were used.";
            try
            {
                Player player = FindPlayerForPeer(sender);
                if (player == null) result = "The Core could not verify the requesting player. No ingredients were used.";
                else if (!TryFindTerminalForPlayer(player, out RuneStorageTerminalMarker terminal, out string reason)) result = reason;
                else
                {
                    Container core = GetComponent<Container>();
                    if (core == null) core = GetComponentInChildren<Container>(true);
                    result = core == null
                        ? "The Core's native inventory could not be found. No ingredients were used."
                        : RuneStorageCrafting.Craft(player, terminal, this, recipeIdentity, outputToCore);
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"RuneStorage craft request validation failed: {error}");
                result = "The craft request stopped during validation. Check both inventories before trying again.";
            }
            _networkView.InvokeRPC(sender, CraftResultRpc, requestId, result);
        }

        private void ReceiveCraftResult(long sender, string requestId, string result)
        {
            ZDO zdo = _networkView != null ? _networkView.GetZDO() : null;
            if (zdo == null || zdo.GetOwner() != sender) return;
            RuneStorageTerminalPanel.ReceiveCraftResult(this, requestId, result);
        }

        /// <summary>
        /// Scans every Terminal in the scene. It keeps those within TerminalUseDistance of the
        /// player that resolve to this very Core. Exactly one match is required. For example, two
        /// connected terminals both in range give the "more than one" reason, and none in range
        /// gives the "move within range" reason.
        /// </summary>
        private bool TryFindTerminalForPlayer(Player player, out RuneStorageTerminalMarker terminal, out string reason)
        {
            terminal = null;
            List<RuneStorageTerminalMarker> matches = new List<RuneStorageTerminalMarker>();
            foreach (RuneStorageTerminalMarker candidate in FindObjectsByType<RuneStorageTerminalMarker>(FindObjectsSortMode.None))
            {
                if (candidate == null || Vector3.Distance(player.transform.position, candidate.transform.position) > RuneStorageCoreAccess.TerminalUseDistance) continue;
                if (RuneStorageCoreAccess.TryResolve(player, candidate, out RuneStorageCoreMarker core, out _, out _) && core == this) matches.Add(candidate);
            }
            if (matches.Count == 1) { terminal = matches[0]; reason = null; return true; }
            reason = matches.Count == 0
                ? "Move within range of a RuneStorage Terminal connected to this Core."
                : "More than one RuneStorage Terminal is connected to this Core nearby. Use one terminal at a time.";
            return false;
        }

        /// <summary>
        /// Resolved once by reflection because GetPeer is looked up by name. If it is not found,
        /// the field is null and FindPlayerForPeer always returns null, so every request fails
        /// player verification.
        /// </summary>
        private static readonly System.Reflection.MethodInfo GetPeerMethod = AccessTools.Method(typeof(ZRoutedRpc), "GetPeer", new Type[] { typeof(long) });

        /// <summary>
        /// Maps a routed-RPC sender id to its ZNetPeer, then to that peer's character object
        /// through ZNetScene. It returns the Player on that object or on its children, or null at
        /// any missing step.
        /// </summary>
        private static Player FindPlayerForPeer(long peerId)
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            ZNetPeer peer = routed != null && GetPeerMethod != null ? GetPeerMethod.Invoke(routed, new object[] { peerId }) as ZNetPeer : null;
            if (peer == null || ZNetScene.instance == null) return null;
            GameObject instance = ZNetScene.instance.FindInstance(peer.m_characterID);
            if (instance == null) return null;
            Player player = instance.GetComponent<Player>();
            return player != null ? player : instance.GetComponentInChildren<Player>(true);
        }

        /// <summary>
        /// Updates the flag and message on every call, but logs only the first reason until
        /// ClearReadOnly runs.
        /// </summary>
        internal void SetReadOnly(string reason)
        {
            IsReadOnly = true;
            StatusMessage = reason;
            if (_loadIssueLogged) return;
            _loadIssueLogged = true;
            Plugin.Log.LogError($"RuneStorage Core '{name}' is read-only: {reason}");
        }

        /// <summary>
        /// Also re-arms the one-time log, so the next SetReadOnly call logs again.
        /// </summary>
        internal void ClearReadOnly()
        {
            IsReadOnly = false;
            StatusMessage = null;
            _loadIssueLogged = false;
        }

        /// <summary>
        /// Returns true only when the tier differs from the last one reported, so repeated calls
        /// with the same tier log once.
        /// </summary>
        internal bool ShouldLogTier(int tier)
        {
            if (_lastLoggedTier == tier) return false;
            _lastLoggedTier = tier;
            return true;
        }
    }

    /// <summary>
    /// Reads, describes and applies Core tier upgrades and their item costs. The tier lives in the
    /// Core's ZDO under CoreTierRuntime.TierZdoKey.
    /// </summary>
    internal static class RuneStorageCoreUpgrade
    {
        /// <summary>
        /// Falls back to InitialTier both when there is no ZDO and when the key has never been
        /// written.
        /// </summary>
        internal static int CurrentTier(ZDO zdo)
        {
            return zdo != null && zdo.GetInt(CoreTierRuntime.TierZdoKey, out int tier)
                ? tier
                : CoreTierRuntime.InitialTier;
        }

        /// <summary>
        /// Prefers the drop prefab's name and falls back to the shared m_name. Requirement names
        /// are compared against this value with ordinal, case-sensitive matching.
        /// </summary>
        internal static string ItemNameOf(ItemDrop.ItemData item)
        {
            return item?.m_shared == null
                ? null
                : item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        /// <summary>
        /// Sums as long, so many large stacks cannot overflow an int. A null inventory or an empty
        /// name gives 0.
        /// </summary>
        internal static long StoredCount(Inventory inventory, string itemName, bool excludeEquipped)
        {
            return inventory == null || string.IsNullOrEmpty(itemName) ? 0L : inventory.GetAllItems()
                .Where(item => item != null && item.m_stack > 0 && (!excludeEquipped || !item.m_equipped) && string.Equals(ItemNameOf(item), itemName, StringComparison.Ordinal))
                .Sum(item => (long)item.m_stack);
        }

        internal static string SourceLabel(RuneStorageUpgradeSource source) =>
            source == RuneStorageUpgradeSource.Player ? "your inventory" : "the Core";

        /// <summary>
        /// At the maximum tier it returns one line. Otherwise it lists the current and next slot
        /// counts, the required station, and each requirement next to the matching count in the
        /// chosen source. Counts use invariant N0 formatting, so 12345 shows as "12,345".
        /// </summary>
        internal static string Describe(Container core, Player player, int currentTier, RuneStorageUpgradeSource source)
        {
            CoreTierCapacity.TryGetSlotCount(currentTier, out int currentSlots);
            if (currentTier >= CoreTierUpgrades.MaxTier)
                return $"The Core is at its highest tier: Tier {CoreTierUpgrades.RomanNumeral(currentTier)}, {currentSlots} slots.";
            int nextTier = currentTier + 1;
            if (!CoreTierUpgrades.TryGetUpgrade(nextTier, out string station, out TierUpgradeRequirement[] requirements)
                || !CoreTierCapacity.TryGetSlotCount(nextTier, out int nextSlots))
            {
                return "This tier has no upgrade defined.";
            }
            Inventory payment = source == RuneStorageUpgradeSource.Player
                ? (player != null ? player.GetInventory() : null) : core != null ? core.GetInventory() : null;
            // Equipped items are left out of the counts only when paying from the player, which
            // matches what Upgrade will actually consume.
            bool excludeEquipped = source == RuneStorageUpgradeSource.Player;
            List<string> lines = new List<string>
            {
                $"Tier {CoreTierUpgrades.RomanNumeral(currentTier)} now: {currentSlots} slots. Tier {CoreTierUpgrades.RomanNumeral(nextTier)}: {nextSlots} slots.",
                $"Needs a nearby {station}. Paid from {SourceLabel(source)}:"
            };
            foreach (TierUpgradeRequirement requirement in requirements)
            {
                long have = StoredCount(payment, requirement.ItemName, excludeEquipped);
                lines.Add($"  {requirement.Amount} {requirement.ItemName}  (in {SourceLabel(source)}: {have.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)})");
            }
            lines.Add(source == RuneStorageUpgradeSource.Player
                ? "Equipped items are never used. Upgrading keeps every stored item and its position."
                : "Upgrading keeps every stored item and its position.");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Always excludes equipped items. A null inventory or null requirements gives false, while
        /// an empty requirements array gives true.
        /// </summary>
        internal static bool HasPayment(Inventory inventory, TierUpgradeRequirement[] requirements)
        {
            return inventory != null && requirements != null && requirements.All(requirement =>
                StoredCount(inventory, requirement.ItemName, true) >= requirement.Amount);
        }

        /// <summary>
        /// Takes each requirement from stacks in row-then-column order. Each portion is cloned into
        /// the returned list and the original stack shrinks by the same amount. For example,
        /// needing 30 Wood with stacks of 20 and 15 returns clones of 20 and 10 and leaves 5. It
        /// returns null, touching nothing, when HasPayment fails.
        /// </summary>
        internal static List<ItemDrop.ItemData> TakePayment(Inventory inventory, TierUpgradeRequirement[] requirements)
        {
            if (!HasPayment(inventory, requirements)) return null;
            List<ItemDrop.ItemData> payment = new List<ItemDrop.ItemData>();
            foreach (TierUpgradeRequirement requirement in requirements)
            {
                int remaining = requirement.Amount;
                foreach (ItemDrop.ItemData match in OrderedMatches(inventory, requirement.ItemName, true))
                {
                    if (remaining <= 0) break;
                    int amount = Math.Min(remaining, match.m_stack);
                    ItemDrop.ItemData reserved = match.Clone();
                    reserved.m_stack = amount;
                    payment.Add(reserved);
                    match.m_stack -= amount;
                    remaining -= amount;
                    // An emptied stack is removed so no zero-count item stays in a slot.
                    if (match.m_stack <= 0) inventory.RemoveItem(match);
                }
            }
            // Sends one change notification after all requirements are taken rather than one per
            // stack.
            RuneStorageTransfers.NotifyChanged(inventory);
            return payment;
        }

        /// <summary>
        /// Rejects null or non-positive stacks and equipped items. Each requirement's name must
        /// total exactly its amount, and the whole payment must total the sum of all amounts. For
        /// example, with a cost of 10 Wood and 5 Stone, sending 10 Wood, 5 Stone and 1 Resin passes
        /// the per-name checks but totals 16 instead of 15, so it fails.
        /// </summary>
        internal static bool PaymentMatches(List<ItemDrop.ItemData> payment, TierUpgradeRequirement[] requirements)
        {
            if (payment == null || requirements == null || payment.Any(item => item == null || item.m_shared == null || item.m_stack <= 0 || item.m_equipped)) return false;
            foreach (TierUpgradeRequirement requirement in requirements)
            {
                if (payment.Where(item => string.Equals(ItemNameOf(item), requirement.ItemName, StringComparison.Ordinal)).Sum(item => (long)item.m_stack) != requirement.Amount) return false;
            }
            int expected = requirements.Sum(requirement => requirement.Amount);
            return payment.Sum(item => (long)item.m_stack) == expected;
        }

        /// <summary>
        /// Runs every check before touching any item: Core resolution, ownership, ZDO, tier,
        /// definition, station, prefabs and payment. Only then does it enter a Core transaction.
        /// The out flag stays false on every path except full success.
        /// </summary>
        internal static string Upgrade(Player player, RuneStorageTerminalMarker terminal, Container core, RuneStorageCoreMarker marker, RuneStorageUpgradeSource source, List<ItemDrop.ItemData> requesterPayment, out bool ok)
        {
            ok = false;
            if (player == null || terminal == null || core == null || marker == null) return "The terminal or Core is no longer available. Nothing was upgraded.";
            // Re-resolves the terminal, so an upgrade against a Core that has been rewired since
            // the request is refused.
            if (!RuneStorageCoreAccess.TryResolve(player, terminal, out RuneStorageCoreMarker resolved, out Container resolvedContainer, out string accessError))
                return accessError;
            if (resolved != marker || resolvedContainer != core) return "The Core connected to this terminal changed. Reopen the terminal and try again.";
            if (!core.IsOwner()) return "The Core owner must run this upgrade. Nothing was upgraded.";
            ZDO zdo = marker.Zdo;
            if (zdo == null) return "The Core's saved data is not ready. Nothing was upgraded.";
            Inventory inventory = core.GetInventory();
            if (inventory == null) return "The Core's inventory is not ready. Nothing was upgraded.";
            int currentTier = CurrentTier(zdo);
            if (currentTier >= CoreTierUpgrades.MaxTier) return $"The Core is already at Tier {CoreTierUpgrades.RomanNumeral(currentTier)}.";
            int nextTier = currentTier + 1;
            if (!CoreTierUpgrades.IsNextTier(currentTier, nextTier)
                || !CoreTierUpgrades.TryGetUpgrade(nextTier, out string station, out TierUpgradeRequirement[] requirements)
                || !CoreTierCapacity.TryGetDimensions(nextTier, out int width, out int height))
            {
                return "This upgrade is not defined. Nothing was upgraded.";
            }
            string tierLabel = CoreTierUpgrades.RomanNumeral(nextTier);
            // Station presence is checked around both the Core marker and the terminal by name
            // before any payment is looked at.
            if (!RuneStorageCrafting.IsStationNearbyNamed(marker, terminal, station))
                return $"A nearby {station} is required for Tier {tierLabel}. No items were used.";
            // Validate every prefab before reserving anything, so a missing
            // ingredient can never leave reserved or consumed items behind.
            foreach (TierUpgradeRequirement requirement in requirements)
            {
                if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(requirement.ItemName) == null)
                {
                    Plugin.Log.LogError($"RuneStorage tier upgrade blocked: ObjectDB has no item named '{requirement.ItemName}'.");
                    return $"Valheim has no item named {requirement.ItemName}, so Tier {tierLabel} cannot be paid for yet. No items were used.";
                }
            }
            // A player-paid upgrade arriving over RPC brings its items as a list. That list is
            // only checked against the cost here, and payment stays null so nothing is consumed
            // from any inventory below.
            bool fromRequester = source == RuneStorageUpgradeSource.Player && requesterPayment != null;
            Inventory payment = null;
            // Equipped items are never taken when paying from the player's own inventory.
            bool excludeEquipped = source == RuneStorageUpgradeSource.Player;
            if (fromRequester)
            {
                if (!PaymentMatches(requesterPayment, requirements))
                    return $"The ingredients sent for Tier {tierLabel} did not match the approved cost. Nothing was upgraded.";
            }
            else
            {
                // Without sent items, the cost comes straight from the player's inventory or the
                // Core's. Every amount is confirmed present before the transaction starts.
                payment = source == RuneStorageUpgradeSource.Player ? player.GetInventory() : inventory;
                if (payment == null) return "The payment inventory is not ready. Nothing was upgraded.";
                foreach (TierUpgradeRequirement requirement in requirements)
                {
                    long available = StoredCount(payment, requirement.ItemName, excludeEquipped);
                    // For example, needing 20 Stone with 14 available reports 6 more needed, and
                    // nothing is consumed.
                    if (available < requirement.Amount) return $"{SourceLabel(source)} needs {requirement.Amount - available} more {requirement.ItemName} for Tier {tierLabel}. No items were used.";
                }
            }
            // Only one Core operation may run at a time. A busy Core refuses before any item
            // changes, and the finally block releases the transaction on every later path.
            if (!RuneStorageTransactions.TryBeginCoreOperation(marker, out int transaction)) return "The Core is already handling another operation. Try again in a moment.";
            try
            {
                if (payment != null)
                {
                    foreach (TierUpgradeRequirement requirement in requirements) ConsumeItems(payment, requirement.ItemName, requirement.Amount, excludeEquipped);
                    RuneStorageTransfers.NotifyChanged(payment);
                }
                // Written after consumption succeeds, so a throw while consuming leaves the saved
                // tier unchanged.
                zdo.Set(CoreTierRuntime.TierZdoKey, nextTier);
                // Only ever grow, so a Core larger than its saved tier keeps its extra rows.
                if (inventory.GetHeight() < height) inventory.SetHeight(height);
                // The reported slot count is width times height of the new tier, for example 8 by
                // 4 giving 32.
                Plugin.Log.LogInfo($"RuneStorage Core upgraded to Tier {tierLabel} ({width * height} slots), paid from {SourceLabel(source)}.");
                ok = true;
                return $"Upgraded the Core to Tier {tierLabel} ({width * height} slots), paid from {SourceLabel(source)}.";
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"RuneStorage tier upgrade failed: {error}");
                marker.SetReadOnly("A tier upgrade stopped partway. The Core is read-only until its items are checked.");
                return "The upgrade stopped partway through. The Core is read-only; check its items before trying again.";
            }
            finally { RuneStorageTransactions.EndCoreOperation(transaction); }
        }

        /// <summary>
        /// Orders matches by row, then column, and materializes the list, so removing emptied
        /// stacks does not disturb the enumeration.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> OrderedMatches(Inventory inventory, string itemName, bool excludeEquipped)
        {
            return inventory.GetAllItems()
                .Where(candidate => candidate != null && candidate.m_stack > 0 && (!excludeEquipped || !candidate.m_equipped) && string.Equals(ItemNameOf(candidate), itemName, StringComparison.Ordinal))
                .OrderBy(candidate => candidate.m_gridPos.y).ThenBy(candidate => candidate.m_gridPos.x).ToList();
        }

        /// <summary>
        /// Takes the amount from stacks in grid order and removes emptied ones. It throws if the
        /// stacks run out before the amount is met. For example, needing 25 with stacks of 10 and 8
        /// leaves 7 short, and the throw sends Upgrade into its read-only catch.
        /// </summary>
        private static void ConsumeItems(Inventory inventory, string itemName, int amount, bool excludeEquipped)
        {
            int remaining = amount;
            foreach (ItemDrop.ItemData match in OrderedMatches(inventory, itemName, excludeEquipped).ToList())
            {
                if (remaining <= 0) break; int used = Math.Min(remaining, match.m_stack);
                match.m_stack -= used; remaining -= used;
                if (match.m_stack <= 0 && !inventory.RemoveItem(match)) Plugin.Log.LogError($"RuneStorage could not remove an emptied '{itemName}' stack after a tier upgrade.");
            }
            if (remaining > 0) throw new InvalidOperationException($"Only {amount - remaining} of {amount} {itemName} were available during the upgrade.");
        }
    }

    /// <summary>
    /// Holds data for one crafting-station group: its identity, display name, nearby level, whether
    /// a station is required, and two recipe lists. Both lists start empty and are get-only, so
    /// callers add to them rather than replace them.
    /// </summary>
    internal sealed class RuneStorageCraftingStationGroup
    {
        internal string Identity { get; set; }
        internal string DisplayName { get; set; }
        internal int NearbyLevel { get; set; }
        internal bool RequiresStation { get; set; }
        internal List<RuneStorageCraftingRecipe> Recipes { get; } = new List<RuneStorageCraftingRecipe>();
        internal List<Recipe> SourceRecipes { get; } = new List<Recipe>();
    }
}
