using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using MultiAbilitySlots;
using UnityEngine;
using Xunit;

// Loads the plug-in once per test process, as the loader does (Harmony patches in its Awake).
public sealed class PluginHost
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mas-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly GameObject PluginObject;
    // The log and the config file as the load left them.
    public static readonly List<string> LoadLog;
    public static readonly string ConfigAtLoad;

    static PluginHost()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.WriteAllText(Path.Combine(Root, "config", MultiAbilityPlugin.PluginGuid + ".cfg"), "[General]\nExtraAbilities = 9\n");
        PluginObject = Chainloader.Start(Root, typeof(MultiAbilityPlugin).Assembly).Single().gameObject;
        Engine.Frames(2);
        LoadLog = Chainloader.LogLines.ToList();
        ConfigAtLoad = ConfigText;
    }

    public static string ConfigText { get { return File.ReadAllText(Path.Combine(Root, "config", MultiAbilityPlugin.PluginGuid + ".cfg")); } }

    // Clears the previous test's screens and state, then sets the extra count.
    public static NamedSpriteList Fresh(int extras)
    {
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            if (go != PluginObject) UnityEngine.Object.Destroy(go);
        GameLobby.isOnlineGame = false;
        GameLobby.isPlayingAReplay = false;
        Settings.instance.numberOfAbilities = 3;
        PlayerHandler.instance = null;
        SteamManager.instance = null;
        Steamworks.SteamHost.Sent.Clear();
        Rt.Choices.Clear();
        Rt.ExtraBindings.Clear();
        Rt.OnlineChoices.Clear();
        Rt.SeenOnlinePeers.Clear();
        Rt.VerifiedInput.Clear();
        Rt.AllIcons = null;
        Cfg.ShowCountButton.Value = true;
        Cfg.Extra.Value = extras;
        // Past the plug-in's 0.5 s poll, so it sees that no match is on, and past any toast.
        Engine.Frame();
        Engine.Frame(3f);
        Chainloader.LogLines.Clear();
        return Screens.AbilityIcons();
    }

    public static List<string> Log { get { return Chainloader.LogLines; } }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginHost> { }
