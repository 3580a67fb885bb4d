/*
 * Patches the mid-game ability selector so its replacement grid covers the extra slots. Vanilla
 * SetPlayer runs between Rt.BeforeMidGameSetPlayer and Rt.RestoreMidGameSetPlayer, with the
 * MidGameState handed from prefix to postfix. The finalizer restores too, so the changes are
 * undone even when SetPlayer throws. The grid is only set up in the postfix. Up and Down skip
 * vanilla when Rt.MoveMidGameRow handles the step, and each choice update is saved.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MultiAbilitySlots
{
    // Build the replacement grid every time the UI is opened for a (new) player.
    [HarmonyPatch(typeof(MidGameAbilitySelect), "SetPlayer")]
    internal static class MidGameSetPlayerPatch
    {
        private static void Prefix(MidGameAbilitySelect __instance, ref MidGameState __state)
        {
            Rt.BeforeMidGameSetPlayer(__instance, ref __state);
        }

        private static void Postfix(MidGameAbilitySelect __instance, MidGameState __state)
        {
            Rt.RestoreMidGameSetPlayer(__instance, __state);
            Rt.SetupMidGameSelector(__instance);
        }

        private static Exception Finalizer(MidGameAbilitySelect __instance, Exception __exception, MidGameState __state)
        {
            Rt.RestoreMidGameSetPlayer(__instance, __state);
            return __exception;
        }
    }

    // Up/Down navigation over the extended replacement grid.
    [HarmonyPatch(typeof(MidGameAbilitySelect), "Down")]
    internal static class MidGameDownPatch
    {
        private static bool Prefix(MidGameAbilitySelect __instance)
        {
            // MoveMidGameRow returns true when it handled the step. Negating that skips vanilla
            // Down in that case and lets vanilla run otherwise.
            return !Rt.MoveMidGameRow(__instance, 1);
        }
    }

    [HarmonyPatch(typeof(MidGameAbilitySelect), "Up")]
    internal static class MidGameUpPatch
    {
        private static bool Prefix(MidGameAbilitySelect __instance)
        {
            return !Rt.MoveMidGameRow(__instance, -1);
        }
    }

    [HarmonyPatch(typeof(MidGameAbilitySelect), "UpdatePlayerAbilityChoices")]
    internal static class MidGameChoicePatch
    {
        private static void Postfix(MidGameAbilitySelect __instance)
        {
            Rt.SaveMidGameChoice(__instance);
        }
    }
}
