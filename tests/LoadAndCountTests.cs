/*
 * Covers loading, the on-screen count panel, its hotkeys and the UI dump. The load test reads the
 * log and config captured when the plugin started. Each other test reloads the plugin with
 * PluginHost.Fresh and taps keys or clicks panel buttons through Engine, then reads the labels
 * drawn on that frame. It checks how the count moves within its range of 1 to 6, how long the
 * toast stays up, and when the panel is held back: in a match, when the config hides it, and
 * online.
 */
using System.IO;
using System.Linq;
using MultiAbilitySlots;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

[Collection("plugin")]
public class LoadAndCountTests
{
    /// <summary>
    /// The total is the extra count plus the three vanilla abilities, so four extras give a total
    /// of 7.
    /// </summary>
    const string Panel4 = "label Extra abilities: 4  (total 7)   F7 / F8, F9 hides";

    [Fact]
    public void LoadingPatchesEverythingAndBindsTheConfig()
    {
        // The fixture's file said 9, which comes back as 6.
        Assert.Contains(PluginHost.LoadLog, l => l.Contains("Patches ok=20 failed=0. Extra abilities: 6"));
        // Each of the update loop and OnGUI reports that it is running exactly once.
        Assert.Single(PluginHost.LoadLog, l => l.Contains("Update loop is running"));
        Assert.Single(PluginHost.LoadLog, l => l.Contains("OnGUI is running"));
        // These are the config values written at load, including the count after it was clamped to
        // 6.
        Assert.Contains("IndicatorColumns = 3", PluginHost.ConfigAtLoad);
        Assert.Contains("IndicatorSpacing = 1", PluginHost.ConfigAtLoad);
        Assert.Contains("ShowCountButton = true", PluginHost.ConfigAtLoad);
        Assert.Contains("ExtraAbilities = 6", PluginHost.ConfigAtLoad);
        // At load the plugin writes a type listing next to the config, and it includes the
        // Settings class and its numberOfAbilities member.
        string types = File.ReadAllText(Path.Combine(PluginHost.Root, "MultiAbilitySlots-types.txt"));
        Assert.Contains("class Settings", types);
        Assert.Contains("numberOfAbilities", types);
    }

    [Fact]
    public void F8F7AndThePanelButtonsChangeTheCountWithinItsRange()
    {
        // With four extras the panel shows its text, its hotkey help and a minus and a plus
        // button.
        PluginHost.Fresh(4);
        Assert.Contains(Panel4, Engine.Drawn);
        Assert.Contains("button -", Engine.Drawn);
        Assert.Contains("button +", Engine.Drawn);

        // F8 raises the count by one, redraws the panel and saves the new value to the config file
        // at once.
        Engine.Tap(Keyboard.current.f8Key);
        Assert.Equal(5, Cfg.Extra.Value);
        Assert.Contains("label Extra abilities: 5  (total 8)", Engine.Drawn);
        Assert.Contains("ExtraAbilities = 5", PluginHost.ConfigText);
        // A panel click takes effect once the next frame has run, which is why the count is read
        // only after Engine.Frame.
        Engine.Click("-");
        Engine.Frame();
        Assert.Equal(4, Cfg.Extra.Value);
        Engine.Tap(Keyboard.current.f7Key);
        Assert.Equal(3, Cfg.Extra.Value);
        Engine.Click("+");
        Engine.Frame();
        Assert.Equal(4, Cfg.Extra.Value);

        // At 6, F8 leaves the count at 6 and shows the maximum note; at 1, F7 leaves it at 1 and
        // shows the minimum note.
        Cfg.Extra.Value = 6;
        Engine.Tap(Keyboard.current.f8Key);
        Assert.Equal(6, Cfg.Extra.Value);
        Assert.Contains("label Extra abilities: 6 (maximum)", Engine.Drawn);
        Cfg.Extra.Value = 1;
        Engine.Tap(Keyboard.current.f7Key);
        Assert.Equal(1, Cfg.Extra.Value);
        Assert.Contains("label Extra abilities: 1 (minimum)", Engine.Drawn);

        // The note is still drawn after 2.4 seconds and is gone after 2.6, so it lasts for a span
        // between the two.
        Engine.Frame(2.4f);
        Assert.Contains("label Extra abilities: 1 (minimum)", Engine.Drawn);
        Engine.Frame(0.2f);
        Assert.DoesNotContain(Engine.Drawn, d => d.StartsWith("label Extra abilities: 1 ("));
    }

