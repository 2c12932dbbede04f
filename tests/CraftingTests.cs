/*
 * Checks crafting from the Core's stored items by driving the shared World with text commands
 * through Run and reading the transcript. It covers station groups, station level and range,
 * hidden unknown recipes, ingredient accounting, a guest's craft carried out by the Core owner, a
 * full Core, and rollback when the output cannot be added.
 */
using System.Linq;
using HarmonyLib;
using RuneStorage.Example;
using UnityEngine;
using Xunit;

namespace RuneStorage.Tests
{
    public class CraftingTests : WorldTest
    {
        /// <summary>
        /// Read by the Harmony prefix RefuseDelivery. The patch is process-wide, so this flag
        /// limits its effect to the one step under test and is cleared in a finally block.
        /// </summary>
        private static bool _refuseDelivery;

        [Fact]
        public void HandRecipeCraftsFromTheCoreIntoTheCoreOrTheInventory()
        {
            Run("use terminal", "click Deposit all", "click Crafting", "click Hand");
            // After Deposit all the Core holds 40 Wood and 20 Stone, as the restored counts
            // further down show. One Hammer costs 3 Wood and 2 Stone, giving 37 and 18.
            Assert.Contains("Status: Crafted Hammer x1 to the Core.", Run("click Craft Hammer"));
            Assert.Equal(1, Count(Core.GetInventory(), "Hammer"));
            Assert.Equal((37, 18), (Count(Core.GetInventory(), "Wood"), Count(Core.GetInventory(), "Stone")));

            Assert.Contains("Status: Crafted Hammer x1 to your inventory.", Run("click Output to your inventory", "click Craft Hammer"));
            Assert.Equal(2, Count(World.Host.GetInventory(), "Hammer"));
            // The second Hammer takes 3 more Wood from the Core (37 - 3 = 34) even though the
            // output goes to the player.
            Assert.Equal(34, Count(Core.GetInventory(), "Wood"));
        }

        [Fact]
        public void WorkbenchRecipeNeedsAWorkbenchInRange()
        {
            Run("use terminal", "click Deposit all", "click Crafting", "click Workbench");
            Assert.Contains("Status: Crafted FineWood x2 to the Core.", Run("click Craft FineWood"));
            // Wood falls from 40 to 36, so one craft uses 4 Wood and yields 2 FineWood, which are
            // stacked with the FineWood already stored.
            Assert.Equal((32, 36), (Count(Core.GetInventory(), "FineWood"), Count(Core.GetInventory(), "Wood")));

            string screen = Run("remove workbench", "click Workbench", "screen");
            Assert.Contains("No Workbench within crafting range", screen);
            Assert.DoesNotContain("<Craft FineWood>", screen);
        }

        [Fact]
        public void RecipeTheCoreLacksIngredientsForUsesNothing()
        {
            // The Core holds only 5 Stone, so the Hammer recipe is short of all 3 Wood.
            World.Give(Core.GetInventory(), "Stone", 5);
            Assert.Contains("The Core does not hold all required ingredients.", Run("use terminal", "click Crafting", "click Hand", "screen"));

            RuneStorageCoreMarker marker = Core.GetComponent<RuneStorageCoreMarker>();
            // Craft is called directly to check its returned message, and the 5 Stone left
            // afterwards show that nothing was taken.
            string result = RuneStorageCrafting.Craft(World.Host, World.Pieces["terminal"].GetComponent<RuneStorageTerminalMarker>(), marker, RecipeIdentity("Hand", "Hammer"), true);
            Assert.Equal("The Core needs 3 more Wood. No ingredients were used.", result);
            Assert.Equal(5, Count(Core.GetInventory(), "Stone"));
        }

        [Fact]
        public void GuestCraftGoesToTheOwnerAndTheResultComesBack()
        {
            Run("use terminal", "click Deposit all", "click Close");
            string crafted = Run("as guest", "use terminal", "click Crafting", "click Hand", "click Craft Hammer");
            // Both statuses appear in the one Run output, so the owner's reply arrives within that
            // command sequence, and the Wood count shows the ingredients came out of the Core.
            Assert.Contains("Status: Sent the craft to the Core owner. Waiting for the result...", crafted);
            Assert.Contains("Status: Crafted Hammer x1 to the Core.", crafted);
            Assert.Equal(37, Count(Core.GetInventory(), "Wood"));
        }

