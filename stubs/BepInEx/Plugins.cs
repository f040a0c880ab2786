// Stand-in for BepInEx's plugin types (BepInEx: BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo), written for this project's tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>A plugin: a MonoBehaviour that the Chainloader puts on its own GameObject.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // Runs inside AddComponent, so Logger, Config and Info are there before Awake.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo known) && known.TypeName == GetType().FullName
                ? known
                : PluginInfo.For(GetType(), metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version != null && Version.IndexOf('.') < 0 ? Version + ".0" : Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            /// <summary>The plugin is not loaded without the dependency.</summary>
            HardDependency = 1,
            /// <summary>The dependency, when present, is only loaded first.</summary>
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    /// <summary>What the Chainloader knows of a plugin.</summary>
    public class PluginInfo
    {
        internal PluginInfo() { }

        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        /// <summary>The running plugin; null until the Chainloader has created it.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        /// <summary>The path of the plugin's assembly.</summary>
        public string Location { get; internal set; }

        internal string TypeName { get; set; }

        internal static PluginInfo For(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Dependencies = type.GetCustomAttributes<BepInDependency>(true).ToList(),
            Location = type.Assembly.Location,
            TypeName = type.FullName,
        };

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}
