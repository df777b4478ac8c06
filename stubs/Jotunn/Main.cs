// Replacement for the mod library: its plug-in, which learns from the game when the vanilla prefabs exist.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        /// <summary>
        /// This is not Jotunn's own GUID, so a plug-in that declares a BepInEx dependency on
        /// Jotunn's GUID is not satisfied by this one.
        /// </summary>
        public const string ModGuid = "jotunn.replacement";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(ModGuid);
            _harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwakePostfix)));
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGuid);
            _harmony = null;
            PrefabManager.Instance.Reset();
            ItemManager.Instance.Reset();
            PieceManager.Instance.Reset();
            if (ReferenceEquals(Log, Logger)) Log = null;
        }

        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            ItemManager.Instance.RegisterAll(__instance);
            PieceManager.Instance.RegisterAll(__instance);
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        internal static void Warn(string message)
        {
            if (Log != null) Log.LogWarning(message);
            else Console.Error.WriteLine("[Warning] " + message);
        }
    }
}
