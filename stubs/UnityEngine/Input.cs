// Stand-in for Unity's Input System package: devices, button controls and the keys the code names.
// The host presses and releases buttons through Engine.cs.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key { Enter, UpArrow, DownArrow, W, A, S, D, Space, Q, E, LeftShift, R, F, V, G, T, F7, F8, F9, F10 }

    public class InputControl
    {
        public string name;
        public InputDevice device;
    }

    public class InputDevice
    {
        static int nextDeviceId;
        public readonly int deviceId = ++nextDeviceId;

        internal ButtonControl Button(string name) { return new ButtonControl { name = name, device = this }; }
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            // Keys are named by their enum names here, such as "UpArrow", unlike the Input System,
            // whose key controls use camel case, such as "upArrow".
            foreach (Key k in System.Enum.GetValues(typeof(Key))) keys[k] = new KeyControl { name = k.ToString(), device = this };
        }

        public KeyControl this[Key key] { get { return keys[key]; } }
        public KeyControl enterKey { get { return keys[Key.Enter]; } }
        public KeyControl f7Key { get { return keys[Key.F7]; } }
        public KeyControl f8Key { get { return keys[Key.F8]; } }
        public KeyControl f9Key { get { return keys[Key.F9]; } }
        public KeyControl f10Key { get { return keys[Key.F10]; } }
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }
        public readonly ButtonControl middleButton;
        public Mouse() { middleButton = Button("middleButton"); }
    }

    public sealed class Gamepad : InputDevice
    {
        public readonly ButtonControl aButton, bButton, xButton, yButton, leftShoulder, rightShoulder, startButton;
        public readonly ButtonControl rightTrigger, leftTrigger, rightStickButton, leftStickButton;
        public readonly DpadControl dpad;

        public Gamepad()
        {
            aButton = Button("buttonSouth");
            bButton = Button("buttonEast");
            xButton = Button("buttonWest");
            yButton = Button("buttonNorth");
            leftShoulder = Button("leftShoulder");
            rightShoulder = Button("rightShoulder");
            startButton = Button("start");
            rightTrigger = Button("rightTrigger");
            leftTrigger = Button("leftTrigger");
            rightStickButton = Button("rightStickPress");
            leftStickButton = Button("leftStickPress");
            // These buttons are named "dpad/up" and "dpad/down" here, unlike the Input System,
            // where those strings are paths and the names are "up" and "down".
            dpad = new DpadControl { name = "dpad", device = this, up = Button("dpad/up"), down = Button("dpad/down") };
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal int pressedFrame = -1;
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get { return pressedFrame == Engine.FrameCount; } }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class DpadControl : InputControl
    {
        public ButtonControl up, down;
    }
}
