// Stand-in for the host game's own assembly (Assembly-CSharp): the classes, fields and methods the
// plug-in reads, calls and patches, each doing the plain vanilla work around which the patches act.
// Patched methods are kept out of line so that Harmony's detours are always taken.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BoplFixedMath;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace BoplFixedMath
{
    // Fixed point with 16 fraction bits.
    public struct Fix
    {
        public long raw;
        public static readonly Fix Zero = new Fix();
        public static explicit operator Fix(float f) { return new Fix { raw = (long)Math.Round(f * 65536.0) }; }
        public static explicit operator float(Fix f) { return f.raw / 65536f; }
        public static Fix operator -(Fix a, Fix b) { return new Fix { raw = a.raw - b.raw }; }
        public static bool operator <=(Fix a, Fix b) { return a.raw <= b.raw; }
        public static bool operator >=(Fix a, Fix b) { return a.raw >= b.raw; }
    }
}

public struct Vec2
{
    public Fix x, y;
    public static Vec2 zero { get { return new Vec2(); } }
}

public class FixTransform : MonoBehaviour
{
    public static GameObject InstantiateFixed(GameObject prefab, Vec2 position)
    {
        return UnityEngine.Object.Instantiate(prefab, null);
    }
}

public class NamedSprite
{
    public Sprite sprite;
    public GameObject associatedGameObject;
}

public class NamedSpriteList
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
    public int IndexOf(Sprite sprite) { return sprites.FindIndex(s => s.sprite == sprite); }
    public int IndexOf(string prefabName) { return sprites.FindIndex(s => s.associatedGameObject != null && s.associatedGameObject.name == prefabName); }
    public Sprite GetSprite(int index) { return sprites[index].sprite; }
}

public class AbilityMonoBehaviour : MonoBehaviour
{
    public int timesUsed;
    public void Use() { timesUsed++; }
}

public class Revive : MonoBehaviour { }

public class AbilityReadyIndicator : MonoBehaviour
{
    Sprite primarySprite;
    public bool initialized;
    public void Init() { initialized = true; }
    public void SetSprite(Sprite sprite, bool primary) { if (primary) primarySprite = sprite; }
    public Sprite GetPrimarySprite() { return primarySprite; }
}

public class FollowTransform : MonoBehaviour
{
    public Transform Leader;
    public Vector3 PositionOffset;
    public bool initializedPosition;

    void LateUpdate()
    {
        if (Leader == null) return;
        transform.position = Leader.position + PositionOffset;
        initializedPosition = true;
    }
}

public class Player
{
    // Menu order of the eight vanilla bindings; the abilities are the last three.
    public const int FirstAbilityBinding = 5;
    public int Id;
    public bool IsLocalPlayer = true;
    public bool UsesKeyboardAndMouse;
    public bool ignoreAllInputs;
    public InputDevice inputDevice;
    public Revive ReviveInstance;
    public SteamId steamId;
    public InputControl[] CustomKeyBinding;
    public List<GameObject> Abilities = new List<GameObject>();
    public List<Sprite> AbilityIcons = new List<Sprite>();
    // The select button: the local one as pressed, a remote one as his input packets set it.
    public bool selectButtonDown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButtonIsDown(int index012)
    {
        if (ignoreAllInputs || index012 > 2 || CustomKeyBinding == null) return false;
        ButtonControl button = CustomKeyBinding[FirstAbilityBinding + index012] as ButtonControl;
        return button != null && button.isPressed;
    }

    public bool SelectButton_isDown() { return selectButtonDown; }
}

public class PlayerHandler
{
    public static PlayerHandler instance;
    public List<Player> players = new List<Player>();
    public static PlayerHandler Get() { return instance; }
    public List<Player> PlayerList() { return players; }
    public Player GetPlayer(int id) { return players.Find(p => p.Id == id); }
}

