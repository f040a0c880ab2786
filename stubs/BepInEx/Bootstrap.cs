// Stand-in for BepInEx's plugin loader (BepInEx.Bootstrap.Chainloader), written for this project's tests; Load and Reset are stand-in only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID, each listed as it loads.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static ManualLogSource Log => Logging.Logger.BepInExLog;

        /// <summary>
        /// Stand-in only: loads the plugins (BaseUnityPlugin types with a BepInPlugin attribute) of the given
        /// assemblies, dependencies (hard and soft) first, the others by GUID ignoring case, each on its own
        /// GameObject. A plugin whose hard dependency is missing is skipped with a warning. Plugins loaded by an
        /// earlier call count as present.
        /// </summary>
        private static bool _unityLog;

        public static void Load(params Assembly[] assemblies)
        {
            // As BepInEx does, Unity's own log (a script's exception among it) goes to the BepInEx log.
            if (!_unityLog)
            {
                _unityLog = true;
                var unity = Logger.CreateLogSource("Unity Log");
                UnityEngine.Application.logMessageReceived += (text, stack, type) =>
                    unity.Log(type == UnityEngine.LogType.Log ? LogLevel.Info : type == UnityEngine.LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
            }
            var found = new Dictionary<string, (Type Type, PluginInfo Info)>();
            foreach (Type type in assemblies.Distinct().SelectMany(Types))
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                if (PluginInfos.ContainsKey(metadata.GUID) || found.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "]: a plugin with GUID " + metadata.GUID + " is already there");
                    continue;
                }
                found[metadata.GUID] = (type, PluginInfo.For(type, metadata));
            }

            // Dependencies first; a missing hard dependency (or one that could not load) leaves the plugin out.
            var order = new List<(Type Type, PluginInfo Info)>();
            var decided = new Dictionary<string, bool>();
            var visiting = new HashSet<string>();
            bool Visit(string guid)
            {
                if (!found.TryGetValue(guid, out var plugin)) return PluginInfos.ContainsKey(guid);
                if (decided.TryGetValue(guid, out bool loads)) return loads;
                if (!visiting.Add(guid))
                {
                    Log.LogError("Skipping [" + plugin.Info + "]: its dependencies form a cycle");
                    return false;
                }
                loads = true;
                foreach (BepInDependency dependency in plugin.Info.Dependencies)
                {
                    if (Visit(dependency.DependencyGUID) || (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                    Log.LogWarning("Skipping [" + plugin.Info + "]: it needs the plugin " + dependency.DependencyGUID + ", which is missing");
                    loads = false;
                }
                visiting.Remove(guid);
                decided[guid] = loads;
                if (loads) order.Add(plugin);
                return loads;
            }
            foreach (string guid in found.Keys.OrderBy(guid => guid, StringComparer.OrdinalIgnoreCase).ToList()) Visit(guid);

            foreach (var (type, info) in order)
            {
                string failed = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Select(d => d.DependencyGUID).FirstOrDefault(guid => !PluginInfos.ContainsKey(guid));
                if (failed != null)
                {
                    Log.LogWarning("Skipping [" + info + "]: it needs the plugin " + failed + ", which failed to load");
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    var host = new UnityEngine.GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    info.Instance = (BaseUnityPlugin)host.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
        }

        /// <summary>Stand-in only: forgets the loaded plugins (their GameObjects stay).</summary>
        public static void Reset() => PluginInfos.Clear();

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
        }
    }
}
