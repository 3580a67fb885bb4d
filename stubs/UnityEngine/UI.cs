// Stand-in for Unity's UI packages: UnityEngine.UI (Graphic, Image, Selectable), TextMeshPro (TMPro),
// UnityEngine.Events (UnityEvent with persistent listeners), UnityEngine.EventSystems (pointer
// interfaces) and UnityEngine.SceneManagement.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public Material material;

        public CanvasRenderer canvasRenderer
        {
            get { return GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>(); }
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Selectable : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        sealed class Listener
        {
            internal Object Target;
            internal string Method;
            internal object[] Arguments;
        }

        readonly List<Listener> persistent = new List<Listener>();

        // What the editor would have serialised: a target, a method name and its arguments.
        public void AddPersistentListener(Object target, string methodName, params object[] arguments)
        {
            persistent.Add(new Listener { Target = target, Method = methodName, Arguments = arguments });
        }

        public int GetPersistentEventCount() { return persistent.Count; }
        public string GetPersistentMethodName(int index) { return persistent[index].Method; }

        public void Invoke()
        {
            foreach (Listener l in persistent)
            {
                // Only persistent listeners are kept and called here; Unity's UnityEvent also
                // holds runtime listeners added through AddListener, which this stub has no way to
                // add.
                if (l.Target == null) continue;
                MethodInfo m = l.Target.GetType().GetMethod(l.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m.Invoke(l.Target, l.Arguments);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class PointerEventData { }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { name = Engine.SceneName }; }
    }
}
