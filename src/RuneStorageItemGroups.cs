/*
 * Groups an inventory's items into stacks of interchangeable items for a list view. Build walks
 * every item, keys it by the string from GetIdentity, and merges items with equal keys into one
 * RuneStorageItemGroup whose Count sums their stacks. Groups are then filtered by the search text
 * against display name or item id and sorted for a stable order. GetDisplayName and Append are
 * helpers for naming and key encoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RuneStorage;

/// <summary>
/// Identity, ItemId, DisplayName and Icon come from the first item seen for the key, while Items
/// holds every merged item.
/// </summary>
internal sealed class RuneStorageItemGroup
{
    internal string Identity { get; set; }
    internal string ItemId { get; set; }
    internal string DisplayName { get; set; }
    internal Sprite Icon { get; set; }
    internal long Count { get; set; }
    internal List<ItemDrop.ItemData> Items { get; } = new List<ItemDrop.ItemData>();
}

internal static class RuneStorageItemGroups
{
    internal static List<RuneStorageItemGroup> Build(Inventory inventory, string search, bool excludeEquipped = false)
    {
        // Ordinal comparison because the key is an exact encoding, not text for display.
        Dictionary<string, RuneStorageItemGroup> groups = new Dictionary<string, RuneStorageItemGroup>(StringComparer.Ordinal);
        string normalizedSearch = (search ?? string.Empty).Trim();

        // A null inventory gives an empty list.
        if (inventory == null)
        {
            return new List<RuneStorageItemGroup>();
        }

        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Null items pass here and are dropped below, since GetIdentity returns null for them.
            if (excludeEquipped && item != null && item.m_equipped)
            {
                continue;
            }

            string identity = GetIdentity(item);
            if (identity == null)
            {
                continue;
            }

            if (!groups.TryGetValue(identity, out RuneStorageItemGroup group))
            {
                group = new RuneStorageItemGroup
                {
                    Identity = identity,
                    ItemId = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
                    DisplayName = GetDisplayName(item),
                    Icon = item.GetIcon()
                };
                groups.Add(identity, group);
            }

            // Negative stack sizes add nothing, so a stack of -3 leaves Count unchanged.
            group.Count += Math.Max(0, item.m_stack);
            group.Items.Add(item);
        }

        // An empty or all-whitespace search keeps every group; otherwise a case-insensitive
        // substring match on either name is enough. Ties on display name are ordered by Identity
        // so the result order does not depend on dictionary order.
        return groups.Values
            .Where(group => normalizedSearch.Length == 0
                || group.DisplayName.IndexOf(normalizedSearch, StringComparison.OrdinalIgnoreCase) >= 0
                || group.ItemId.IndexOf(normalizedSearch, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Identity, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Two items share a group only if every encoded field matches, including durability, crafter,
    /// equipped and cheated flags and all custom data.
    /// </summary>
    internal static string GetIdentity(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            return null;
        }

        StringBuilder builder = new StringBuilder(128);
        Append(builder, item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        Append(builder, item.m_shared.m_name);
        Append(builder, item.m_quality.ToString(CultureInfo.InvariantCulture));
        Append(builder, item.m_variant.ToString(CultureInfo.InvariantCulture));
        Append(builder, item.m_worldLevel.ToString(CultureInfo.InvariantCulture));
        // The "R" format round-trips the float, so slightly different durabilities stay in
        // separate groups.
        Append(builder, item.m_durability.ToString("R", CultureInfo.InvariantCulture));
        Append(builder, item.m_crafterID.ToString(CultureInfo.InvariantCulture));
        Append(builder, item.m_crafterName ?? string.Empty);
        Append(builder, item.m_equipped ? "1" : "0");
        Append(builder, item.m_cheated ? "1" : "0");

        if (item.m_customData != null)
        {
            // Sorting by key makes equal custom data encode the same regardless of enumeration
            // order.
            foreach (KeyValuePair<string, string> pair in item.m_customData.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                Append(builder, pair.Key ?? string.Empty);
                Append(builder, pair.Value ?? string.Empty);
            }
        }

        return builder.ToString();
    }

    private static string GetDisplayName(ItemDrop.ItemData item)
    {
        string name = item.m_shared != null ? item.m_shared.m_name : null;
        if (string.IsNullOrEmpty(name))
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : "Unknown item";
        }

        // Any localization failure falls back to the raw shared name.
        try
        {
            if (Localization.instance != null)
            {
                string localized = Localization.instance.Localize(name);
                if (!string.IsNullOrEmpty(localized))
                {
                    return localized;
                }
            }
        }
        catch (Exception)
        {
        }

        return name;
    }

    /// <summary>
    /// Each value is written with its length prefix, so "ab" becomes "2:ab|" and a value containing
    /// '|' cannot shift field boundaries.
    /// </summary>
    private static void Append(StringBuilder builder, string value)
    {
        value = value ?? string.Empty;
        builder.Append(value.Length.ToString(CultureInfo.InvariantCulture));
        builder.Append(':');
        builder.Append(value);
        builder.Append('|');
    }
}
