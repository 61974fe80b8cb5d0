// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin and its logger,
// which writes "[Info   :Name] ..." and "[Error  :Name] ..." lines to the console.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, while BepInEx keeps them and checks the dependency
        /// before it loads the plug-in.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[{"Info",-7}:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[{"Error",-7}:{SourceName}] {data}");
    }
}
