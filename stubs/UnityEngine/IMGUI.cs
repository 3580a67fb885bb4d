// Stand-in for Unity's immediate-mode GUI: GUI and GUILayout record what is drawn, so the host can
// read it, and a button reports the click the host made on it (Engine.Click).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUIStyle { }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static void Label(Rect position, string text) { Engine.Draw("label " + text); }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { Engine.Draw("area"); }
        public static void EndArea() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Label(string text) { Engine.Draw("label " + text); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Engine.Draw("button " + text);
            return Engine.TakeClick(text);
        }
    }
}
