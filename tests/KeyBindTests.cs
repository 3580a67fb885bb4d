/*
 * Exercises the key bind menu and the extra ability bindings the plugin adds to it. Each test
 * loads the plugin fresh with a given extra count, builds a character select box and its menu
 * through the Screens helpers, and then checks the menu arrays, the stored bindings in
 * Rt.ExtraBindings and the value written back to the box. The last test drives simulated input
 * through Engine and checks which ability indexes a player reports as held.
 */
using System;
using System.Linq;
using System.Reflection;
using MultiAbilitySlots;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("plugin")]
public class KeyBindTests
{
    [Fact]
    public void OpeningTheMenuAddsTheExtraRowsOnce()
    {
        // With two extras, every per-row array of the menu grows from its vanilla length by two,
        // which the loop below checks as ten.
        var icons = PluginHost.Fresh(2);
        var menu = Screens.KeyBindMenu(Screens.CharacterSelect(icons, true, null));

        // The extra rows come first, ahead of the first vanilla row, which is labelled "Left".
        Assert.Equal(new[] { "A4", "A5", "Left" }, menu.bindingListLabels.Take(3).Select(l => l.text));
        // The extra rows are stacked 30 units apart above the first vanilla row at 0, so with two
        // extras they sit at 60 and 30.
        Assert.Equal(new[] { 60f, 30f, 0f }, menu.bindingListLabels.Take(3).Select(l => l.GetComponent<RectTransform>().anchoredPosition.y));
        Assert.Equal(new[] { 60f, 30f, 0f }, menu.bindingListChoices.Take(3).Select(l => l.GetComponent<RectTransform>().anchoredPosition.y));
        // The first extra label is moved to sibling index 0, so it comes first in its parent.
        Assert.Equal(0, menu.bindingListLabels[0].transform.GetSiblingIndex());
        foreach (Array list in new Array[] { menu.KeyListGamePad, menu.KeyListKeyboardMouse, menu.MouseOnlyKeyList, menu.CircleIndicators_gamePad,
                 menu.CircleIndicators_keyboard, menu.indicatorRotations_keyboard, menu.bindingListLabels, menu.bindingListChoices,
                 menu.keyListGamepad_spaced, menu.KeyListKeyboardMouse_spaced })
            Assert.Equal(10, list.Length);
        // Vanilla entries in the spaced lists are padded with a space on each side, while the
        // extra names are not.
        Assert.Equal(new[] { "A4", "A5", " Left " }, menu.KeyListKeyboardMouse_spaced.Take(3));
        Assert.Equal(new[] { "A4", "A5", " Left " }, menu.keyListGamepad_spaced.Take(3));

        // The first vanilla row gets marked colours; after one frame the extra rows must show the
        // same colours, so they follow that row every frame.
        menu.bindingListLabels[2].color = new Color(0f, 0f, 1f, 1f);
        menu.bindingListChoices[2].color = new Color(0f, 1f, 0f, 1f);
        Engine.Frame();
        Assert.Equal(1f, menu.bindingListLabels[0].color.b);
        Assert.Equal(1f, menu.bindingListChoices[1].color.g);

        // Running Awake a second time must not add the rows again, so the lengths stay at ten.
        typeof(KeyBindButton).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, null);
        Assert.Equal(10, menu.bindingListLabels.Length);
        Assert.Equal(10, menu.keyListGamepad_spaced.Length);
    }

    [Fact]
    public void TheMenuShowsExtrasFirstAndGivesThePlayerHisOwnBindingsBack()
    {
        // With six extras, the six extra choices come before the vanilla "A" and "D".
        var icons = PluginHost.Fresh(6);
        var menu = Screens.KeyBindMenu(Screens.CharacterSelect(icons, true, null));
        var player = Screens.KeyboardPlayer(1, icons);
        var own = player.CustomKeyBinding;
        menu.SetToPlayerChoices(player);
        Assert.Equal(new[] { "middleButton", "R", "F", "V", "G", "T", "A", "D" }, menu.bindingListChoices.Take(8).Select(c => c.text));
        // The keyboard working array holds the six extras followed by the eight vanilla bindings,
        // 14 entries in all.
        Assert.Equal(14, menu.newBinding_keyboardMouse.Length);
        // Filling the menu must not replace the player's own binding array.
        Assert.Same(own, player.CustomKeyBinding);

        var pad = new Gamepad();
        var padPlayer = Screens.PadPlayer(2, pad, icons);
        // Turning off keyboard and mouse makes the menu fill the gamepad array, whose defaults run
        // from the right trigger to the down direction of the pad before the first vanilla
        // binding.
        menu.charSelectBox.UseskeyboardMouse = false;
        menu.SetToPlayerChoices(padPlayer);
        Assert.Equal(new InputControl[] { pad.rightTrigger, pad.leftTrigger, pad.rightStickButton, pad.leftStickButton, pad.dpad.up, pad.dpad.down, pad.leftShoulder },
            menu.newBinding_gamepad.Take(7));

        // Without a select box the call throws, and the player's binding array is still the same
        // object afterwards.
        menu.charSelectBox = null;
        Assert.Throws<NullReferenceException>(() => menu.SetToPlayerChoices(player));
        Assert.Same(own, player.CustomKeyBinding);
    }

    [Fact]
    public void RebindingStoresTheExtrasAndWritesTheVanillaOrderToTheBox()
    {
        var icons = PluginHost.Fresh(2);
        var box = Screens.CharacterSelect(icons, true, null);
        var menu = Screens.KeyBindMenu(box);
        var kb = Keyboard.current;
        var player = Screens.KeyboardPlayer(1, icons);
        menu.SetToPlayerChoices(player);
        // Index 1 is the second extra here, because the two extras lead the keyboard array.
        menu.newBinding_keyboardMouse[1] = kb[Key.T];
        menu.UpdateKeybind();
        // Keyboard extras are stored under key -1; slot 0 keeps its middle-button default.
        Assert.Same(kb[Key.T], Rt.ExtraBindings[-1][1]);
        Assert.Same(Mouse.current.middleButton, Rt.ExtraBindings[-1][0]);
        // The box receives only the vanilla part, equal in content to the player's bindings but
        // not the same array.
        Assert.Equal(player.CustomKeyBinding, box.playerInit.keybindOverride);

        // An array of vanilla length has no extras to strip, so the box receives that same array
        // object.
        var vanilla = (InputControl[])player.CustomKeyBinding.Clone();
        menu.newBinding_keyboardMouse = vanilla;
        menu.UpdateKeybind();
        Assert.Same(vanilla, box.playerInit.keybindOverride);
    }

    [Fact]
    public void ExtraBindingsFireTheExtraAbilityIndexesInAMatch()
    {
        var icons = PluginHost.Fresh(2);
        var kb = Keyboard.current;
        var player = Screens.KeyboardPlayer(1, icons);
        // The middle button answers for ability index 3 and keeps answering while held, even when
        // asked twice.
        Engine.Press(Mouse.current.middleButton);
        Assert.True(player.AbilityButtonIsDown(3));
        Assert.False(player.AbilityButtonIsDown(4));
        Assert.True(player.AbilityButtonIsDown(3));
        Engine.Release(Mouse.current.middleButton);
        Engine.Press(kb[Key.R]);
        Assert.True(player.AbilityButtonIsDown(4));
        Assert.False(player.AbilityButtonIsDown(0));
        Engine.Press(kb[Key.Q]);
        Assert.True(player.AbilityButtonIsDown(0));
        // Each extra logs once, although index 3 was polled twice while held.
        Assert.Single(PluginHost.Log, l => l.Contains("Input for A4 detected for local player 1."));
        Assert.Single(PluginHost.Log, l => l.Contains("Input for A5 detected for local player 1."));

        // The binding table is read live: after the change, the held R no longer answers for index
        // 4.
        Rt.ExtraBindings[-1][1] = kb[Key.V];
        Assert.False(player.AbilityButtonIsDown(4));
        // Extra bindings obey ignoreAllInputs and answer only for a local player.
        player.ignoreAllInputs = true;
        Engine.Press(kb[Key.V]);
        Assert.False(player.AbilityButtonIsDown(4));
        player.ignoreAllInputs = false;
        Assert.True(player.AbilityButtonIsDown(4));
        player.IsLocalPlayer = false;
        Assert.False(player.AbilityButtonIsDown(4));
        foreach (Key k in new[] { Key.R, Key.Q, Key.V }) Engine.Release(kb[k]);

        var pad = new Gamepad();
        var other = new Gamepad();
        var padPlayer = Screens.PadPlayer(2, pad, icons);
        // Pad bindings are keyed by the pad's device id.
        Rt.EnsureExtraBindings(padPlayer);
        Rt.ExtraBindings[pad.deviceId][0] = other.leftTrigger;
        // A binding that points at another pad is not honoured; the default right trigger of the
        // player's own pad answers for index 3 instead.
        Engine.Press(other.leftTrigger);
        Assert.False(padPlayer.AbilityButtonIsDown(3));
        Engine.Press(pad.rightTrigger);
        Assert.True(padPlayer.AbilityButtonIsDown(3));
        Engine.Release(pad.rightTrigger);
        Engine.Release(other.leftTrigger);
    }
}
