/*
 * Builds a small two-player world and runs typed commands against it. The first World creates the
 * items, recipes and prefabs and loads the plug-in. Every World then destroys what the previous
 * one left, spawns a host and a guest, has the host build six named pieces, and fills both
 * inventories. Execute turns one typed line into an action on a piece or on the open panel. It
 * then runs frames so routed calls can settle, and collects status changes and player messages
 * into its returned text. The panel is the first active child of Jotunn's custom GUI front, and
 * its buttons and fields are found by their visible label or placeholder text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RuneStorage.Example
{
    /// <summary>
    /// Plays the game and the mod loader for the plug-in: the game's items, recipes and prefabs, the
    /// plug-in loaded as BepInEx loads it, Jotunn's two events, and a world with two peers (a host who
    /// builds and owns the pieces, and a guest) who type commands.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// Peer ids on the routed-call layer. SpawnPlayer also makes each player id ten times its
        /// peer id, so the host's player id is 10010.
        /// </summary>
        public const long HostPeer = 1001;
        public const long GuestPeer = 2002;
        /// <summary>
        /// The keys of Pieces that commands accept; the constructor builds exactly one piece under
        /// each of these six names.
        /// </summary>
        public static readonly string[] PieceNames = { "terminal", "core", "chest", "workbench", "forge", "blackforge" };

        /// <summary>
        /// The inactive parent of every item and piece prefab made in StartGame. It is non-null
        /// after the first World, so later Worlds skip StartGame and reuse the same ObjectDB,
        /// prefabs and plug-in.
        /// </summary>
        private static GameObject _gamePrefabs;
        private static GameObject _playerPrefab;
        /// <summary>
        /// Players and pieces created by any World. It is static so that the next World can destroy
        /// everything the previous one made, including pieces replaced by reload.
        /// </summary>
        private static readonly List<GameObject> SessionObjects = new List<GameObject>();
        /// <summary>
        /// Prefab each named piece was built from, which Reload needs to rebuild it;
        /// case-insensitive like Pieces, so "Core" and "core" name the same entry.
        /// </summary>
        private readonly Dictionary<string, GameObject> _piecePrefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        public World()
        {
            if (_gamePrefabs == null)
            {
                StartGame();
            }

            // Clears the last session: its players and pieces, plus every ItemDrop found in the
            // scene, such as items dropped at a player's feet.
            foreach (GameObject leftOver in SessionObjects.Concat(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(drop => drop.gameObject)))
            {
                UnityEngine.Object.Destroy(leftOver);
            }

            SessionObjects.Clear();
            // Made before SpawnPlayer, which writes the peer id and adds peers through
            // ZRoutedRpc.instance.
            new ZRoutedRpc();
            // The host stands two units south of the terminal at the origin, and the guest one
            // unit east of the host.
            Host = SpawnPlayer(HostPeer, "Host", new Vector3(0f, 0f, -2f));
            Guest = SpawnPlayer(GuestPeer, "Guest", new Vector3(1f, 0f, -2f));
            // Must run before the pieces are built, because Build restores the peer id from
            // Player.m_localPlayer, which may still be the previous World's guest.
            SetLocal(Host);
            // Raises Jotunn's GUI event again for this World. A panel left open by an earlier
            // World is closed next, so each session starts with no panel shown.
            GUIManager.InvokeOnCustomGUIAvailable();
            if (PanelOpen())
            {
                Click("Close");
            }

            // The terminal and the Core come from the plug-in's Hammer piece table, and the chest
            // and stations from the prefab cache. The Core stands three units east of the
            // terminal.
            Build("terminal", HammerPiece("piece_runestorage_terminal"), new Vector3(0f, 0f, 0f));
            Build("core", HammerPiece("piece_runestorage_core"), new Vector3(3f, 0f, 0f));
            Build("chest", Prefab("piece_chest_wood"), new Vector3(-3f, 0f, 0f));
            Build("workbench", Prefab("piece_workbench"), new Vector3(0f, 0f, 3f));
            Build("forge", Prefab("forge"), new Vector3(3f, 0f, 3f));
            Build("blackforge", Prefab("blackforge"), new Vector3(6f, 0f, 1.5f));

            // The hammer is equipped, so the panel's list of the player's own items, which
            // excludes equipped items, leaves it out.
            Host.EquipItem(Give(Host, "Hammer", 1));
            foreach (var (item, amount) in new[] { ("Wood", 40), ("Stone", 20), ("FineWood", 30), ("Iron", 20), ("SurtlingCore", 20), ("BlackMetal", 20) })
            {
                Give(Host, item, amount);
            }

            // The guest gets smaller amounts, no BlackMetal and no hammer.
            foreach (var (item, amount) in new[] { ("Wood", 20), ("Stone", 10), ("FineWood", 12), ("Iron", 12), ("SurtlingCore", 6) })
            {
                Give(Guest, item, amount);
            }

            // Known recipes are keyed by the crafted item's shared name. For example, the Hammer
            // recipe adds "$item_hammer", the name StartGame gave that item.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                Host.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
                Guest.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }

            // Settles any routed calls raised while building, before the first command runs.
            Frame();
        }

        public static GameObject PluginObject { get; private set; }

        public Player Host { get; }
        public Player Guest { get; }
        public Dictionary<string, GameObject> Pieces { get; } = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads the plug-in as BepInEx does: on its own GameObject, so that its Awake runs.</summary>
        public static void LoadPlugin()
        {
            // Named like BepInEx's manager object. AddComponent runs the plug-in's Awake at once,
            // and then the prefab event fires before the GUI event.
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent<Plugin>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            GUIManager.InvokeOnCustomGUIAvailable();
        }

        /// <summary>Runs one frame, then more while routed calls are still on their way.</summary>
        public static void Frame()
        {
            EngineLoop.RunFrame();
            // Allows at most ten extra frames. A chain of routed calls that keeps PendingCount
            // above zero therefore stops after eleven frames in all.
            for (int extra = 0; extra < 10 && ZRoutedRpc.instance.PendingCount > 0; extra++)
            {
                EngineLoop.RunFrame();
            }
        }

        public static GameObject Prefab(string name) => PrefabManager.Cache.GetPrefab<GameObject>(name);

        /// <summary>
        /// Null when the Hammer table holds no piece with exactly that name.
        /// </summary>
        public static GameObject HammerPiece(string name) =>
            PieceManager.Instance.GetPieceTable("Hammer").m_pieces.FirstOrDefault(piece => piece.name == name);

        /// <summary>
        /// Throws for a name no longer in Pieces, such as one taken out by the remove command.
        /// </summary>
        public Container ContainerOf(string name) => Pieces[name].GetComponent<Container>();

        public void SetLocal(Player player)
        {
            // Any player other than the host maps to GuestPeer.
            ZRoutedRpc.instance.m_id = player == Host ? HostPeer : GuestPeer;
            Player.m_localPlayer = player;
        }

        public ItemDrop.ItemData Give(Player player, string prefabName, int amount) => Give(player.GetInventory(), prefabName, amount);

        /// <summary>
        /// Clones the prefab's item data so the prefab keeps its own copy. It returns the clone
        /// that went into the inventory, which the constructor passes to EquipItem for the hammer.
        /// </summary>
        public static ItemDrop.ItemData Give(Inventory inventory, string prefabName, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            inventory.AddItem(item);
            return item;
        }

        /// <summary>The host builds a piece: a new one, or one loaded from its saved ZDO.</summary>
        public GameObject Build(string name, GameObject prefab, Vector3 position, ZDO saved = null)
        {
            // Every piece is created under the host's peer id. Afterwards the id is set back to
            // match the local player, exactly as SetLocal sets it.
            ZRoutedRpc.instance.m_id = HostPeer;
            GameObject built = ZNetScene.instance.CreateObject(prefab, position, saved);
            // Marks the host's player id (10010) as the piece's creator, whoever is playing at the
            // time.
            built.GetComponent<Piece>().m_creator = Host.GetPlayerID();
            ZRoutedRpc.instance.m_id = Player.m_localPlayer == Guest ? GuestPeer : HostPeer;
            // Reload builds again under the same name, so Pieces and _piecePrefabs keep only the
            // newest object per name. SessionObjects keeps every object for the next World to
            // destroy.
            SessionObjects.Add(built);
            Pieces[name] = built;
            _piecePrefabs[name] = prefab;
            return built;
        }

        /// <summary>Runs one typed command, then a frame, and returns what the game shows.</summary>
        public string Execute(string line)
        {
            // A null or blank line gives no words and returns empty text without running a frame.
            string[] words = (line ?? string.Empty).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }

            // Everything after the command word, joined with single spaces. For example, "click
            // Deposit   all" gives "Deposit all", matching that button's label.
            string argument = string.Join(" ", words.Skip(1));
            // Read before the command so that only a status change it causes is reported
            // afterwards.
            string status = PanelOpen() ? StatusLine() : null;
            StringBuilder output = new StringBuilder();
            switch (words[0].ToLowerInvariant())
            {
                case "hover":
                    output.AppendLine(Hover(argument));
                    break;
                case "use":
                    output.AppendLine(Use(argument));
                    break;
                case "remove":
                    output.AppendLine(Remove(argument));
                    break;
                case "screen":
                    output.Append(Screen());
                    break;
                case "click":
                    output.AppendLine(Click(argument));
                    // Click already prints the status, so it is read again here; this way the
                    // check after the frame reports only later changes.
                    status = PanelOpen() ? StatusLine() : null;
                    break;
                case "type":
                    // The second word names the field and the rest is its text. For example, "type
                    // Amount 5" sets the Amount field to "5".
                    output.AppendLine(Type(words.Length > 1 ? words[1] : string.Empty, string.Join(" ", words.Skip(2))));
                    break;
                case "walk":
                    output.AppendLine(Walk(words));
                    break;
                case "as":
                    output.AppendLine(SwitchTo(argument));
                    break;
                case "inventory":
                    output.Append(InventoryText());
                    break;
                case "reload":
                    output.AppendLine(Reload());
                    break;
                default:
                    output.AppendLine("Unknown command. Commands: hover, use, remove NAME; screen; click LABEL; type FIELD TEXT; walk X Z; as host|guest; inventory; reload; quit.");
                    // An unknown command returns without a frame and without collecting messages.
                    return output.ToString();
            }

            Frame();
            // Reports the status only when a panel was open both before and after, and its status
            // text changed during the command or the frames.
            if (PanelOpen() && status != null && StatusLine() != status)
            {
                output.AppendLine("Status: " + StatusLine());
            }

            // Both players' messages are printed, so a refusal sent to the guest still shows while
            // playing the host. Clearing them means each message is printed once.
            foreach (Player player in new[] { Host, Guest })
            {
                foreach (string message in player.m_messages)
                {
                    output.AppendLine("[" + player.GetPlayerName() + " is told] " + message);
                }

                player.m_messages.Clear();
            }

            return output.ToString();
        }

        private string Hover(string name)
        {
            if (!Pieces.TryGetValue(name, out GameObject piece) || piece == null)
            {
                return "There is no " + name + " here.";
            }

            Container container = piece.GetComponent<Container>();
            // A container's hover text is put on one line; a piece without a container shows only
            // its localized name.
            return container != null
                ? container.GetHoverName() + ": " + container.GetHoverText().Replace("\n", " ")
                : Localization.instance.Localize(piece.GetComponent<Piece>().m_name);
        }

        private string Use(string name)
        {
            if (!Pieces.TryGetValue(name, out GameObject piece) || piece == null)
            {
                return "There is no " + name + " here.";
            }

            Container container = piece.GetComponent<Container>();
            if (container == null)
            {
                return "The " + name + " has nothing to open; craft at it through the terminal.";
            }

            // The use counts as opening the panel when the panel was closed before and is open
            // after, or when it stayed open and Interact reported the use as unhandled. Otherwise
            // the container's own result is reported, such as a chest that opened.
            bool wasOpen = PanelOpen();
            bool handled = container.Interact(Player.m_localPlayer, false, false);
            if (PanelOpen() && (!wasOpen || !handled))
            {
                return "The RuneStorage panel opens.\n" + Screen().TrimEnd();
            }

            return handled
                ? "The " + container.GetHoverName() + " opens: " + container.GetInventory().GetAllItems().Count + " stack(s) inside."
                : "The " + container.GetHoverName() + " does not open.";
        }

        private string Remove(string name)
        {
            if (!Pieces.TryGetValue(name, out GameObject piece) || piece == null)
            {
                return "There is no " + name + " here.";
            }

            // Asks the piece itself; a refused removal leaves the piece in Pieces.
            if (!piece.GetComponent<Piece>().CanBeRemoved())
            {
                return "The " + name + " can't be removed.";
            }

            UnityEngine.Object.Destroy(piece);
            // Later commands on this name answer that there is no such piece here.
            Pieces.Remove(name);
            return "Removed the " + name + ".";
        }

        /// <summary>Saves the world and loads it again: each piece is built anew at its place from its own saved ZDO.</summary>
        private string Reload()
        {
            // Iterates over a copy because Build writes into Pieces while the loop runs.
            foreach (KeyValuePair<string, GameObject> piece in Pieces.ToList())
            {
                // The ZDO and position are read before Destroy. Passing the saved ZDO to Build
                // lets the new object start from the old one's stored state.
                ZDO saved = piece.Value.GetComponent<ZNetView>().GetZDO();
                Vector3 position = piece.Value.transform.position;
                UnityEngine.Object.Destroy(piece.Value);
                Build(piece.Key, _piecePrefabs[piece.Key], position, saved);
            }

            return "The world was saved and loaded again.";
        }

        private static GameObject PanelRoot()
        {
            GameObject front = GUIManager.CustomGUIFront;
            if (front == null)
            {
                return null;
            }

            // The first active child of the front counts as the open panel; with no active child,
            // no panel is open.
            return Enumerable.Range(0, front.transform.childCount).Select(index => front.transform.GetChild(index).gameObject)
                .FirstOrDefault(child => child.activeSelf);
        }

        public static bool PanelOpen() => PanelRoot() != null;

        /// <summary>The open panel's texts, fields and buttons, in order.</summary>
        public static string Screen()
        {
            GameObject root = PanelRoot();
            if (root == null)
            {
                return "No panel is open.\n";
            }

            StringBuilder screen = new StringBuilder();
            // Walks the panel's components in hierarchy order. Texts under a button or field are
            // skipped because those lines already show them, and empty texts are skipped too.
            foreach (Component component in root.GetComponentsInChildren<Component>())
            {
                if (component is Button button)
                {
                    screen.AppendLine("  <" + button.GetComponentInChildren<Text>().text + ">");
                }
                else if (component is InputField field)
                {
                    screen.AppendLine("  [" + field.placeholder.text + ": " + field.text + "]");
                }
                else if (component is Text text && text.GetComponentInParent<Button>() == null &&
                         text.GetComponentInParent<InputField>() == null && text.text.Length > 0)
                {
                    screen.AppendLine(text.text);
                }
            }

            return screen.ToString();
        }

        public static string Click(string label)
        {
            GameObject root = PanelRoot();
            // Matches the first button whose label text equals the given label, ignoring case.
            // With no panel open, root is null, so no button is found.
            Button button = root?.GetComponentsInChildren<Button>()
                .FirstOrDefault(candidate => string.Equals(candidate.GetComponentInChildren<Text>().text, label, StringComparison.OrdinalIgnoreCase));
            if (button == null)
            {
                return "No button '" + label + "' is on the screen.";
            }

            // Invokes the listeners directly, as a mouse click would.
            button.onClick.Invoke();
            return PanelOpen() ? "Status: " + StatusLine() : "The panel closes.";
        }

        private static string StatusLine()
        {
            // Callers check PanelOpen first, because PanelRoot may be null.
            // RuneStorageTerminalPanel adds its title and then its status text first, so the
            // second Text under the root is the status line.
            Text[] texts = PanelRoot().GetComponentsInChildren<Text>();
            return texts.Length > 1 ? texts[1].text : string.Empty;
        }

        public static string Type(string fieldName, string text)
        {
            GameObject root = PanelRoot();
            // Fields are found by their placeholder text, ignoring case, so "type amount 3"
            // reaches the Amount field.
            InputField field = root?.GetComponentsInChildren<InputField>()
                .FirstOrDefault(candidate => string.Equals(candidate.placeholder.text, fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                return "No field '" + fieldName + "' is on the screen.";
            }

            field.text = text;
            return "[" + field.placeholder.text + ": " + field.text + "]";
        }

        private static string Walk(string[] words)
        {
            // Parses with the invariant culture, so "walk 2.5 -1" always reads the dot as a
            // decimal point and puts the player at (2.5, 0, -1). The height is always 0.
            if (words.Length < 3 ||
                !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return "Usage: walk X Z";
            }

            Player.m_localPlayer.transform.position = new Vector3(x, 0f, z);
            return Player.m_localPlayer.GetPlayerName() + " stands at " + Player.m_localPlayer.transform.position + ".";
        }

        private string SwitchTo(string who)
        {
            if (who.Equals("host", StringComparison.OrdinalIgnoreCase))
            {
                SetLocal(Host);
            }
            else if (who.Equals("guest", StringComparison.OrdinalIgnoreCase))
            {
                SetLocal(Guest);
            }
            else
            {
                return "Usage: as host|guest";
            }

            return "You play the " + Player.m_localPlayer.GetPlayerName().ToLowerInvariant() + ".";
        }

        private static string InventoryText()
        {
            StringBuilder text = new StringBuilder(Player.m_localPlayer.GetPlayerName() + "'s inventory:\n");
            // Lists stacks by grid row, then by column within the row.
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x))
            {
                text.AppendLine("  " + Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack + (item.m_equipped ? " (equipped)" : string.Empty));
            }

            return text.ToString();
        }

        private Player SpawnPlayer(long peerId, string name, Vector3 position)
        {
            // The character is created under its own peer id. Its player id is the peer id times
            // ten, and its ZDO uid is registered on the peer entry added below.
            ZRoutedRpc.instance.m_id = peerId;
            GameObject character = ZNetScene.instance.CreateObject(_playerPrefab, position);
            SessionObjects.Add(character);
            Player player = character.GetComponent<Player>();
            player.m_playerID = peerId * 10;
            player.m_playerName = name;
            ZRoutedRpc.instance.m_peers.Add(new ZNetPeer { m_uid = peerId, m_characterID = character.GetComponent<ZNetView>().GetZDO().m_uid, m_playerName = name });
            return player;
        }

        /// <summary>The game's side: its words, items, recipes and prefabs, then the plug-in and Jotunn's events.</summary>
        private static void StartGame()
        {
            // The scene, words and ObjectDB come first, because the item loop registers into
            // ObjectDB and Localization.
            new ZNetScene();
            Localization.instance = new Localization();
            ObjectDB.instance = new ObjectDB();
            _gamePrefabs = new GameObject("GamePrefabs");
            // Deactivated so that the prefabs under it are not active objects in the scene.
            _gamePrefabs.SetActive(false);
            // Words are added without the leading $ that names such as "$piece_forge" carry when
            // they are localized.
            foreach (var (word, text) in new[] { ("KEY_Use", "E"), ("piece_chest_wood", "Chest"), ("piece_workbench", "Workbench"),
                         ("piece_forge", "Forge"), ("piece_blackforge", "Black forge") })
            {
                Localization.instance.AddWord(word, text);
            }

            // Each item's shared name is "$item_" plus its lower-cased prefab name, for example
            // "$item_finewood". Every item stacks to 50 except the hammer, which stacks to 1.
            foreach (var (name, stack) in new[] { ("Wood", 50), ("Stone", 50), ("FineWood", 50), ("Bronze", 50), ("Iron", 50),
                         ("SurtlingCore", 50), ("BlackMetal", 50), ("Hammer", 1) })
            {
                GameObject item = new GameObject(name);
                item.transform.SetParent(_gamePrefabs.transform, false);
                ItemDrop drop = item.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                drop.m_itemData.m_shared.m_maxStackSize = stack;
                drop.m_itemData.m_dropPrefab = item;
                ObjectDB.instance.m_items.Add(item);
                Localization.instance.AddWord("item_" + name.ToLowerInvariant(), name);
            }

            // With no size given, the player prefab gets a ZNetView but no Piece and no mesh.
            _playerPrefab = NewPrefab("Player");
            _playerPrefab.AddComponent<Player>();
            // A chest one unit wide and 0.8 high, with a container five slots wide.
            GameObject chest = NewPrefab("piece_chest_wood", 1f, 0.8f);
            chest.AddComponent<Container>().m_name = "$piece_chest_wood";
            chest.GetComponent<Container>().m_width = 5;
            CraftingStation workbench = NewStation("piece_workbench", "$piece_workbench");
            CraftingStation forge = NewStation("forge", "$piece_forge");
            // The black forge station is not kept because no recipe here uses it.
            NewStation("blackforge", "$piece_blackforge");

            // The Hammer needs no station. FineWood makes 2 from 4 Wood at the workbench, and
            // Bronze comes from Iron and Stone at the forge.
            AddRecipe("Recipe_Hammer", "Hammer", 1, null, ("Wood", 3), ("Stone", 2));
            AddRecipe("Recipe_FineWood", "FineWood", 2, workbench, ("Wood", 4));
            AddRecipe("Recipe_Bronze", "Bronze", 1, forge, ("Iron", 2), ("Stone", 1));

            // Loaded last, so the plug-in's Awake and Jotunn's events find every item, recipe and
            // prefab above.
            LoadPlugin();
        }

        private static GameObject NewPrefab(string name, float width = 0f, float height = 0f)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(_gamePrefabs.transform, false);
            prefab.AddComponent<ZNetView>();
            // Only sized prefabs become pieces named "$" plus the prefab name, with a mesh whose
            // bounds rest on y = 0. The chest's bounds are 1 by 0.8 by 1, centred at a height of
            // 0.4.
            if (width > 0f)
            {
                prefab.AddComponent<Piece>().m_name = "$" + name;
                GameObject mesh = new GameObject("mesh");
                mesh.transform.SetParent(prefab.transform, false);
                mesh.AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, height / 2f, 0f), new Vector3(width, height, width));
            }

            return prefab;
        }

        private static CraftingStation NewStation(string prefabName, string stationName)
        {
            // A station is a 1.5-unit cube that can be used from 2.5 units away.
            CraftingStation station = NewPrefab(prefabName, 1.5f, 1.5f).AddComponent<CraftingStation>();
            station.m_name = stationName;
            station.m_useDistance = 2.5f;
            return station;
        }

        private static void AddRecipe(string name, string item, int amount, CraftingStation station, params (string Item, int Amount)[] resources)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
            recipe.m_amount = amount;
            recipe.m_craftingStation = station;
            // Each (item, amount) pair becomes one requirement, in the order given.
            recipe.m_resources = resources.Select(resource => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(resource.Item).GetComponent<ItemDrop>(),
                m_amount = resource.Amount
            }).ToArray();
            ObjectDB.instance.m_recipes.Add(recipe);
        }
    }
}
