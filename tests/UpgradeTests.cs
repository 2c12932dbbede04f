using RuneStorage.Core;
using RuneStorage.Example;
using Xunit;

namespace RuneStorage.Tests
{
    public class UpgradeTests : WorldTest
    {
        [Fact]
        public void TierTwoPaidFromTheCoreKeepsEveryItemInPlace()
        {
            Run("use terminal", "click Deposit all");
            ItemDrop.ItemData blackMetal = Core.GetInventory().GetAllItems().Find(item => item.m_dropPrefab.name == "BlackMetal");
            Vector2i before = blackMetal.m_gridPos;

            // Tier II costs 10 Iron, 10 FineWood and 4 SurtlingCore (the guest test goes from 12,
            // 12, 6 to 2, 2, 2). The Core goes from 20, 30, 20 to 10, 20, 16.
            Assert.Contains("Status: Upgraded the Core to Tier II (512 slots), paid from the Core.", Run("click Upgrade", "click Upgrade the Core"));
            Assert.Equal((10, 20, 16), (Count(Core.GetInventory(), "Iron"), Count(Core.GetInventory(), "FineWood"), Count(Core.GetInventory(), "SurtlingCore")));
            Assert.Equal((16, 32), (Core.GetInventory().GetWidth(), Core.GetInventory().GetHeight()));
            // Growing from 16 by 16 to 16 by 32 leaves existing items at the same grid positions.
            Assert.Equal((before.x, before.y), (blackMetal.m_gridPos.x, blackMetal.m_gridPos.y));
            Assert.True(World.Pieces["core"].GetComponent<ZNetView>().GetZDO().GetInt(CoreTierRuntime.TierZdoKey, out int tier));
            Assert.Equal(2, tier);
        }

        [Fact]
        public void AnUpgradedCoreKeepsItsItemsWhenTheWorldLoadsAgain()
        {
            Run("use terminal", "click Deposit all", "click Upgrade", "click Upgrade the Core");

            // The tier survives a reload, and the 6 stacks still fit in 512 slots.
            string reloaded = Run("reload", "use terminal");
            Assert.Contains("RuneStorage Core, Tier II: 6 of 512 slots used", reloaded);
            Assert.Equal((16, 32, 20), (Core.GetInventory().GetWidth(), Core.GetInventory().GetHeight(), Count(Core.GetInventory(), "BlackMetal")));
        }

        [Fact]
        public void PaidFromTheInventoryNeverTakesTheEquippedItemAndTierThreeNeedsTheBlackForge()
        {
            // Paying from the inventory leaves the equipped weapon untouched.
            Assert.Contains("paid from your inventory.", Run("use terminal", "click Upgrade", "click Pay from your inventory", "click Upgrade the Core"));
            Assert.Equal((10, 20, 16), (Count(World.Host.GetInventory(), "Iron"), Count(World.Host.GetInventory(), "FineWood"), Count(World.Host.GetInventory(), "SurtlingCore")));
            Assert.True(World.Host.GetCurrentWeapon().m_equipped);

            // Without a BlackForge, Tier III is refused before any payment, so FineWood stays at
            // 20.
            Assert.Contains("A nearby BlackForge is required for Tier III. No items were used.", Run("remove blackforge", "click Upgrade the Core"));
            Assert.Equal(20, Count(World.Host.GetInventory(), "FineWood"));
        }

        [Fact]
        public void NothingIsUsedWithoutAForgeOrTheFullCost()
        {
            Run("use terminal", "click Deposit all", "click Upgrade");
            // Without a Forge the upgrade is refused and the Core's 20 Iron stay.
            Assert.Contains("A nearby Forge is required for Tier II. No items were used.", Run("remove forge", "click Upgrade the Core"));
            Assert.Equal(20, Count(Core.GetInventory(), "Iron"));

            World.Build("forge", World.Prefab("forge"), new UnityEngine.Vector3(3f, 0f, 3f));
            // After Deposit all the host holds no Iron, so the inventory is 10 short.
            Assert.Contains("your inventory needs 10 more Iron for Tier II. No items were used.", Run("click Pay from your inventory", "click Upgrade the Core"));

            // Tier III, 16 by 64 and 1024 slots, is the highest, so the upgrade button is not
            // shown.
            World.Pieces["core"].GetComponent<ZNetView>().GetZDO().Set(CoreTierRuntime.TierZdoKey, 3);
            string top = Run("click Pay from the Core", "screen");
            Assert.Contains("The Core is at its highest tier: Tier III, 1024 slots.", top);
            Assert.DoesNotContain("<Upgrade the Core>", top);
        }

        [Fact]
        public void GuestPaymentReachesTheOwnerOrComesBack()
        {
            string refused = Run("remove forge", "as guest", "use terminal", "click Upgrade", "click Pay from your inventory", "click Upgrade the Core");
            // A refused guest payment is returned whole, leaving 12, 12, 6.
            Assert.Contains("A nearby Forge is required for Tier II. No items were used. The payment was returned to your inventory.", refused);
            Assert.Equal((12, 12, 6), (Count(World.Guest.GetInventory(), "Iron"), Count(World.Guest.GetInventory(), "FineWood"), Count(World.Guest.GetInventory(), "SurtlingCore")));

            World.Build("forge", World.Prefab("forge"), new UnityEngine.Vector3(3f, 0f, 3f));
            string upgraded = Run("click Upgrade the Core");
            Assert.Contains("Status: Sent the upgrade to the Core owner. Waiting for the result...", upgraded);
            Assert.Contains("Status: Upgraded the Core to Tier II (512 slots), paid from your inventory.", upgraded);
            Assert.Equal((2, 2, 2), (Count(World.Guest.GetInventory(), "Iron"), Count(World.Guest.GetInventory(), "FineWood"), Count(World.Guest.GetInventory(), "SurtlingCore")));
            Assert.Equal(32, Core.GetInventory().GetHeight());
        }

        [Fact]
        public void CoreLargerThanItsTierKeepsItsRows()
        {
            // 64 rows is more than Tier I's 16. Load preparation refuses to shrink the inventory
            // and reports why instead.
            Core.GetInventory().SetHeight(64);
            Assert.False(CoreTierRuntime.PrepareInventoryForLoad(Core));
            Assert.Contains("refusing to hide items", Core.GetComponent<RuneStorageCoreMarker>().StatusMessage);

            Core.GetComponent<RuneStorageCoreMarker>().ClearReadOnly();
            Run("use terminal", "click Deposit all", "click Upgrade", "click Upgrade the Core");
            // Upgrading a Core that is already larger than its tier keeps its 64 rows and only
            // saves tier 2.
            Assert.Equal(64, Core.GetInventory().GetHeight());
            Assert.Equal(2, RuneStorageCoreUpgrade.CurrentTier(Core.GetComponent<RuneStorageCoreMarker>().Zdo));
        }
    }
}
