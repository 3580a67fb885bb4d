// The host's part: loads the plug-in as the BepInEx loader does, then plays the game's screens
// frame by frame on the stand-ins and prints what happens.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using MultiAbilitySlots;
using UnityEngine;

string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "bepinex-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(root);
Console.WriteLine("BepInEx root: " + root);
Chainloader.Start(root, typeof(MultiAbilityPlugin).Assembly);
Engine.Frames(3);

// The count control: press F8 once and show the panel.
Engine.Tap(UnityEngine.InputSystem.Keyboard.current.f8Key);
Console.WriteLine("Panel after F8: " + string.Join(" | ", Engine.Drawn));
for (int i = 0; i < 3; i++) Engine.Tap(UnityEngine.InputSystem.Keyboard.current.f7Key);

// Character select: one keyboard player's box.
NamedSpriteList icons = Screens.AbilityIcons();
CharacterSelectBox box = Screens.CharacterSelect(icons, true, null);
Engine.Frame();
foreach (SelectableMonoBehaviour row in box.selectables)
{
    SelectAbility slot = row as SelectAbility;
    Console.WriteLine("  box row " + row.name + (slot == null ? "" : ": " + icons.GetSprite(slot.SelectedIndex).name
        + " at y " + slot.GetComponent<RectTransform>().anchoredPosition.y));
}
((SelectAbility)box.selectables[5]).Select(5);
((SelectAbility)box.selectables[6]).Select(7);

// The key-binding menu, then a match in which the A4 key (middle mouse button) is held for a frame.
KeyBindButton menu = Screens.KeyBindMenu(box);
Player player = Screens.KeyboardPlayer(1, icons);
menu.SetToPlayerChoices(player);
for (int i = 0; i < menu.bindingListLabels.Length; i++)
    Console.WriteLine("  key row " + menu.bindingListLabels[i].text + " = " + menu.bindingListChoices[i].text);
GameSessionHandler session = Screens.Match(icons, player);
session.SpawnPlayers();
SlimeController slime = session.slimeControllers[0];
Console.WriteLine("Loadout: " + string.Join(", ", player.Abilities.Select(a => a.name)));
foreach (AbilityReadyIndicator indicator in slime.AbilityReadyIndicators)
    Console.WriteLine("  HUD " + indicator.GetPrimarySprite().name + " at " + indicator.transform.localPosition);
Engine.Press(UnityEngine.InputSystem.Mouse.current.middleButton);
Engine.Frame();
Engine.Release(UnityEngine.InputSystem.Mouse.current.middleButton);
var abilities = (System.Collections.Generic.List<AbilityMonoBehaviour>)typeof(SlimeController)
    .GetField("abilities", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(slime);
Console.WriteLine("Used after holding A4: " + string.Join(", ", abilities.Select(a => a.name + " x" + a.timesUsed)));

// After the match: the between-round selector for the same player.
AbilitySelectController selector = Screens.MidGameSelector(icons);
selector.abilityCirclesParent.SetPlayer(player);
MidGameAbilitySelect rows = selector.abilityCirclesParent;
for (int i = 0; i < rows.Circles.Length; i++)
    Console.WriteLine("  selector row " + i + ": " + rows.CircleImages[i].sprite.name + " at y " + rows.Circles[i].anchoredPosition.y);
