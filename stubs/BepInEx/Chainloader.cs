// The host's side of the BepInEx stand-in: loads the plug-ins of an assembly as the loader does (a
// GameObject per plug-in, so Awake runs) and keeps the log lines it writes to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<string> LogLines = new List<string>();

        public static List<BaseUnityPlugin> Start(string bepInExRoot, Assembly pluginAssembly)
        {
            Paths.BepInExRootPath = bepInExRoot;
            Directory.CreateDirectory(Paths.ConfigPath);
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type t in pluginAssembly.GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(t) || t.IsAbstract) continue;
                var go = new GameObject(t.FullName);
                loaded.Add((BaseUnityPlugin)go.AddComponent(t));
            }
            return loaded;
        }

        internal static void Write(string level, string source, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + source + "] " + data;
            LogLines.Add(line);
            Console.WriteLine(line);
        }
    }
}