public class SlimeController : MonoBehaviour
{
    List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public AbilityReadyIndicator[] AbilityReadyIndicators;
    Fix[] abilityCooldownTimers = new Fix[3];
    public NamedSpriteList abilityIcons;
    int playerId;

    public int GetPlayerId() { return playerId; }

    // A clone (isClone) gets the three vanilla abilities only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(bool isClone, Player player)
    {
        playerId = player.Id;
        abilities = new List<AbilityMonoBehaviour>();
        int count = isClone ? 3 : player.Abilities.Count;
        for (int i = 0; i < count; i++)
            abilities.Add(FixTransform.InstantiateFixed(player.Abilities[i], Vec2.zero).GetComponent<AbilityMonoBehaviour>());
        abilityCooldownTimers = new Fix[3];
        AbilityReadyIndicators = new AbilityReadyIndicator[3];
        for (int i = 0; i < 3; i++)
        {
            var go = new GameObject("Ability Ready Indicator " + (i + 1));
            var indicator = go.AddComponent<AbilityReadyIndicator>();
            indicator.Init();
            indicator.SetSprite(player.AbilityIcons[i], true);
            var follow = go.AddComponent<FollowTransform>();
            follow.Leader = transform;
            follow.PositionOffset = new Vector3(i - 1f, 2f, 0f);
            go.transform.localPosition = follow.PositionOffset;
            AbilityReadyIndicators[i] = indicator;
        }
    }

    // The ability loop: every held ability whose cooldown is over fires and starts its cooldown.
    void Update()
    {
        Player player = PlayerHandler.Get() == null ? null : PlayerHandler.Get().GetPlayer(playerId);
        if (player == null) return;
        for (int i = 0; i < abilities.Count; i++)
        {
            abilityCooldownTimers[i] = abilityCooldownTimers[i] - (Fix)Time.deltaTime;
            if (player.AbilityButtonIsDown(i) && abilityCooldownTimers[i] <= Fix.Zero)
            {
                if (abilities[i] != null) abilities[i].Use();
                abilityCooldownTimers[i] = (Fix)1f;
            }
        }
    }

    // A picked-up ability takes the last slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdditionalAbility(GameObject abilityPrefab, Sprite icon)
    {
        int slot = abilities.Count - 1;
        abilities[slot] = FixTransform.InstantiateFixed(abilityPrefab, Vec2.zero).GetComponent<AbilityMonoBehaviour>();
        AbilityReadyIndicators[slot].SetSprite(icon, true);
        abilityCooldownTimers[slot] = Fix.Zero;
    }
}

public class GameSessionHandler : MonoBehaviour
{
    public SlimeController[] slimeControllers;
    public NamedSpriteList abilityIcons;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayers()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        slimeControllers = new SlimeController[players.Count];
        for (int i = 0; i < players.Count; i++)
        {
            var controller = new GameObject("Player " + players[i].Id).AddComponent<SlimeController>();
            controller.abilityIcons = abilityIcons;
            controller.Init(false, players[i]);
            slimeControllers[i] = controller;
        }
    }
}

public static class PlayerCollision
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SlimeController SpawnClone(Player player, SlimeController slimeContToRevive, Vec2 position)
    {
        var clone = new GameObject("Player " + player.Id + " Clone").AddComponent<SlimeController>();
        clone.abilityIcons = slimeContToRevive.abilityIcons;
        clone.Init(true, player);
        return clone;
    }
}

public struct InputPacket
{
    public bool select;
}

public class Host
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public InputPacket CurrentInputAsPacket(int playerId)
    {
        Player player = PlayerHandler.Get().GetPlayer(playerId);
        return new InputPacket { select = player != null && player.SelectButton_isDown() };
    }
}

public class SteamConnection
{
    public Connection connection;
}

public class SteamManager
{
    public static SteamManager instance;
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
}

public class SteamSocket
{
    // What vanilla handled, so the host can see it.
    public readonly List<byte[]> VanillaReceived = new List<byte[]>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
    {
        var bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, size);
        VanillaReceived.Add(bytes);
    }
}

