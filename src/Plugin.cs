/*
 * Lets the game load this plugin, applies every Harmony patch in this assembly, then registers the
 * building pieces and hooks up the terminal panel once the game's prefabs and the custom GUI are
 * ready. The game calls Awake first, which sets up the logger and the event handlers.
 * RegisterPrefabContent removes its own handler the first time it runs. OnDestroy removes both
 * handlers, shuts the panel down and undoes the patches.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace RuneStorage
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.runestorage.valheim";
        public const string NAME = "RuneStorage";
        public const string VERSION = "0.1.0";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(GUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabContent;
            GUIManager.OnCustomGUIAvailable += RuneStorageTerminalPanel.OnCustomGUIAvailable;
            Log.LogInfo(NAME + " " + VERSION + " loaded; Core Container safeguards patched and waiting for verified vanilla prefabs.");
        }

        private void RegisterPrefabContent()
        {
            // Removing the handler first means the registration runs at most once, even if the
            // event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabContent;

            try
            {
                TerminalPiece.Register();
            }
            catch (System.Exception exception)
            {
                Log.LogError("Terminal registration failed: " + exception);
            }

            // Each piece has its own try block, so if the terminal throws, the core still gets a
            // chance to register.
            try
            {
                CorePiece.Register();
            }
            catch (System.Exception exception)
            {
                Log.LogError("Core registration failed: " + exception);
            }
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabContent;
            GUIManager.OnCustomGUIAvailable -= RuneStorageTerminalPanel.OnCustomGUIAvailable;
            RuneStorageTerminalPanel.Shutdown();
            // _harmony is only set in Awake, so the ?. skips unpatching if Awake never assigned
            // it.
            _harmony?.UnpatchSelf();
        }
    }
}
