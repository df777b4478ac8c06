// Stand-in for the mod loader: finds the plug-ins in the given assemblies and starts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>The GameObject the last LoadPlugins call added the plug-ins to.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Sets Paths.GameRootPath, creates a "BepInEx_Manager" GameObject and adds to it every
        /// non-abstract plug-in class with [BepInPlugin] found in the assemblies, each after the
        /// plug-ins its [BepInDependency] ids name. A plug-in with a missing (or not loaded)
        /// dependency is skipped with an error line. Returns the plug-ins in load order.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string gameRootPath, params Assembly[] assemblies)
        {
            if (gameRootPath != null) Paths.GameRootPath = gameRootPath;
            ManagerObject = new GameObject("BepInEx_Manager");

            // Discovery order (assembly order, then type order) breaks ties between independent plug-ins.
            var found = new List<(Type Type, BepInPlugin Info, string[] Deps)>();
            var byGuid = new Dictionary<string, int>();
            foreach (var assembly in assemblies ?? Array.Empty<Assembly>())
            {
                if (assembly == null) continue;
                foreach (var type in LoadableTypes(assembly))
                {
                    if (type == null || !type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var info = type.GetCustomAttribute<BepInPlugin>(false);
                    if (info == null) continue;
                    if (byGuid.ContainsKey(info.GUID))
                    {
                        Log.LogError($"Skipping [{info.Name} {info.Version}]: another plug-in already has the id {info.GUID}");
                        continue;
                    }
                    var deps = type.GetCustomAttributes<BepInDependency>(false).Select(d => d.DependencyGUID).ToArray();
                    byGuid[info.GUID] = found.Count;
                    found.Add((type, info, deps));
                }
            }

            // Depth-first ordering: 0 = not visited, 1 = in progress, 2 = ordered, 3 = skipped.
            var state = new int[found.Count];
            var order = new List<int>();
            bool Visit(int i)
            {
                if (state[i] == 2) return true;
                if (state[i] == 3) return false;
                var (_, info, deps) = found[i];
                if (state[i] == 1)
                {
                    Log.LogError($"Skipping [{info.Name} {info.Version}]: its dependencies form a cycle");
                    state[i] = 3;
                    return false;
                }
                state[i] = 1;
                foreach (var dep in deps)
                {
                    if (!byGuid.TryGetValue(dep, out int d))
                    {
                        Log.LogError($"Skipping [{info.Name} {info.Version}]: missing dependency {dep}");
                        state[i] = 3;
                        return false;
                    }
                    if (!Visit(d))
                    {
                        if (state[i] != 3)
                            Log.LogError($"Skipping [{info.Name} {info.Version}]: dependency {dep} was not loaded");
                        state[i] = 3;
                        return false;
                    }
                }
                state[i] = 2;
                order.Add(i);
                return true;
            }
            for (int i = 0; i < found.Count; i++) Visit(i);

            var plugins = new List<BaseUnityPlugin>();
            foreach (int i in order)
            {
                var (type, info, _) = found[i];
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                try
                {
                    if (ManagerObject.AddComponent(type) is BaseUnityPlugin plugin) plugins.Add(plugin);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{info.Name} {info.Version}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            return plugins;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
