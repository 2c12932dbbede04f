using RuneStorage.Example;
using Xunit;

namespace RuneStorage.Tests
{
    public class TransferTests : WorldTest
    {
        [Fact]
        public void DepositAllMovesEveryUnequippedItem()
        {
            // The host carries 150 unequipped items. The equipped weapon stays and is the single
            // item left.
            Assert.Contains("Status: Deposited 150 item(s). Equipped items stay with you.", Run("use terminal", "click Deposit all"));
            Assert.Single(World.Host.GetInventory().GetAllItems());
            Assert.True(World.Host.GetCurrentWeapon().m_equipped);
            Assert.Equal(40, Count(Core.GetInventory(), "Wood"));
            Assert.Equal(20, Count(Core.GetInventory(), "BlackMetal"));
        }

        [Fact]
        public void DepositingOneKindMovesAllOfThatKind()
        {
            // The host already carries 40 Wood, so with 45 more, 85 move to the Core in one click.
            World.Give(World.Host, "Wood", 45);
            Run("use terminal", "click Deposit Wood");
            Assert.Equal(0, Count(World.Host.GetInventory(), "Wood"));
            Assert.Equal(85, Count(Core.GetInventory(), "Wood"));
            Assert.Equal(20, Count(World.Host.GetInventory(), "Stone"));
        }

        [Fact]
        public void DepositingAnExactAmountMovesThatAmountAndNeedsOne()
        {
            // Of 20 Stone, depositing 7 leaves 13. Zero and an empty field are refused without
            // moving anything. Asking for 50 moves only the 13 carried and says so.
            Assert.Contains("Status: Deposited 7 item(s).", Run("use terminal", "type Amount 7", "click Deposit amount of Stone"));
            Assert.Equal(7, Count(Core.GetInventory(), "Stone"));
            Assert.Equal(13, Count(World.Host.GetInventory(), "Stone"));

            Assert.Contains("Status: Enter an amount greater than zero.", Run("type Amount 0", "click Deposit amount of Stone"));
            Assert.Contains("Status: Enter an amount greater than zero.", Run("type Amount", "click Deposit amount of Stone"));
            Assert.Equal(7, Count(Core.GetInventory(), "Stone"));

            Assert.Contains("Status: Deposited 13 item(s). Only 13 were in your inventory.", Run("type Amount 50", "click Deposit amount of Stone"));
        }

        [Fact]
        public void WithdrawingGivesTheAmountUnlessTheStoreChangedOrThereIsNoRoom()
        {
            Run("use terminal", "click Deposit all");
            // After Deposit all the Core holds 40 Wood, and withdrawing 5 leaves 35.
            Run("type Amount 5", "click Withdraw amount of Wood");
            Assert.Equal(5, Count(World.Host.GetInventory(), "Wood"));
            Assert.Equal(35, Count(Core.GetInventory(), "Wood"));

            // The Core changes behind the open panel, so the listed 35 no longer matches the
            // stored 36. The withdrawal is refused and nothing moves.
            World.Give(Core.GetInventory(), "Wood", 1);
            Assert.Contains("The stored quantity changed (now 36). The list has been refreshed; try again.", Run("click Withdraw amount of Wood"));
            Assert.Equal(5, Count(World.Host.GetInventory(), "Wood"));

            // Filling the host inventory to 32 stacks leaves no room, so the withdrawal moves
            // nothing rather than part.
            while (World.Host.GetInventory().GetAllItems().Count < 32)
            {
                World.Give(World.Host, "Hammer", 1);
            }

            Assert.Contains("Your inventory has room for only 0 of 5. No items were moved.", Run("screen", "click Withdraw amount of Stone"));
            Assert.Equal(20, Count(Core.GetInventory(), "Stone"));
        }

        [Fact]
        public void GuestTransfersGoThroughTheOwnerAndBothSidesAgree()
        {
            // The guest starts with 12 Iron. Depositing 4 leaves 8, and withdrawing 3 then gives
            // 11 and leaves 1 in the Core. The screen shows both counts.
            string deposit = Run("as guest", "use terminal", "type Amount 4", "click Deposit amount of Iron");
            Assert.Contains("Status: Sent the deposit to the Core owner. Waiting for confirmation...", deposit);
            Assert.Contains("Status: Deposited 4 item(s).", deposit);
            Assert.Equal(8, Count(World.Guest.GetInventory(), "Iron"));
            Assert.Equal(4, Count(Core.GetInventory(), "Iron"));

            string withdrawal = Run("type Amount 3", "click Withdraw amount of Iron");
            Assert.Contains("Status: Sent 3 item(s) from the Core.", withdrawal);
            Assert.Equal(11, Count(World.Guest.GetInventory(), "Iron"));
            Assert.Equal(1, Count(Core.GetInventory(), "Iron"));
            Assert.Contains("Iron x1", World.Screen());
            Assert.Contains("Iron x11", World.Screen());
        }

        [Fact]
        public void DepositsIntoANearlyFullCoreStopAtItsRoom()
        {
            // Filling 255 of 256 slots leaves one slot. Only the Wood fits, so the Stone stays
            // with the host, and a further deposit is refused whole.
            for (int slot = 0; slot < 255; slot++)
            {
                World.Give(Core.GetInventory(), "Hammer", 1);
            }

            Assert.Contains("Status: Deposited 40 item(s).", Run("use terminal", "click Deposit all"));
            Assert.Equal(40, Count(Core.GetInventory(), "Wood"));
            Assert.Equal(20, Count(World.Host.GetInventory(), "Stone"));

            Assert.Contains("The Core has room for only 0 of 5. No items were moved.", Run("type Amount 5", "click Deposit amount of Stone"));
            Assert.Equal(20, Count(World.Host.GetInventory(), "Stone"));
        }
    }
}
