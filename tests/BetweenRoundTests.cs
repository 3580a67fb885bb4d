/*
 * Drives the between-round selector, MidGameAbilitySelect, with a player who has more than three
 * abilities, and checks the extra rows it gains. Open builds each case from scratch: it sets the
 * number of abilities in Settings, gives a keyboard player two more abilities and icons, sets up a
 * match and a mid-game AbilitySelectController, and calls SetPlayer on the controller's
 * abilityCirclesParent. The Collection attribute puts the class in xUnit's plugin collection, so
 * it never runs in parallel with CharacterSelectTests, which shares the static Settings, GameLobby
 * and SteamManager state.
 */
using System;
using System.Linq;
using MultiAbilitySlots;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class BetweenRoundTests
{
    // The keyboard player with the loadout Dash, Grenade, Bow, Blink, Spike and the selector opened for him.
    static MidGameAbilitySelect Open(out AbilitySelectController controller, out NamedSpriteList icons, out Player player, int numberOfAbilities = 3)
    {
        icons = PluginHost.Fresh(2);
        Settings.instance.numberOfAbilities = numberOfAbilities;
        player = Screens.KeyboardPlayer(1, icons);
        // Both lists get entries 5 and 7 in the same order, so the fourth and fifth rows are
        // expected to show sprites 5 and 7.
        player.Abilities.AddRange(new[] { icons.sprites[5].associatedGameObject, icons.sprites[7].associatedGameObject });
        player.AbilityIcons.AddRange(new[] { icons.GetSprite(5), icons.GetSprite(7) });
        Screens.Match(icons, player);
        controller = Screens.MidGameSelector(icons);
        var selector = controller.abilityCirclesParent;
        selector.SetPlayer(player);
        return selector;
    }

    static float Y(RectTransform r) { return r.anchoredPosition.y; }

    [Fact]
    public void SetPlayerAddsARowPerExtraAbility()
    {
        var selector = Open(out AbilitySelectController controller, out NamedSpriteList icons, out Player player, 5);
        // The base code is expected to see only three circles and three abilities, while Settings
        // still reads 5 once SetPlayer returns.
        Assert.Equal(3, selector.seenCircles);
        Assert.Equal(3, selector.seenNumberOfAbilities);
        Assert.Equal(5, Settings.instance.numberOfAbilities);
        Assert.Equal(new[] { "Extra Between-Round Ability Circle 4", "Extra Between-Round Ability Circle 5" }, selector.Circles.Skip(3).Select(c => c.name));
        // Rows 60 apart, all lifted by 34 + (5 - 4) * 0.5 * 60 = 64.
        Assert.Equal(new[] { 64f, 4f, -56f, -116f, -176f }, selector.Circles.Select(Y));
        // Extra rows start on the index of the ability they hold, 5 and 7, after 1, 2 and 3 on the
        // base rows.
        Assert.Equal(new[] { 1, 2, 3, 5, 7 }, selector.XPos);
        Assert.Same(icons.GetSprite(7), selector.CircleImages[4].sprite);
        Assert.Same(selector.Circles[4].GetChild(0).GetComponent<UnityEngine.UI.Image>(), selector.CircleImages[4]);
        Assert.Equal(new[] { 64f, 4f, -56f, -116f, -176f }, controller.abilityListOriginalPositions.Select(p => p.y));

        // Lifted once more by the next SetPlayer, and only once.
        selector.SetPlayer(player);
        Assert.Equal(new[] { 128f, 68f, 8f, -52f, -112f }, selector.Circles.Select(Y));
        // With a null ability SetPlayer throws; the two asserts after it require Settings to be
        // back at 5 and the circle count unchanged despite the exception.
        player.Abilities[0] = null;
        Assert.Throws<NullReferenceException>(() => selector.SetPlayer(player));
        Assert.Equal(5, Settings.instance.numberOfAbilities);
        Assert.Equal(5, selector.Circles.Length);
        // Set up again for a player with one extra: four rows stay, none left over from before.
        var fewer = Screens.KeyboardPlayer(3, icons);
        fewer.Abilities.Add(icons.sprites[5].associatedGameObject);
        fewer.AbilityIcons.Add(icons.GetSprite(5));
        selector.SetPlayer(fewer);
        Assert.Equal(4, selector.Circles.Length);

        // A new selector given a player with only three abilities keeps the base layout, with
        // neither lift nor extra rows.
        var plain = Screens.KeyboardPlayer(2, icons);
        var vanilla = Screens.MidGameSelector(icons).abilityCirclesParent;
        vanilla.SetPlayer(plain);
        Assert.Equal(new[] { 0f, -60f, -120f }, vanilla.Circles.Select(Y));
        Assert.Equal(3, vanilla.XPos.Length);
    }

    [Fact]
    public void UpAndDownWrapOverEveryRow()
    {
        var selector = Open(out AbilitySelectController controller, out NamedSpriteList icons, out Player player);
        // Cleared so that only the sounds of the next two moves are counted.
        AudioManager.Get().Played.Clear();
        // From row 0, Up wraps to the last row, 4, and Down from 4 wraps back to 0.
        selector.Up();
        Assert.Equal(4, selector.YPos);
        selector.Down();
        Assert.Equal(0, selector.YPos);
        Assert.Equal(new[] { "navigateMenu", "navigateMenu" }, AudioManager.Get().Played);

        // With three abilities left but five circles still built, the wrap follows the player's
        // abilities: Up from 0 lands on 2.
        player.Abilities.RemoveRange(3, 2);
        selector.Up();
        Assert.Equal(2, selector.YPos);
    }

    [Fact]
    public void ChoicesOnTheExtraRowsAreSavedAndSentOnline()
    {
        var selector = Open(out AbilitySelectController controller, out NamedSpriteList icons, out Player player);
        selector.YPos = 1;
        selector.XPos[1] = 9;
        selector.UpdatePlayerAbilityChoices();
        // A pick on a base row records nothing in Rt.Choices.
        Assert.Empty(Rt.Choices);
        selector.YPos = 4;
        selector.XPos[4] = 8;
        selector.UpdatePlayerAbilityChoices();
        // A pick on row 4 is expected at index 1 of the list for -1, and one on row 3 at index 0;
        // the pick also replaces the player's fifth ability.
        Assert.Equal(8, Rt.ChoicesFor(-1)[1]);
        Assert.Equal("Meteor", player.Abilities[4].name);

        // Online with one connected player, a pick must also produce exactly one sent message,
        // whose four bytes from offset 9 read as 6.
        GameLobby.isOnlineGame = true;
        SteamManager.instance = new SteamManager { connectedPlayers = { new SteamConnection() } };
        selector.YPos = 3;
        selector.XPos[3] = 6;
        selector.UpdatePlayerAbilityChoices();
        Assert.Equal(6, Rt.ChoicesFor(-1)[0]);
        Assert.Equal(6, Rt.OnlineChoices[1]);
        Assert.Equal(6, BitConverter.ToInt32(Steamworks.SteamHost.Sent.Single().Value, 9));
    }

    [Fact]
    public void ExtraRowsHoverThemselvesAndFollowTheThirdRow()
    {
        var selector = Open(out AbilitySelectController controller, out NamedSpriteList icons, out Player player);
        Engine.Frame();
        // Pointer entry on an extra circle moves YPos to its row, and entry on a base circle moves
        // it back.
        Engine.PointerEnter(selector.Circles[4].gameObject);
        Assert.Equal(4, selector.YPos);
        Engine.PointerEnter(selector.Circles[2].gameObject);
        Assert.Equal(2, selector.YPos);

        var third = selector.Circles[2];
        third.localScale = new Vector3(2f, 2f, 1f);
        third.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0.5f);
        // After a frame the extra rows copy the third row's scale and alpha but keep their own
        // sprite, and they go inactive when it does.
        Engine.Frame();
        Assert.Equal(2f, selector.Circles[3].localScale.x);
        Assert.Equal(0.5f, selector.Circles[4].GetComponent<UnityEngine.UI.Image>().color.a);
        Assert.Same(icons.GetSprite(7), selector.CircleImages[4].sprite);
        third.gameObject.SetActive(false);
        Engine.Frame();
        Assert.False(selector.Circles[4].gameObject.activeSelf);
    }

    [Fact]
    public void WhileOpenTheCirclesAndArrowAreLiftedOnce()
    {
        var selector = Open(out AbilitySelectController controller, out NamedSpriteList icons, out Player player);
        var saved = controller.abilityListOriginalPositions.Select(p => p.y).ToArray();
        Vector3 world = selector.Circles[0].position;
        controller.isOpen = true;
        Engine.Frame();
        Assert.Equal(-20f + 95f, Y(controller.arrow));
        // The arrow carries the circles: they keep their lifted place on screen while it moves.
        Assert.Equal(world.y + 105f, selector.Circles[0].position.y, 3);
        // Three more frames leave the arrow and circles where the first one put them, so the lifts
        // of 95 and 105 are applied only once.
        Engine.Frames(3);
        Assert.Equal(-20f + 95f, Y(controller.arrow));
        Assert.Equal(saved.Select(y => y + 105f), selector.Circles.Select(Y));
        controller.isOpen = false;
        Engine.Frame();
        Assert.Equal(-20f, Y(controller.arrow));
    }
}
