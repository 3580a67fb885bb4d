/*
 * Writes two text reports into the BepInEx root folder, overwriting them on each call and logging
 * the path written. DumpTypes reflects over every loadable type in the game assembly (the one
 * holding SlimeController). It keeps types or members whose names contain one of a fixed set of
 * lowercase substrings. DumpUi searches the scene for active TextMeshPro labels, active
 * Selectables and active game MonoBehaviours, each printed with its full hierarchy path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace MultiAbilitySlots
{
    internal static class Diagnostics
    {
        private static string OutPath(string file)
        {
            return Path.Combine(BepInEx.Paths.BepInExRootPath, file);
        }

        /// <summary>
        /// GetTypes throws when some types fail to load. The exception's Types array holds null for
        /// those, so the loaded ones are kept and the dump still runs.
        /// </summary>
        private static Type[] SafeTypes(Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                var list = new List<Type>();
                foreach (var t in ex.Types)
                    if (t != null) list.Add(t);
                return list.ToArray();
            }
        }

        /// <summary>
        /// Formats one member as an indented line, tagging static fields and methods; any other
        /// member kind falls back to its MemberType and name. Example: a static method with
        /// parameter (int a) and a void return prints as "method Void Name(Int32 a) [static]".
        /// </summary>
        private static string Describe(MemberInfo m)
        {
            var f = m as FieldInfo;
            if (f != null) return "  field  " + f.FieldType.Name + " " + f.Name + (f.IsStatic ? " [static]" : "");

            var me = m as MethodInfo;
            if (me != null)
            {
                var sb = new StringBuilder();
                sb.Append("  method ").Append(me.ReturnType.Name).Append(' ').Append(me.Name).Append('(');
                var ps = me.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(ps[i].ParameterType.Name).Append(' ').Append(ps[i].Name);
                }
                sb.Append(')');
                if (me.IsStatic) sb.Append(" [static]");
                return sb.ToString();
            }

            var p = m as PropertyInfo;
            if (p != null) return "  prop   " + p.PropertyType.Name + " " + p.Name;

            return "  " + m.MemberType + " " + m.Name;
        }

        /// <summary>
        /// Lower-casing makes the match case-insensitive, so a member named MaxAbilityCount passes
        /// through "abilitycount".
        /// </summary>
        private static bool Interesting(string name)
        {
            string n = name.ToLowerInvariant();
            return n.Contains("setting")
                || n.Contains("numberofability")
                || n.Contains("numabilit")
                || n.Contains("abilitycount")
                || n.Contains("optionsmenu")
                || n.Contains("abilitiesperplayer");
        }

        internal static void DumpTypes()
        {
            Assembly asm = typeof(SlimeController).Assembly;
            var sb = new StringBuilder();
            sb.AppendLine("Multi Ability Slots - type dump of " + asm.GetName().Name);
            sb.AppendLine();

            // DeclaredOnly keeps inherited members out, so each member is listed only under the
            // type that declares it.
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                      | BindingFlags.Instance | BindingFlags.DeclaredOnly;

            foreach (Type t in SafeTypes(asm))
            {
                // A type whose own name matches prints all its declared members. Otherwise only
                // matching members are listed, and the type is left out when none match.
                bool typeMatches = Interesting(t.Name);
                var members = new List<string>();
                // If reading the members throws, the type is still printed when its own name
                // matched, just without members.
                try
                {
                    foreach (MemberInfo m in t.GetMembers(flags))
                        if (typeMatches || Interesting(m.Name)) members.Add(Describe(m));
                }
                catch { }

                if (typeMatches || members.Count > 0)
                {
                    // A type with no base type, such as an interface, prints nothing after the
                    // colon.
                    sb.AppendLine((t.IsClass ? "class " : "type ") + t.FullName + " : " + (t.BaseType != null ? t.BaseType.Name : ""));
                    foreach (string line in members) sb.AppendLine(line);
                    sb.AppendLine();
                }
            }

            File.WriteAllText(OutPath("MultiAbilitySlots-types.txt"), sb.ToString());
            Rt.Log.LogInfo("Wrote " + OutPath("MultiAbilitySlots-types.txt"));
        }

        private static string PathOf(Transform t)
        {
            // Builds "Root/Child/Leaf" by prepending each parent's name while walking up to the
            // top of the hierarchy.
            var sb = new StringBuilder(t.name);
            while (t.parent != null)
            {
                t = t.parent;
                sb.Insert(0, t.name + "/");
            }
            return sb.ToString();
        }

        internal static void DumpUi()
        {
            var sb = new StringBuilder();
            Scene scene = SceneManager.GetActiveScene();
            sb.AppendLine("Multi Ability Slots - UI dump (scene: " + scene.name + ")");
            sb.AppendLine();

            // ---------------- TextMeshPro labels ----------------
            sb.AppendLine("== TEXT ==");
            TMP_Text[] texts = Object.FindObjectsOfType<TMP_Text>();
            foreach (TMP_Text t in texts)
            {
                // Destroyed objects and objects inactive in the hierarchy are skipped.
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                sb.AppendLine(PathOf(t.transform) + "  =>  \"" + t.text + "\"");
            }
            sb.AppendLine();

            // ---------------- Buttons / selectables (the clickable menu rows) ----------------
            sb.AppendLine("== INTERACTIVE ==");
            Selectable[] sels = Object.FindObjectsOfType<Selectable>();
            foreach (Selectable s in sels)
            {
                if (s == null || !s.gameObject.activeInHierarchy) continue;
                sb.AppendLine(PathOf(s.transform) + "  [" + s.GetType().Name + "]");
            }
            sb.AppendLine();

            // ---------------- Every MonoBehaviour, deduplicated by type ----------------
            sb.AppendLine("== ALL ACTIVE MONOBEHAVIOURS (game types only) ==");
            // The set holds whole "Type @ path" lines, so one type at several paths prints once
            // per path. Only exact repeats are dropped.
            var seen = new HashSet<string>();
            Assembly gameAsm = typeof(SlimeController).Assembly;
            MonoBehaviour[] mbs = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour m in mbs)
            {
                if (m == null || !m.gameObject.activeInHierarchy) continue;
                if (m.GetType().Assembly != gameAsm) continue; // skip Unity's own components
                string line = m.GetType().Name + "  @ " + PathOf(m.transform);
                if (seen.Add(line)) sb.AppendLine(line);
            }

            File.WriteAllText(OutPath("MultiAbilitySlots-ui.txt"), sb.ToString());
            Rt.Log.LogInfo("Wrote " + OutPath("MultiAbilitySlots-ui.txt"));
        }
    }
}
