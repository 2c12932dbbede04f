using System.IO;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RuneStorage.Core;

namespace RuneStorage
{
    internal static class CorePiece
    {
        /// <summary>
        /// Also used as the name of the cloned prefab passed to CustomPiece.
        /// </summary>
        private const string PieceName = "piece_runestorage_core";
        private const string VisualPrefabName = "RuneStorage_Core_Visual";
        private const string IconAssetPath = "Assets/RuneStorage/Core/Icons/RuneStorage_Core_Icon.png";
        /// <summary>
        /// Matched case-insensitively against the end of each manifest resource name, so the
        /// namespace prefix of the embedded resource does not matter.
        /// </summary>
        private const string BundleResourceSuffix = ".Assets.AssetBundles.runestorage_core";

        /// <summary>
        /// Set only after AddPiece has run; any earlier return leaves it false.
        /// </summary>
        private static bool _registered;
        private static AssetBundle _visualBundle;

        public static void Register()
        {
            if (_registered) return;

            // The base prefab is verified first, so a missing or unusable chest stops registration
            // before the bundle is read.
            string basePrefabName = FindVerifiedBuildPiecePrefabName();
            if (basePrefabName == null) return;

            if (!LoadBundle()) return;
            GameObject visual = _visualBundle.LoadAsset<GameObject>(VisualPrefabName);
            Sprite icon = _visualBundle.LoadAsset<Sprite>(IconAssetPath);
            if (visual == null)
            {
                Plugin.Log.LogError("RuneStorage Core visual '" + VisualPrefabName +
                    "' was not found in the embedded AssetBundle.");
                return;
            }
            if (icon == null)
            {
                Plugin.Log.LogError("RuneStorage Core icon '" + IconAssetPath +
                    "' was not found in the embedded AssetBundle.");
                return;
            }

            // The Forge is the required crafting station. Recover = true on each requirement
            // returns that material when the piece is deconstructed.
            CustomPiece core = new CustomPiece(PieceName, basePrefabName, new PieceConfig
            {
                PieceTable = "Hammer",
                Category = "RuneStorage",
                Name = "RuneStorage Core",
                Description = "The storage core for a nearby RuneStorage Terminal.",
                CraftingStation = CraftingStations.Forge,
                Icon = icon,
                Requirements = new RequirementConfig[]
                {
                    // Shipping cost: Bronze 10 / Fine Wood 10 / Surtling Core 4.
                    new RequirementConfig { Item = "Bronze", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 4, Recover = true }
                }
            });

            // The visual is attached before the Container check, so the chest's own renderers are
            // already hidden on the clone even when registration stops below.
            AttachVisual(core.PiecePrefab, visual);

            // The base piece must provide exactly one native Container, which is sized to Tier I.
            Container[] containers = core.PiecePrefab.GetComponentsInChildren<Container>(true);
            // Exactly one is required because RuneStorageCoreAccess also rejects a Core with any
            // other Container count.
            if (containers.Length != 1)
            {
                Plugin.Log.LogError("RuneStorage Core clone '" + PieceName + "' must contain exactly " +
                    "one inherited Container; found " + containers.Length +
                    ". Refusing to register a Core without a single native storage inventory.");
                return;
            }

            int width;
            int height;
            if (!CoreTierCapacity.TryGetDimensions(CoreTierRuntime.InitialTier, out width, out height))
            {
                Plugin.Log.LogError("Tier I RuneStorage Core dimensions are missing; refusing to register the Core.");
                return;
            }
            containers[0].m_width = width;
            containers[0].m_height = height;

            // This marker is what FindMarker, the removal guard and the terminal's Core search
            // look for.
            core.PiecePrefab.AddComponent<RuneStorageCoreMarker>();

            Piece piece = core.PiecePrefab.GetComponent<Piece>();
            if (piece == null)
            {
                Plugin.Log.LogError("RuneStorage Core clone '" + PieceName +
                    "' has no Piece component after named cloning.");
                return;
            }
            // Removal is allowed at the piece level; CoreRemovalGuard still vetoes it while the
            // Core is read-only or holds items.
            piece.m_canBeRemoved = true;

            PieceManager.Instance.AddPiece(core);
            _registered = true;
            Plugin.Log.LogInfo("Registered " + PieceName + " with verified base prefab '" + basePrefabName +
                "', visual '" + VisualPrefabName + "', Core icon, Forge requirement, Hammer costs " +
                "10 Bronze, 10 Fine Wood, and 4 Surtling Cores, " +
                "and native Container capacity " + width + "x" + height +
                " (" + (width * height) + " slots).");
        }

