/*
 * Builds a crafting catalog for a storage Core reached through a terminal, and crafts recipes from
 * ingredients held in the Core's inventory. GetStationGroups sorts the recipes the player may
 * craft into groups by required station and measures the best nearby station level once per
 * station type, sharing one scene scan. BuildRecipeViews then turns one group into display rows,
 * each with ingredient counts, station status and a reason when it is disabled. Craft takes a
 * per-Core operation token and re-checks the Core, recipe, station, ingredients and output room.
 * It then removes the ingredients and delivers the output to the Core or the player, undoing both
 * on any shortfall and setting the Core read-only when undoing fails. Recipes are matched between
 * calls by a length-prefixed identity string built from recipe fields and ingredients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RuneStorage
{
    internal static class RuneStorageCrafting
    {
        /// <summary>
        /// Group identity for recipes with no required station. GetStationIdentity returns it for a
        /// null station, so it also becomes part of every hand recipe's identity string.
        /// </summary>
        internal const string HandCraftingStationId = "RuneStorage_HandCrafting";

        /// <summary>
        /// Returns an empty list when any input or the recipe database is missing. Each recipe that
        /// passes the catalog filter lands in exactly one group, keyed by the identity of its
        /// level-1 required station. Disabled and upgrade-only recipes still pass that filter and
        /// are shown later as disabled rows. The result is ordered by display name, ignoring case,
        /// with ties broken by identity.
        /// </summary>
        internal static List<RuneStorageCraftingStationGroup> GetStationGroups(Player player, RuneStorageCoreMarker core, RuneStorageTerminalMarker terminal)
        {
            // Ordinal keys, so station identities that differ only in case form separate groups.
            var groups = new Dictionary<string, RuneStorageCraftingStationGroup>(StringComparer.Ordinal);
            if (player == null || core == null || terminal == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return new List<RuneStorageCraftingStationGroup>();
            }

            // Caches the best nearby level per station identity, so each station type is measured
            // once however many recipes use it. sceneStations starts null and is filled by the
            // first FindNearbyStations call, then reused for every later lookup and for logging.
            var nearbyLevels = new Dictionary<string, int>(StringComparer.Ordinal);
            List<CraftingStation> sceneStations = null;
            // Local function so the cache and the shared scene list are captured; the ref argument
            // lets the first call store the scene list for all later ones.
            int GetNearbyLevel(CraftingStation station)
            {
                var identity = GetStationIdentity(station);
                if (!nearbyLevels.TryGetValue(identity, out var level))
                {
                    level = FindBestNearbyLevel(core, terminal, station, ref sceneStations);
                    nearbyLevels.Add(identity, level);
                }

                return level;
            }

            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                if (!IsRecipeKnownForCatalog(player, recipe))
                {
                    continue;
                }

                // Quality 1 is the argument used throughout this class, so grouping, range checks
                // and crafting all refer to a fresh craft rather than an upgrade.
                var requiredStation = recipe.GetRequiredStation(1);
                var identity = GetStationIdentity(requiredStation);
                if (!groups.TryGetValue(identity, out var group))
                {
                    // NearbyLevel is measured only when a group is first created and is not
                    // refreshed afterwards; the hand group has level 0 and RequiresStation false.
                    group = new RuneStorageCraftingStationGroup
                    {
                        Identity = identity,
                        DisplayName = GetStationDisplayName(requiredStation),
                        RequiresStation = requiredStation != null,
                        NearbyLevel = requiredStation == null ? 0 : GetNearbyLevel(requiredStation)
                    };
                    groups.Add(identity, group);
                }

                // Every qualifying recipe is kept here unfiltered; BuildRecipeViews decides later
                // which of them can actually be crafted.
                group.SourceRecipes.Add(recipe);
            }

            // Logging runs before sorting and fills sceneStations itself if no station-bound
            // recipe caused a scan.
            LogCraftingCatalog(player, core, terminal, groups.Values, ref sceneStations);
            return groups.Values
                .OrderBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(group => group.Identity, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Rebuilds group.Recipes from SourceRecipes against the current Core contents. Station
        /// availability comes from the NearbyLevel cached by GetStationGroups, so a row can be
        /// stale, which is why Craft measures the station again. When an input or the Core
        /// inventory is missing, it returns without clearing the old rows.
        /// </summary>
        internal static void BuildRecipeViews(Player player, Container core, RuneStorageCraftingStationGroup group, bool outputToCore)
        {
            if (player == null || core == null || group == null)
            {
                return;
            }

            var coreInventory = core.GetInventory();
            if (coreInventory == null)
            {
                return;
            }

            // One count snapshot is shared by all rows, so every recipe sees the same Core
            // contents instead of rescanning the inventory once per recipe.
            var inventoryCounts = BuildInventoryCounts(coreInventory);
            // Cleared before refilling so repeated calls replace the rows rather than append to
            // them.
            group.Recipes.Clear();
            foreach (var recipe in group.SourceRecipes)
            {
                group.Recipes.Add(BuildRecipeView(player, coreInventory, inventoryCounts, recipe, group, outputToCore));
            }

            var names = string.Join(", ", group.Recipes.Select(recipe => recipe.DisplayName));
            Plugin.Log.LogInfo("Crafting preview: tab='" + group.DisplayName + "', source=" + group.SourceRecipes.Count + ", " +
                "views=" + group.Recipes.Count + ", recipes=[" + names + "].");
        }

        /// <summary>
        /// Returns a message for the player on every path, including success. Checks run in a fixed
        /// order: resolve the Core, compare it with the Core the UI was built for, require
        /// ownership, then take the operation token before anything is changed. With the token
        /// held, ingredients are removed, the output is added, and both are measured. On any
        /// mismatch the output is taken back and the ingredients are restored, falling back to
        /// read-only when that reversal fails.
        /// </summary>
        internal static string Craft(Player player, RuneStorageTerminalMarker terminal, RuneStorageCoreMarker expectedCore, string recipeIdentity, bool outputToCore)
        {
            if (!RuneStorageCoreAccess.TryResolve(player, terminal, out var core, out var container, out var error))
            {
                return error;
            }

            // expectedCore is the Core the open terminal view was built for; if the terminal now
            // resolves to another Core, the player is asked to reopen it rather than spend
            // ingredients from a different one.
            if (core != expectedCore)
            {
                return "The Core connected to this terminal changed. Reopen the terminal and try again.";
            }

            // The craft runs only where the container reports ownership; elsewhere nothing is
            // touched and only the message is returned.
            if (!container.IsOwner())
            {
                return "The Core owner must validate this craft. The request was not run locally.";
            }

            // The token keeps other Core operations out while this one runs; it is released in the
            // finally block on every exit.
            if (!RuneStorageTransactions.TryBeginCoreOperation(core, out var operationToken))
            {
                return "The Core is already handling another operation. Try again in a moment.";
            }

            // removed collects clones of what was actually taken so it can be put back. consumed
            // marks the span where the ingredients are out of the Core, so the catch block knows
            // whether a restore is needed.
            List<ItemDrop.ItemData> removed = null;
            var consumed = false;
            try
            {
                // Resolution is repeated after the token is taken, because the terminal link could
                // change between the first check and acquiring the token.
                if (!RuneStorageCoreAccess.TryResolve(player, terminal, out var resolvedCore, out var resolvedContainer, out error))
                {
                    return error;
                }

                if (resolvedCore != core || resolvedContainer != container)
                {
                    return "The Core connected to this terminal changed. Reopen the terminal and try again.";
                }

                if (core.IsReadOnly)
                {
                    // The Core's own status message is preferred, with a generic read-only message
                    // as the fallback.
                    return core.StatusMessage ?? "The Core is read-only. No ingredients were used.";
                }

                // The recipe is found again by identity rather than by reference. If any field
                // that goes into the identity has changed since the view was built, this returns
                // null and the craft is refused.
                var recipe = ResolveRecipe(player, recipeIdentity);
                if (recipe == null)
                {
                    return "That recipe is no longer available. The recipe list has been refreshed.";
                }

                var station = recipe.GetRequiredStation(1);
                var requiredLevel = station != null ? recipe.GetRequiredStationLevel(1) : 0;
                // A fresh scene scan is used here, not the level cached in the station group, so a
                // station removed since the view was built is caught.
                if (station != null && !HasNearbyStationAtLevel(core, terminal, station, requiredLevel))
                {
                    return $"A nearby {GetStationDisplayName(station)} at level {requiredLevel} or higher is required.";
                }

                var coreInventory = container.GetInventory();
                var playerInventory = player.GetInventory();
                if (coreInventory == null || playerInventory == null)
                {
                    return "A player or Core inventory is unavailable. No ingredients were used.";
                }

                // Counts are taken again from the live Core, not from the preview, so what was
                // checked is what is about to be removed.
                var coreCounts = BuildInventoryCounts(coreInventory);
                var ingredients = GetIngredients(recipe, coreCounts);
                if (!IsSupportedRecipe(recipe, ingredients, out var unsupportedReason))
                {
                    return unsupportedReason;
                }

                // Reports the first short ingredient in display order; for example, Required 5
                // with Available 3 gives "needs 2 more".
                var missing = ingredients.FirstOrDefault(ingredient => ingredient.Available < ingredient.Required);
                if (missing != null)
                {
                    return $"The Core needs {missing.Required - missing.Available} more {missing.DisplayName}. No ingredients were used.";
                }

                var destination = outputToCore ? coreInventory : playerInventory;
                var output = CreateOutput(recipe, player);
                if (output == null)
                {
                    return "Valheim could not create this recipe's output. No ingredients were used.";
                }

                // For Core output, room is judged on a projection of the Core with the ingredients
                // already removed, since consumed stacks can free slots; for the player, a plain
                // CanAddItem check is used.
                if (!CanAcceptOutput(destination, coreInventory, output, ingredients, outputToCore))
                {
                    return outputToCore
                        ? "The Core has no room for the complete output after this craft. No ingredients were used."
                        : "Your inventory has no room for the complete output. No ingredients were used.";
                }

                // Taken before AddItem, because AddItem may merge the output into an existing
                // stack; the count of that identity is the only reliable measure of what arrived.
                var outputIdentity = GetStackIdentity(output);
                // A failed removal can be partial, so whatever was already taken is put back
                // before the message is returned.
                if (!TryConsumeIngredients(coreInventory, ingredients, out removed))
                {
                    if (!RestoreIngredients(coreInventory, removed, core))
                    {
                        return core.StatusMessage ?? "Ingredient recovery failed. The Core is now read-only to protect its contents.";
                    }

                    return "The Core ingredients changed before the craft could be committed. Nothing was crafted.";
                }

                // From here until success or a restore, the ingredients are out of the Core.
                consumed = true;
                // Baseline count of the output identity in the destination, taken before delivery
                // so only the new arrivals are measured.
                var outputBefore = CountExactIdentity(destination, outputIdentity);

                bool added;
                try
                {
                    added = destination.AddItem(output);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"RuneStorage output delivery failed: {exception}");
                    added = false;
                }

                // AddItem's return value is not relied on alone. The destination is counted by
                // the key AddItem stacks on before and after, and the craft succeeds only if exactly
                // recipe.m_amount arrived. A true result with a short count is treated as a
                // failure, and so is a false result with items present.
                var actuallyAdded = CountExactIdentity(destination, outputIdentity) - outputBefore;
                // Example: m_amount 3, count 10 before and 12 after gives actuallyAdded 2. The 2
                // delivered items are removed again and the ingredients restored, so the craft
                // never half-completes.
                if (!added || actuallyAdded != recipe.m_amount)
                {
                    // Partial output is taken back before the ingredients are restored, so items
                    // are never duplicated; if it cannot be taken back, the Core is frozen
                    // read-only instead.
                    if (actuallyAdded > 0 && !RemoveExactIdentity(destination, outputIdentity, actuallyAdded))
                    {
                        core.SetReadOnly("RuneStorage could not reverse partial craft output delivery.");
                        consumed = false;
                        return "Output delivery was incomplete and could not be safely reversed. The Core is read-only; inspect both inventories before continuing.";
                    }

                    // Only reached once any delivered output is gone, so restoring the ingredients
                    // returns both inventories to where they started.
                    if (!RestoreIngredients(coreInventory, removed, core))
                    {
                        return core.StatusMessage ?? "Output delivery and ingredient recovery failed. The Core is now read-only.";
                    }

                    consumed = false;
                    return "The output could not be added. The ingredients were restored; free inventory space and try again.";
                }

                // Success keeps the ingredients consumed; clearing the flag stops the catch block
                // from restoring them.
                consumed = false;
                return "Crafted " + GetItemDisplayName(recipe.m_item.m_itemData) + " x" + recipe.m_amount.ToString(CultureInfo.InvariantCulture) +
                    " to " + (outputToCore ? "the Core" : "your inventory") + ".";
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"RuneStorage craft failed: {exception}");
                // Only the ingredients are restored here, and only if they had been removed; the
                // message asks the player to check both inventories.
                if (consumed && !RestoreIngredients(container.GetInventory(), removed, core))
                {
                    return core.StatusMessage ?? "The craft failed and ingredient recovery was incomplete. The Core is now read-only.";
                }

                return "The craft stopped after an inventory error. Check the Core and output inventory before trying again.";
            }
            finally
            {
                // Runs on every return path as well as after exceptions, so the Core is never left
                // marked as busy.
                RuneStorageTransactions.EndCoreOperation(operationToken);
            }
        }

        /// <summary>
        /// Stricter than the catalog filter: the recipe must be normal and unlocked, and its full
        /// identity must match ordinally; the first match wins. Each candidate's identity is
        /// rebuilt, ingredient list included, for every lookup.
        /// </summary>
        internal static Recipe ResolveRecipe(Player player, string recipeIdentity)
        {
            if (player == null || string.IsNullOrEmpty(recipeIdentity) || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return null;
            }

            return ObjectDB.instance.m_recipes.FirstOrDefault(recipe =>
                IsNormalRecipe(recipe) &&
                IsRecipeUnlocked(player, recipe) &&
                string.Equals(GetRecipeIdentity(recipe), recipeIdentity, StringComparison.Ordinal));
        }

        /// <summary>
        /// Catalog filter. It requires only item data to be present, an available DLC, and one of
        /// three conditions: the player knows the recipe, the NoKnownRecipe global key is set, or
        /// the no-cost cheat is on. Enabled and upgrade-only flags are not checked here.
        /// </summary>
        private static bool IsRecipeKnownForCatalog(Player player, Recipe recipe)
        {
            if (player == null || recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null)
            {
                return false;
            }

            if (!IsDlcAvailable(recipe.m_item.m_itemData))
            {
                return false;
            }

            if (!PlayerKnowsRecipe(player, recipe) && !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoKnownRecipe)) && !player.NoCostCheat())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same unlock rules as the catalog filter, but also requires IsNormalRecipe, so disabled
        /// and upgrade-only recipes can appear in the catalog but never resolve for crafting.
        /// </summary>
        private static bool IsRecipeUnlocked(Player player, Recipe recipe)
        {
            if (player == null || !IsNormalRecipe(recipe))
            {
                return false;
            }

            if (!IsDlcAvailable(recipe.m_item.m_itemData))
            {
                return false;
            }

            if (PlayerKnowsRecipe(player, recipe))
            {
                return true;
            }

            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoKnownRecipe))
            {
                return true;
            }

            return player.NoCostCheat();
        }

        /// <summary>
        /// Knowledge is checked by the output item's shared name, so any recipe producing a known
        /// item counts as known.
        /// </summary>
        private static bool PlayerKnowsRecipe(Player player, Recipe recipe)
        {
            return player != null && recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null &&
                recipe.m_item.m_itemData.m_shared != null && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// No DLC tag means available. Because &amp;&amp; binds tighter than ||, a tagged item
        /// needs a DLCMan instance that reports the DLC installed; with no DLCMan, a tagged item is
        /// unavailable.
        /// </summary>
        private static bool IsDlcAvailable(ItemDrop.ItemData item)
        {
            var dlc = item != null && item.m_shared != null ? item.m_shared.m_dlc : null;
            return string.IsNullOrEmpty(dlc) || DLCMan.instance != null && DLCMan.instance.IsDLCInstalled(dlc);
        }

        /// <summary>
        /// Each condition is evaluated independently so every flag on the row is set.
        /// DisabledReason reports only the first failure, in this order: not normal, unsupported,
        /// station, ingredients, output room. A null reason means the row is craftable.
        /// </summary>
        private static RuneStorageCraftingRecipe BuildRecipeView(Player player, Inventory coreInventory, Dictionary<string, int> inventoryCounts, Recipe recipe, RuneStorageCraftingStationGroup stationGroup, bool outputToCore)
        {
            var ingredients = GetIngredients(recipe, inventoryCounts);
            var isNormalCraft = IsNormalRecipe(recipe);
            bool supported;
            string reason;
            if (isNormalCraft)
            {
                supported = IsSupportedRecipe(recipe, ingredients, out reason);
            }
            else
            {
                supported = false;
                reason = GetNonCraftableRecipeReason(recipe);
            }

            // The required level is 0 when no station is needed. For example, a required level 2
            // with a cached nearby level 1 is unavailable and reads "Needs X Lv. 2; nearby station
            // is Lv. 1"; a nearby level of 0 means no matching station in range.
            var requiredStationLevel = stationGroup.RequiresStation ? recipe.GetRequiredStationLevel(1) : 0;
            var stationAvailable = !stationGroup.RequiresStation || stationGroup.NearbyLevel >= requiredStationLevel;
            var ingredientsAvailable = ingredients.All(ingredient => ingredient.Available >= ingredient.Required);
            var output = CreateOutput(recipe, player);
            var playerInventory = player.GetInventory();
            // Mirrors Craft's room check: the Core uses the post-consumption projection, while the
            // player inventory uses CanAddItem directly.
            var outputAvailable = output != null && (outputToCore
                ? CanAcceptOutput(coreInventory, coreInventory, output, ingredients, true)
                : playerInventory != null && playerInventory.CanAddItem(output, output.m_stack));

            var stationSummary = stationGroup.RequiresStation
                ? stationAvailable
                    ? stationGroup.DisplayName + " Lv. " + requiredStationLevel + " required; nearby Lv. " + stationGroup.NearbyLevel
                    : stationGroup.NearbyLevel > 0
                        ? "Needs " + stationGroup.DisplayName + " Lv. " + requiredStationLevel + "; nearby station is Lv. " + stationGroup.NearbyLevel
                        : "No " + stationGroup.DisplayName + " within crafting range"
                : "No station required";
            // Each ingredient shows as "Name available/required", joined with three spaces.
            var ingredientSummary = ingredients.Count == 0
                ? "No Core ingredients required"
                : string.Join("   ", ingredients.Select(ingredient => ingredient.DisplayName + " " + ingredient.Available.ToString(CultureInfo.InvariantCulture) + "/" + ingredient.Required.ToString(CultureInfo.InvariantCulture)));

            string disabledReason;
            if (!isNormalCraft)
            {
                disabledReason = reason;
            }
            else if (!supported)
            {
                disabledReason = reason;
            }
            else if (!stationAvailable)
            {
                disabledReason = stationSummary;
            }
            else if (!ingredientsAvailable)
            {
                disabledReason = "The Core does not hold all required ingredients.";
            }
            else if (!outputAvailable)
            {
                disabledReason = outputToCore ? "The Core cannot fit the full output." : "Your inventory cannot fit the full output.";
            }
            else
            {
                disabledReason = null;
            }

            return new RuneStorageCraftingRecipe
            {
                Identity = GetRecipeIdentity(recipe),
                DisplayName = GetItemDisplayName(recipe.m_item.m_itemData),
                Icon = recipe.m_item.m_itemData.GetIcon(),
                OutputAmount = recipe.m_amount,
                RequiredStationLevel = requiredStationLevel,
                NearbyStationLevel = stationGroup.NearbyLevel,
                StationAvailable = stationAvailable,
                IngredientsAvailable = ingredientsAvailable,
                OutputAvailable = outputAvailable,
                IsSupported = supported,
                IngredientSummary = stationSummary + "   |   " + ingredientSummary,
                DisabledReason = disabledReason,
                Ingredients = ingredients,
                Recipe = recipe
            };
        }

        /// <summary>
        /// Normal means enabled, with complete item data, and not marked upgrade-only.
        /// </summary>
        private static bool IsNormalRecipe(Recipe recipe)
        {
            return recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null &&
                !recipe.m_noCraftOnlyUpgrade;
        }

        /// <summary>
        /// Explains why IsNormalRecipe rejected a recipe, checking the same flags in order.
        /// </summary>
        private static string GetNonCraftableRecipeReason(Recipe recipe)
        {
            if (recipe == null)
            {
                return "Valheim's recipe data is unavailable.";
            }

            if (!recipe.m_enabled)
            {
                return "Valheim currently disables this recipe.";
            }

            if (recipe.m_noCraftOnlyUpgrade)
            {
                return "This recipe is reserved for upgrading an existing item.";
            }

            return "Valheim does not mark this as a normal crafting recipe.";
        }

        /// <summary>
        /// Rejects recipes that would make Craft unreliable: missing item or a non-positive amount,
        /// a station reference that cannot be resolved at quality 1, the alternative-ingredient
        /// rule, or an ingredient without a usable shared name.
        /// </summary>
        private static bool IsSupportedRecipe(Recipe recipe, List<RuneStorageCraftingIngredient> ingredients, out string reason)
        {
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_amount <= 0)
            {
                reason = "Valheim marked this recipe as incomplete. It cannot be crafted from RuneStorage.";
                return false;
            }

            if (recipe.m_craftingStation != null && recipe.GetRequiredStation(1) == null)
            {
                reason = "Valheim could not resolve this recipe's required crafting station.";
                return false;
            }

            if (recipe.m_requireOnlyOneIngredient)
            {
                reason = "This recipe uses Valheim's alternative-ingredient rule, which RuneStorage does not support yet.";
                return false;
            }

            // Only requirements whose upgrader flag matches the station's type count. In the check
            // below, a null requirement is always rejected, while a non-null one is rejected only
            // when it counts, has a positive amount, and has no identifiable item.
            var upgraderResources = UsesUpgraderResources(recipe);
            if (recipe.m_resources != null && recipe.m_resources.Any(requirement => requirement == null ||
                    requirement.m_upgraderResource == upgraderResources && requirement.GetAmount(1) > 0 &&
                    (requirement.m_resItem == null || requirement.m_resItem.m_itemData == null || requirement.m_resItem.m_itemData.m_shared == null ||
                     string.IsNullOrEmpty(requirement.m_resItem.m_itemData.m_shared.m_name))))
            {
                reason = "This recipe has an ingredient RuneStorage cannot safely identify.";
                return false;
            }

            // Second guard on the built list itself: a null list, or any entry with no amount or
            // name, rejects the recipe.
            if (ingredients == null || ingredients.Any(ingredient => ingredient.Required <= 0 || string.IsNullOrEmpty(ingredient.SharedName)))
            {
                reason = "This recipe has an ingredient RuneStorage cannot safely identify.";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Counts stacks by ingredient identity (name plus world level, quality ignored), skipping
        /// null, nameless or empty stacks. Totals saturate: a current count of int.MaxValue - 1
        /// plus a stack of 5 stays at int.MaxValue.
        /// </summary>
        private static Dictionary<string, int> BuildInventoryCounts(Inventory inventory)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (inventory == null)
            {
                return counts;
            }

            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name) || item.m_stack <= 0)
                {
                    continue;
                }

                var identity = GetIngredientIdentity(item.m_shared.m_name, item.m_worldLevel);
                counts.TryGetValue(identity, out var current);
                counts[identity] = (int)Math.Min(int.MaxValue, (long)current + item.m_stack);
            }

            return counts;
        }

        /// <summary>
        /// Merges requirements that share an identity, so two entries for the same item of 3 and 2
        /// become one ingredient with Required 5. The sum is checked, so an overflow throws
        /// OverflowException. The list is sorted by display name, then identity. Available is
        /// filled from the counts and is 0 for absent items; with null counts it keeps its default.
        /// </summary>
        private static List<RuneStorageCraftingIngredient> GetIngredients(Recipe recipe, Dictionary<string, int> inventoryCounts)
        {
            var entries = new Dictionary<string, RuneStorageCraftingIngredient>(StringComparer.Ordinal);
            if (recipe == null || recipe.m_resources == null)
            {
                return new List<RuneStorageCraftingIngredient>();
            }

            var upgraderResources = UsesUpgraderResources(recipe);

            foreach (var requirement in recipe.m_resources)
            {
                // Skips requirements that do not match the station's upgrader type, the same rule
                // IsSupportedRecipe applies.
                if (requirement == null || requirement.m_upgraderResource != upgraderResources || requirement.m_resItem == null ||
                    requirement.m_resItem.m_itemData == null || requirement.m_resItem.m_itemData.m_shared == null)
                {
                    continue;
                }

                var resource = requirement.m_resItem.m_itemData;
                var sharedName = resource.m_shared.m_name;
                // Amount at quality 1, matching the quality used for the station lookup.
                var amount = requirement.GetAmount(1);
                if (string.IsNullOrEmpty(sharedName) || amount <= 0)
                {
                    continue;
                }

                var identity = GetIngredientIdentity(sharedName, resource.m_worldLevel);
                if (!entries.TryGetValue(identity, out var entry))
                {
                    entry = new RuneStorageCraftingIngredient
                    {
                        Identity = identity,
                        SharedName = sharedName,
                        DisplayName = GetItemDisplayName(resource),
                        WorldLevel = resource.m_worldLevel
                    };
                    entries.Add(identity, entry);
                }

                entry.Required = checked(entry.Required + amount);
            }

            var ingredients = entries.Values
                .OrderBy(ingredient => ingredient.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(ingredient => ingredient.Identity, StringComparer.Ordinal)
                .ToList();
            if (inventoryCounts != null)
            {
                foreach (var ingredient in ingredients)
                {
                    inventoryCounts.TryGetValue(ingredient.Identity, out var available);
                    ingredient.Available = available;
                }
            }

            return ingredients;
        }

        /// <summary>
        /// True only when the quality-1 station exists and is marked as an upgrader; this decides
        /// which requirement set GetIngredients uses.
        /// </summary>
        private static bool UsesUpgraderResources(Recipe recipe)
        {
            var station = recipe != null ? recipe.GetRequiredStation(1) : null;
            return station != null && station.m_upgrader;
        }

        /// <summary>
        /// Sums stacks that match by name and world level, treating negative stacks as 0 and
        /// saturating at int.MaxValue. TryConsumeIngredients calls it before and after each removal
        /// to measure what actually left.
        /// </summary>
        private static int CountIngredient(Inventory inventory, RuneStorageCraftingIngredient ingredient)
        {
            if (inventory == null || ingredient == null)
            {
                return 0;
            }

            var total = inventory.GetAllItems().Where(item => MatchesIngredient(item, ingredient)).Sum(item => (long)Math.Max(0, item.m_stack));
            return (int)Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// Like CountIngredient, but matches on the stack identity, which also includes quality,
        /// and returns a long so large totals do not saturate.
        /// </summary>
        private static long CountExactIdentity(Inventory inventory, string identity)
        {
            if (inventory == null || string.IsNullOrEmpty(identity))
            {
                return 0;
            }

            return inventory.GetAllItems()
                .Where(item => string.Equals(GetStackIdentity(item), identity, StringComparison.Ordinal))
                .Sum(item => (long)Math.Max(0, item.m_stack));
        }

        /// <summary>
        /// Removes the requested count from the stacks of one identity in inventory order,
        /// measuring each removal by recounting. It stops at the first failed or short removal. It
        /// returns true only when nothing remains to remove and the total count fell by exactly the
        /// requested amount; a request of 0 succeeds if the count is unchanged.
        /// </summary>
        private static bool RemoveExactIdentity(Inventory inventory, string identity, long requested)
        {
            if (inventory == null || string.IsNullOrEmpty(identity) || requested < 0)
            {
                return false;
            }

            var before = CountExactIdentity(inventory, identity);
            var remaining = requested;
            // Snapshot with ToArray, because RemoveItem can change the inventory's item list
            // during enumeration.
            foreach (var item in inventory.GetAllItems()
                .Where(candidate => string.Equals(GetStackIdentity(candidate), identity, StringComparison.Ordinal))
                .ToArray())
            {
                if (remaining <= 0)
                {
                    break;
                }

                // The cast is safe: remaining is a long, but the minimum with an int stack always
                // fits in an int.
                var amount = (int)Math.Min(remaining, item.m_stack);
                if (amount <= 0)
                {
                    continue;
                }

                var slotIdentityBefore = CountExactIdentity(inventory, identity);
                bool removed;
                try
                {
                    removed = inventory.RemoveItem(item, amount);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"RuneStorage could not reverse craft output: {exception}");
                    return false;
                }

                var slotIdentityAfter = CountExactIdentity(inventory, identity);
                // Clamped so a count that rose during removal is treated as nothing removed.
                var actuallyRemoved = Math.Max(0L, slotIdentityBefore - slotIdentityAfter);
                remaining -= actuallyRemoved;
                if (!removed || actuallyRemoved != amount)
                {
                    break;
                }
            }

            if (remaining != 0)
            {
                return false;
            }

            return before - CountExactIdentity(inventory, identity) == requested;
        }

        /// <summary>
        /// Matches by shared name and world level only, so an ingredient stack of any quality
        /// qualifies.
        /// </summary>
        private static bool MatchesIngredient(ItemDrop.ItemData item, RuneStorageCraftingIngredient ingredient)
        {
            return item != null && item.m_shared != null && ingredient != null &&
                string.Equals(item.m_shared.m_name, ingredient.SharedName, StringComparison.Ordinal) &&
                item.m_worldLevel == ingredient.WorldLevel;
        }

        /// <summary>
        /// Fills the shared scene list on the first call and reuses it afterwards. Keeps only
        /// active stations of the same type that are in range of the Core or terminal, with
        /// duplicates removed.
        /// </summary>
        private static List<CraftingStation> FindNearbyStations(RuneStorageCoreMarker core, RuneStorageTerminalMarker terminal, CraftingStation requiredStation, ref List<CraftingStation> sceneStations)
        {
            if (core == null || terminal == null || requiredStation == null)
            {
                return new List<CraftingStation>();
            }

            if (sceneStations == null)
            {
                // Scene-wide, unsorted search; the result is stored through the ref parameter so
                // the search is done once per catalog build.
                sceneStations = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).ToList();
            }

            return sceneStations.Where(station => station != null && station.isActiveAndEnabled && SameStationType(station, requiredStation) &&
                IsWithinRuneStorageCraftingRange(station, requiredStation, core, terminal)).Distinct().ToList();
        }

        /// <summary>
        /// Highest level reported by GetLevel(true) among matching in-range stations; 0 when none
        /// match.
        /// </summary>
        private static int FindBestNearbyLevel(RuneStorageCoreMarker core, RuneStorageTerminalMarker terminal, CraftingStation requiredStation, ref List<CraftingStation> sceneStations)
        {
            var level = 0;
            foreach (var station in FindNearbyStations(core, terminal, requiredStation, ref sceneStations))
            {
                level = Math.Max(level, station.GetLevel(true));
            }

            return level;
        }

        /// <summary>
        /// Scans the scene afresh on each call. It returns true at the first in-range station at or
        /// above the level, so a required level of 0 is met by any matching station.
        /// </summary>
        private static bool HasNearbyStationAtLevel(RuneStorageCoreMarker core, RuneStorageTerminalMarker terminal, CraftingStation requiredStation, int requiredLevel)
        {
            List<CraftingStation> sceneStations = null;
            foreach (var station in FindNearbyStations(core, terminal, requiredStation, ref sceneStations))
            {
                if (station.GetLevel(true) >= requiredLevel)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches a station by its m_name or object name and uses that station's own use distance
        /// as the range. It rescans the scene on every call.
        /// </summary>
        internal static bool IsStationNearbyNamed(RuneStorageCoreMarker core, RuneStorageTerminalMarker terminal, string stationName)
        {
            if (core == null || terminal == null || string.IsNullOrEmpty(stationName))
            {
                return false;
            }

            foreach (var station in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                if (station == null || !station.isActiveAndEnabled)
                {
                    continue;
                }

                if ((SameStationName(station.m_name, stationName) || SameStationName(station.gameObject.name, stationName)) &&
                    IsWithinRuneStorageCraftingRange(station, station, core, terminal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Range is the station's m_useDistance, falling back to the required station's; a
        /// non-positive range never counts as in range. The test is strict: with a range of 20, a
        /// gap of 19.9 is in range and a gap of 20 is not.
        /// </summary>
        private static bool IsWithinRuneStorageCraftingRange(CraftingStation station, CraftingStation requiredStation, RuneStorageCoreMarker core, RuneStorageTerminalMarker terminal)
        {
            var range = station.m_useDistance > 0 ? station.m_useDistance : requiredStation.m_useDistance;
            if (range <= 0)
            {
                return false;
            }

            var stationBounds = GetVisualBoundsOrPoint(station.gameObject);
            var coreBounds = GetVisualBoundsOrPoint(core.gameObject);
            var terminalBounds = GetVisualBoundsOrPoint(terminal.gameObject);
            // The gap between visual bounds is measured, not the distance between roots, so a
            // large station or Core counts as close when its edge is near.
            return GetBoundsSeparation(stationBounds, coreBounds) < range || GetBoundsSeparation(stationBounds, terminalBounds) < range;
        }

        /// <summary>
        /// Combines the world bounds of enabled renderers that are active in the hierarchy.
        /// Inactive children are fetched and then filtered out. With no such renderer, it falls
        /// back to a zero-size box at the root position.
        /// </summary>
        private static Bounds GetVisualBoundsOrPoint(GameObject root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var initialized = false;
            var bounds = new Bounds(root.transform.position, Vector3.zero);
            foreach (var renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!initialized)
                {
                    bounds = renderer.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Per axis, the gap is 0 when the boxes overlap on that axis and otherwise the space
        /// between them. Example: x spans [0,2] and [5,6] with overlap on y and z gives a
        /// separation of 3; overlapping boxes give 0.
        /// </summary>
        private static float GetBoundsSeparation(Bounds first, Bounds second)
        {
            var delta = new Vector3(
                Mathf.Max(0f, Mathf.Max(first.min.x - second.max.x, second.min.x - first.max.x)),
                Mathf.Max(0f, Mathf.Max(first.min.y - second.max.y, second.min.y - first.max.y)),
                Mathf.Max(0f, Mathf.Max(first.min.z - second.max.z, second.min.z - first.max.z)));
            return delta.magnitude;
        }

        /// <summary>
        /// Diagnostic log only. It lists up to 40 learned no-station recipes with their flags, the
        /// station types found with a level above 0, and the 10 scene stations whose roots are
        /// nearest the Core or terminal, with their visual gaps. It fills the shared scene list if
        /// it is still empty.
        /// </summary>
        private static void LogCraftingCatalog(Player player, RuneStorageCoreMarker core, RuneStorageTerminalMarker terminal, IEnumerable<RuneStorageCraftingStationGroup> groups, ref List<CraftingStation> sceneStations)
        {
            if (sceneStations == null)
            {
                sceneStations = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).ToList();
            }

            var list = groups.ToList();
            // Counts the recipes placed in groups that need no station.
            var handCount = list.Where(group => !group.RequiresStation).SelectMany(group => group.SourceRecipes).Count();
            var totalCount = list.Sum(group => group.SourceRecipes.Count);
            // Uses only PlayerKnowsRecipe, ignoring DLC, global keys and the cheat, so this count
            // can differ from the hand count above.
            var learnedNoStationRecipes = ObjectDB.instance.m_recipes
                .Where(recipe => PlayerKnowsRecipe(player, recipe))
                .Where(recipe => recipe.GetRequiredStation(1) == null)
                .ToList();
            var handCraftingSamples = string.Join("; ", learnedNoStationRecipes
                .Take(40)
                .Select(recipe =>
                {
                    var item = recipe.m_item.m_itemData;
                    var dlcAvailable = IsDlcAvailable(item);
                    var catalogStatus = !recipe.m_enabled ? "disabled" :
                        recipe.m_noCraftOnlyUpgrade ? "upgrade-only" :
                        !dlcAvailable ? "DLC unavailable" : "included";
                    return GetItemDisplayName(item) + " [enabled=" + recipe.m_enabled + ", upgradeOnly=" + recipe.m_noCraftOnlyUpgrade +
                        ", repairStation=" + (recipe.m_repairStation != null) + ", dlcAvailable=" + dlcAvailable + ", catalog=" + catalogStatus + "]";
                }));
            var detectedStationTypes = string.Join(", ", list
                .Where(group => group.RequiresStation && group.NearbyLevel > 0)
                .Select(group => group.DisplayName + " Lv." + group.NearbyLevel));
            // Sorted by distance between roots rather than by visual gap, so the log also shows
            // stations that are close but outside the bounds-based range.
            var nearestSamples = string.Join("; ", sceneStations
                .Where(station => station != null)
                .Select(station => new
                {
                    Station = station,
                    CoreDistance = Vector3.Distance(station.transform.position, core.transform.position),
                    TerminalDistance = Vector3.Distance(station.transform.position, terminal.transform.position),
                    CoreVisualGap = GetBoundsSeparation(GetVisualBoundsOrPoint(station.gameObject), GetVisualBoundsOrPoint(core.gameObject)),
                    TerminalVisualGap = GetBoundsSeparation(GetVisualBoundsOrPoint(station.gameObject), GetVisualBoundsOrPoint(terminal.gameObject))
                })
                .OrderBy(entry => Math.Min(entry.CoreDistance, entry.TerminalDistance))
                .Take(10)
                .Select(entry => entry.Station.m_name + "/" + NormalizePrefabName(entry.Station.gameObject.name) + " " +
                    "active=" + entry.Station.isActiveAndEnabled + " use=" + entry.Station.m_useDistance.ToString("0.##") + "m " +
                    "root=" + entry.Station.transform.position + " core=" + entry.CoreDistance.ToString("0.##") + "m " +
                    "terminal=" + entry.TerminalDistance.ToString("0.##") + "m visualGapCore=" + entry.CoreVisualGap.ToString("0.##") + "m " +
                    "visualGapTerminal=" + entry.TerminalVisualGap.ToString("0.##") + "m"));
            Plugin.Log.LogInfo($"Crafting scan: {totalCount} unlocked normal recipes ({handCount} Hand); " +
                $"learned no-station recipes={learnedNoStationRecipes.Count}: " +
                (string.IsNullOrEmpty(handCraftingSamples) ? "none" : handCraftingSamples) + "; " +
                "detected station types: " + (string.IsNullOrEmpty(detectedStationTypes) ? "none" : detectedStationTypes) + "; " +
                $"scene CraftingStation components={sceneStations.Count}; " +
                $"Core={core.transform.position}, Terminal={terminal.transform.position}; " +
                "nearest components: " + (string.IsNullOrEmpty(nearestSamples) ? "none" : nearestSamples) + ".");
        }

        /// <summary>
        /// Tries all four pairings of m_name and object name, so a scene instance matches the
        /// recipe's station reference whichever of the two names they share.
        /// </summary>
        private static bool SameStationType(CraftingStation instance, CraftingStation required)
        {
            if (instance == null || required == null)
            {
                return false;
            }

            return SameStationName(instance.m_name, required.m_name) ||
                SameStationName(instance.gameObject.name, required.gameObject.name) ||
                SameStationName(instance.m_name, required.gameObject.name) ||
                SameStationName(instance.gameObject.name, required.m_name);
        }

        /// <summary>
        /// Normalizes both sides by removing "(Clone)", trimming, and dropping leading '$', then
        /// compares ignoring case; for example, "$station_a" and "station_a(Clone)" are equal.
        /// </summary>
        private static bool SameStationName(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            {
                return false;
            }

            var normalizedLeft = NormalizePrefabName(left).TrimStart('$');
            var normalizedRight = NormalizePrefabName(right).TrimStart('$');
            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses m_name when set, otherwise the object name with "(Clone)" removed. Unlike
        /// SameStationName, it keeps case and '$', so two names that match as stations can still
        /// form separate groups.
        /// </summary>
        private static string GetStationIdentity(CraftingStation station)
        {
            if (station == null)
            {
                return HandCraftingStationId;
            }

            return string.IsNullOrEmpty(station.m_name) ? NormalizePrefabName(station.gameObject.name) : station.m_name;
        }

        /// <summary>
        /// Prefers m_name over the object name and passes it through Localize; a null station is
        /// shown as "Hand".
        /// </summary>
        private static string GetStationDisplayName(CraftingStation station)
        {
            if (station == null)
            {
                return "Hand";
            }

            var name = !string.IsNullOrEmpty(station.m_name) ? station.m_name : station.gameObject.name;
            return Localize(name);
        }

        /// <summary>
        /// Removes every "(Clone)" occurrence and trims; null becomes an empty string.
        /// </summary>
        private static string NormalizePrefabName(string name)
        {
            return (name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Every field is written with a length prefix, so values containing ':' or '|' cannot
        /// shift into the next field. Ingredients are sorted by identity, so the order of
        /// m_resources does not matter, and counts are excluded by passing null. Changing any
        /// included field, such as amount, station level or the multiplier (written with round-trip
        /// "R" format), changes the identity, and ResolveRecipe then misses.
        /// </summary>
        private static string GetRecipeIdentity(Recipe recipe)
        {
            var requiredStation = recipe.GetRequiredStation(1);
            var ingredients = GetIngredients(recipe, null);
            var builder = new System.Text.StringBuilder(192);
            Append(builder, recipe.name ?? string.Empty);
            Append(builder, recipe.m_item != null ? NormalizePrefabName(recipe.m_item.gameObject.name) : string.Empty);
            Append(builder, GetStationIdentity(requiredStation));
            Append(builder, (requiredStation != null ? recipe.GetRequiredStationLevel(1) : 0).ToString(CultureInfo.InvariantCulture));
            Append(builder, recipe.m_amount.ToString(CultureInfo.InvariantCulture));
            Append(builder, recipe.m_requireOnlyOneIngredient ? "alternative-ingredients" : "all-ingredients");
            Append(builder, recipe.m_qualityResultAmountMultiplier.ToString("R", CultureInfo.InvariantCulture));
            foreach (var ingredient in ingredients.OrderBy(value => value.Identity, StringComparer.Ordinal))
            {
                Append(builder, ingredient.Identity);
                Append(builder, ingredient.Required.ToString(CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Length-prefixed so names cannot run into the level; for example, "$wood" at world level
        /// 0 gives "5:$wood|0". Callers check for an empty name first, since a null name would
        /// throw here.
        /// </summary>
        private static string GetIngredientIdentity(string sharedName, int worldLevel)
        {
            return sharedName.Length.ToString(CultureInfo.InvariantCulture) + ":" + sharedName + "|" + worldLevel.ToString(CultureInfo.InvariantCulture);
        }

        private static string GetStackIdentity(ItemDrop.ItemData item)
        {
            // AddItem stacks by name, quality and world level alone, so an output that merges into
            // a stack with another crafter or durability is still counted as delivered.
            return item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)
                ? null
                : GetIngredientIdentity(item.m_shared.m_name, item.m_worldLevel) + "|" + item.m_quality.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the output from a clone of the recipe's item data, with its stack set to
        /// m_amount, the drop prefab set, and the player recorded as crafter. Returns null when the
        /// player, item data, prefab or a positive amount is missing.
        /// </summary>
        private static ItemDrop.ItemData CreateOutput(Recipe recipe, Player player)
        {
            if (player == null || recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_amount <= 0)
            {
                return null;
            }

            var prefab = recipe.m_item.gameObject;
            if (prefab == null)
            {
                return null;
            }

            var output = recipe.m_item.m_itemData.Clone();
            output.m_dropPrefab = prefab;
            output.m_stack = recipe.m_amount;
            output.m_crafterID = player.GetPlayerID();
            output.m_crafterName = player.GetPlayerName();
            return output;
        }

        /// <summary>
        /// For Core output, it simulates the Core after consumption: each stack is copied into a
        /// blank inventory of the same size at its grid position, minus the ingredient amounts
        /// taken in inventory order, and then the output is tried in the result. Example: 10 of an
        /// ingredient with 4 required leaves a stack of 6; a stack consumed completely frees its
        /// slot.
        /// </summary>
        private static bool CanAcceptOutput(Inventory destination, Inventory coreInventory, ItemDrop.ItemData output, List<RuneStorageCraftingIngredient> ingredients, bool outputToCore)
        {
            if (destination == null || output == null || output.m_stack <= 0)
            {
                return false;
            }

            if (!outputToCore)
            {
                return destination.CanAddItem(output, output.m_stack);
            }

            if (coreInventory == null || ingredients == null)
            {
                return false;
            }

            var projected = new Inventory("RuneStorage craft capacity check", null, coreInventory.GetWidth(), coreInventory.GetHeight());
            var remainingByIngredient = ingredients.ToDictionary(ingredient => ingredient.Identity, ingredient => ingredient.Required, StringComparer.Ordinal);
            foreach (var item in coreInventory.GetAllItems())
            {
                if (item == null || item.m_stack <= 0)
                {
                    continue;
                }

                var remaining = item.Clone();
                var ingredient = ingredients.FirstOrDefault(value => MatchesIngredient(item, value));
                // needed tracks how much of each ingredient is still to be taken, so later stacks
                // of the same ingredient are left whole once it reaches 0.
                if (ingredient != null && remainingByIngredient.TryGetValue(ingredient.Identity, out var needed) && needed > 0)
                {
                    var consumed = Math.Min(needed, remaining.m_stack);
                    remaining.m_stack -= consumed;
                    remainingByIngredient[ingredient.Identity] = needed - consumed;
                }

                // Placing at the original grid position keeps the layout, so the free-slot check
                // reflects the real Core; a stack that cannot be placed fails the whole check.
                if (remaining.m_stack > 0 && !projected.AddItem(remaining, item.m_gridPos))
                {
                    return false;
                }
            }

            // Too few ingredients means the craft cannot run, so no room is reported.
            if (remainingByIngredient.Values.Any(remaining => remaining > 0))
            {
                return false;
            }

            return projected.CanAddItem(output, output.m_stack);
        }

        /// <summary>
        /// Removes ingredients stack by stack and measures each removal with before-and-after
        /// counts. Each actual removal is recorded as a clone with the removed count, keeping the
        /// stack's grid position for RestoreIngredients. It returns false on the first shortfall or
        /// exception, and removed then holds exactly what was taken.
        /// </summary>
        private static bool TryConsumeIngredients(Inventory inventory, List<RuneStorageCraftingIngredient> ingredients, out List<ItemDrop.ItemData> removed)
        {
            removed = new List<ItemDrop.ItemData>();
            try
            {
                foreach (var ingredient in ingredients)
                {
                    var remaining = ingredient.Required;
                    foreach (var item in inventory.GetAllItems().Where(candidate => MatchesIngredient(candidate, ingredient)).ToArray())
                    {
                        if (remaining <= 0)
                        {
                            break;
                        }

                        // Takes no more than the stack holds and no more than is still needed.
                        var amount = Math.Min(remaining, item.m_stack);
                        if (amount <= 0)
                        {
                            continue;
                        }

                        var before = CountIngredient(inventory, ingredient);
                        var removedWholeStack = inventory.RemoveItem(item, amount);
                        var after = CountIngredient(inventory, ingredient);
                        var actuallyRemoved = Math.Max(0, before - after);
                        if (actuallyRemoved > 0)
                        {
                            var removedClone = item.Clone();
                            removedClone.m_stack = actuallyRemoved;
                            removed.Add(removedClone);
                            remaining -= actuallyRemoved;
                        }

                        // Any failed or short removal stops the whole consumption; the caller then
                        // restores whatever was recorded.
                        if (!removedWholeStack || actuallyRemoved != amount)
                        {
                            return false;
                        }
                    }

                    // Running out of matching stacks before the requirement is met also fails.
                    if (remaining > 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"RuneStorage ingredient removal failed: {exception}");
                return false;
            }
        }

        /// <summary>
        /// Tries each item at its original grid position first, then at any slot. It stops at the
        /// first item that cannot be placed, sets the Core read-only and returns false; later items
        /// are not attempted. An empty or null list counts as success.
        /// </summary>
        private static bool RestoreIngredients(Inventory inventory, List<ItemDrop.ItemData> removed, RuneStorageCoreMarker marker)
        {
            if (removed == null || removed.Count == 0)
            {
                return true;
            }

            foreach (var item in removed)
            {
                try
                {
                    if (inventory.AddItem(item, item.m_gridPos) || inventory.AddItem(item))
                    {
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"RuneStorage ingredient restoration failed: {exception}");
                }

                marker.SetReadOnly("RuneStorage could not restore ingredients after an interrupted craft transaction.");
                Plugin.Log.LogError("RuneStorage could not restore ingredient '" + item.m_shared?.m_name + "' to Core '" + marker.name + "'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Localized shared name; without a name, it falls back to the drop prefab's name, then to
        /// "Unknown item".
        /// </summary>
        private static string GetItemDisplayName(ItemDrop.ItemData item)
        {
            var name = item != null && item.m_shared != null ? item.m_shared.m_name : null;
            if (string.IsNullOrEmpty(name))
            {
                return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "Unknown item";
            }

            return Localize(name);
        }

        /// <summary>
        /// Uses the localizer's result when it is available and non-empty. If localizing throws,
        /// the raw value is returned with its '$'; otherwise a leading '$' is stripped.
        /// </summary>
        private static string Localize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Unknown";
            }

            try
            {
                if (Localization.instance != null)
                {
                    var localized = Localization.instance.Localize(value);
                    if (!string.IsNullOrEmpty(localized))
                    {
                        return localized;
                    }
                }
            }
            catch (Exception)
            {
                return value;
            }

            return value.TrimStart('$');
        }

        /// <summary>
        /// Writes length, colon, value and a bar; for example, "ab" becomes "2:ab|", and null is
        /// written as "0:|".
        /// </summary>
        private static void Append(System.Text.StringBuilder builder, string value)
        {
            value = value ?? string.Empty;
            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append(':');
            builder.Append(value);
            builder.Append('|');
        }
    }
}
