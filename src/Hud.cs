/*
 * Routes ability input past the vanilla count. AbilityButtonIsDown answers those indices from
 * Rt.ExtraInputHeld, and each host input packet gets the extra input added.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MultiAbilitySlots
{
    [HarmonyPatch(typeof(Player), "AbilityButtonIsDown")]
    internal static class ExtraAbilityInputPatch
    {
        private static bool Prefix(Player __instance, int index012, ref bool __result)
        {
            // Example: with Rt.VanillaAbilities at 3, index 4 skips vanilla and asks for extra
            // slot 1.
            if (index012 < Rt.VanillaAbilities) return true;
            __result = Rt.ExtraInputHeld(__instance, index012 - Rt.VanillaAbilities);
            return false;
        }
    }

    [HarmonyPatch(typeof(Host), "CurrentInputAsPacket")]
    internal static class ExtraAbilityPacketPatch
    {
        private static void Postfix(int __0, ref InputPacket __result)
        {
            Rt.PutExtraInputInPacket(__0, ref __result);
        }
    }
}
