/*
 * Sets a Core's native inventory size from a tier number stored in its ZDO before the game loads
 * items into it, and finds the Core marker for a container. A Core with no saved tier is treated
 * as tier 1, and the owning client writes that value back so later loads read the same tier. Every
 * failed check sets the marker read-only with a reason and returns false, which the Load patch
 * uses to skip item loading. Only a pass through every check clears the read-only state.
 */
using RuneStorage.Core;

namespace RuneStorage
{
    internal static class CoreTierRuntime
    {
        internal const string TierZdoKey = "RuneStorageCoreTier";
        internal const int InitialTier = 1;

        /// <summary>Sizes a Core's inventory for its saved tier before its items are loaded.</summary>
        internal static bool PrepareInventoryForLoad(Container container)
        {
            RuneStorageCoreMarker marker = FindMarker(container);
            if (marker == null) return true;

            ZNetView view = FindNetworkView(container);
            if (view == null)
            {
                marker.SetReadOnly("The Core's ZNetView could not be found.");
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                marker.SetReadOnly("The Core's ZDO is not available yet.");
                return false;
            }

            int tier;
            // GetInt's return value tells a stored tier apart from a missing key, so only a
            // missing key falls back to the initial tier.
            bool saved = zdo.GetInt(TierZdoKey, out tier);
            if (!saved) tier = InitialTier;

            int width, height;
            if (!CoreTierCapacity.TryGetDimensions(tier, out width, out height))
            {
                marker.SetReadOnly("Saved capacity tier " + tier + " is not supported.");
                return false;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                marker.SetReadOnly("The native Container has no Inventory.");
                return false;
            }
            // Width is never changed here, so a width mismatch cannot be repaired and stops the
            // load.
            if (inventory.GetWidth() != width)
            {
                marker.SetReadOnly("The native inventory width is " + inventory.GetWidth() +
                    ", but tier " + tier + " requires width " + width + ".");
                return false;
            }
            int inventoryHeight = inventory.GetHeight();
            // Example: if the saved tier allows 3 rows, a live inventory of 4 rows is refused,
            // because shrinking it would hide items in the fourth row. A 2-row inventory is
            // instead grown to 3 rows.
            if (inventoryHeight > height)
            {
                marker.SetReadOnly("The live inventory has " + inventoryHeight + " rows, but saved tier " +
                    tier + " allows only " + height + "; refusing to hide items.");
                return false;
            }
            if (inventoryHeight < height) inventory.SetHeight(height);

            // Only the ZDO owner writes the default tier. On other clients it stays unsaved, and
            // tier 1 is assumed again on the next load.
            if (!saved && view.IsOwner()) zdo.Set(TierZdoKey, tier);

            marker.ClearReadOnly();
            if (marker.ShouldLogTier(tier))
            {
                Plugin.Log.LogInfo("RuneStorage Core '" + marker.name + "' loaded at tier " + tier +
                    " (" + (width * height) + " slots).");
            }
            return true;
        }

        internal static RuneStorageCoreMarker FindMarker(Container container)
        {
            if (container == null) return null;
            // Searches the container and its parents, so a Container on a child object of the Core
            // still resolves to that Core.
            return container.GetComponentInParent<RuneStorageCoreMarker>();
        }

        /// <summary>
        /// Looks on the container, then its parents, then its children including inactive ones. A
        /// null result makes PrepareInventoryForLoad refuse the load.
        /// </summary>
        private static ZNetView FindNetworkView(Container container)
        {
            ZNetView view = container.GetComponent<ZNetView>();
            if (view != null) return view;
            view = container.GetComponentInParent<ZNetView>();
            if (view != null) return view;
            return container.GetComponentInChildren<ZNetView>(true);
        }
    }
}
