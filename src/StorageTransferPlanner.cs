/*
 * Works out, without changing any real inventory, where a list of item chunks would land in a
 * width×height grid. Occupied cells are copied into a dictionary keyed by row-major index. Chunks
 * are then handled in list order: first they top up matching stacks in row-then-column order, then
 * they fill empty cells in the same order. All chunks share this simulated grid, so each chunk
 * sees the cells that earlier chunks filled. The result holds every placement plus per-chunk
 * requested and planned totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RuneStorage
{
    /// <summary>
    /// A snapshot of one occupied slot; Plan ignores it unless X and Y fall inside the grid.
    /// </summary>
    internal readonly struct StorageCell
    {
        internal StorageCell(int x, int y, string identity, int stack, int maxStack)
        {
            X = x;
            Y = y;
            Identity = identity;
            Stack = stack;
            MaxStack = maxStack;
        }

        internal int X { get; }
        internal int Y { get; }
        internal string Identity { get; }
        internal int Stack { get; }
        internal int MaxStack { get; }
    }

    /// <summary>
    /// Index is copied onto each placement, while the requested and planned arrays are indexed by
    /// the chunk's position in the list instead.
    /// </summary>
    internal readonly struct StorageChunk
    {
        internal StorageChunk(int index, string identity, int maxStack, int amount)
        {
            Index = index;
            Identity = identity;
            MaxStack = maxStack;
            Amount = amount;
        }

        internal int Index { get; }
        internal string Identity { get; }
        internal int MaxStack { get; }
        internal int Amount { get; }
    }

    /// <summary>
    /// The amount a chunk places into a cell.
    /// </summary>
    internal readonly struct StoragePlacement
    {
        internal StoragePlacement(int chunkIndex, int x, int y, int amount, bool mergesIntoExisting)
        {
            ChunkIndex = chunkIndex;
            X = x;
            Y = y;
            Amount = amount;
            MergesIntoExisting = mergesIntoExisting;
        }

        internal int ChunkIndex { get; }
        internal int X { get; }
        internal int Y { get; }
        internal int Amount { get; }
        internal bool MergesIntoExisting { get; }
    }

    /// <summary>
    /// Pure simulation of the vanilla stack-filling transfer.
    /// </summary>
    internal sealed class StorageTransferPlan
    {
        /// <summary>
        /// The two arrays run parallel to the chunk list passed to Plan.
        /// </summary>
        internal StorageTransferPlan(
            IReadOnlyList<StoragePlacement> placements,
            int[] requestedByChunk,
            int[] plannedByChunk)
        {
            Placements = placements;
            RequestedByChunk = requestedByChunk;
            PlannedByChunk = plannedByChunk;
        }

        internal IReadOnlyList<StoragePlacement> Placements { get; }
        internal int[] RequestedByChunk { get; }
        internal int[] PlannedByChunk { get; }
        internal int TotalRequested => RequestedByChunk.Sum();
        internal int TotalPlanned => PlannedByChunk.Sum();
        /// <summary>
        /// A chunk skipped for a bad MaxStack or empty identity still counts in requested but plans
        /// 0, so it makes the plan incomplete.
        /// </summary>
        internal bool IsComplete => TotalPlanned == TotalRequested;
    }

    internal static class StorageTransferPlanner
    {
        internal static StorageTransferPlan Plan(
            int width,
            int height,
            IEnumerable<StorageCell> occupiedCells,
            IReadOnlyList<StorageChunk> chunks)
        {
            // Both sizes must be positive, because Key and the key%width / key/width decoding
            // divide by width.
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "Inventory grid must be positive.");
            }

            if (chunks == null)
            {
                throw new ArgumentNullException(nameof(chunks));
            }

            var cells = new Dictionary<int, SimulatedCell>();
            // A null occupiedCells is treated as an empty grid; out-of-range cells are dropped,
            // and duplicate coordinates keep the last entry.
            foreach (StorageCell cell in occupiedCells ?? Enumerable.Empty<StorageCell>())
            {
                if (cell.X >= 0 && cell.Y >= 0 && cell.X < width && cell.Y < height)
                {
                    cells[Key(width, cell.X, cell.Y)] = new SimulatedCell
                    {
                        Identity = cell.Identity,
                        Stack = cell.Stack,
                        MaxStack = cell.MaxStack
                    };
                }
            }

            var placements = new List<StoragePlacement>();
            var requested = new int[chunks.Count];
            var planned = new int[chunks.Count];

            for (int chunkPosition = 0; chunkPosition < chunks.Count; chunkPosition++)
            {
                StorageChunk chunk = chunks[chunkPosition];
                // Negative amounts are clamped, so a chunk of -5 records 0 requested and 0
                // planned.
                requested[chunkPosition] = Math.Max(0, chunk.Amount);
                if (chunk.Amount <= 0 || chunk.MaxStack <= 0 || string.IsNullOrEmpty(chunk.Identity))
                {
                    continue;
                }

                int remaining = chunk.Amount;
                // Keys are ordered by row, then column; with width 5, key 7 sorts as row 1, column
                // 2. SimulatedCell is a class, so the += below updates the stored entry.
                foreach (int key in cells.Keys.OrderBy(k => k / width).ThenBy(k => k % width).ToArray())
                {
                    if (remaining <= 0)
                    {
                        break;
                    }

                    SimulatedCell cell = cells[key];
                    if (!string.Equals(cell.Identity, chunk.Identity, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Room is measured against the chunk's MaxStack, not the cell's. With MaxStack
                    // 50, Stack 30 and remaining 35, 20 merge here and 15 go on to empty cells.
                    int receiving = chunk.MaxStack - cell.Stack;
                    if (receiving <= 0)
                    {
                        continue;
                    }

                    int amount = Math.Min(receiving, remaining);
                    cell.Stack += amount;
                    remaining -= amount;
                    placements.Add(new StoragePlacement(chunk.Index, key % width, key / width, amount, true));
                }

                // Empty cells are scanned row-major; cells that earlier chunks already filled
                // count as occupied.
                for (int y = 0; y < height && remaining > 0; y++)
                {
                    for (int x = 0; x < width && remaining > 0; x++)
                    {
                        int key = Key(width, x, y);
                        if (cells.ContainsKey(key))
                        {
                            continue;
                        }

                        // With remaining 120 and MaxStack 50, the chunk fills three new cells with
                        // 50, 50 and 20.
                        int amount = Math.Min(chunk.MaxStack, remaining);
                        cells[key] = new SimulatedCell
                        {
                            Identity = chunk.Identity,
                            Stack = amount,
                            MaxStack = chunk.MaxStack
                        };
                        remaining -= amount;
                        placements.Add(new StoragePlacement(chunk.Index, x, y, amount, false));
                    }
                }

                // If the grid runs out of room, planned ends up below Amount.
                planned[chunkPosition] = chunk.Amount - remaining;
            }

            return new StorageTransferPlan(placements, requested, planned);
        }

        /// <summary>
        /// Maps a cell to a row-major index: with width 8, (3,2) gives 2*8+3 = 19.
        /// </summary>
        private static int Key(int width, int x, int y)
        {
            return (y * width) + x;
        }

        /// <summary>
        /// Mutable, so stacks added by one chunk are visible to the chunks after it.
        /// </summary>
        private sealed class SimulatedCell
        {
            internal string Identity;
            internal int Stack;
            internal int MaxStack;
        }
    }
}
