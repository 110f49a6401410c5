// Stand-in for BepInEx's plug-in side: the BepInPlugin attribute, BaseUnityPlugin with its Config
// (BepInEx/config/<GUID>.cfg under the game folder) and Logger, Paths, and the chainloader that puts
// each BepInPlugin class of the given assemblies on the manager object.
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
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            Logger = Logging.Logger.CreateLogSource(meta.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The settings folder: BepInEx/config under the game folder (the working directory).</summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Puts every plug-in class of the assemblies on a new manager object (its Awake runs at
        /// once) and returns the plug-ins loaded.
        /// </summary>
        public static List<BaseUnityPlugin> Start(params Assembly[] assemblies)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var loaded = new List<BaseUnityPlugin>();
            foreach (Assembly assembly in assemblies ?? Array.Empty<Assembly>())
            {
                foreach (Type type in TypesOf(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    try
                    {
                        loaded.Add((BaseUnityPlugin)manager.AddComponent(type));
                    }
                    catch (Exception e)
                    {
                        Exception cause = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                        Log.LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + cause);
                    }
                }
            }
            return loaded;
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
