// Stand-in for BepInEx, the game's plug-in loader: the plug-in base class with its info and a logger that
// writes to the console, and the plug-in attributes. Loading is the host's part (the example adds the plug-in).
using System;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>Where the plug-in's assembly was loaded from.</summary>
        public PluginInfo Info => new PluginInfo { Location = GetType().Assembly.Location };
        protected ManualLogSource Logger => new ManualLogSource(GetType().GetCustomAttributes(typeof(BepInPlugin), false) is [BepInPlugin p, ..] ? p.Name : GetType().Name);
    }
    public class PluginInfo { public string Location; }
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute { public readonly string DependencyGUID; public BepInDependency(string guid) => DependencyGUID = guid; }
}
