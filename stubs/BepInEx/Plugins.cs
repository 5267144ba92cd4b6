// Stand-in for the BepInEx loader's plugin side: the plugin attributes, BaseUnityPlugin, Paths,
// and the chainloader that loads every plugin dll of a game folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set up before Awake runs, from what the chainloader recorded for this class.</summary>
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.PluginInfos[GetType()];
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; private set; }
        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly Dictionary<Type, PluginInfo> PluginInfos = new Dictionary<Type, PluginInfo>();

        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>
        /// Loads every plugin dll under BepInEx/plugins of the game folder and adds each
        /// [BepInPlugin] class to a GameObject of its own, so its Awake runs.
        /// </summary>
        public static void Start(string gameFolder)
        {
            string root = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            Paths.ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // One copy of each assembly: a name that is loaded already resolves to that copy.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => Loaded(new AssemblyName(args.Name).Name);

            // Plugins load in file order here: this stub ignores BepInDependency, so it neither
            // sorts plugins by their dependencies nor skips one whose hard dependency is missing,
            // as the BepInEx chainloader does.
            foreach (string dll in Directory.GetFiles(Path.Combine(root, "plugins"), "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly = Loaded(AssemblyName.GetAssemblyName(dll).Name) ?? Assembly.LoadFrom(dll);
                foreach (Type type in Types(assembly))
                {
                    BepInPlugin metadata = type.GetCustomAttributes(typeof(BepInPlugin), false).OfType<BepInPlugin>().FirstOrDefault();
                    if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    PluginInfos[type] = new PluginInfo { Metadata = metadata, Location = dll };
                    Console.WriteLine("[Info   :   BepInEx] Loading [" + metadata.Name + " " + metadata.Version + "]");
                    Plugins.Add((BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type));
                }
            }
        }

        private static Assembly Loaded(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException partial) { return partial.Types.Where(type => type != null); }
        }
    }
}
