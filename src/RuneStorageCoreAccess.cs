/*
 * Decides whether a player at a terminal may reach a Core's inventory. It returns the Core and its
 * Container, or a message explaining the refusal. TryResolve checks, in order: the player and
 * terminal still exist, the player is close enough to the terminal, and the player has ward
 * permission at the terminal's position. It then requires exactly one Core within range of the
 * terminal and exactly one Container on that Core, and checks that the Core is not read-only, that
 * its inventory exists, and that the Container's own access check passes. The game's PrivateArea
 * members and Container.CheckAccess are looked up once through HarmonyLib's AccessTools. A member
 * that is not found, or a call that throws, denies access.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneStorage
{
    internal static class RuneStorageCoreAccess
    {
        private static readonly MethodInfo CheckAccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess");
        private static readonly FieldInfo PrivateAreaList =
            AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly MethodInfo PrivateAreaIsEnabled =
            AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly MethodInfo PrivateAreaIsInside =
            AccessTools.Method(typeof(PrivateArea), "IsInside", new System.Type[] {
                typeof(Vector3), typeof(float) });
        private static readonly MethodInfo PrivateAreaIsPermitted =
            AccessTools.Method(typeof(PrivateArea), "IsPermitted", new System.Type[] {
                typeof(long) });

        /// <summary>
        /// Meters between player and terminal, compared with Vector3.Distance.
        /// </summary>
        internal const float TerminalUseDistance = 5f;
        /// <summary>
        /// Radius in meters around the terminal, not the player, within which a Core is searched.
        /// </summary>
        internal const float CoreRange = 12f;

        internal static bool TryResolve(
            Player player,
            RuneStorageTerminalMarker terminal,
            out RuneStorageCoreMarker marker,
            out Container container,
            out string reason)
        {
            // Both outputs are cleared first. The read-only, missing-inventory and access failures
            // return with marker and container already set; every other failure leaves them null.
            marker = null;
            container = null;
            if (player == null || terminal == null)
            {
                reason = "The terminal or player is no longer available. Move closer and try again.";
                return false;
            }
            // Example: a player 6 meters from the terminal is refused, and one exactly 5 meters
            // away passes.
            if (Vector3.Distance(player.transform.position, terminal.transform.position) >
                TerminalUseDistance)
            {
                reason = "Move closer to the RuneStorage Terminal.";
                return false;
            }

            // Ward access is checked at the terminal's position, whether or not the
            // Core itself is inside the ward.
            if (!HasAreaAccess(terminal.transform.position, player.GetPlayerID()))
            {
                reason = "This RuneStorage Terminal is inside a ward you do not have access to.";
                return false;
            }

            // Every Core marker Unity returns is scanned and filtered by distance to the terminal.
            // A Core 12.5 meters away is ignored; one at exactly 12 meters counts.
            RuneStorageCoreMarker[] cores = UnityEngine.Object.FindObjectsByType<RuneStorageCoreMarker>(
                    FindObjectsSortMode.None)
                .Where(candidate => candidate != null &&
                    Vector3.Distance(candidate.transform.position,
                        terminal.transform.position) <= CoreRange)
                .ToArray();
            if (cores.Length == 0)
            {
                reason = "No RuneStorage Core found within " + CoreRange +
                         " meters of this terminal.";
                return false;
            }
            // Two Cores in range are refused rather than one being picked, so which storage opens
            // never depends on search order.
            if (cores.Length > 1)
            {
                reason = "More than one RuneStorage Core is in range. Keep only one near this terminal.";
                return false;
            }

            marker = cores[0];
            Container[] containers = marker.GetComponentsInChildren<Container>(true);
            if (containers.Length != 1)
            {
                reason = "The RuneStorage Core has " + containers.Length +
                         " native containers; exactly one is required.";
                // marker is cleared here so this failure reports no Core, unlike the later checks.
                marker = null;
                return false;
            }
            container = containers[0];
            if (marker.IsReadOnly)
            {
                // The reason stored during tier preparation is shown when present, with a general
                // message otherwise.
                reason = marker.StatusMessage ??
                         "The RuneStorage Core is read-only because its saved data could not be loaded safely.";
                return false;
            }
            if (container.GetInventory() == null)
            {
                reason = "The RuneStorage Core inventory is not ready. Close this panel and try again.";
                return false;
            }
            if (!HasAccess(container, player.GetPlayerID()))
            {
                reason = "You do not have access to this RuneStorage Core.";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Returns false as soon as one enabled ward containing the point does not permit the
        /// player. A point inside no ward, or only inside wards that permit the player, returns
        /// true.
        /// </summary>
        internal static bool HasAreaAccess(Vector3 point, long playerId)
        {
            if (PrivateAreaList == null || PrivateAreaIsEnabled == null ||
                PrivateAreaIsInside == null || PrivateAreaIsPermitted == null)
            {
                Plugin.Log.LogWarning("RuneStorage could not verify ward access " +
                    "(PrivateArea members not found); denying terminal and Core access.");
                return false;
            }
            try
            {
                System.Collections.IEnumerable areas =
                    PrivateAreaList.GetValue(null) as System.Collections.IEnumerable;
                // A ward list that cannot be read as a sequence denies access.
                if (areas == null) return false;
                foreach (object value in areas)
                {
                    PrivateArea area = value as PrivateArea;
                    // Disabled wards and wards not containing the point are skipped. The radius
                    // argument 0 tests the point alone.
                    if (area == null ||
                        !System.Convert.ToBoolean(PrivateAreaIsEnabled.Invoke(area, null)) ||
                        !System.Convert.ToBoolean(PrivateAreaIsInside.Invoke(area,
                            new object[] { point, 0f })))
                        continue;
                    if (!System.Convert.ToBoolean(PrivateAreaIsPermitted.Invoke(area,
                            new object[] { playerId })))
                        return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection wraps
                // around errors thrown inside the invoked method.
                Plugin.Log.LogWarning("RuneStorage ward access check failed: " +
                                      ex.GetBaseException());
                return false;
            }
        }

        private static bool HasAccess(Container container, long playerId)
        {
            // A missing CheckAccess method denies access instead of skipping the check.
            if (CheckAccessMethod == null) return false;
            try
            {
                object result = CheckAccessMethod.Invoke(container, new object[] { playerId });
                // Only a boxed true grants access; null or any non-bool result denies it.
                return result is bool value && value;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("RuneStorage Core access check failed: " +
                                      ex.GetBaseException());
                return false;
            }
        }
    }
}