public static class GameLobby
{
    public static bool isOnlineGame;
    public static bool isPlayingAReplay;
}

public class Settings
{
    public static Settings instance = new Settings();
    public int numberOfAbilities = 3;
    public static Settings Get() { return instance; }
}

public class AudioManager
{
    static readonly AudioManager instance = new AudioManager();
    public readonly List<string> Played = new List<string>();
    public static AudioManager Get() { return instance; }
    public void Play(string sound) { Played.Add(sound); }
}

public class SelectableMonoBehaviour : MonoBehaviour { }

public class SelectAbility : SelectableMonoBehaviour
{
    public Image abilityIconRenderer, BorderRenderer, circlesRenderer;
    public NamedSpriteList abilityIcons;
    public CharacterSelectBox csb;
    public bool Skip;
    public int SelectedIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Select(int index)
    {
        SelectedIndex = index;
        abilityIconRenderer.sprite = abilityIcons.GetSprite(index);
    }
}

public class AnimateInOutUI : MonoBehaviour
{
    public bool horizontalInstead;
    public float[] originalHeights;
}

public class CallOnHover : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
    public UnityEvent onHover = new UnityEvent();
    public UnityEvent onClick = new UnityEvent();
    public void OnPointerEnter(PointerEventData eventData) { onHover.Invoke(); }
    public void OnPointerClick(PointerEventData eventData) { onClick.Invoke(); }
}

public class PlayerInit
{
    public InputControl[] keybindOverride;
    public int[] abilities;
}

public class CharacterSelectBox : MonoBehaviour
{
    public enum MenuState : byte { CHARACTER, ABILITY, ABILITY_GRID }