    [Fact]
    public void F9HidesThePanelButNotTheToast()
    {
        PluginHost.Fresh(4);
        // Once F9 hides the panel, a change made with F8 still draws its short label, without the
        // hotkey help text.
        Engine.Tap(Keyboard.current.f9Key);
        Assert.DoesNotContain(Panel4, Engine.Drawn);
        Engine.Tap(Keyboard.current.f8Key);
        Assert.Equal(new[] { "label Extra abilities: 5  (total 8)" }, Engine.Drawn);
        Engine.Tap(Keyboard.current.f9Key);
        Assert.Contains("label Extra abilities: 5  (total 8)   F7 / F8, F9 hides", Engine.Drawn);
    }

    [Fact]
    public void NoPanelNorHotkeysInAMatchOrWhenTheConfigHidesIt()
    {
        var icons = PluginHost.Fresh(4);
        // The extra 0.6 seconds lets the match take over after spawning; from then on F8 is
        // ignored and nothing is drawn.
        Screens.Match(icons, Screens.KeyboardPlayer(1, icons)).SpawnPlayers();
        Engine.Frame(0.6f);
        Engine.Tap(Keyboard.current.f8Key);
        Assert.Equal(4, Cfg.Extra.Value);
        Assert.Empty(Engine.Drawn);

        PluginHost.Fresh(4);
        // With ShowCountButton off, the hotkeys do nothing and nothing is drawn.
        Cfg.ShowCountButton.Value = false;
        Engine.Tap(Keyboard.current.f8Key);
        Assert.Equal(4, Cfg.Extra.Value);
        Assert.Empty(Engine.Drawn);
    }

    [Fact]
    public void OnlineThePanelOnlyTellsOfTheLimit()
    {
        PluginHost.Fresh(4);
        // Online, both hotkeys leave the stored count at 4, and the panel draws only an area
        // holding the note about the limit of one.
        GameLobby.isOnlineGame = true;
        Engine.Tap(Keyboard.current.f8Key);
        Engine.Tap(Keyboard.current.f7Key);
        Assert.Equal(4, Cfg.Extra.Value);
        Assert.Equal(new[] { "area", "label Extra abilities: 1 (online matches are limited to 1)" }, Engine.Drawn);
    }

    [Fact]
    public void F10WritesTheUiDumpAlsoInAMatch()
    {
        var icons = PluginHost.Fresh(4);
        var box = Screens.CharacterSelect(icons, true, null);
        Screens.KeyBindMenu(box);
        // A plain Selectable added to the scene shows up in the dump with its component type.
        new GameObject("Play Button").AddComponent<Selectable>();
        Engine.SceneName = "CharacterSelect";
        Engine.Tap(Keyboard.current.f10Key);
        Assert.Contains("label UI dump written to BepInEx folder", Engine.Drawn);
        string dump = File.ReadAllText(Path.Combine(PluginHost.Root, "MultiAbilitySlots-ui.txt"));
        Assert.Contains("(scene: CharacterSelect)", dump);
        Assert.Contains("Key Bind Menu/Labels/Jump Label  =>  \"Jump\"", dump);
        Assert.Contains("Play Button  [Selectable]", dump);
        // Each component appears once, listed with the path of its object, while the plugin's own
        // types are left out.
        Assert.Single(dump.Split('\n'), l => l.StartsWith("KeyBindButton  @ Key Bind Menu"));
        Assert.DoesNotContain("MatchTeamTextColor", dump);
        Assert.DoesNotContain("MultiAbilityPlugin", dump);

        // F10 still writes the dump during a match, which then lists the player's controller.
        Screens.Match(icons, Screens.KeyboardPlayer(1, icons)).SpawnPlayers();
        Engine.Frame(0.6f);
        Engine.Tap(Keyboard.current.f10Key);
        Assert.Contains("SlimeController  @ Player 1", File.ReadAllText(Path.Combine(PluginHost.Root, "MultiAbilitySlots-ui.txt")));
    }
}
