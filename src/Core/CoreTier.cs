/*
 * Defines storage-core tiers 1 to 3: each tier's grid dimensions and slot count, the rule that an
 * upgrade must go exactly one tier up, and the crafting station and materials that upgrades to
 * tiers 2 and 3 require. Every tier is 16 columns wide and only the height grows. Slot counts are
 * derived from the dimensions, so changing a height changes capacity. Tier labels are Roman
 * numerals, with plain digits for any other value.
 */
namespace RuneStorage.Core
{
    internal readonly struct TierUpgradeRequirement
    {
        internal TierUpgradeRequirement(string itemName, int amount)
        {
            ItemName = itemName;
            Amount = amount;
        }

        internal string ItemName { get; }
        internal int Amount { get; }
    }

    internal static class CoreTierCapacity
    {
        public const int InventoryWidth = 16;

        /// <summary>
        /// Tiers other than 1, 2 and 3, including 0 and negatives, return false and set both
        /// outputs to zero, so a caller never gets a width without a matching height.
        /// </summary>
        public static bool TryGetDimensions(int tier, out int width, out int height)
        {
            width = InventoryWidth;
            switch (tier)
            {
                case 1:
                    height = 16;
                    return true;
                case 2:
                    height = 32;
                    return true;
                case 3:
                    height = 64;
                    return true;
                default:
                    width = 0;
                    height = 0;
                    return false;
            }
        }

        /// <summary>
        /// Capacity is width times height from TryGetDimensions: tier 1 gives 16 × 16 = 256, tier 2
        /// gives 512 and tier 3 gives 1024 slots; an invalid tier yields 0 and false.
        /// </summary>
        public static bool TryGetSlotCount(int tier, out int slots)
        {
            if (!TryGetDimensions(tier, out var width, out var height))
            {
                slots = 0;
                return false;
            }

            slots = width * height;
            return true;
        }
    }

    internal static class CoreTierUpgrades
    {
        internal const int MaxTier = 3;

        /// <summary>
        /// Only a single step from a valid tier passes: 1→2 and 2→3 are true, while 1→3, 3→4 and
        /// 0→1 are all false.
        /// </summary>
        internal static bool IsNextTier(int currentTier, int targetTier)
        {
            return currentTier >= 1 && targetTier == currentTier + 1 && targetTier <= MaxTier;
        }

        /// <summary>
        /// Tier 1 has no entry because it is the starting tier. Each call builds a new array, so a
        /// caller may change the array it gets without affecting later calls. Unknown targets
        /// return false with a null station and null requirements.
        /// </summary>
        internal static bool TryGetUpgrade(int targetTier, out string stationName, out TierUpgradeRequirement[] requirements)
        {
            switch (targetTier)
            {
                case 2:
                    stationName = "Forge";
                    requirements = new[]
                    {
                        new TierUpgradeRequirement("Iron", 10),
                        new TierUpgradeRequirement("FineWood", 10),
                        new TierUpgradeRequirement("SurtlingCore", 4)
                    };
                    return true;
                case 3:
                    stationName = "BlackForge";
                    requirements = new[]
                    {
                        new TierUpgradeRequirement("BlackMetal", 10),
                        new TierUpgradeRequirement("FineWood", 10),
                        new TierUpgradeRequirement("SurtlingCore", 6)
                    };
                    return true;
                default:
                    stationName = null;
                    requirements = null;
                    return false;
            }
        }

        internal static string RomanNumeral(int tier)
        {
            switch (tier)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                // Tiers outside 1 to 3 fall back to their decimal text, e.g. 4 becomes "4".
                default: return tier.ToString();
            }
        }
    }
}