    public MenuState menuState = MenuState.ABILITY;
    public List<SelectableMonoBehaviour> selectables;
    public int selectedIndex;
    public bool UseskeyboardMouse;
    public Gamepad currentGamePad;
    public List<Vector2> arrow_Separation_YPos;
    public List<Image> imagesToDisable;
    public AnimateInOutUI[] animateSelectables;
    public float[] originalAbilitySelectPos;
    public RectTransform arrows;
    public PlayerInit playerInit = new PlayerInit();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        menuState = MenuState.ABILITY;
    }

    // Up and Down move over the rows; confirm on one of the three ability rows opens the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (menuState != MenuState.ABILITY) return;
        bool up, down, confirm;
        if (UseskeyboardMouse)
        {
            Keyboard kb = Keyboard.current;
            up = kb[Key.UpArrow].wasPressedThisFrame;
            down = kb[Key.DownArrow].wasPressedThisFrame;
            confirm = kb.enterKey.wasPressedThisFrame;
        }
        else
        {
            if (currentGamePad == null) return;
            up = currentGamePad.dpad.up.wasPressedThisFrame;
            down = currentGamePad.dpad.down.wasPressedThisFrame;
            confirm = currentGamePad.aButton.wasPressedThisFrame;
        }
        if (down) SetSelected(Math.Min(selectedIndex + 1, selectables.Count - 1));
        else if (up) SetSelected(Math.Max(selectedIndex - 1, 0));
        else if (confirm && selectedIndex >= 2 && selectedIndex <= 4) EnterAbilityGrid();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelected(int index)
    {
        selectedIndex = index;
        if (arrows != null && index < arrow_Separation_YPos.Count)
            arrows.anchoredPosition = new Vector2(arrows.anchoredPosition.x, arrow_Separation_YPos[index].y);
    }

    public void SetSelectedHover(int index) { if (menuState == MenuState.ABILITY) SetSelected(index); }
    public void EnterAbilityGrid() { menuState = MenuState.ABILITY_GRID; }
    public void ClickEnterAbilityGrid() { EnterAbilityGrid(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerInit()
    {
        playerInit.abilities = new int[3];
        for (int i = 0; i < 3; i++) playerInit.abilities[i] = ((SelectAbility)selectables[2 + i]).SelectedIndex;
    }
}

public class KeyBindButton : MonoBehaviour
{
    public string[] KeyListGamePad, KeyListKeyboardMouse;
    public bool[] MouseOnlyKeyList;
    public Sprite[] CircleIndicators_gamePad, CircleIndicators_keyboard;
    public float[] indicatorRotations_keyboard;
    public TextMeshProUGUI[] bindingListLabels, bindingListChoices;
    public string[] keyListGamepad_spaced, KeyListKeyboardMouse_spaced;
    public CharacterSelectBox charSelectBox;
    public InputControl[] newBinding_keyboardMouse, newBinding_gamepad;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        keyListGamepad_spaced = KeyListGamePad.Select(k => " " + k + " ").ToArray();
        KeyListKeyboardMouse_spaced = KeyListKeyboardMouse.Select(k => " " + k + " ").ToArray();
    }

    // Shows the player's bindings in the choice rows and edits a copy of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetToPlayerChoices(Player player)
    {
        InputControl[] bindings = player.CustomKeyBinding;
        for (int i = 0; i < bindingListChoices.Length; i++)
            bindingListChoices[i].text = bindings[i] == null ? "" : bindings[i].name;
        var copy = (InputControl[])bindings.Clone();
        if (charSelectBox.UseskeyboardMouse) newBinding_keyboardMouse = copy;
        else newBinding_gamepad = copy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKeybind()
    {
        charSelectBox.playerInit.keybindOverride = charSelectBox.UseskeyboardMouse ? newBinding_keyboardMouse : newBinding_gamepad;
    }
}

public class MidGameAbilitySelect : MonoBehaviour
{
    public RectTransform[] Circles;
    public Image[] CircleImages;
    public int[] XPos;
    public int YPos;
    public Player player;
    public float circleDistance = 60f;
    public NamedSpriteList localAbilityIcons;
    // What vanilla SetPlayer last saw, and the row the arrow was last put at.
    public int seenCircles, seenNumberOfAbilities, arrowRow;

    // Vanilla knows three rows only: more circles or abilities make it fail.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayer(Player player)
    {
        seenCircles = Circles.Length;
        seenNumberOfAbilities = Settings.Get().numberOfAbilities;
        if (seenCircles > 3 || seenNumberOfAbilities > 3) throw new IndexOutOfRangeException("SetPlayer handles three rows");
        this.player = player;
        YPos = 0;
        XPos = new int[3];
        for (int i = 0; i < 3; i++)
        {
            XPos[i] = localAbilityIcons.IndexOf(player.Abilities[i].name);
            CircleImages[i].sprite = localAbilityIcons.GetSprite(XPos[i]);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Down() { YPos = (YPos + 1) % 3; AudioManager.Get().Play("navigateMenu"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Up() { YPos = (YPos + 2) % 3; AudioManager.Get().Play("navigateMenu"); }

    public void HoverCircle(int row) { YPos = row; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerAbilityChoices()
    {
        NamedSprite chosen = localAbilityIcons.sprites[XPos[YPos]];
        player.Abilities[YPos] = chosen.associatedGameObject;
        player.AbilityIcons[YPos] = chosen.sprite;
    }

    public void SyncArrowPositionToCurrentYPos() { arrowRow = YPos; }
}

public class AbilitySelectController : MonoBehaviour
{
    public MidGameAbilitySelect abilityCirclesParent;
    public Vector2[] abilityListOriginalPositions;
    public bool isOpen;
    public RectTransform arrow;

    void Update() { UpdateAnimation(); }

    // Puts every circle at its saved position while open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateAnimation()
    {
        if (!isOpen) return;
        RectTransform[] circles = abilityCirclesParent.Circles;
        for (int i = 0; i < circles.Length; i++) circles[i].anchoredPosition = abilityListOriginalPositions[i];
    }
}
