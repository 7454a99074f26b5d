// Stands in for the BepInEx mod loader: the chainloader that starts plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>The object every plug-in is a component of.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads a [BepInPlugin] type as the loader does: a component of the manager object, so its Awake runs.</summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }

        /// <summary>Loads every plug-in type of an assembly.</summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly) =>
            assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(LoadPlugin).ToList();
    }
}
