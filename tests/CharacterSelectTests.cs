/*
 * Checks the extra ability slots added to a CharacterSelectBox built by Screens.CharacterSelect:
 * their place among the selectables, their defaults, their layout and rebuilding after Engine
 * frames, keyboard and pointer use, picks stored per input device, mirroring of the third slot,
 * and the guard against an unexpected selectables list. Like BetweenRoundTests, the class sits in
 * the plugin collection, so the two never run in parallel on shared static state.
 */
using System.Collections.Generic;
using System.Linq;
using MultiAbilitySlots;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("plugin")]
public class CharacterSelectTests
{
    static List<SelectableMonoBehaviour> Rows(CharacterSelectBox box) { return box.selectables; }
    /// <summary>
    /// Slot casts, so an index whose row is not a SelectAbility throws InvalidCastException.
    /// </summary>
    static SelectAbility Slot(CharacterSelectBox box, int index) { return (SelectAbility)box.selectables[index]; }

    [Fact]
    public void OpeningABoxAddsTheExtraSlotsInTheColumn()
    {
        var icons = PluginHost.Fresh(2);
        var box = Screens.CharacterSelect(icons, true, null);

        var third = Slot(box, 4);
        Assert.Equal(new[] { "Character", "Color", "Ability Slot 1", "Ability Slot 2", "Ability Slot 3", "Extra Ability Slot 4", "Extra Ability Slot 5", "Ready" },
            Rows(box).Select(s => s.name));
        // The extras are expected directly after the third slot among its siblings, in order.
        Assert.Equal(third.transform.GetSiblingIndex() + 1, Slot(box, 5).transform.GetSiblingIndex());
        Assert.Equal(third.transform.GetSiblingIndex() + 2, Slot(box, 6).transform.GetSiblingIndex());
        // New extras start on choice 3 and show sprite 3, and each has its own icon renderer
        // rather than sharing the third slot's.
        Assert.Equal(3, Slot(box, 5).SelectedIndex);
        Assert.Equal(3, Slot(box, 6).SelectedIndex);
        Assert.Same(icons.GetSprite(3), Slot(box, 6).abilityIconRenderer.sprite);
        Assert.NotSame(third.abilityIconRenderer, Slot(box, 5).abilityIconRenderer);
        // The per-row lists grow to 8 to match selectables; an extra gets null in imagesToDisable,
        // while Ready, now at 7, keeps its own image.
        Assert.Equal(8, box.arrow_Separation_YPos.Count);
        Assert.Equal(8, box.imagesToDisable.Count);
        Assert.Null(box.imagesToDisable[5]);
        Assert.Same(box.imagesToDisable[7], box.selectables[7].GetComponent<UnityEngine.UI.Image>());
        Assert.Equal(5, box.animateSelectables.Length);

        Engine.Frame();
        Assert.Equal(new[] { 117f, 58.5f, 0f, -58.5f, -117f }, Enumerable.Range(2, 5).Select(i => Round(Slot(box, i).GetComponent<RectTransform>().anchoredPosition.y)));
        Assert.Equal(0.57f, Round(third.transform.localScale.x));
        Assert.Contains(PluginHost.Log, l => l.EndsWith("now shows 2 extra ability slot(s)."));
    }

    /// <summary>
    /// Rounds to three decimals so that computed layout floats such as 58.5 or 0.57 compare
    /// exactly.
    /// </summary>
    static float Round(float f) { return (float)System.Math.Round(f, 3); }

    [Fact]
    public void RebuildingKeepsPicksAndLeavesNoStaleEntries()
    {
        var icons = PluginHost.Fresh(3);
        var box = Screens.CharacterSelect(icons, true, null);
        Slot(box, 5).Select(6);
        Slot(box, 6).Select(7);
        box.selectedIndex = 7;

        // Rebuilding with the same count must keep both picks and every list's size; the != null
        // check uses Unity's operator, so a destroyed entry counts as missing.
        Rt.SetExtraCount(2);
        Engine.Frame();
        Assert.Equal(8, Rows(box).Count);
        Assert.Equal(new[] { 6, 7 }, new[] { Slot(box, 5).SelectedIndex, Slot(box, 6).SelectedIndex });
        Assert.Equal(8, box.arrow_Separation_YPos.Count);
        Assert.Equal(8, box.imagesToDisable.Count);
        Assert.Equal(5, box.animateSelectables.Length);
        Assert.All(box.animateSelectables, a => Assert.True(a != null));
        Assert.True(box.selectedIndex < Rows(box).Count);

        // With one extra left, the remaining extra keeps its pick 6, and selectedIndex, which was
        // on Ready at 7, must come back into range at 4.
        Rt.SetExtraCount(1);
        Engine.Frame();
        Assert.Equal(7, Rows(box).Count);
        Assert.Equal(6, Slot(box, 5).SelectedIndex);
        Assert.Equal(4, box.animateSelectables.Length);
        Assert.Equal(4, box.selectedIndex);
        Assert.Equal(new[] { 6, 7 }, Rt.ChoicesFor(-1).Take(2));
    }

