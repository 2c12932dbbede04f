/*
 * Builds one Jotunn wood panel once, then shows it for the local player on one terminal at a time.
 * Its content area is destroyed and redrawn on every change, while the header, tab buttons and
 * input fields stay. Each Refresh resolves the Core through RuneStorageCoreAccess and caches it
 * and its container, which the crafting and upgrade actions use. When this client owns the Core,
 * crafts and upgrades run at once. Otherwise they are sent as requests tagged with a fresh id, and
 * only an answer with the matching id is shown. An upgrade paid from the inventory takes the items
 * before sending and gives them back if the send or the owner refuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using RuneStorage.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RuneStorage
{
    /// <summary>
    /// The terminal's panel: the Core's stored items and the player's own, transfers between them,
    /// crafting from the Core's ingredients and the Core's tier upgrade. One panel serves the local
    /// player, opened on one terminal at a time.
    /// </summary>
    internal static class RuneStorageTerminalPanel
    {
        private enum PanelView
        {
            Storage,
            Crafting,
            Upgrade
        }

        /// <summary>
        /// Positions are offsets from the panel's centre. The header starts 40 units below the top
        /// edge (y = 320), and the content area starts at y = 160.
        /// </summary>
        private const float Width = 900f;
        private const float Height = 720f;
        private const float RowHeight = 28f;

        private static GameObject _root;
        private static GameObject _content;
        private static Text _titleText;
        private static Text _statusText;
        private static InputField _searchField;
        private static InputField _amountField;
        /// <summary>
        /// The y of the next row. Each element that ends a row lowers it by RowHeight.
        /// </summary>
        private static float _nextRow;

        /// <summary>
        /// Set by Open and cleared by Forget; _core and _container hold the Core and container the
        /// last Refresh resolved.
        /// </summary>
        private static Player _player;
        private static RuneStorageTerminalMarker _terminal;
        private static RuneStorageCoreMarker _core;
        private static Container _container;
        private static PanelView _view = PanelView.Storage;
        private static string _stationGroup;
        private static bool _outputToCore = true;
        private static RuneStorageUpgradeSource _upgradeSource = RuneStorageUpgradeSource.Core;

        /// <summary>
        /// Ids of the last sent craft and upgrade requests. At most one upgrade waits at a time,
        /// and its payer and taken payment are kept until the answer arrives.
        /// </summary>
        private static string _craftRequestId;
        private static string _upgradeRequestId;
        private static Player _upgradePayer;
        private static List<ItemDrop.ItemData> _upgradePayment;

        internal static bool IsOpen => _root != null && _root.activeSelf;

        internal static void OnCustomGUIAvailable()
        {
            // The panel is built only once; later GUI events return here.
            if (_root != null)
            {
                return;
            }

            if (GUIManager.CustomGUIFront == null)
            {
                Plugin.Log.LogWarning("Jotunn's GUI front is not available; the RuneStorage panel was not built.");
                return;
            }

            GUIManager gui = GUIManager.Instance;
            Vector2 middle = new Vector2(0.5f, 0.5f);
            _root = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, middle, middle, Vector2.zero, Width, Height, true);
            _root.name = "RuneStoragePanel";
            _root.AddComponent<RuneStoragePanelRuntime>().Initialize(_root);

            // Header layout traced: the title sits at 320 and the status at 292. The three tabs
            // and Close share y = 264, and only Close moves the row down. Search and Amount share
            // 236, leaving the next row at 208.
            _nextRow = Height / 2f - 40f;
            _titleText = AddText(_root.transform, "RuneStorage", 0f, 24).GetComponent<Text>();
            _statusText = AddText(_root.transform, string.Empty, 0f).GetComponent<Text>();
            AddButton(_root.transform, "Storage", -300f, () => Show(PanelView.Storage), false);
            AddButton(_root.transform, "Crafting", -150f, () => Show(PanelView.Crafting), false);
            AddButton(_root.transform, "Upgrade", 0f, () => Show(PanelView.Upgrade), false);
            AddButton(_root.transform, "Close", 300f, Close);
            _searchField = AddInputField("Search", InputField.ContentType.Standard, -150f, false);
            // Every keystroke in Search redraws the view with the new filter.
            _searchField.onValueChanged.AddListener(text => Refresh());
            _amountField = AddInputField("Amount", InputField.ContentType.IntegerNumber, 150f);
            // The only parent Refresh empties; the header above is never redrawn.
            _content = new GameObject("Content");
            _content.transform.SetParent(_root.transform, false);
            // Built hidden; Open shows it.
            _root.SetActive(false);
        }

        internal static void Open(Player player, RuneStorageTerminalMarker terminal)
        {
            if (_root == null)
            {
                Plugin.Log.LogWarning("The RuneStorage panel is not built yet; the terminal was not opened.");
                return;
            }

            if (player == null || terminal == null)
            {
                Plugin.Log.LogWarning("No player or terminal was given; the RuneStorage panel was not opened.");
                return;
            }

            // Each opening starts on the Storage view, with output to the Core and payment from
            // the Core. _core stays unset until Refresh resolves it.
            _player = player;
            _terminal = terminal;
            _view = PanelView.Storage;
            _stationGroup = null;
            _outputToCore = true;
            _upgradeSource = RuneStorageUpgradeSource.Core;
            _root.SetActive(true);
            // Paired with the unblock in Close.
            GUIManager.BlockInput(true);
            SetStatus(string.Empty);
            Refresh();
        }

        /// <summary>Closes the panel once the terminal no longer reaches the Core it was opened on.</summary>
        internal static void HandleUpdate()
        {
            // Does nothing while the panel shows a reason instead of a Core, so such a panel stays
            // open.
            if (!IsOpen || _core == null)
            {
                return;
            }

            // Closes when resolving fails now, or when it succeeds but reaches a different Core
            // than the one the last Refresh cached.
            if (RuneStorageCoreAccess.TryResolve(_player, _terminal, out RuneStorageCoreMarker marker, out _, out string reason) && marker == _core)
            {
                return;
            }

            // Kept before Close, because Forget clears _player.
            Player player = _player;
            Close();
            // With no reason from resolving, the Core that was reached must be a different one,
            // and the fallback text says so.
            player?.Message(MessageHud.MessageType.Center, reason ?? "The RuneStorage Core connected to this terminal changed.");
        }

        internal static void HandleRootDestroyed(GameObject root)
        {
            // Only the destruction of this panel's own root is handled.
            if (!ReferenceEquals(root, _root))
            {
                return;
            }

            // Cleared first so IsOpen becomes false before the session's references are dropped.
            _root = null;
            Forget();
        }

        internal static void Shutdown()
        {
            if (_root == null)
            {
                return;
            }

            // Close unblocks input and drops the references before the root is destroyed.
            Close();
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        internal static void ReceiveTransferStatus(RuneStorageCoreMarker core, string status)
        {
            ShowResult(core, status);
        }

        internal static void ReceiveCraftResult(RuneStorageCoreMarker core, string requestId, string result)
        {
            // Ignores any answer that does not match the last sent craft. Sending a new craft
            // replaces the id, so a late answer to an older one is dropped.
            if (requestId == null || requestId != _craftRequestId)
            {
                return;
            }

            _craftRequestId = null;
            ShowResult(core, result);
        }

        /// <summary>A refused upgrade paid from this player's inventory gives the reserved payment back.</summary>
        internal static void ReceiveUpgradeStatus(RuneStorageCoreMarker core, string requestId, bool ok, string message)
        {
            if (requestId == null || requestId != _upgradeRequestId)
            {
                return;
            }

            // The pending request is read and cleared first, so a repeated answer with the same id
            // finds nothing and is ignored.
            List<ItemDrop.ItemData> payment = _upgradePayment;
            Player payer = _upgradePayer;
            _upgradeRequestId = null;
            _upgradePayment = null;
            _upgradePayer = null;
            // Only a refusal returns the items; an accepted upgrade keeps them spent. The payment
            // is returned even when the panel is closed or shows another Core.
            if (!ok && payment != null && payer != null)
            {
                message = ReturnPayment(payer, payment, message);
            }

            ShowResult(core, message);
        }

        private static void ShowResult(RuneStorageCoreMarker core, string message)
        {
            // Answers for a Core other than the one on screen change nothing visible.
            if (!IsOpen || core == null || core != _core)
            {
                return;
            }

            Refresh();
            SetStatus(message);
        }

        private static void Show(PanelView view)
        {
            // Switching tabs keeps the chosen station, output target and payment source.
            _view = view;
            Refresh();
            SetStatus(string.Empty);
        }

        private static void Close()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }

            // Input is unblocked even when the root is gone.
            GUIManager.BlockInput(false);
            Forget();
        }

        private static void Forget()
        {
            // Pending request ids and a taken payment are not cleared here, so a refused upgrade
            // still returns the payment after the panel closes.
            _player = null;
            _terminal = null;
            _core = null;
            _container = null;
        }

        private static void SetStatus(string message)
        {
            if (_statusText != null)
            {
                _statusText.text = message ?? string.Empty;
            }
        }

        /// <summary>Redraws the open view; where the terminal reaches no Core, the reason takes its place.</summary>
        private static void Refresh()
        {
            if (!IsOpen)
            {
                return;
            }

            // The children are copied to an array before destroying them, so the loop does not
            // walk a list that changes under it.
            foreach (Transform child in Enumerable.Range(0, _content.transform.childCount).Select(_content.transform.GetChild).ToArray())
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // The content starts at y = 160, below the header rows, which end at 208.
            _nextRow = Height / 2f - 200f;
            if (!RuneStorageCoreAccess.TryResolve(_player, _terminal, out RuneStorageCoreMarker marker, out Container container, out string reason))
            {
                // With no Core cached, HandleUpdate stops checking and Craft and Upgrade refuse at
                // once.
                _core = null;
                _container = null;
                _titleText.text = "RuneStorage Terminal";
                SetStatus(reason);
                return;
            }

            _core = marker;
            _container = container;
            Inventory inventory = container.GetInventory();
            int tier = RuneStorageCoreUpgrade.CurrentTier(marker.Zdo);
            // For example, 5 stacks in an inventory 8 wide and 4 high read "5 of 32 slots used".
            _titleText.text = "RuneStorage Core, Tier " + CoreTierUpgrades.RomanNumeral(tier) + ": " +
                inventory.GetAllItems().Count + " of " + (inventory.GetWidth() * inventory.GetHeight()) + " slots used";
            switch (_view)
            {
                case PanelView.Crafting:
                    DrawCrafting();
                    break;
                case PanelView.Upgrade:
                    DrawUpgrade(tier);
                    break;
                default:
                    DrawStorage(inventory);
                    break;
            }
        }

        private static void DrawStorage(Inventory coreInventory)
        {
            Transform content = _content.transform;
            // Deposit all names no item group, so it passes a null identity, an amount of 0 and an
            // expected quantity of -1.
            AddButton(content, "Deposit all", 0f, () => Transfer(RuneStorageTransferKind.DepositAll, null, 0, -1));
            AddText(content, "Stored in the Core:", 0f);
            List<RuneStorageItemGroup> stored = RuneStorageItemGroups.Build(coreInventory, _searchField.text);
            if (stored.Count == 0)
            {
                AddText(content, "No stored items match.", 0f);
            }

            foreach (RuneStorageItemGroup group in stored)
            {
                // The group count is capped to int. A count of 3,000,000,000 shows as 2147483647,
                // and that capped value is what the withdraw passes as the expected quantity.
                int count = (int)Math.Min(int.MaxValue, group.Count);
                AddText(content, group.DisplayName + " x" + count.ToString(CultureInfo.InvariantCulture), -250f, 16, false);
                // The amount is read from the Amount field when clicked, not when drawn.
                AddButton(content, "Withdraw amount of " + group.DisplayName, 200f,
                    () => Transfer(RuneStorageTransferKind.Withdraw, group.Identity, Amount(), count));
            }

            AddText(content, "Your inventory (equipped items stay with you):", 0f);
            List<RuneStorageItemGroup> carried = RuneStorageItemGroups.Build(_player.GetInventory(), _searchField.text, excludeEquipped: true);
            if (carried.Count == 0)
            {
                AddText(content, "No unequipped items match.", 0f);
            }

            foreach (RuneStorageItemGroup group in carried)
            {
                AddText(content, group.DisplayName + " x" + group.Count.ToString(CultureInfo.InvariantCulture), -250f, 16, false);
                // The whole-group deposit passes an amount of 0 and sits on the same row. The next
                // button reads the Amount field and ends the row.
                AddButton(content, "Deposit " + group.DisplayName, 50f,
                    () => Transfer(RuneStorageTransferKind.DepositIdentity, group.Identity, 0, -1), false);
                AddButton(content, "Deposit amount of " + group.DisplayName, 250f,
                    () => Transfer(RuneStorageTransferKind.DepositExact, group.Identity, Amount(), -1));
            }
        }

        private static void DrawCrafting()
        {
            Transform content = _content.transform;
            List<RuneStorageCraftingStationGroup> groups = RuneStorageCrafting.GetStationGroups(_player, _core, _terminal);
            if (groups.Count == 0)
            {
                AddText(content, "You know no recipes that can be crafted here.", 0f);
                return;
            }

            // Station buttons share one row, starting at x = -300 in steps of 150, and do not move
            // the row; the line after the loop does.
            float x = -300f;
            foreach (RuneStorageCraftingStationGroup station in groups)
            {
                string identity = station.Identity;
                AddButton(content, station.DisplayName, x, () => ChooseStation(identity), false);
                x += 150f;
            }

            _nextRow -= RowHeight;
            // Falls back to the first group when the chosen one is not among them, for example
            // after opening another terminal. _stationGroup is kept as it was.
            RuneStorageCraftingStationGroup group = groups.FirstOrDefault(candidate => candidate.Identity == _stationGroup) ?? groups[0];
            AddText(content, "Recipes: " + group.DisplayName + ". Output goes to " + (_outputToCore ? "the Core" : "your inventory") + ".", 0f);
            AddButton(content, "Output to the Core", -150f, () => ChooseOutput(true), false);
            AddButton(content, "Output to your inventory", 150f, () => ChooseOutput(false));
            // Runs before the loop below, which reads each recipe's summary, CanCraft and
            // DisabledReason for the chosen output target.
            RuneStorageCrafting.BuildRecipeViews(_player, _container, group, _outputToCore);
            foreach (RuneStorageCraftingRecipe recipe in group.Recipes)
            {
                AddText(content, recipe.DisplayName + " x" + recipe.OutputAmount + ": " + recipe.IngredientSummary, 0f);
                string identity = recipe.Identity;
                if (recipe.CanCraft)
                {
                    AddButton(content, "Craft " + recipe.DisplayName, 0f, () => Craft(identity));
                }
                else
                {
                    AddText(content, recipe.DisabledReason, 0f);
                }
            }
        }

        private static void DrawUpgrade(int tier)
        {
            Transform content = _content.transform;
            AddText(content, RuneStorageCoreUpgrade.Describe(_container, _player, tier, _upgradeSource), 0f);
            AddButton(content, "Pay from the Core", -150f, () => ChooseSource(RuneStorageUpgradeSource.Core), false);
            AddButton(content, "Pay from your inventory", 150f, () => ChooseSource(RuneStorageUpgradeSource.Player));
            // At the highest tier, only the description and the source buttons are shown.
            if (tier < CoreTierUpgrades.MaxTier)
            {
                AddButton(content, "Upgrade the Core", 0f, Upgrade);
            }
        }

        private static void ChooseStation(string identity)
        {
            _stationGroup = identity;
            Refresh();
        }

        private static void ChooseOutput(bool outputToCore)
        {
            _outputToCore = outputToCore;
            Refresh();
        }

        private static void ChooseSource(RuneStorageUpgradeSource source)
        {
            _upgradeSource = source;
            Refresh();
        }

        private static int Amount()
        {
            // Empty or non-numeric text gives 0.
            return int.TryParse(_amountField.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) ? amount : 0;
        }

        private static void Transfer(RuneStorageTransferKind kind, string identity, int amount, int expectedQuantity)
        {
            // The redraw comes before the message, so the transfer's message replaces any reason
            // Refresh wrote.
            string message = RuneStorageTransfers.Start(_player, _terminal, kind, identity, amount, expectedQuantity, out _);
            Refresh();
            SetStatus(message);
        }

        private static void Craft(string recipeIdentity)
        {
            // _core is null when the last Refresh reached no Core.
            if (_core == null)
            {
                SetStatus("The terminal reaches no Core. Nothing was crafted.");
                return;
            }

            if (_core.IsOwner)
            {
                string result = RuneStorageCrafting.Craft(_player, _terminal, _core, recipeIdentity, _outputToCore);
                Refresh();
                SetStatus(result);
                return;
            }

            // A new id replaces any pending craft's id, so the older answer will be ignored.
            string requestId = Guid.NewGuid().ToString("N");
            if (!_core.SendCraftRequest(recipeIdentity, _outputToCore, requestId))
            {
                SetStatus("The Core's network request path is not ready. No ingredients were used.");
                return;
            }

            _craftRequestId = requestId;
            SetStatus("Sent the craft to the Core owner. Waiting for the result...");
        }

        /// <summary>
        /// The Core's owner runs the upgrade itself. Elsewhere a payment from the player's inventory
        /// is taken now and sent with the request, and kept until the owner answers.
        /// </summary>
        private static void Upgrade()
        {
            if (_core == null)
            {
                SetStatus("The terminal reaches no Core. Nothing was upgraded.");
                return;
            }

            if (_core.IsOwner)
            {
                string result = RuneStorageCoreUpgrade.Upgrade(_player, _terminal, _container, _core, _upgradeSource, null, out _);
                Refresh();
                SetStatus(result);
                return;
            }

            // A second upgrade is refused while one waits, because only one payment can be held.
            if (_upgradeRequestId != null)
            {
                SetStatus("An upgrade is already waiting for the Core owner. Wait for it to finish.");
                return;
            }

            List<ItemDrop.ItemData> payment = null;
            string payload = string.Empty;
            if (_upgradeSource == RuneStorageUpgradeSource.Player)
            {
                // The next tier is read from the Core's ZDO, so the cost charged matches the
                // Core's stored tier.
                int nextTier = RuneStorageCoreUpgrade.CurrentTier(_core.Zdo) + 1;
                if (!CoreTierUpgrades.TryGetUpgrade(nextTier, out _, out TierUpgradeRequirement[] requirements))
                {
                    SetStatus("This upgrade is not defined. Nothing was upgraded.");
                    return;
                }

                // A null result means the full cost was not held; the message then tells the
                // player that nothing was taken.
                payment = RuneStorageCoreUpgrade.TakePayment(_player.GetInventory(), requirements);
                if (payment == null)
                {
                    SetStatus("Your inventory does not hold the full cost of this upgrade. No items were used.");
                    return;
                }

                // The taken items travel with the request; if they cannot be serialized, they are
                // given back at once.
                payload = RuneStorageTransfers.SerializeItems(payment);
                if (payload == null)
                {
                    SetStatus(ReturnPayment(_player, payment, "The payment could not be packaged for the Core owner. Nothing was upgraded."));
                    return;
                }
            }

            string requestId = Guid.NewGuid().ToString("N");
            // The flag tells the owner whether a payment is included; with the Core as the source,
            // the payload stays empty.
            if (!_core.SendUpgradeRequest(requestId, _upgradeSource == RuneStorageUpgradeSource.Player, payload))
            {
                string refusal = "The Core's network request path is not ready. Nothing was upgraded.";
                SetStatus(payment != null ? ReturnPayment(_player, payment, refusal) : refusal);
                return;
            }

            // Recorded only after a successful send, so a failed send leaves no pending upgrade.
            _upgradeRequestId = requestId;
            _upgradePayment = payment;
            _upgradePayer = _player;
            Refresh();
            SetStatus("Sent the upgrade to the Core owner. Waiting for the result...");
        }

        private static string ReturnPayment(Player payer, List<ItemDrop.ItemData> payment, string message)
        {
            // Items that no longer fit are dropped at the payer's position, and the count of
            // dropped items chooses the wording.
            int dropped = RuneStorageTransfers.PlaceCopies(payer.GetInventory(), payment, payer.transform.position);
            return dropped > 0
                ? message + " The payment was returned; " + dropped + " item(s) were dropped at your feet."
                : message + " The payment was returned to your inventory.";
        }

        private static GameObject AddText(Transform parent, string text, float x, int fontSize = 16, bool nextRow = true)
        {
            GUIManager gui = GUIManager.Instance;
            // Centre-anchored at the current row, 860 units wide and one row high.
            GameObject label = gui.CreateText(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, _nextRow),
                gui.AveriaSerifBold, fontSize, gui.ValheimOrange, true, Color.black, Width - 40f, RowHeight, false);
            if (nextRow)
            {
                _nextRow -= RowHeight;
            }

            return label;
        }

        private static void AddButton(Transform parent, string label, float x, UnityAction onClick, bool nextRow = true)
        {
            // Every button is 140 by 28, centred at x on the current row.
            GameObject button = GUIManager.Instance.CreateButton(label, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(x, _nextRow), 140f, RowHeight);
            button.GetComponent<Button>().onClick.AddListener(onClick);
            if (nextRow)
            {
                _nextRow -= RowHeight;
            }
        }

        private static InputField AddInputField(string placeholder, InputField.ContentType contentType, float x, bool nextRow = true)
        {
            // Input fields always belong to the root, not to _content, so Refresh never destroys
            // them and their text survives redraws.
            GameObject field = GUIManager.Instance.CreateInputField(_root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(x, _nextRow), contentType, placeholder, 16, 200f, RowHeight);
            if (nextRow)
            {
                _nextRow -= RowHeight;
            }

            return field.GetComponent<InputField>();
        }
    }
}
