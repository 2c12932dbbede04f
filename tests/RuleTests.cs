/*
 * Unit tests for the plugin's rules, without the text-driven world: the planner that places item
 * chunks into grid cells, tier sizes and upgrade costs, item identity strings and grouping,
 * payload limits and wire names, and exact matching of an upgrade payment. Item builds an ItemData
 * with a shared name and stack limit and, when a prefab name is given, a drop prefab GameObject
 * that Dispose destroys after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RuneStorage.Core;
using Xunit;

namespace RuneStorage.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so each test's prefab
    /// objects are destroyed once that test ends.
    /// </summary>
    public class RuleTests : IDisposable
    {
        // Prefab stand-ins join the scene, where a by-name prefab lookup in a world test could find them.
        private readonly List<UnityEngine.GameObject> _prefabs = new List<UnityEngine.GameObject>();

        public void Dispose()
        {
            _prefabs.ForEach(UnityEngine.Object.Destroy);
        }

        /// <summary>
        /// maxStack defaults to 50. Only a non-null prefab creates a GameObject, whose name is that
        /// prefab string.
        /// </summary>
        private ItemDrop.ItemData Item(string name, int stack, string prefab = null, int maxStack = 50)
        {
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack };
            if (prefab != null)
            {
                item.m_dropPrefab = new UnityEngine.GameObject(prefab);
                _prefabs.Add(item.m_dropPrefab);
            }

            return item;
        }

        /// <summary>
        /// Turns placements into plain tuples so that whole sequences can be compared with
        /// Assert.Equal.
        /// </summary>
        private static (int, int, int, bool)[] Cells(StorageTransferPlan plan)
        {
            return plan.Placements.Select(p => (p.X, p.Y, p.Amount, p.MergesIntoExisting)).ToArray();
        }

        // Transfer planner

        [Fact]
        public void PlanTopsUpPartialStacksInReadingOrderThenFillsEmptyCells()
        {
            // Listed out of reading order: (0,1) before (2,0). (1,1) is full, (1,0) holds another item.
            var occupied = new[]
            {
                new StorageCell(0, 1, "A", 5, 10),
                new StorageCell(2, 0, "A", 8, 10),
                new StorageCell(1, 1, "A", 10, 10),
                new StorageCell(1, 0, "B", 1, 10)
            };
            // StorageChunk arguments are index, name, max stack, amount. ChunkIndex reports the
            // first value (4 or 7), while the ByChunk arrays follow array position.
            var chunks = new[] { new StorageChunk(4, "A", 10, 20), new StorageChunk(7, "A", 10, 4) };

            StorageTransferPlan plan = StorageTransferPlanner.Plan(3, 2, occupied, chunks);

            // Trace on the 3x2 grid: chunk 4 tops up (2,0) from 8 to 10 and (0,1) from 5 to 10,
            // using 7 of its 20. It puts 10 in empty (0,0) and the last 3 in (2,1). Chunk 7 then
            // merges its 4 into (2,1), a stack planned by the earlier chunk.
            Assert.Equal(
                new[] { (2, 0, 2, true), (0, 1, 5, true), (0, 0, 10, false), (2, 1, 3, false), (2, 1, 4, true) },
                Cells(plan));
            Assert.Equal(new[] { 4, 4, 4, 4, 7 }, plan.Placements.Select(p => p.ChunkIndex).ToArray());
            Assert.Equal(new[] { 20, 4 }, plan.PlannedByChunk);
            Assert.True(plan.IsComplete);
        }

        [Fact]
        public void PlanLeavesOverflowUnplannedAndSkipsEmptyChunks()
        {
            // (3,0) lies outside a 2x1 grid; kept, its row-major key would map to (1,1).
            var occupied = new[] { new StorageCell(0, 0, "X", 1, 1), new StorageCell(3, 0, "A", 1, 10) };
            StorageTransferPlan plan = StorageTransferPlanner.Plan(2, 1, occupied, new[] { new StorageChunk(0, "A", 10, 25) });

            // Only (1,0) is free, since (0,0) holds a full stack of X. So 10 of the requested 25
            // are planned and the plan is incomplete.
            Assert.Equal(new[] { (1, 0, 10, false) }, Cells(plan));
            Assert.Equal(new[] { 25 }, plan.RequestedByChunk);
            Assert.Equal(new[] { 10 }, plan.PlannedByChunk);
            Assert.False(plan.IsComplete);

            var skipped = new[] { new StorageChunk(0, string.Empty, 10, 3), new StorageChunk(1, "A", 10, 0), new StorageChunk(2, "A", 10, -2) };
            // A null occupied list is accepted. An empty name still counts as requested but is
            // never planned, while amounts of 0 or less count as 0 requested; chunk 0 therefore
            // keeps the plan incomplete.
            StorageTransferPlan empty = StorageTransferPlanner.Plan(2, 1, null, skipped);

            Assert.Empty(empty.Placements);
            Assert.Equal(new[] { 3, 0, 0 }, empty.RequestedByChunk);
            Assert.Equal(new[] { 0, 0, 0 }, empty.PlannedByChunk);
            Assert.False(empty.IsComplete);
        }

        [Fact]
        public void PlanRejectsBadGridAndNullChunks()
        {
            var chunks = new[] { new StorageChunk(0, "A", 10, 1) };
            // A width or height of 0 or less throws ArgumentOutOfRangeException; null chunks throw
            // ArgumentNullException.
            Assert.Throws<ArgumentOutOfRangeException>(() => StorageTransferPlanner.Plan(0, 4, null, chunks));
            Assert.Throws<ArgumentOutOfRangeException>(() => StorageTransferPlanner.Plan(4, -1, null, chunks));
            Assert.Throws<ArgumentNullException>(() => StorageTransferPlanner.Plan(4, 4, null, null));
        }

        // Core tiers

        [Fact]
        public void TierCapacityCoversOnlyTiersOneToThree()
        {
            // Width is always 16 and height doubles with each tier, so slots = 16 × height (for
            // example 16 × 32 = 512).
            foreach (var (tier, height, slots) in new[] { (1, 16, 256), (2, 32, 512), (3, 64, 1024) })
            {
                Assert.True(CoreTierCapacity.TryGetDimensions(tier, out int w, out int h));
                Assert.Equal((16, height), (w, h));
                Assert.True(CoreTierCapacity.TryGetSlotCount(tier, out int s));
                Assert.Equal(slots, s);
            }

            // Tiers outside 1 to 3 return false and set both outputs to 0.
            foreach (int tier in new[] { 0, 4 })
            {
                Assert.False(CoreTierCapacity.TryGetDimensions(tier, out int w, out int h));
                Assert.Equal((0, 0), (w, h));
                Assert.False(CoreTierCapacity.TryGetSlotCount(tier, out int s));
                Assert.Equal(0, s);
            }
        }

        [Fact]
        public void TierUpgradesAreSingleStepsWithFixedCosts()
        {
            // True only when the target is exactly one above the current tier and within tiers 1
            // to 3.
            Assert.True(CoreTierUpgrades.IsNextTier(1, 2));
            Assert.True(CoreTierUpgrades.IsNextTier(2, 3));
            Assert.False(CoreTierUpgrades.IsNextTier(0, 1));
            Assert.False(CoreTierUpgrades.IsNextTier(1, 3));
            Assert.False(CoreTierUpgrades.IsNextTier(3, 4));

            // TryGetUpgrade is keyed by the target tier, so tier 1 has no upgrade entry.
            Assert.True(CoreTierUpgrades.TryGetUpgrade(2, out string station, out TierUpgradeRequirement[] reqs));
            Assert.Equal("Forge", station);
            Assert.Equal(new[] { ("Iron", 10), ("FineWood", 10), ("SurtlingCore", 4) }, reqs.Select(r => (r.ItemName, r.Amount)).ToArray());
            Assert.True(CoreTierUpgrades.TryGetUpgrade(3, out station, out reqs));
            Assert.Equal("BlackForge", station);
            Assert.Equal(new[] { ("BlackMetal", 10), ("FineWood", 10), ("SurtlingCore", 6) }, reqs.Select(r => (r.ItemName, r.Amount)).ToArray());
            Assert.False(CoreTierUpgrades.TryGetUpgrade(1, out _, out _));
        }

        // Item identity and groups

        [Fact]
        public void IdentitySeparatesItemStateAndCannotBeForged()
        {
            // Each call builds a fresh one-item Sword with a stack limit of 1 and applies a single
            // change to it.
            string Id(Action<ItemDrop.ItemData> change)
            {
                ItemDrop.ItemData item = Item("Sword", 1, maxStack: 1);
                change(item);
                return RuneStorageItemGroups.GetIdentity(item);
            }

            string plain = Id(_ => { });
            // Crafter name, durability and equipped state each change the identity.
            Assert.NotEqual(plain, Id(i => i.m_crafterName = "Bjorn"));
            Assert.NotEqual(plain, Id(i => i.m_durability = 99.99999f));
            Assert.NotEqual(plain, Id(i => i.m_equipped = true));

            // The order in which custom data keys are inserted must not affect the identity.
            Assert.Equal(
                Id(i => { i.m_customData["a"] = "1"; i.m_customData["b"] = "2"; }),
                Id(i => { i.m_customData["b"] = "2"; i.m_customData["a"] = "1"; }));

            // Separators inside a value must not shift field boundaries (each pair collides under a plain join).
            Assert.NotEqual(
                Id(i => i.m_customData["a"] = "b|c:d"),
                Id(i => { i.m_customData["a"] = "b"; i.m_customData["c"] = "d"; }));
            Assert.NotEqual(
                RuneStorageItemGroups.GetIdentity(Item("c", 1, "a|b")),
                RuneStorageItemGroups.GetIdentity(Item("b|c", 1, "a")));
        }

        [Fact]
        public void GroupsSumStacksFilterAndSortByDisplayName()
        {
            // The 8x4 inventory holds unequipped Wood stacks of 5 and 7, an equipped Wood stack of
            // 1, and Stone 3 whose prefab is named Rock.
            var inventory = new Inventory("t", null, 8, 4);
            inventory.AddItem(Item("Wood", 5, "Wood"), new Vector2i(0, 0));
            ItemDrop.ItemData equipped = Item("Wood", 1, "Wood");
            equipped.m_equipped = true;
            inventory.AddItem(equipped, new Vector2i(1, 0));
            inventory.AddItem(Item("Stone", 3, "Rock"), new Vector2i(2, 0));
            inventory.AddItem(Item("Wood", 7, "Wood"), new Vector2i(3, 0));

            List<RuneStorageItemGroup> all = RuneStorageItemGroups.Build(inventory, null);
            // Without excluding equipped items, the equipped Wood forms its own group, so Wood
            // appears twice. Its two counts (1, and 5 + 7 = 12) are sorted because the order of
            // the two groups is not fixed.
            Assert.Equal(new[] { "Stone", "Wood", "Wood" }, all.Select(g => g.DisplayName).ToArray());
            Assert.Equal(new long[] { 1, 12 }, all.Skip(1).Select(g => g.Count).OrderBy(c => c).ToArray());

            // A filter of only spaces matches everything. Excluding equipped items leaves a single
            // Wood group with count 12 from 2 stacks.
            List<RuneStorageItemGroup> unequipped = RuneStorageItemGroups.Build(inventory, "  ", excludeEquipped: true);
            Assert.Equal(new[] { ("Stone", 3L, 1), ("Wood", 12L, 2) }, unequipped.Select(g => (g.DisplayName, g.Count, g.Items.Count)).ToArray());
            Assert.DoesNotContain(equipped, unequipped[1].Items);

            // The filter matches case-insensitively on the display name and also on ItemId, which
            // is the prefab name "Rock" here.
            Assert.Equal(new[] { "Stone" }, RuneStorageItemGroups.Build(inventory, "sTON", true).Select(g => g.DisplayName).ToArray());
            Assert.Equal(new[] { "Rock" }, RuneStorageItemGroups.Build(inventory, "rOCK", true).Select(g => g.ItemId).ToArray());
            Assert.Empty(RuneStorageItemGroups.Build(inventory, "iron", true));
        }

        // Transfer payloads

        [Fact]
        public void PayloadsRejectOversizedOrMalformedData()
        {
            // A World is built only when Plugin.Log is still null; Echo is turned off before that.
            BepInEx.Logging.ManualLogSource.Echo = false;
            if (RuneStorage.Plugin.Log == null)
            {
                new RuneStorage.Example.World();
            }

            // One item over MaxItemsPerPayload gives null, while an empty list gives an empty
            // string rather than null.
            var tooMany = Enumerable.Range(0, RuneStorageTransfers.MaxItemsPerPayload + 1).Select(_ => Item("Wood", 1)).ToList();
            Assert.Null(RuneStorageTransfers.SerializeItems(tooMany));
            Assert.Equal(string.Empty, RuneStorageTransfers.SerializeItems(new List<ItemDrop.ItemData>()));

            Assert.Null(RuneStorageTransfers.DeserializeItems(null));
            Assert.Null(RuneStorageTransfers.DeserializeItems(string.Empty));
            // Valid base64 of zero bytes: it would read as an empty package if the length cap were missing.
            Assert.Null(RuneStorageTransfers.DeserializeItems(new string('A', RuneStorageTransfers.MaxPayloadCharacters + 4)));
            // Text that is not base64 also gives null.
            Assert.Null(RuneStorageTransfers.DeserializeItems("not base64!"));
        }

        [Fact]
        public void WireNamesRoundTripForEveryKind()
        {
            // Every enum value must round-trip through WireName and TryParseWireName, and an
            // unknown name returns false.
            foreach (RuneStorageTransferKind kind in Enum.GetValues(typeof(RuneStorageTransferKind)))
            {
                Assert.True(RuneStorageTransfers.TryParseWireName(RuneStorageTransfers.WireName(kind), out RuneStorageTransferKind parsed));
                Assert.Equal(kind, parsed);
            }

            Assert.False(RuneStorageTransfers.TryParseWireName("bogus", out _));
        }

        // Upgrade payment

        [Fact]
        public void PaymentMustMatchRequirementsExactly()
        {
            Assert.True(CoreTierUpgrades.TryGetUpgrade(2, out _, out TierUpgradeRequirement[] reqs));
            List<ItemDrop.ItemData> Pay(params (string Name, int Stack)[] stacks)
            {
                // Each stack is named "$item_" plus the short name, with the short name as its
                // prefab.
                return stacks.Select(s => Item("$item_" + s.Name, s.Stack, s.Name)).ToList();
            }

            Assert.True(RuneStorageCoreUpgrade.PaymentMatches(Pay(("Iron", 10), ("FineWood", 10), ("SurtlingCore", 4)), reqs));
            // Order and splitting are free: Iron 6 + 4 and SurtlingCore 1 + 3 sum to the required
            // 10 and 4.
            Assert.True(RuneStorageCoreUpgrade.PaymentMatches(
                Pay(("Iron", 6), ("SurtlingCore", 1), ("FineWood", 10), ("Iron", 4), ("SurtlingCore", 3)), reqs));

            // A missing item, one Iron too many, or an unlisted Stone each fail the match.
            Assert.False(RuneStorageCoreUpgrade.PaymentMatches(Pay(("Iron", 10), ("FineWood", 10)), reqs));
            Assert.False(RuneStorageCoreUpgrade.PaymentMatches(Pay(("Iron", 11), ("FineWood", 10), ("SurtlingCore", 4)), reqs));
            Assert.False(RuneStorageCoreUpgrade.PaymentMatches(Pay(("Iron", 10), ("FineWood", 10), ("SurtlingCore", 4), ("Stone", 1)), reqs));

            List<ItemDrop.ItemData> equipped = Pay(("Iron", 10), ("FineWood", 10), ("SurtlingCore", 4));
            equipped[0].m_equipped = true;
            // An equipped stack fails even when the totals are right, and so does an extra Iron
            // stack of 0.
            Assert.False(RuneStorageCoreUpgrade.PaymentMatches(equipped, reqs));
            Assert.False(RuneStorageCoreUpgrade.PaymentMatches(Pay(("Iron", 10), ("FineWood", 10), ("SurtlingCore", 4), ("Iron", 0)), reqs));
        }
    }
}
