// Stand-in for the Jotunn modding library: the prefab cache, custom pieces and their piece tables,
// and the GUI factory with its events. The host raises the two events, as Jotunn does once the game is up.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Forge = "forge";
    }

    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public bool Recover;
    }

    public sealed class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        /// <summary>Writes the config onto the piece, resolving item and station names through the prefab cache.</summary>
        internal void Apply(Piece piece)
        {
            piece.m_name = Name ?? piece.m_name;
            piece.m_description = Description ?? piece.m_description;
            piece.m_category = Category ?? piece.m_category;
            piece.m_icon = Icon ?? piece.m_icon;
            piece.m_craftingStation = string.IsNullOrEmpty(CraftingStation)
                ? null
                : Managers.PrefabManager.Cache.GetPrefab<global::CraftingStation>(CraftingStation);
            piece.m_resources = Requirements.Select(requirement => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Cache.GetPrefab<ItemDrop>(requirement.Item),
                m_amount = requirement.Amount,
                m_recover = requirement.Recover
            }).ToArray();
        }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            GameObject basePrefab = Managers.PrefabManager.Cache.GetPrefab<GameObject>(baseName);
            PiecePrefab = UnityEngine.Object.Instantiate(basePrefab, Managers.PrefabManager.PrefabContainer);
            PiecePrefab.name = name;
            PieceTable = config.PieceTable;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece != null) config.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        private static GameObject _container;

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Prefabs are kept under an inactive object, so they never wake and are never found in the scene.</summary>
        internal static Transform PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("JotunnPrefabs");
                    _container.SetActive(false);
                }
                return _container.transform;
            }
        }

        /// <summary>Stand-in only: the host calls this once the game's prefabs exist.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            /// <summary>Finds a prefab (or a component on it) by its exact name; scene copies carry "(Clone)" and are not matched.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                foreach (GameObject gameObject in Scene.Objects.ToArray())
                {
                    if (gameObject.name != name) continue;
                    T found = gameObject as T ?? gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
                return null;
            }
        }
    }

    public sealed class PieceManager
    {
        private readonly Dictionary<string, PieceTable> _tables = new Dictionary<string, PieceTable>(StringComparer.Ordinal);

        public static PieceManager Instance { get; } = new PieceManager();

        public PieceTable GetPieceTable(string name)
        {
            if (!_tables.TryGetValue(name, out PieceTable table))
            {
                table = new GameObject("_" + name + "PieceTable").AddComponent<PieceTable>();
                table.transform.SetParent(PrefabManager.PrefabContainer, false);
                _tables[name] = table;
            }
            return table;
        }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || string.IsNullOrEmpty(customPiece.PieceTable)) return false;
            PieceTable table = GetPieceTable(customPiece.PieceTable);
            if (!table.m_pieces.Contains(customPiece.PiecePrefab)) table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        public static event Action OnCustomGUIAvailable;

        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>Stand-in only: true while a panel blocks the player's input.</summary>
        public static bool InputBlocked { get; private set; }

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public Color ValheimOrange { get; } = new Color(0.96f, 0.61f, 0.17f);

        /// <summary>Stand-in only: the host calls this once the game's GUI exists; a destroyed front is made anew.</summary>
        public static void InvokeOnCustomGUIAvailable()
        {
            if (CustomGUIFront == null) CustomGUIFront = new GameObject("CustomGUIFront");
            OnCustomGUIAvailable?.Invoke();
        }

        /// <summary>
        /// Only records the state, unlike Jotunn, which also keeps the game from acting on the
        /// player's input while it is blocked.
        /// </summary>
        public static void BlockInput(bool state) => InputBlocked = state;

        /// <summary>
        /// Only makes an empty object under the parent, ignoring anchors, position, size and
        /// draggable and adding no image, unlike Jotunn, which builds a sized wooden panel that can
        /// be dragged when asked.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = new GameObject("Woodpanel");
            panel.transform.SetParent(parent, false);
            return panel;
        }

        /// <summary>
        /// Anchors, position, size, outline and addContentSizeFitter are ignored here, while Jotunn
        /// places and sizes the text and adds an outline and a content size fitter when asked.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject label = new GameObject("Text");
            label.transform.SetParent(parent, false);
            Text component = label.AddComponent<Text>();
            component.text = text;
            component.font = font;
            component.fontSize = fontSize;
            component.color = color;
            return label;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            GameObject button = new GameObject("Button");
            button.transform.SetParent(parent, false);
            button.AddComponent<Button>();
            CreateText(text, button.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return button;
        }

        /// <summary>
        /// Anchors, position and size are ignored in this stub, unlike Jotunn, which places and
        /// sizes the field.
        /// </summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null, int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject field = new GameObject("InputField");
            field.transform.SetParent(parent, false);
            InputField input = field.AddComponent<InputField>();
            input.contentType = contentType;
            GameObject placeholder = CreateText(placeholderText ?? string.Empty, field.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, width, height, false);
            placeholder.name = "Placeholder";
            input.placeholder = placeholder.GetComponent<Text>();
            return field;
        }
    }
}
