/*
 * Enumerations naming four transfer kinds and two upgrade sources.
 */
namespace RuneStorage
{
    internal enum RuneStorageTransferKind
    {
        DepositAll,
        DepositIdentity,
        DepositExact,
        Withdraw
    }

    internal enum RuneStorageUpgradeSource
    {
        Core,
        Player
    }
}
