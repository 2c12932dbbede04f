/*
 * Harmony prefixes on Container take over loading, interaction and hover text for objects that
 * carry a Core or terminal marker, and return true for every other container so the game's own
 * code runs unchanged. Before a Core loads, CoreTierRuntime sizes its inventory for the saved
 * tier. If that fails, the Core is marked read-only and the game's load is skipped. Interacting
 * with a terminal opens RuneStorageTerminalPanel instead of the chest window, and interacting with
 * a Core directly is refused. GetHoverName and GetHoverText are each patched twice. Each patch
 * steps aside when its own marker is absent, so at most one replaces the text for a given object.
 */
using System.Linq;
using HarmonyLib;

namespace RuneStorage
{
    /// <summary>
    /// Routes Container loading, interaction and hover text for RuneStorage Cores and
    /// terminals. A Core is opened only through a nearby terminal.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Load")]
    internal static class CoreContainerLoadPatch
    {
        /// <summary>
        /// Returning false skips Container.Load. PrepareInventoryForLoad returns true for
        /// containers that are not Cores and false after it has marked a Core read-only.
        /// </summary>
        [HarmonyPrefix]
        private static bool BeforeLoad(Container __instance)
        {
            try
            {
                return CoreTierRuntime.PrepareInventoryForLoad(__instance);
            }
            catch (System.Exception ex)
            {
                // An exception on a Core becomes the read-only state, with the exception type and
                // message kept as the reason, and the load is skipped. On a container with no Core
                // marker the exception is rethrown unchanged.
                RuneStorageCoreMarker marker = CoreTierRuntime.FindMarker(__instance);
                if (marker != null)
                {
                    marker.SetReadOnly("Tier setup failed before item loading (" +
                                       ex.GetType().Name + ": " + ex.Message + ").");
                    return false;
                }
                throw;
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class CoreContainerInteractionPatch
    {
        [HarmonyPrefix]
        private static bool BeforeInteract(Container __instance, object[] __args)
        {
            RuneStorageTerminalMarker terminal =
                __instance.GetComponentInParent<RuneStorageTerminalMarker>();
            if (terminal != null)
            {
                // The user is the first Player found among the patched method's arguments, falling
                // back to the local player when none is passed.
                Player user = __args?.OfType<Player>().FirstOrDefault() ??
                              Player.m_localPlayer;
                RuneStorageTerminalPanel.Open(user, terminal);
                return false;
            }

            // A Core cannot be opened directly; its storage is reached through a terminal.
            return CoreTierRuntime.FindMarker(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
    internal static class CoreContainerHoverNamePatch
    {
        [HarmonyPrefix]
        private static bool BeforeGetHoverName(Container __instance, ref string __result)
        {
            if (CoreTierRuntime.FindMarker(__instance) == null) return true;
            __result = "RuneStorage Core";
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class CoreContainerHoverTextPatch
    {
        [HarmonyPrefix]
        private static bool BeforeGetHoverText(Container __instance, ref string __result)
        {
            RuneStorageCoreMarker marker = CoreTierRuntime.FindMarker(__instance);
            if (marker == null) return true;
            // A read-only Core shows the reason stored by SetReadOnly, for example an unsupported
            // saved tier.
            __result = marker.IsReadOnly
                ? "RuneStorage Core is unavailable: " + marker.StatusMessage
                : "Access storage through a nearby RuneStorage Terminal.";
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
    internal static class TerminalContainerHoverNamePatch
    {
        [HarmonyPrefix]
        private static bool BeforeGetHoverName(Container __instance, ref string __result)
        {
            // Terminals are recognised by a marker anywhere in the parent chain; without one the
            // next patch or the game supplies the name.
            if (__instance.GetComponentInParent<RuneStorageTerminalMarker>() == null) return true;
            __result = "RuneStorage Terminal";
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class TerminalContainerHoverTextPatch
    {
        [HarmonyPrefix]
        private static bool BeforeGetHoverText(Container __instance, ref string __result)
        {
            if (__instance.GetComponentInParent<RuneStorageTerminalMarker>() == null) return true;
            string use = "Open RuneStorage";
            // Without a Localization instance the plain label is shown; otherwise the $KEY_Use
            // token in the label is localized.
            if (Localization.instance != null)
            {
                use = Localization.instance.Localize(
                    "[<color=yellow><b>$KEY_Use</b></color>] Open RuneStorage");
            }
            __result = use;
            return false;
        }
    }
}
