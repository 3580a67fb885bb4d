// The host's side of the Unity stand-in: runs frames (Update, LateUpdate, OnGUI, then this frame's
// presses clear and pending Destroys happen), presses buttons, clicks IMGUI buttons by their text
// and sends pointer events to an object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        static List<string> drawing = new List<string>();
        static string pendingClick;

        public static int FrameCount { get; private set; }
        public static string SceneName = "MainMenu";
        // What OnGUI drew in the last frame, as "label TEXT", "button TEXT" and "area".
        public static List<string> Drawn { get; private set; } = new List<string>();

        static Engine()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            FrameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Run("Update");
            Run("LateUpdate");
            drawing = new List<string>();
            Run("OnGUI");
            Drawn = drawing;
            pendingClick = null;
            foreach (Object o in Object.PendingDestroy.ToArray()) if (!o.destroyed) o.DestroyNow();
            Object.PendingDestroy.Clear();
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        // Holds the button down from the next frame on; wasPressedThisFrame is true in that frame.
        public static void Press(ButtonControl button)
        {
            button.isPressed = true;
            button.pressedFrame = FrameCount + 1;
        }

        public static void Release(ButtonControl button) { button.isPressed = false; }

        // Presses the button for one frame.
        public static void Tap(ButtonControl button)
        {
            Press(button);
            Frame();
            Release(button);
        }

        // Clicks the IMGUI button with this text in the next frame.
        public static void Click(string buttonText) { pendingClick = buttonText; }

        public static void PointerEnter(GameObject target)
        {
            foreach (IPointerEnterHandler h in target.components.OfType<IPointerEnterHandler>().ToArray()) h.OnPointerEnter(new PointerEventData());
        }

        public static void PointerClick(GameObject target)
        {
            foreach (IPointerClickHandler h in target.components.OfType<IPointerClickHandler>().ToArray()) h.OnPointerClick(new PointerEventData());
        }

        internal static void Draw(string what) { drawing.Add(what); }

        internal static bool TakeClick(string text)
        {
            if (pendingClick != text) return false;
            pendingClick = null;
            return true;
        }

        static void Run(string message)
        {
            foreach (Behaviour b in Object.Live.OfType<Behaviour>().ToArray())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
        }

        // Calls a message method (Awake, Update, ...) as Unity does, whatever its access.
        internal static void Call(Component c, string message)
        {
            var key = new KeyValuePair<Type, string>(c.GetType(), message);
            MethodInfo m;
            if (!methods.TryGetValue(key, out m))
            {
                for (Type t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
    }
}
