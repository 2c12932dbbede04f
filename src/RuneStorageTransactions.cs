/*
 * Keeps a locked set of marker instance IDs with an operation in progress, so a second begin on
 * the same marker returns false until EndCoreOperation removes its ID.
 */
using System.Collections.Generic;

namespace RuneStorage;

internal static class RuneStorageTransactions
{
    private static readonly HashSet<int> ActiveCoreOperations = new HashSet<int>();

    internal static bool TryBeginCoreOperation(RuneStorageCoreMarker marker, out int operationId)
    {
        // A null marker returns false with ID 0.
        operationId = marker != null ? marker.GetInstanceID() : 0;
        if (marker == null)
        {
            return false;
        }

        lock (ActiveCoreOperations)
        {
            return ActiveCoreOperations.Add(operationId);
        }
    }

    internal static void EndCoreOperation(int operationId)
    {
        lock (ActiveCoreOperations)
        {
            ActiveCoreOperations.Remove(operationId);
        }
    }
}