        /// <summary>
        /// Only piece_chest_wood is probed. Its name is returned only when the cached prefab exists
        /// and has a Piece component, and a null return stops Register.
        /// </summary>
        private static string FindVerifiedBuildPiecePrefabName()
        {
            GameObject verifiedBase = PrefabManager.Cache.GetPrefab<GameObject>("piece_chest_wood");
            if (verifiedBase == null)
            {
                Plugin.Log.LogError("No verified RuneStorage Core build-piece base was found in PrefabManager.Cache. Probed: piece_chest_wood");
                return null;
            }
            if (verifiedBase.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogError("PrefabManager.Cache contains 'piece_chest_wood', but it has no Piece component; refusing to register the Core.");
                return null;
            }
            Plugin.Log.LogInfo("Verified RuneStorage Core base prefab in PrefabManager.Cache: 'piece_chest_wood'.");
            return "piece_chest_wood";
        }

        private static bool LoadBundle()
        {
            // A bundle from an earlier call is reused, since Unity will not load the same
            // AssetBundle a second time while it is still loaded.
            if (_visualBundle != null) return true;

            System.Reflection.Assembly assembly = typeof(CorePiece).Assembly;
            // The first matching resource is taken. When none matches, the error lists every
            // embedded resource name.
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name =>
                    name.EndsWith(BundleResourceSuffix, System.StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Plugin.Log.LogError("Embedded Core AssetBundle ending with '" + BundleResourceSuffix +
                    "' was not found. Resources: " + string.Join(", ",
                        assembly.GetManifestResourceNames()));
                return false;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (MemoryStream memory = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Log.LogError("Embedded Core AssetBundle resource '" +
                                        resourceName + "' returned a null stream.");
                    return false;
                }
                // The stream is copied into a byte array because AssetBundle.LoadFromMemory takes
                // bytes, not a stream.
                stream.CopyTo(memory);
                _visualBundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }

            if (_visualBundle == null)
            {
                Plugin.Log.LogError("AssetBundle.LoadFromMemory returned null for the RuneStorage Core bundle.");
                return false;
            }
            Plugin.Log.LogInfo("Loaded RuneStorage Core AssetBundle resource '" + resourceName + "'.");
            return true;
        }

        private static void AttachVisual(GameObject functionalPrefab, GameObject visualSource)
        {
            // Place the visual mesh in its own child and hide every renderer outside it,
            // so only the attached visual is drawn.
            GameObject visual = Object.Instantiate(visualSource);
            // Instantiate appends "(Clone)" to the name, so the asset name is set back.
            visual.name = VisualPrefabName;
            // Activated explicitly in case the bundled asset was saved inactive.
            visual.SetActive(true);
            // worldPositionStays is false, so the visual keeps local coordinates, which are then
            // reset to sit on the piece origin at unit scale.
            visual.transform.SetParent(functionalPrefab.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            // Inactive renderers are included, so disabled parts of the base chest are hidden too.
            // The visual's own renderers are kept by the IsChildOf test.
            foreach (Renderer renderer in functionalPrefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.transform != visual.transform &&
                    !renderer.transform.IsChildOf(visual.transform))
                    renderer.enabled = false;
            }
        }
    }
}