        [Fact]
        public void StationLevelAndRangeDecide()
        {
            Run("use terminal", "click Deposit all", "click Crafting");
            Recipe fineWood = ObjectDB.instance.m_recipes.Single(recipe => recipe.name == "Recipe_FineWood");
            // This changes the shared ObjectDB recipe, so the finally block puts it back to level
            // 1 for later tests.
            fineWood.m_minStationLevel = 2;
            try
            {
                Assert.Contains("Needs Workbench Lv. 2; nearby station is Lv. 1", Run("click Workbench", "screen"));
            }
            finally
            {
                fineWood.m_minStationLevel = 1;
            }

            // At (-2, 0, -3) the workbench still counts as in range; at (0, 0, 12) it does not.
            World.Pieces["workbench"].transform.position = new Vector3(-2f, 0f, -3f);
            Assert.Contains("<Craft FineWood>", Run("click Workbench", "screen"));
            World.Pieces["workbench"].transform.position = new Vector3(0f, 0f, 12f);
            Assert.Contains("No Workbench within crafting range", Run("click Workbench", "screen"));
        }

        [Fact]
        public void FullCoreCraftsWhenItsIngredientsFreeASlot()
        {
            World.Give(Core.GetInventory(), "Wood", 3);
            World.Give(Core.GetInventory(), "Stone", 2);
            while (Core.GetInventory().GetAllItems().Count < 256)
            {
                World.Give(Core.GetInventory(), "Hammer", 1);
            }

            Assert.Contains("Status: Crafted Hammer x1 to the Core.", Run("use terminal", "click Crafting", "click Hand", "click Craft Hammer"));
            // All 3 Wood are consumed, which frees the slot the new Hammer lands in.
            Assert.Equal(0, Count(Core.GetInventory(), "Wood"));
        }

        [Fact]
        public void IngredientsAreRestoredWhenTheOutputCannotBeDelivered()
        {
            Run("use terminal", "click Deposit all", "click Crafting", "click Hand");
            Harmony harmony = new Harmony("tests.refuse-delivery");
            // Patches the Inventory.AddItem overload that takes only an ItemData, which is the
            // call the output delivery is expected to go through.
            harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) }),
                prefix: new HarmonyMethod(typeof(CraftingTests), nameof(RefuseDelivery)));
            _refuseDelivery = true;
            try
            {
                Assert.Contains("The output could not be added. The ingredients were restored", Run("click Craft Hammer"));
            }
            finally
            {
                _refuseDelivery = false;
                harmony.UnpatchAll(harmony.Id);
            }

            // Everything is back to the deposited 40 Wood and 20 Stone, with no Hammer, and the
            // Core has not been left read-only.
            Assert.Equal((40, 20, 0), (Count(Core.GetInventory(), "Wood"), Count(Core.GetInventory(), "Stone"), Count(Core.GetInventory(), "Hammer")));
            Assert.False(Core.GetComponent<RuneStorageCoreMarker>().IsReadOnly);
        }

        [Fact]
        public void RecipesThePlayerDoesNotKnowAreLeftOut()
        {
            // Forgetting Bronze hides the Forge group, while the Hand group is unaffected.
            World.Host.m_knownRecipes.Remove("$item_bronze");
            string screen = Run("use terminal", "click Deposit all", "click Crafting", "screen");
            Assert.DoesNotContain("<Forge>", screen);
            Assert.Contains("<Hand>", screen);
        }

        /// <summary>
        /// Harmony prefix: returning true lets AddItem run as normal; returning false skips it,
        /// with __result set to false so the caller sees a failed add.
        /// </summary>
        private static bool RefuseDelivery(ref bool __result)
        {
            if (!_refuseDelivery)
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Looks up the station group by display name, builds its recipe views so that
        /// group.Recipes is filled, then returns the Identity of the recipe with the given display
        /// name. Single throws if there is no match or more than one.
        /// </summary>
        private string RecipeIdentity(string stationGroup, string item)
        {
            RuneStorageCoreMarker marker = Core.GetComponent<RuneStorageCoreMarker>();
            RuneStorageCraftingStationGroup group = RuneStorageCrafting.GetStationGroups(World.Host, marker, World.Pieces["terminal"].GetComponent<RuneStorageTerminalMarker>())
                .Single(candidate => candidate.DisplayName == stationGroup);
            RuneStorageCrafting.BuildRecipeViews(World.Host, Core, group, true);
            return group.Recipes.Single(recipe => recipe.DisplayName == item).Identity;
        }
    }
}
