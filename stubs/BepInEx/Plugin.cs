// Stand-in for BepInEx 5's plug-in base and attributes: a plug-in gets a config file and a log named after it.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var v) ? v : null;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Where plug-in config files go, as BepInEx/config does; the host may point it elsewhere.</summary>
        public static string ConfigDirectory = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>();

        /// <summary>&lt;ConfigDirectory&gt;/&lt;GUID&gt;.cfg, made on first use.</summary>
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(ConfigDirectory, (Metadata?.GUID ?? GetType().Name) + ".cfg"), false, Metadata);

        public ManualLogSource Logger => logger ??= new ManualLogSource(Metadata?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The plug-in loader; here the host loads the plug-in itself.</summary>
    public static class Chainloader
    {
    }
}
