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
        public const string ModGuid = "jotunn.replacement";

        internal static ManualLogSource Log;
        private Harmony _harmony;
        private static ObjectDB _lastAnnounced;

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(ModGuid);
            _harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwakePostfix)));
        }

        // An ObjectDB that woke before this plug-in did (so before its postfix existed) is
        // announced here, once the plug-ins that depend on this one have subscribed.
        private void Start()
        {
            var db = ObjectDB.instance;
            if (db != null && !ReferenceEquals(db, _lastAnnounced)) VanillaPrefabsAvailable(db);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGuid);
            _harmony = null;
            _lastAnnounced = null;
            PrefabManager.Instance.Reset();
            ItemManager.Instance.Reset();
            PieceManager.Instance.Reset();
            InputManager.Instance.Reset();
            if (ReferenceEquals(Log, Logger)) Log = null;
        }

        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            VanillaPrefabsAvailable(__instance);
        }

        private static void VanillaPrefabsAvailable(ObjectDB db)
        {
            _lastAnnounced = db;
            ItemManager.Instance.RegisterAll(db);
            PieceManager.Instance.RegisterAll(db);
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        internal static void Warn(string message)
        {
            if (Log != null) Log.LogWarning(message);
            else Console.Error.WriteLine("[Warning] " + message);
        }
    }
}
