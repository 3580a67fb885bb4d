/*
 * Checks what the extra abilities do in a match: what spawning adds, the HUD layout, input,
 * pickups and revive clones. The helpers read the controller's private abilities list and cooldown
 * array by reflection through Rt.GetField. Spawn loads the plugin with two extras, sets the
 * keyboard picks under key -1 and starts a single-player session. A spawned controller then holds
 * three vanilla abilities followed by the extras, with matching ready indicators and cooldown
 * slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using MultiAbilitySlots;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("plugin")]
public class MatchTests
{
    static List<AbilityMonoBehaviour> Abilities(SlimeController c) { return Rt.GetField<List<AbilityMonoBehaviour>>(c, "abilities"); }
    static Fix[] Cooldowns(SlimeController c) { return Rt.GetField<Fix[]>(c, "abilityCooldownTimers"); }

    // A match for a keyboard player who picked abilities 5 and 7 (or another second) for his two extras.
    static SlimeController Spawn(out Player player, out NamedSpriteList icons, int second = 7)
    {
        // Rt.AllIcons has to be set before spawning; without it no extras are added, as
        // LoadoutPicksAreCheckedAndTrimmed shows.
        icons = PluginHost.Fresh(2);
        Rt.AllIcons = icons;
        Rt.ChoicesFor(-1)[0] = 5;
        Rt.ChoicesFor(-1)[1] = second;
        player = Screens.KeyboardPlayer(1, icons);
        var session = Screens.Match(icons, player);
        session.SpawnPlayers();
        return session.slimeControllers[0];
    }

    [Fact]
    public void SpawningGivesTheLoadoutIndicatorsAndCooldownsOfTheExtras()
    {
        var controller = Spawn(out Player player, out NamedSpriteList icons);
        // Picks 5 and 7 turn into Blink and Spike, appended after the three vanilla abilities.
        Assert.Equal(new[] { "Dash", "Grenade", "Bow", "Blink", "Spike" }, player.Abilities.Select(a => a.name));
        Assert.Equal(new[] { icons.GetSprite(5), icons.GetSprite(7) }, player.AbilityIcons.Skip(3));
        Assert.Equal(5, Abilities(controller).Count);
        var indicators = controller.AbilityReadyIndicators;
        Assert.Equal(5, indicators.Length);
        // Indicator names count from one, so the indicator at index 3 is the fourth.
        Assert.Equal("Extra Ability Ready Indicator 4", indicators[3].name);
        Assert.Same(icons.GetSprite(7), indicators[4].GetPrimarySprite());
        Assert.True(indicators[4].initialized);
        // Extra cooldowns start at -1.5, while the vanilla slots start at 0.
        Assert.Equal(new[] { 0f, 0f, 0f, -1.5f, -1.5f }, Cooldowns(controller).Select(f => (float)f));
        Assert.Contains(PluginHost.Log, l => l.EndsWith("Gameplay slots ready for player 1: abilities=5."));
    }

    [Fact]
    public void LoadoutPicksAreCheckedAndTrimmed()
    {
        // AllIcons is not set after this load, so the first pass cannot resolve the picks.
        var icons = PluginHost.Fresh(2);
        var remote = Screens.KeyboardPlayer(2, icons);
        remote.IsLocalPlayer = false;
        var local = Screens.KeyboardPlayer(1, icons);
        // Pick 0 is in range and pick 99 is not.
        Rt.ChoicesFor(-1)[0] = 0;
        Rt.ChoicesFor(-1)[1] = 99;
        var players = new List<Player> { local, remote };
        // Without the icon list the local player keeps three abilities, and the spawn logs that
        // injection failed.
        Rt.AddExtrasToPlayers(players);
        Assert.Contains(PluginHost.Log, l => l.Contains("The ability icon list was unavailable"));
        Assert.Equal(3, local.Abilities.Count);
        var session = Screens.Match(icons, local);
        session.SpawnPlayers();
        Assert.Contains(PluginHost.Log, l => l.Contains("Player 1 spawned with 3 abilities; extra ability injection failed"));

        Rt.AllIcons = icons;
        // Padding the player to seven abilities and icons shows that a second pass trims the lists
        // back to 3 + 2 entries, the extras both named Dash.
        local.Abilities.AddRange(new[] { local.Abilities[0], local.Abilities[0], local.Abilities[0], local.Abilities[0] });
        local.AbilityIcons.AddRange(new Sprite[4]);
        Rt.AddExtrasToPlayers(players);
        Assert.Equal(new[] { "Dash", "Dash" }, local.Abilities.Skip(3).Select(a => a.name));
        Assert.Equal(5, local.AbilityIcons.Count);
        // The remote player has no local picks, yet gets Dash and Grenade as its extras.
        Assert.Equal(new[] { "Dash", "Grenade" }, remote.Abilities.Skip(3).Select(a => a.name));
    }

    [Fact]
    public void TheHudLaysTheExtrasOutInCentredRows()
    {
        // Four extras and IndicatorColumns = 3 make a row of three and then a centred row of two.
        var icons = PluginHost.Fresh(4);
        Rt.AllIcons = icons;
        var session = Screens.Match(icons, Screens.KeyboardPlayer(1, icons));
        session.SpawnPlayers();
        // The layout starts from the third vanilla indicator, so indicators 2 to 6 fill the grid.
        var indicators = session.slimeControllers[0].AbilityReadyIndicators;
        // The third vanilla indicator stood at (1, 2); the vanilla step is 1, so the grid step is 0.76.
        var expected = new[] { new Vector2(0.24f, 2f), new Vector2(1f, 2f), new Vector2(1.76f, 2f), new Vector2(0.62f, 1.316f), new Vector2(1.38f, 1.316f) };
        for (int i = 0; i < 5; i++)
        {
            Vector3 p = indicators[2 + i].transform.localPosition;
            Assert.Equal(expected[i].x, p.x, 3);
            Assert.Equal(expected[i].y, p.y, 3);
            // The FollowTransform offset matches the local x, so following the player keeps the
            // layout after a frame.
            Assert.Equal(p.x, indicators[2 + i].GetComponent<FollowTransform>().PositionOffset.x);
        }
        Engine.Frame();
        Assert.Equal(1.316f, indicators[6].transform.position.y, 3);
    }

    [Fact]
    public void HoldingAnExtraBindingFiresItsAbilityAndTheIndicatorsFollowTheThird()
    {
        var controller = Spawn(out Player player, out NamedSpriteList icons);
        // R, the second keyboard extra, fires ability index 4 once, and its cooldown is then 1.
        Engine.Press(Keyboard.current[Key.R]);
        Engine.Frame();
        Engine.Release(Keyboard.current[Key.R]);
        Assert.Equal(new[] { 0, 0, 0, 0, 1 }, Abilities(controller).Select(a => a.timesUsed));
        Assert.Equal(1f, (float)Cooldowns(controller)[4]);

        var indicators = controller.AbilityReadyIndicators;
        // The extra indicators copy the active state of the third vanilla indicator each frame.
        indicators[2].gameObject.SetActive(false);
        Engine.Frame();
        Assert.False(indicators[3].gameObject.activeSelf);
        Assert.False(indicators[4].gameObject.activeSelf);
        indicators[2].gameObject.SetActive(true);
        Engine.Frame();
        Assert.True(indicators[4].gameObject.activeSelf);
    }

    [Fact]
    public void APickupSeesOnlyTheVanillaThreeAndTheExtrasStandAgainBehindThem()
    {
        var controller = Spawn(out Player player, out NamedSpriteList icons);
        var extras = Abilities(controller).Skip(3).ToArray();
        var extraIndicators = controller.AbilityReadyIndicators.Skip(3).ToArray();
        // A pickup replaces the third vanilla slot with Roll, sprite 9; the extras are lifted out
        // before the pickup and put back after it.
        controller.AddAdditionalAbility(icons.sprites[9].associatedGameObject, icons.GetSprite(9));
        Assert.Equal(new[] { "Dash", "Grenade", "Roll", "Blink", "Spike" }, Abilities(controller).Select(a => a.name.Replace("(Clone)", "")));
        // The same extra objects, indicators and cooldowns come back unchanged.
        Assert.Equal(extras, Abilities(controller).Skip(3));
        Assert.Equal(extraIndicators, controller.AbilityReadyIndicators.Skip(3));
        Assert.Same(icons.GetSprite(9), controller.AbilityReadyIndicators[2].GetPrimarySprite());
        Assert.Equal(new[] { 0f, 0f, 0f, -1.5f, -1.5f }, Cooldowns(controller).Select(f => (float)f));

        // If the vanilla pickup throws, the extras are still restored and the arrays stay at five.
        Assert.Throws<NotSupportedException>(() => controller.AddAdditionalAbility(null, null));
        Assert.Equal(extras, Abilities(controller).Skip(3));
        Assert.Equal(5, controller.AbilityReadyIndicators.Length);
        Assert.Equal(5, Cooldowns(controller).Length);
    }

    [Fact]
    public void ARevivedCloneGetsTheExtrasBack()
    {
        // The second pick is 6, Revive, which is made the player's ReviveInstance.
        var controller = Spawn(out Player player, out NamedSpriteList icons, 6);
        var sourceAbilities = Abilities(controller);
        player.ReviveInstance = sourceAbilities[4].GetComponent<Revive>();
        // Cloning leaves the source controller's list as the same object, with its five
        // indicators.
        var clone = PlayerCollision.SpawnClone(player, controller, Vec2.zero);
        Assert.Same(sourceAbilities, Abilities(controller));
        Assert.Equal(5, controller.AbilityReadyIndicators.Length);
        var cloned = Abilities(clone);
        // The clone gets fresh copies of the extras rather than the source's objects.
        Assert.Equal(new[] { "Blink(Clone)", "Revive(Clone)" }, cloned.Skip(3).Select(a => a.name));
        Assert.DoesNotContain(sourceAbilities[3], cloned);
        // The revive copy on the clone starts inactive.
        Assert.False(cloned[4].gameObject.activeSelf);
        Assert.Equal(5, clone.AbilityReadyIndicators.Length);
        Assert.Same(icons.GetSprite(6), clone.AbilityReadyIndicators[4].GetPrimarySprite());
        // The extra that is the player's ReviveInstance starts ready; the other waits.
        Assert.Equal(new[] { -1.5f, 0f }, Cooldowns(clone).Skip(3).Select(f => (float)f));

        // A player loaded without AllIcons has no extras, so the clone also has just three
        // abilities.
        var icons3 = PluginHost.Fresh(2);
        var plain = Screens.KeyboardPlayer(2, icons3);
        var session = Screens.Match(icons3, plain);
        session.SpawnPlayers();
        Assert.Equal(3, Abilities(PlayerCollision.SpawnClone(plain, session.slimeControllers[0], Vec2.zero)).Count);
    }
}
