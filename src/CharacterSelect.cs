/*
 * Harmony patches on the character-select box build the extra ability slots when a box wakes. They
 * save the player's choice after every vanilla init update and every slot selection. While the box
 * is in the ability menu with an inserted slot focused, the LateUpdate prefix takes over the
 * confirm press: it saves, opens the ability grid and skips vanilla LateUpdate for that frame. The
 * LateUpdate postfix maintains the extra slots every frame. ExtraSelectPatch finds the owning box
 * through Rt.BoxesBySlot, keyed by the SelectAbility instance id.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MultiAbilitySlots
{
    // Build the extra slots as soon as a box exists, then persist every change made inside.
    [HarmonyPatch(typeof(CharacterSelectBox), "Awake")]
    internal static class CharacterSelectAwakePatch
    {
        private static void Postfix(CharacterSelectBox __instance)
        {
            Rt.BuildBox(__instance, Rt.Effective());
        }
    }

    [HarmonyPatch(typeof(CharacterSelectBox), "UpdatePlayerInit")]
    internal static class CharacterSelectSavePatch
    {
        private static void Postfix(CharacterSelectBox __instance)
        {
            Rt.SaveChoice(__instance);
        }
    }

    [HarmonyPatch(typeof(SelectAbility), "Select")]
    internal static class ExtraSelectPatch
    {
        private static void Postfix(SelectAbility __instance)
        {
            SlotRef sr;
            // A SelectAbility with no entry in the map, or a null entry, saves nothing.
            if (Rt.BoxesBySlot.TryGetValue(__instance.GetInstanceID(), out sr) && sr != null)
                Rt.SaveChoice(sr.Box);
        }
    }

    // Input: make the inserted slots reachable with the vanilla Up/Down navigation and let
    // every slot confirm by pressing the vanilla key again (A/Enter) once it has focus.
    [HarmonyPatch(typeof(CharacterSelectBox), "LateUpdate")]
    internal static class CharacterSelectLateUpdatePatch
    {
        private static bool Prefix(CharacterSelectBox __instance)
        {
            // Only in ABILITY state; elsewhere keep vanilla behaviour entirely.
            object rawState = Rt.GetField<object>(__instance, "menuState");
            // menuState comes back boxed and is compared to 1 as an int. A null value or any other
            // state leaves vanilla LateUpdate fully in charge.
            if (rawState == null || Convert.ToInt32(rawState) != 1) return true;

            BoxState st;
            if (!Rt.SlotsByBox.TryGetValue(__instance.GetInstanceID(), out st) || st == null) return true;

            var selectables = Rt.GetField<System.Collections.Generic.List<SelectableMonoBehaviour>>(__instance, "selectables");
            int selected = Rt.GetField<int>(__instance, "selectedIndex");
            // Focus on a vanilla row falls back to vanilla handling, so only inserted slots take
            // this confirm path.
            if (!Rt.IsExtraIndex(st, selectables, selected)) return true;

            bool confirm;
            if (Rt.GetField<bool>(__instance, "UseskeyboardMouse"))
            {
                Keyboard kb = Keyboard.current;
                confirm = kb != null && kb.enterKey.wasPressedThisFrame;
            }
            else
            {
                Gamepad pad = Rt.GetField<Gamepad>(__instance, "currentGamePad");
                confirm = pad != null && pad.aButton.wasPressedThisFrame;
            }
            // Without a confirm press this frame, vanilla LateUpdate still runs, so Up/Down
            // navigation away from the extra slot keeps working.
            if (!confirm) return true;

            // The choice is saved before the grid opens. Returning false skips vanilla LateUpdate,
            // so the same press is not handled a second time.
            Rt.SaveChoice(__instance);
            __instance.EnterAbilityGrid();
            return false;
        }

        private static void Postfix(CharacterSelectBox __instance)
        {
            Rt.MaintainExtraSlots(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterSelectBox), "SetSelected")]
    internal static class CharacterSelectArrowPatch
    {
        /// <summary>
        /// __0 is the index passed to SetSelected, handed on so the arrow is placed for the newly
        /// selected row.
        /// </summary>
        private static void Postfix(CharacterSelectBox __instance, int __0)
        {
            Rt.FixCharacterArrow(__instance, __0);
        }
    }
}
