// Stand-in for BepInEx (the mod loader): the plug-in attribute and base class, the folders, and the
// chain loader that finds the [BepInPlugin] classes in a plug-in assembly and starts them on a
// GameObject of their own, as the loader does inside the game.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The loader's folder; the game's folder in the game, the program's here.</summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string LogFilePath => Path.Combine(BepInExRootPath, "LogOutput.log");

        /// <summary>Points the loader at another folder (the example and the tests use their own).</summary>
        public static void SetRootPath(string path) => BepInExRootPath = Path.GetFullPath(path);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads each plug-in assembly (a .dll, or every .dll in a folder) and starts its plug-ins.</summary>
        public static void Start(string pluginPath)
        {
            string[] files = Directory.Exists(pluginPath) ? Directory.GetFiles(pluginPath, "*.dll") : new[] { pluginPath };
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (string file in files)
            {
                Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(file));
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || PluginInfos.ContainsKey(meta.GUID)) continue;
                    Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    PluginInfos[meta.GUID] = plugin.Info;
                }
            }
        }
    }
}
