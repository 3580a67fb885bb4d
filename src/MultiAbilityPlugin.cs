/*
 * BepInEx entry point. Awake binds the config entries into Cfg, hands the logger to Rt, applies
 * each Harmony patch class in the assembly and writes the type dump. Update calls Rt.NetworkUpdate
 * every frame and refreshes a gameplay flag twice a second. It also handles F10 (UI dump) and,
 * outside matches, F9 (panel toggle) and F7/F8 (extra count). OnGUI draws the count panel and a
 * short toast. The panel and the count hotkeys stop while any SlimeController exists, and count
 * changes are blocked online.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace MultiAbilitySlots
{
    [BepInPlugin(PluginGuid, "Multi Ability Slots", PluginVersion)]
    public sealed class MultiAbilityPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid    = "com.multiabilityslots.boplbattle";
        internal const string PluginVersion = "2.1.0";

        private string toastText = "";
        private float  toastUntil;
        private bool   showPanel = true;
        private bool   inGameplay;
        private float  nextGameplayCheck;
        private bool   loggedUpdate;
        private bool   loggedGui;

        private void Awake()
        {
            // HideAndDontSave keeps the plugin object hidden from the hierarchy and out of saved
            // scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            // Rt.Log has to be set before the patching and the type dump, since Diagnostics logs
            // through it.
            Rt.Log = Logger;

            // AcceptableValueRange holds the value to 1..6. The default 4 gives seven abilities in
            // total on top of the vanilla three.
            Cfg.Extra = Config.Bind("General", "ExtraAbilities", 4,
                new ConfigDescription("How many abilities to add on top of the vanilla three (1 to 6). "
                                      + "You can also change this in-game with the "
                                      + "on-screen panel or F7 / F8. Online matches are always limited to 1 extra ability.",
                                      new AcceptableValueRange<int>(1, 6)));
            Cfg.HudColumns = Config.Bind("HUD", "IndicatorColumns", 3,
                new ConfigDescription("Max number of ability-ready icons per row in the cluster that "
                                      + "replaces the 3rd vanilla icon.",
                                      new AcceptableValueRange<int>(1, 6)));
            Cfg.HudSpacing = Config.Bind("HUD", "IndicatorSpacing", 1.0f,
                new ConfigDescription("Multiplier for the distance between ability-ready icons above the player.",
                                      new AcceptableValueRange<float>(0.4f, 3.0f)));
            Cfg.ShowCountButton = Config.Bind("General", "ShowCountButton", true,
                "Show the on-screen '- / +' panel (F7 = fewer, F8 = more, F9 = hide/show panel) outside of matches.");

            var harmony = new Harmony(PluginGuid);
            int patched = 0, failed = 0;
            // Each class is patched on its own, so one failing target is logged and counted while
            // the rest still apply.
            foreach (Type t in typeof(MultiAbilityPlugin).Assembly.GetTypes())
            {
                // Only classes carrying a HarmonyPatch attribute, inherited ones included, are
                // handed to Harmony.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { harmony.CreateClassProcessor(t).Patch(); patched++; }
                catch (Exception ex) { failed++; Logger.LogError("PATCH FAILED: " + t.Name + " -> " + ex.GetType().Name + ": " + ex.Message); }
            }

            Logger.LogInfo("Multi Ability Slots " + PluginVersion + " loaded. Patches ok=" + patched
                           + " failed=" + failed + ". Extra abilities: " + Cfg.Extra.Value);

            // Write the dump once at startup - always - so maintainers can diff the game
            // version instead of guessing. The key-dependent UI dump stays on F10.
            try { Diagnostics.DumpTypes(); }
            catch (Exception ex) { Logger.LogWarning("Diagnostics dump failed: " + ex.Message); }
        }

        private void Update()
        {
            if (!loggedUpdate)
            {
                loggedUpdate = true;
                Logger.LogInfo("Update loop is running (F7 / F8 / F9 / F10 are active).");
            }
            Rt.NetworkUpdate();

            // The scan runs at most every 0.5 s of unscaled time, so it keeps going while the game
            // is paused, and inGameplay can lag by up to that long.
            if (Time.unscaledTime >= nextGameplayCheck)
            {
                nextGameplayCheck = Time.unscaledTime + 0.5f;
                try { inGameplay = FindObjectOfType<SlimeController>() != null; }
                catch { inGameplay = false; }
            }

            try
            {
                Keyboard kb = Keyboard.current;
                // With no keyboard present, all hotkeys are skipped for the frame.
                if (kb == null) return;

                // F10 dumps the UI component tree - used to place the extra icons in the HUD.
                if (kb.f10Key.wasPressedThisFrame) { Diagnostics.DumpUi(); Toast("UI dump written to BepInEx folder"); }

                // Hiding only affects the panel, never the feature itself.
                if (!Cfg.ShowCountButton.Value || inGameplay) return;
                if (kb.f9Key.wasPressedThisFrame) showPanel = !showPanel;
                if (Rt.IsOnline()) return;   // hybrid clients must always have matching counts
                // When F7 and F8 are pressed in the same frame, F7 wins.
                if (kb.f7Key.wasPressedThisFrame) Change(-1);
                else if (kb.f8Key.wasPressedThisFrame) Change(+1);
            }
            catch (Exception ex) { Logger.LogWarning("Hotkey handling failed: " + ex.Message); }
        }

        private void Change(int delta)
        {
            int current = Cfg.Extra.Value;
            // Clamped to the config's 1..6 range. Example: at 6, a press of F8 gives next = 6, so
            // only the "(maximum)" toast shows and SetExtraCount is not called.
            int next    = Mathf.Clamp(current + delta, 1, 6);
            if (next == current) { Toast("Extra abilities: " + current + (delta > 0 ? " (maximum)" : " (minimum)")); return; }

            Rt.SetExtraCount(next);
            Toast("Extra abilities: " + next + "  (total " + (Rt.VanillaAbilities + next) + ")");
        }

        /// <summary>
        /// Shows the message below the panel for 2.5 s of unscaled time. A new toast replaces the
        /// current one.
        /// </summary>
        private void Toast(string text) { toastText = text; toastUntil = Time.unscaledTime + 2.5f; }

        private void OnGUI()
        {
            if (!loggedGui)
            {
                loggedGui = true;
                Logger.LogInfo("OnGUI is running (the on-screen panel can be drawn).");
            }
            // Same gate as the hotkeys: during gameplay, or with the option off, nothing is drawn,
            // not even a pending toast.
            if (!Cfg.ShowCountButton.Value || inGameplay) return;

            const float w = 300f, h = 80f;
            if (showPanel)
            {
                // A 300x80 box centred horizontally, 8 px from the top. The toast below it starts
                // at 8 + 80 + 4 = 92 px.
                GUILayout.BeginArea(new Rect((Screen.width - w) * 0.5f, 8f, w, h), GUI.skin.box);
                if (Rt.IsOnline())
                    GUILayout.Label("Extra abilities: 1 (online matches are limited to 1)");
                else
                {
                    int n = Cfg.Extra.Value;
                    GUILayout.Label("Extra abilities: " + n + "  (total " + (Rt.VanillaAbilities + n) + ")   F7 / F8, F9 hides");
                    GUILayout.BeginHorizontal();
                    // The buttons go through Change, so they share clamping and toasts with F7/F8.
                    if (GUILayout.Button("-", GUILayout.Height(28f))) Change(-1);
                    if (GUILayout.Button("+", GUILayout.Height(28f))) Change(+1);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndArea();
            }

            if (Time.unscaledTime < toastUntil) GUI.Label(new Rect((Screen.width - 320f) * 0.5f, 8f + h + 4f, 320f, 24f), toastText);
        }
    }
}
