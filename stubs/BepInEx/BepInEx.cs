/*
 * Stand-in for BepInEx: the plugin and dependency attributes and the base class, logging to the console (every line
 * also kept in Logger.Messages for the host to read), Paths.ConfigPath set by the host, and the
 * chainloader's loading of a plugin type into Chainloader.PluginInfos under its GUID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    /// <summary>Declares a plugin this one loads after; the stand-in chainloader loads in the order the host calls it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = Logging.Logger.CreateLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject _manager;

        /// <summary>Stand-in only: loads one plugin type as the chainloader would, on its kept manager object.</summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException($"{type} has no BepInPlugin attribute.");
            if (!_manager)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            _manager.SetActive(false);
            PluginInfo info = new PluginInfo { Instance = (BaseUnityPlugin)_manager.AddComponent(type) };
            PluginInfos[metadata.GUID] = info;
            _manager.SetActive(true);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogWarning(object data) => Logger.Write("Warning", _source, data);
        public void LogError(object data) => Logger.Write("Error", _source, data);
    }

    public static class Logger
    {
        /// <summary>Stand-in only: every line written, as "[Level:Source] message".</summary>
        public static List<string> Messages { get; } = new List<string>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string level, string source, object data)
        {
            string line = $"[{level}:{source}] {data}";
            lock (Messages) Messages.Add(line);
            Console.WriteLine(line);
        }
    }
}
