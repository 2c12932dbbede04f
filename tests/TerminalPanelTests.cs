/*
 * Checks the Core and Terminal pieces as a player meets them, driving the shared World with text
 * commands through Run and reading the transcript. It covers unloading and reloading the plugin,
 * piece costs and visuals, saved tiers, hover text, which piece opens the panel, the removal
 * guard, listing and search, range and multi-Core checks, wards and privacy, and closing when the
 * player walks away.
 */
using System.Linq;
using Jotunn.Managers;
using RuneStorage.Example;
using UnityEngine;
using Xunit;

namespace RuneStorage.Tests
{
    public class TerminalPanelTests : WorldTest
    {
        [Fact]
        public void UnloadingUnpatchesAndLoadingAgainRestoresEverythingOnce()
        {
            // With the plugin object destroyed, the Core reverts to a plain Chest. LoadPlugin in
            // the finally block brings the plugin back for the assertions below and for other
            // tests.
            Object.Destroy(World.PluginObject);
            try
            {
                Assert.Equal("Chest", Core.GetHoverName());
                Assert.StartsWith("Chest (empty)", Core.GetHoverText());
                Assert.Contains("The Chest opens", Run("use core"));
            }
            finally
            {
                World.LoadPlugin();
            }

            Assert.Equal("RuneStorage Core", Core.GetHoverName());
            // Single checks that reloading registers the Core piece exactly once rather than
            // adding a second copy.
            Assert.Single(PieceManager.Instance.GetPieceTable("Hammer").m_pieces, piece => piece.name == "piece_runestorage_core");
            Assert.Contains("The RuneStorage panel opens.", Run("use terminal"));
        }

