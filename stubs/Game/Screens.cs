// The host's side of the game stand-in: there are no scene files, so the screens the plug-in works
// on are built here in code with just the objects and fields they hold. Sprites are blank
// placeholders named after what they show.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Screens
{
    public static readonly string[] AbilityNames = { "Dash", "Grenade", "Bow", "Rock", "Blink", "Revive", "Spike", "Meteor", "Roll" };

    // Index 0 is no ability; each ability has its icon and an (inactive) prefab.
    public static NamedSpriteList AbilityIcons()
    {
        var list = new NamedSpriteList();
        list.sprites.Add(new NamedSprite { sprite = Sprite.Blank("No Ability") });
        foreach (string name in AbilityNames)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<AbilityMonoBehaviour>();
            if (name == "Revive") prefab.AddComponent<Revive>();
            list.sprites.Add(new NamedSprite { sprite = Sprite.Blank(name + " Icon"), associatedGameObject = prefab });
        }
        return list;
    }

    static T Ui<T>(string name, Transform parent, float y) where T : Component
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent);
        rect.anchoredPosition = new Vector2(0f, y);
        return typeof(T) == typeof(RectTransform) ? (T)(Component)rect : go.AddComponent<T>();
    }

    public static Player KeyboardPlayer(int id, NamedSpriteList icons)
    {
        Keyboard kb = Keyboard.current;
        var player = new Player { Id = id, UsesKeyboardAndMouse = true, inputDevice = kb };
        player.CustomKeyBinding = new InputControl[] { kb[Key.A], kb[Key.D], kb[Key.W], kb[Key.S], kb[Key.Space], kb[Key.Q], kb[Key.E], kb[Key.LeftShift] };
        return Loadout(player, icons);
    }

    public static Player PadPlayer(int id, Gamepad pad, NamedSpriteList icons)
    {
        var player = new Player { Id = id, inputDevice = pad };
        player.CustomKeyBinding = new InputControl[] { pad.leftShoulder, pad.rightShoulder, pad.yButton, pad.startButton, pad.aButton, pad.xButton, pad.bButton, pad.yButton };
        return Loadout(player, icons);
    }

    // The vanilla loadout: abilities 1, 2 and 3.
    static Player Loadout(Player player, NamedSpriteList icons)
    {
        for (int i = 1; i <= 3; i++)
        {
            player.Abilities.Add(icons.sprites[i].associatedGameObject);
            player.AbilityIcons.Add(icons.sprites[i].sprite);
        }
        return player;
    }

    // A character-select box: rows Character, Color, the three ability slots, Ready. Its Awake runs
    // when it opens (SetActive).
    public static CharacterSelectBox CharacterSelect(NamedSpriteList icons, bool keyboard, Gamepad pad, bool open = true)
    {
        var root = Ui<RectTransform>("Character Select Box", null, 0f).gameObject;
        root.SetActive(false);
        var box = root.AddComponent<CharacterSelectBox>();
        box.UseskeyboardMouse = keyboard;
        box.currentGamePad = pad;
        box.arrows = Ui<RectTransform>("Arrows", root.transform, 200f);
        box.originalAbilitySelectPos = new float[] { 100f, 0f, -100f };
        box.selectables = new List<SelectableMonoBehaviour>();
        box.arrow_Separation_YPos = new List<Vector2>();
        box.imagesToDisable = new List<Image>();
        var animators = new List<AnimateInOutUI>();
        float[] rowY = { 250f, 180f, 100f, 0f, -100f, -200f };
        for (int row = 0; row < rowY.Length; row++)
        {
            bool slot = row >= 2 && row <= 4;
            string name = slot ? "Ability Slot " + (row - 1) : new[] { "Character", "Color", "", "", "", "Ready" }[row];
            SelectableMonoBehaviour selectable = slot ? Ui<SelectAbility>(name, root.transform, rowY[row]) : Ui<SelectableMonoBehaviour>(name, root.transform, rowY[row]);
            box.selectables.Add(selectable);
            box.arrow_Separation_YPos.Add(new Vector2(40f, rowY[row]));
            box.imagesToDisable.Add(selectable.gameObject.AddComponent<Image>());
            if (!slot) continue;
            var ability = (SelectAbility)selectable;
            ability.gameObject.AddComponent<CanvasGroup>();
            var anim = ability.gameObject.AddComponent<AnimateInOutUI>();
            anim.originalHeights = new float[] { rowY[row] - 300f, rowY[row] };
            animators.Add(anim);
            ability.abilityIcons = icons;
            ability.csb = box;
            ability.abilityIconRenderer = Ui<Image>("Icon", ability.transform, 0f);
            ability.BorderRenderer = Ui<Image>("Border", ability.transform, 0f);
            ability.circlesRenderer = Ui<Image>("Circles", ability.transform, 0f);
            var hover = ability.abilityIconRenderer.gameObject.AddComponent<CallOnHover>();
            hover.onHover.AddPersistentListener(box, "SetSelectedHover", row);
            hover.onClick.AddPersistentListener(box, "ClickEnterAbilityGrid");
            ability.Select(row - 1);
        }
        box.animateSelectables = animators.ToArray();
        box.selectedIndex = 2;
        if (open) root.SetActive(true);
        return box;
    }

    // The key-binding menu with its eight vanilla rows, a row-step of 30 apart. Its Awake runs
    // when it opens.
    public static KeyBindButton KeyBindMenu(CharacterSelectBox box)
    {
        var root = Ui<RectTransform>("Key Bind Menu", null, 0f).gameObject;
        root.SetActive(false);
        var menu = root.AddComponent<KeyBindButton>();
        string[] rows = { "Left", "Right", "Up", "Down", "Jump", "Ability 1", "Ability 2", "Ability 3" };
        menu.charSelectBox = box;
        menu.KeyListGamePad = (string[])rows.Clone();
        menu.KeyListKeyboardMouse = (string[])rows.Clone();
        menu.MouseOnlyKeyList = new bool[8];
        menu.CircleIndicators_gamePad = new Sprite[8];
        menu.CircleIndicators_keyboard = new Sprite[8];
        for (int i = 0; i < 8; i++)
        {
            menu.CircleIndicators_gamePad[i] = Sprite.Blank("Pad Circle " + i);
            menu.CircleIndicators_keyboard[i] = Sprite.Blank("Keyboard Circle " + i);
        }
        menu.indicatorRotations_keyboard = new float[8];
        var labels = Ui<RectTransform>("Labels", root.transform, 0f);
        var choices = Ui<RectTransform>("Choices", root.transform, 0f);
        menu.bindingListLabels = new TextMeshProUGUI[8];
        menu.bindingListChoices = new TextMeshProUGUI[8];
        for (int i = 0; i < 8; i++)
        {
            menu.bindingListLabels[i] = Ui<TextMeshProUGUI>(rows[i] + " Label", labels, -30f * i);
            menu.bindingListLabels[i].text = rows[i];
            menu.bindingListChoices[i] = Ui<TextMeshProUGUI>(rows[i] + " Choice", choices, -30f * i);
        }
        root.SetActive(true);
        return menu;
    }

    // A match: the players in the PlayerHandler and the session handler that spawns them.
    public static GameSessionHandler Match(NamedSpriteList icons, params Player[] players)
    {
        PlayerHandler.instance = new PlayerHandler { players = new List<Player>(players) };
        var handler = new GameObject("Game Session").AddComponent<GameSessionHandler>();
        handler.abilityIcons = icons;
        return handler;
    }

    // The between-round selector: three circles a step of 60 apart, each with its icon as the first
    // child; the circles sit under the selector arrow.
    public static AbilitySelectController MidGameSelector(NamedSpriteList icons)
    {
        var controller = Ui<AbilitySelectController>("Ability Select Controller", null, 0f);
        controller.arrow = Ui<RectTransform>("Arrow", controller.transform, -20f);
        var selector = Ui<MidGameAbilitySelect>("Ability Circles", controller.arrow, 0f);
        selector.localAbilityIcons = icons;
        controller.abilityCirclesParent = selector;
        selector.Circles = new RectTransform[3];
        selector.CircleImages = new Image[3];
        controller.abilityListOriginalPositions = new Vector2[3];
        for (int i = 0; i < 3; i++)
        {
            var circle = Ui<RectTransform>("Circle " + (i + 1), selector.transform, -60f * i);
            selector.CircleImages[i] = Ui<Image>("Icon", circle, 0f);
            circle.gameObject.AddComponent<Image>();
            circle.gameObject.AddComponent<CallOnHover>().onHover.AddPersistentListener(selector, "HoverCircle", i);
            selector.Circles[i] = circle;
            controller.abilityListOriginalPositions[i] = circle.anchoredPosition;
        }
        return controller;
    }
}
