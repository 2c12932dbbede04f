/*
 * Registers a terminal piece for the Hammer by cloning a chest prefab for its behaviour, hiding
 * that prefab's own renderers and parenting a model loaded from an embedded AssetBundle. Register
 * works in a fixed order: it checks the base prefab in the cache, loads the bundle once, loads the
 * model and icon, builds the CustomPiece, attaches and centres the model, adds a marker component
 * and hands the piece to PieceManager. A TerminalVisualAnchor on the prefab repeats the same
 * bottom-centre alignment for a few frames whenever a piece is enabled. A separate panel component
 * forwards each frame update, and the destruction of its root, to RuneStorageTerminalPanel.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RuneStorage
{
    /// <summary>
    /// Empty component that tags the terminal prefab; Register adds it only when the clone doesn't
    /// already carry one.
    /// </summary>
    internal sealed class RuneStorageTerminalMarker : MonoBehaviour
    {
    }

    /// <summary>
    /// Forwards Unity's per-frame Update to RuneStorageTerminalPanel.HandleUpdate and reports its
    /// stored root when destroyed. Initialize must be called first, or the destroy notice is
    /// skipped.
    /// </summary>
    internal sealed class RuneStoragePanelRuntime : MonoBehaviour
    {
        private GameObject _root;

        internal void Initialize(GameObject root)
        {
            _root = root;
        }

        private void Update()
        {
            RuneStorageTerminalPanel.HandleUpdate();
        }

        private void OnDestroy()
        {
            // Unity's overloaded null check is also false for a root that was already destroyed,
            // so in that case the panel is not told.
            if (_root != null)
            {
                RuneStorageTerminalPanel.HandleRootDestroyed(_root);
            }
        }
    }

    internal static class TerminalPiece
    {
        private const string PieceName = "piece_runestorage_terminal";
        private const string VisualAssetName = "Terminal2_Visual";
        internal const string VisualInstanceName = "RuneStorage_Terminal_Visual";
        private const string IconAssetPath = "Assets/RuneStorage/Terminal/Icons/RuneStorage_Terminal_Icon.png";
        private const string BundleResourceSuffix = ".Assets.AssetBundles.runestorage_terminal";
        /// <summary>
        /// Set only after AddPiece, so any earlier failure leaves Register free to try again on a
        /// later call.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Kept in a static for the process lifetime, so later LoadBundle calls reuse it instead of
        /// loading the same bundle twice.
        /// </summary>
        private static AssetBundle _visualBundle;

        public static void Register()
        {
            if (_registered)
            {
                return;
            }

            var functionalBase = FindVerifiedBuildPiecePrefabName();
            if (functionalBase == null)
            {
                return;
            }

            if (!LoadBundle())
            {
                return;
            }

            // Both assets are loaded before either is checked; if one is missing, an error is
            // logged and nothing is registered.
            GameObject visualSource = _visualBundle.LoadAsset<GameObject>(VisualAssetName);
            Sprite icon = _visualBundle.LoadAsset<Sprite>(IconAssetPath);
            if (visualSource == null)
            {
                Plugin.Log.LogError("RuneStorage terminal visual '" + VisualAssetName + "' was not found in the embedded AssetBundle.");
                return;
            }

            if (icon == null)
            {
                Plugin.Log.LogError("RuneStorage terminal icon '" + IconAssetPath + "' was not found in the embedded AssetBundle.");
                return;
            }

            var config = new PieceConfig
            {
                PieceTable = "Hammer",
                Category = "RuneStorage",
                Name = "RuneStorage Terminal",
                Description = "A runestone terminal for accessing a nearby RuneStorage Core.",
                Icon = icon,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 2, Recover = true }
                }
            };
            // The piece is cloned from functionalBase, so it keeps that prefab's components; only
            // its rendering is replaced by AttachVisual.
            var piece = new CustomPiece(PieceName, functionalBase, config);
            AttachVisual(piece.PiecePrefab, visualSource);

            var pieceComponent = piece.PiecePrefab.GetComponent<Piece>();
            if (pieceComponent == null)
            {
                Plugin.Log.LogError("RuneStorage terminal clone '" + PieceName + "' has no Piece component after named cloning.");
                return;
            }

            if (piece.PiecePrefab.GetComponent<RuneStorageTerminalMarker>() == null)
            {
                piece.PiecePrefab.AddComponent<RuneStorageTerminalMarker>();
            }

            // Removal is switched on explicitly, so the built terminal can be taken down again.
            pieceComponent.m_canBeRemoved = true;
            PieceManager.Instance.AddPiece(piece);
            _registered = true;
            // The costs in this message are literal text, so they must be edited together with the
            // Requirements above.
            Plugin.Log.LogInfo(
                "Registered " + PieceName +
                " with verified base prefab '" + functionalBase +
                "', visual '" + VisualAssetName + "'" +
                ", terminal icon" +
                ", and Hammer costs 10 Fine Wood, 10 Stone, and 2 Surtling Cores.");
        }

        /// <summary>
        /// Checks a fixed list of names in order and returns the first cached prefab that has a
        /// Piece component. Names that are not cached are skipped silently, and prefabs without
        /// Piece are skipped with a warning. If none fits, it logs every name it checked and
        /// returns null, which stops Register.
        /// </summary>
        private static string FindVerifiedBuildPiecePrefabName()
        {
            var verifiedNames = new[]
            {
                "piece_chest_wood"
            };

            foreach (var name in verifiedNames)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab == null)
                {
                    continue;
                }

                if (prefab.GetComponent<Piece>() == null)
                {
                    Plugin.Log.LogWarning("PrefabManager.Cache contains '" + name + "', but it has no Piece component; skipping it.");
                    continue;
                }

                Plugin.Log.LogInfo("Verified RuneStorage terminal base prefab in PrefabManager.Cache: '" + name + "'.");
                return name;
            }

            Plugin.Log.LogError(
                "No verified RuneStorage terminal build-piece base was found in PrefabManager.Cache. " +
                "Probed: " + string.Join(", ", verifiedNames));
            return null;
        }

        /// <summary>
        /// Instantiates a copy of the bundle asset and parents it under the functional prefab,
        /// keeping its local transform. It then moves the copy so its bottom centre sits on the
        /// prefab origin and gives the prefab an anchor that repeats this alignment at runtime.
        /// </summary>
        private static void AttachVisual(GameObject functionalPrefab, GameObject visualSource)
        {
            var visual = UnityEngine.Object.Instantiate(visualSource);
            visual.name = VisualInstanceName;
            visual.SetActive(true);
            visual.transform.SetParent(functionalPrefab.transform, worldPositionStays: false);
            CenterVisualOnBuildOrigin(functionalPrefab.transform, visual.transform);

            var anchor = functionalPrefab.GetComponent<TerminalVisualAnchor>();
            if (anchor == null)
            {
                anchor = functionalPrefab.AddComponent<TerminalVisualAnchor>();
            }
            anchor.Initialize(visual.transform);

            // Passing true includes inactive children. Every renderer outside the new visual's
            // subtree is disabled, so the base prefab's meshes are hidden while the attached model
            // is still drawn.
            foreach (var renderer in functionalPrefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.transform != visual.transform && !renderer.transform.IsChildOf(visual.transform))
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Merges the world bounds of all renderers and shifts the visual by the root position
        /// minus the bottom centre of those bounds. For example, a bounds centre of (0.2, 1, 0)
        /// with min.y 0.4 and a root at the origin gives a correction of (-0.2, -0.4, 0).
        /// </summary>
        private static void CenterVisualOnBuildOrigin(Transform pieceRoot, Transform visual)
        {
            var renderers = visual.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                Plugin.Log.LogWarning("RuneStorage terminal visual has no renderers to center before piece registration.");
                return;
            }

            // Starting from the first renderer's bounds, not a default Bounds, keeps the world
            // origin out of the union.
            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            var currentBottomCenter = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            var worldCorrection = pieceRoot.position - currentBottomCenter;
            visual.position += worldCorrection;

            Plugin.Log.LogInfo(
                $"Pre-centered RuneStorage terminal visual before piece registration: correction={worldCorrection}, " +
                $"localPosition={visual.localPosition}, localScale={visual.localScale}.");
        }

        /// <summary>
        /// Matches the embedded resource by a case-insensitive suffix, so the namespace prefix in
        /// front of it does not matter; if several names match, the first is used. The stream is
        /// copied into a byte array and loaded with LoadFromMemory.
        /// </summary>
        private static bool LoadBundle()
        {
            if (_visualBundle != null)
            {
                return true;
            }

            var assembly = typeof(TerminalPiece).Assembly;
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name =>
                name.EndsWith(BundleResourceSuffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Plugin.Log.LogError(
                    "Embedded terminal AssetBundle ending with '" + BundleResourceSuffix + "' was not found. Resources: " +
                    string.Join(", ", assembly.GetManifestResourceNames()));
                return false;
            }

            // Both streams are disposed when this block ends, including the early return on a null
            // stream.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var buffer = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Log.LogError("Embedded terminal AssetBundle resource '" + resourceName + "' returned a null stream.");
                    return false;
                }

                stream.CopyTo(buffer);
                _visualBundle = AssetBundle.LoadFromMemory(buffer.ToArray());
            }

            if (_visualBundle == null)
            {
                Plugin.Log.LogError("AssetBundle.LoadFromMemory returned null for the RuneStorage terminal bundle.");
                return false;
            }

            Plugin.Log.LogInfo("Loaded RuneStorage terminal AssetBundle resource '" + resourceName + "'.");
            return true;
        }
    }

    /// <summary>
    /// Keeps the visual's bottom centre on the piece's world position, running for AlignmentPasses
    /// LateUpdate frames after Initialize and again after every enable, then going idle.
    /// </summary>
    internal sealed class TerminalVisualAnchor : MonoBehaviour
    {
        // Apply the current footprint-local alignment for a few frames after
        // the piece is enabled.
        private const int AlignmentPasses = 3;

        /// <summary>
        /// Serialized so instances cloned from the prefab keep the reference, which Unity remaps to
        /// their own child; if it is still null, LateUpdate looks the child up by name.
        /// </summary>
        [SerializeField]
        private Transform _visual;
        private int _passesRemaining;
        /// <summary>
        /// Static, so it is shared by every anchor: only the first three passes in the whole
        /// process are logged, not three per piece.
        /// </summary>
        private static int _loggedAlignments;

        internal void Initialize(Transform visual)
        {
            _visual = visual;
            _passesRemaining = AlignmentPasses;
        }

        private void OnEnable()
        {
            _passesRemaining = AlignmentPasses;
        }

        private void LateUpdate()
        {
            if (_passesRemaining <= 0)
            {
                return;
            }

            // If no child has VisualInstanceName, the remaining passes are cancelled instead of
            // searching again every frame.
            if (_visual == null)
            {
                _visual = transform.Find(TerminalPiece.VisualInstanceName);
                if (_visual == null)
                {
                    _passesRemaining = 0;
                    return;
                }
            }

            var renderers = _visual.GetComponentsInChildren<Renderer>(true);
            // A visual without renderers has no bounds to align, so alignment stops at once.
            if (renderers.Length == 0)
            {
                _passesRemaining = 0;
                return;
            }

            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            // Place the visual's geometric XZ centre and its lowest point at
            // the piece's footprint origin.
            var currentBottomCenter = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            var nativeFootprintOrigin = transform.position;
            // Each pass recomputes the correction from the current bounds, so a visual that is
            // already aligned gets a zero shift and extra passes do no harm.
            var worldCorrection = nativeFootprintOrigin - currentBottomCenter;

            _visual.position += worldCorrection;
            _passesRemaining--;

            if (_loggedAlignments < AlignmentPasses)
            {
                _loggedAlignments++;
                Plugin.Log.LogInfo(
                    $"Runtime-centered RuneStorage terminal pass {_loggedAlignments}: " +
                    $"correction={worldCorrection}, finalLocalPosition={_visual.localPosition}, finalLocalScale={_visual.localScale}.");
            }
        }
    }
}