        [Fact]
        public void TerminalAndCoreAreHammerPiecesWithTheirCostsAndVisuals()
        {
            GameObject terminal = World.HammerPiece("piece_runestorage_terminal");
            Piece terminalPiece = terminal.GetComponent<Piece>();
            Assert.Equal("RuneStorage Terminal", terminalPiece.m_name);
            // Resources are listed as item name and amount, in this order.
            Assert.Equal(new[] { "FineWood 10", "Stone 10", "SurtlingCore 2" }, terminalPiece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            Assert.Equal("Assets/RuneStorage/Terminal/Icons/RuneStorage_Terminal_Icon.png", terminalPiece.m_icon.name);
            // The RuneStorage visual is shown while the piece's own "mesh" renderer is hidden.
            Assert.True(terminal.transform.Find("RuneStorage_Terminal_Visual").GetComponent<Renderer>().enabled);
            Assert.False(terminal.transform.Find("mesh").GetComponent<Renderer>().enabled);
            Assert.NotNull(terminal.GetComponent<RuneStorageTerminalMarker>());

            GameObject core = World.HammerPiece("piece_runestorage_core");
            Piece corePiece = core.GetComponent<Piece>();
            Assert.Equal("RuneStorage Core", corePiece.m_name);
            Assert.Equal(new[] { "Bronze 10", "FineWood 10", "SurtlingCore 4" }, corePiece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            Assert.Equal("forge", corePiece.m_craftingStation.name);
            Assert.NotNull(core.transform.Find("RuneStorage_Core_Visual"));
            // A new Core starts at tier I: 16 × 16 = 256 slots.
            Assert.Equal((16, 16), (core.GetComponent<Container>().m_width, core.GetComponent<Container>().m_height));
            Assert.NotNull(core.GetComponent<RuneStorageCoreMarker>());
        }

        [Fact]
        public void CoreLoadsAtItsSavedTierOrTurnsReadOnly()
        {
            Assert.True(World.Pieces["core"].GetComponent<ZNetView>().GetZDO().GetInt(CoreTierRuntime.TierZdoKey, out int tier));
            Assert.Equal(1, tier);
            Assert.Equal(256, Core.GetInventory().GetWidth() * Core.GetInventory().GetHeight());

            // A saved ZDO holding tier 2 makes the built Core load at 16 × 32.
            ZDO tierTwo = new ZDO(World.HostPeer);
            tierTwo.Set(CoreTierRuntime.TierZdoKey, 2);
            Container loaded = World.Build("saved", World.HammerPiece("piece_runestorage_core"), new Vector3(40f, 0f, 0f), tierTwo).GetComponent<Container>();
            Assert.Equal((16, 32), (loaded.GetInventory().GetWidth(), loaded.GetInventory().GetHeight()));

            // Tier 7 has no dimensions, so the Core turns read-only and its hover text gives the
            // reason.
            ZDO unsupported = new ZDO(World.HostPeer);
            unsupported.Set(CoreTierRuntime.TierZdoKey, 7);
            Container broken = World.Build("broken", World.HammerPiece("piece_runestorage_core"), new Vector3(80f, 0f, 0f), unsupported).GetComponent<Container>();
            Assert.True(broken.GetComponent<RuneStorageCoreMarker>().IsReadOnly);
            Assert.Equal("RuneStorage Core is unavailable: Saved capacity tier 7 is not supported.", broken.GetHoverText());
        }

        [Fact]
        public void HoverNamesTheCoreAndTerminalAndLeavesTheChestItsOwn()
        {
            Assert.Equal("RuneStorage Core: Access storage through a nearby RuneStorage Terminal.\n", Run("hover core"));
            Assert.Equal("RuneStorage Terminal: [<color=yellow><b>E</b></color>] Open RuneStorage\n", Run("hover terminal"));
            Assert.Equal("Chest: Chest (empty) [<color=yellow><b>E</b></color>] Open\n", Run("hover chest"));
        }

        [Fact]
        public void UsingOpensThePanelOnlyAtTheTerminal()
        {
            Assert.Contains("The RuneStorage Core does not open.", Run("use core"));
            Assert.False(World.PanelOpen());
            Assert.Contains("The Chest opens: 0 stack(s) inside.", Run("use chest"));
            Assert.Contains("The RuneStorage panel opens.", Run("use terminal"));
        }

        [Fact]
        public void CoreHoldingItemsCannotBeRemovedAndTheHammerUserIsTold()
        {
            World.Give(Core.GetInventory(), "Wood", 5);
            // The part after the first line is exactly the refusal, so the guest gets no "[... is
            // told]" line.
            Assert.Equal("The core can't be removed.\n", Run("as guest", "remove core").Split('\n', 2)[1]);
            string refused = Run("as host", "remove core");
            Assert.Contains("The core can't be removed.", refused);
            Assert.Contains("[Host is told] This RuneStorage Core still holds items. Empty it before removing it.", refused);

            // Setting tier 7 and reloading makes the Core read-only; it still refuses removal,
            // then tier 1 is restored for the rest of the test.
            World.Pieces["core"].GetComponent<ZNetView>().GetZDO().Set(CoreTierRuntime.TierZdoKey, 7);
            Assert.Contains("The core can't be removed.", Run("reload", "remove core"));
            World.Pieces["core"].GetComponent<ZNetView>().GetZDO().Set(CoreTierRuntime.TierZdoKey, 1);
            Run("reload");
            // With the items cleared, the Core is empty and can be removed.
            Core.GetInventory().GetAllItems().Clear();
            Assert.Contains("Removed the core.", Run("remove core"));
        }

        [Fact]
        public void PanelListsAndSearchesTheCoresItems()
        {
            World.Give(Core.GetInventory(), "Wood", 5);
            World.Give(Core.GetInventory(), "Stone", 3);
            string all = Run("use terminal");
            // Wood and Stone fill one stack each, which gives 2 of 256 slots.
            Assert.Contains("RuneStorage Core, Tier I: 2 of 256 slots used", all);
            Assert.Contains("Wood x5", all);
            Assert.Contains("Stone x3", all);

            // The search matches regardless of letter case.
            string searched = Run("type Search WOO", "screen");
            Assert.Contains("Wood x5", searched);
            Assert.DoesNotContain("Stone x3", searched);
        }

        [Fact]
        public void PanelGivesTheReasonWhereTheTerminalReachesNoSingleCore()
        {
            // At (0, -8) the player is too far away and the item list is not shown; walking to (0,
            // -2) brings the player back in reach.
            Assert.Contains("Move closer to the RuneStorage Terminal.", Run("walk 0 -8", "use terminal"));
            Assert.DoesNotContain("Stored in the Core:", World.Screen());
            Run("click Close", "walk 0 -2");

            // A second Core at (-3, 0, 4) is within range of the same terminal, so no single Core
            // is chosen.
            World.Build("second", World.HammerPiece("piece_runestorage_core"), new Vector3(-3f, 0f, 4f));
            Assert.Contains("More than one RuneStorage Core is in range. Keep only one near this terminal.", Run("use terminal"));
            Run("remove second", "remove core");
            Assert.Contains("No RuneStorage Core found within 12 meters of this terminal.", Run("use terminal"));
        }

        [Fact]
        public void WardsAndPrivateCoresDenyOnlyThoseNotPermitted()
        {
            // A private Core turns the guest away but lets the host in.
            World.Pieces["core"].GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
            Assert.Contains("You do not have access to this RuneStorage Core.", Run("as guest", "use terminal"));
            Assert.Contains("Stored in the Core:", Run("click Close", "as host", "use terminal"));
            Run("click Close");

            PrivateArea ward = new GameObject("ward").AddComponent<PrivateArea>();
            try
            {
                // A ward owned by the guest blocks the host until the host is permitted. A
                // disabled ward blocks no one.
                ward.m_owner = World.Guest.GetPlayerID();
                Assert.Contains("This RuneStorage Terminal is inside a ward you do not have access to.", Run("use terminal"));
                ward.m_permitted.Add(World.Host.GetPlayerID());
                Assert.Contains("Stored in the Core:", Run("click Close", "use terminal"));
                ward.m_permitted.Clear();
                ward.m_wardEnabled = false;
                Assert.Contains("Stored in the Core:", Run("click Close", "use terminal"));
                // Moved to x = 100 and enabled again, the ward no longer covers the origin, so the
                // host has access there.
                ward.transform.position = new Vector3(100f, 0f, 0f);
                ward.m_wardEnabled = true;
                Assert.True(RuneStorageCoreAccess.HasAreaAccess(Vector3.zero, World.Host.GetPlayerID()));
            }
            finally
            {
                // Destroying the ward in a finally block keeps it from affecting later tests.
                Object.Destroy(ward.gameObject);
            }
        }

        [Fact]
        public void PanelClosesWhenThePlayerWalksAway()
        {
            Run("use terminal");
            // Walking 7.5 units away closes the panel and tells the host why.
            string walked = Run("walk 0 -7.5");
            Assert.False(World.PanelOpen());
            Assert.Contains("[Host is told] Move closer to the RuneStorage Terminal.", walked);
        }
    }
}