    [Fact]
    public void KeyboardReachesTheExtrasAndPicksAreSavedPerDevice()
    {
        var icons = PluginHost.Fresh(2);
        var box = Screens.CharacterSelect(icons, true, null);
        box.selectedIndex = 4;
        Engine.Tap(Keyboard.current[Key.DownArrow]);
        Assert.Equal(5, box.selectedIndex);

        Slot(box, 5).SelectedIndex = 8;
        // Enter on an extra opens the ability grid and stores the pick at index 0 of the list for
        // -1.
        Engine.Tap(Keyboard.current.enterKey);
        Assert.Equal(CharacterSelectBox.MenuState.ABILITY_GRID, box.menuState);
        Assert.Equal(8, Rt.ChoicesFor(-1)[0]);

        var pad = new Gamepad();
        var padBox = Screens.CharacterSelect(icons, false, pad);
        // The same row on the keyboard box and on the gamepad box keeps separate picks, under -1
        // and under the pad's deviceId.
        Slot(box, 6).Select(5);
        Slot(padBox, 6).Select(9);
        Assert.Equal(5, Rt.ChoicesFor(-1)[1]);
        Assert.Equal(9, Rt.ChoicesFor(pad.deviceId)[1]);

        var none = Screens.CharacterSelect(icons, false, null);
        int keys = Rt.Choices.Count;
        // A box with neither keyboard nor device adds no new key when a pick is made.
        Slot(none, 5).Select(4);
        Assert.Equal(keys, Rt.Choices.Count);
    }

    [Fact]
    public void PointerAndArrowFollowTheExtrasWhichFollowTheThirdSlot()
    {
        var icons = PluginHost.Fresh(2);
        var box = Screens.CharacterSelect(icons, true, null);
        Engine.Frame();
        var extra = Slot(box, 6);
        // Passing true also searches inactive children, so no CallOnHover exists anywhere under
        // the extra.
        Assert.Null(extra.GetComponentsInChildren<CallOnHover>(true).FirstOrDefault());

        Engine.PointerEnter(extra.abilityIconRenderer.gameObject);
        Assert.Equal(6, box.selectedIndex);
        Assert.Equal(-117f, Round(box.arrows.anchoredPosition.y));
        Assert.Equal(0f, box.arrows.anchoredPosition.x);
        Engine.PointerClick(extra.abilityIconRenderer.gameObject);
        Assert.Equal(CharacterSelectBox.MenuState.ABILITY_GRID, box.menuState);

        var third = Slot(box, 4);
        third.GetComponent<CanvasGroup>().alpha = 0.25f;
        third.abilityIconRenderer.color = new Color(1f, 0f, 0f, 1f);
        third.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 10f);
        // After a frame the extra copies the third slot's group alpha, icon colour and height
        // while keeping its 117 offset below it, 10 - 117 = -107, and its own sprite.
        Engine.Frame();
        Assert.Equal(0.25f, extra.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(0f, extra.abilityIconRenderer.color.g);
        Assert.Same(icons.GetSprite(3), extra.abilityIconRenderer.sprite);
        Assert.Equal(10f - 117f, Round(extra.GetComponent<RectTransform>().anchoredPosition.y));
        third.gameObject.SetActive(false);
        Engine.Frame();
        Assert.False(extra.gameObject.activeSelf);
    }

    [Fact]
    public void ABoxWithTooFewRowsIsLeftAlone()
    {
        var icons = PluginHost.Fresh(2);
        var box = Screens.CharacterSelect(icons, true, null, open: false);
        // Two entries are removed before the box is first activated, leaving four; activation must
        // then log the warning and add no slots.
        box.selectables.RemoveRange(4, 2);
        box.gameObject.SetActive(true);
        Assert.Equal(4, box.selectables.Count);
        Assert.Contains(PluginHost.Log, l => l.Contains("unexpected 'selectables' list (4); extra slots not built."));
    }
}
