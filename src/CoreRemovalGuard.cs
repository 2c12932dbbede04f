/*
 * Harmony postfixes on Piece.CanBeRemoved and Container.CanBeRemoved turn a true result into false
 * when BlocksRemoval finds a Core that is read-only or holds any item with a positive stack. They
 * then show a centered message to the local player. The message appears only while that player
 * holds an item whose name contains "hammer", and at most once per two seconds of real time.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RuneStorage
{
    /// <summary>Blocks removing a Core that still holds items and tells the hammer user why.</summary>
    internal static class CoreRemovalGuard
    {
        /// <summary>
        /// Starts at -10 so the first notice is never held back: at startup now - (-10) is at least
        /// 10, above the 2-second cooldown.
        /// </summary>
        private static float _lastNoticeTime = -10f;
        private const float NoticeCooldownSeconds = 2f;

        internal static void NoticeBlocked()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string toolName = player.GetCurrentWeapon()?.m_shared?.m_name;
            if (string.IsNullOrEmpty(toolName) ||
                toolName.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) < 0)
                return;
            // realtimeSinceStartup keeps counting while the game is paused or time-scaled, so the
            // cooldown is measured in real seconds.
            float now = Time.realtimeSinceStartup;
            if (now - _lastNoticeTime < NoticeCooldownSeconds) return;
            _lastNoticeTime = now;
            player.Message(MessageHud.MessageType.Center,
                "This RuneStorage Core still holds items. Empty it before removing it.");
        }

        internal static bool BlocksRemoval(Component root)
        {
            if (root == null) return false;
            // The marker is looked for on the object, then its children including inactive ones,
            // then its parents, so either patched component resolves to the Core.
            RuneStorageCoreMarker marker = root.GetComponent<RuneStorageCoreMarker>() ?? root.GetComponentInChildren<RuneStorageCoreMarker>(true) ?? root.GetComponentInParent<RuneStorageCoreMarker>();
            if (marker == null) return false;
            Container container = root.GetComponent<Container>() ?? root.GetComponentInChildren<Container>(true);
            if (container == null) return false;
            // A Core whose load was refused keeps its items only in its saved data, so it is not removed.
            if (marker.IsReadOnly) return true;
            Inventory inventory = container.GetInventory();
            // Stacks of zero or less count as empty. A missing inventory does not block removal,
            // unlike a read-only Core.
            return inventory != null && inventory.GetAllItems().Any(item => item != null && item.m_stack > 0);
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    internal static class CorePieceRemovalPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Piece __instance, ref bool __result)
        {
            // A result that is already false is left alone and triggers no notice.
            if (!__result || !CoreRemovalGuard.BlocksRemoval(__instance)) return;
            __result = false;
            CoreRemovalGuard.NoticeBlocked();
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
    internal static class CoreContainerRemovalPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance, ref bool __result)
        {
            if (!__result || !CoreRemovalGuard.BlocksRemoval(__instance)) return;
            __result = false;
            CoreRemovalGuard.NoticeBlocked();
        }
    }
}
