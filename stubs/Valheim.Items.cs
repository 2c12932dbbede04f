// Stand-in for the game's (Valheim's) item, inventory, container, piece, player and crafting classes:
// plain versions of the members the mod and its host call. Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Puts a copy of the item into the world as its own object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public bool m_equipped;
        public bool m_cheated;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > m_variant ? m_shared.m_icons[m_variant] : null;

        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public string m_dlc = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Called after every change, as the game's own listeners are.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) =>
        m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    /// <summary>Fills stacks of the same kind first, then free slots; adds nothing unless all of it fits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(stack => SameKind(stack, item)))
        {
            int moved = Math.Min(remaining, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            remaining -= moved;
        }
        while (remaining > 0)
        {
            ItemDrop.ItemData placed = remaining == item.m_stack ? item : item.Clone();
            placed.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
            placed.m_gridPos = FindEmptySlot().Value;
            m_inventory.Add(placed);
            remaining -= placed.m_stack;
        }
        Changed(true, false);
        return true;
    }

    /// <summary>Puts the item into that slot: an empty one, or a stack of the same kind with room for it.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData existing = GetItemAt(pos.x, pos.y);
        if (existing != null)
        {
            if (!SameKind(existing, item) || existing.m_stack + item.m_stack > existing.m_shared.m_maxStackSize) return false;
            existing.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack < 0) stack = item.m_stack;
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        long room = (long)(m_width * m_height - m_inventory.Count(slot => slot.m_gridPos.x < m_width && slot.m_gridPos.y < m_height)) * maxStack;
        room += m_inventory.Where(slot => SameKind(slot, item)).Sum(slot => (long)Math.Max(0, maxStack - slot.m_stack));
        return room >= stack;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? string.Empty);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_cheated);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Rebuilds every saved item from its prefab in ObjectDB; an item whose prefab is unknown is dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int index = 0; index < count; index++)
        {
            string prefabName = pkg.ReadString();
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_cheated = pkg.ReadBool();
            int pairs = pkg.ReadInt();
            for (int pair = 0; pair < pairs; pair++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
        Changed(true, false);
    }

    /// <summary>
    /// Both flags are ignored and only m_onChanged runs, whereas the game's version also recomputes
    /// the inventory's total weight.
    /// </summary>
    private void Changed(bool updateWeight, bool loaded)
    {
        m_onChanged?.Invoke();
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return null;
    }

    private static bool SameKind(ItemDrop.ItemData stack, ItemDrop.ItemData item) =>
        stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality &&
        stack.m_worldLevel == item.m_worldLevel && !stack.m_equipped;

    public override string ToString() => m_name;
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    private const string ItemsKey = "items";

    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = Save;
        Load();
    }

    /// <summary>Reads the items saved in the container's ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        string saved = m_nview?.GetZDO()?.GetString(ItemsKey, string.Empty);
        if (string.IsNullOrEmpty(saved)) return;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(Convert.FromBase64String(saved)));
        }
        finally
        {
            m_loading = false;
        }
    }

    private void Save()
    {
        ZDO zdo = m_nview?.GetZDO();
        if (m_loading || zdo == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ItemsKey, Convert.ToBase64String(pkg.GetArray()));
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    /// <summary>Opens the container for the player who may open it; true means the use was handled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        long playerId = character is Player player ? player.GetPlayerID() : 0L;
        if (!CheckAccess(playerId))
        {
            character.Message(MessageHud.MessageType.Center, "You can't open this.");
        }
        // When access is granted, this only returns true and shows no inventory screen, unlike the
        // game, which opens the container for the player.
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localize(m_name + (m_inventory != null && m_inventory.GetAllItems().Count == 0 ? " (empty)" : string.Empty) +
                 "\n[<color=yellow><b>$KEY_Use</b></color>] Open");

    /// <summary>
    /// Always true, even while items remain, unlike the game, which refuses removal of a container
    /// that still holds items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;

    private bool CheckAccess(long playerID)
    {
        Piece piece = GetComponent<Piece>();
        return m_privacy == PrivacySetting.Public || piece != null && piece.m_creator == playerID;
    }

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
}

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public string m_category = string.Empty;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    /// <summary>The player who built it.</summary>
    public long m_creator;

    /// <summary>A piece that allows removal still asks its container.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        if (!m_canBeRemoved) return false;
        Container container = GetComponent<Container>();
        return container == null || container.CanBeRemoved();
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_useDistance = 2f;
    public bool m_upgrader;
    /// <summary>The station's level with its extensions.</summary>
    public int m_level = 1;

    /// <summary>
    /// Ignores checkExtensions and returns the stored m_level, whereas the game works out the level
    /// from the extensions attached to the station.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public float m_qualityResultAmountMultiplier = 1f;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    /// <summary>
    /// Ignores quality, whereas the game asks for a higher station level for each quality above 1.
    /// </summary>
    public int GetRequiredStationLevel(int quality) => m_minStationLevel;
}

public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
}

public class Character : MonoBehaviour
{
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;

    protected virtual void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        item.m_equipped = true;
        m_rightItem = item;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName = "Player";
    public bool m_noPlacementCost;
    /// <summary>The item names (such as $item_hammer) of the recipes this player knows.</summary>
    public HashSet<string> m_knownRecipes = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>The messages shown to this player, oldest first; the host reads and clears them.</summary>
    public List<string> m_messages = new List<string>();

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool NoCostCheat() => m_noPlacementCost;

    /// <summary>
    /// Only appends the text to m_messages and ignores the type, amount and icon, whereas the game
    /// shows the message on the HUD.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>(StringComparer.Ordinal);

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each $token it knows; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$[A-Za-z0-9_]+", match =>
            m_words.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);
}

public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_wardEnabled = true;
    public long m_owner;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_wardEnabled;

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 offset = point - transform.position;
        return Math.Sqrt(offset.x * offset.x + offset.z * offset.z) < m_radius + radius;
    }

    private bool IsPermitted(long playerID) => playerID == m_owner || m_permitted.Contains(playerID);
}

public enum GlobalKeys
{
    NoKnownRecipe
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class DLCMan
{
    public static DLCMan instance;

    public HashSet<string> m_installed = new HashSet<string>(StringComparer.Ordinal);

    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}
