// Stand-in for BepInEx.Bootstrap's chainloader: loads plug-ins onto one manager GameObject and lists them by GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// Loads one plug-in as BepInEx does: its info is listed first, then the component is added
        /// to the manager object (constructor, then Awake). A plug-in already loaded is returned as it is.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new ArgumentException("Type " + pluginType.FullName + " has no BepInPlugin attribute.", nameof(pluginType));
            }
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null)
            {
                return loaded.Instance;
            }

            // Only plug-ins loaded by earlier calls count as present, so the call order decides
            // the outcome, and minimum versions are not checked. BepInEx sorts all plug-ins by
            // their dependencies before loading any and also checks versions.
            string[] missing = pluginType.GetCustomAttributes<BepInDependency>()
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID)
                .ToArray();
            if (missing.Length > 0)
            {
                log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                return null;
            }

            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            log.LogInfo("Loading [" + info + "]");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            try
            {
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                return null;
            }
            return info.Instance;
        }
    }
}
