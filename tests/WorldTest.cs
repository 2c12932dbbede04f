using RuneStorage.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RuneStorage.Tests
{
    /// <summary>Each test starts in a new world from the example: the game state is static, so tests run one at a time.</summary>
    public abstract class WorldTest
    {
        protected WorldTest()
        {
            BepInEx.Logging.ManualLogSource.Echo = false;
            World = new World();
        }

        protected World World { get; }

        protected Container Core => World.ContainerOf("core");

        /// <summary>
        /// Output from every line is joined in order, so assertions can match text from any step.
        /// </summary>
        protected string Run(params string[] lines)
        {
            string output = string.Empty;
            foreach (string line in lines)
            {
                output += World.Execute(line);
            }

            return output;
        }

        /// <summary>
        /// Sums stack sizes over every stack with that prefab name, skipping items without a drop
        /// prefab.
        /// </summary>
        protected static int Count(Inventory inventory, string prefabName)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                {
                    total += item.m_stack;
                }
            }

            return total;
        }
    }
}
