using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MultiAbilitySlots
{
    [HarmonyPatch(typeof(AbilitySelectController), "UpdateAnimation")]
    internal static class AbilitySelectAnimationPatch
    {
        private static void Prefix(AbilitySelectController __instance)
        {
            // Runs before vanilla UpdateAnimation reads its targets.
            Rt.EnsureAbilitySelectAnimationTargets(__instance);
        }

        // Circle placement happens later in LateUpdate. Keep all four circles and the
        // selector arrow in the midground while a losing AbilitySelectController still owns
        // one of the two shared arena camera layers.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(AbilitySelectController __instance)
        {
            Rt.LiftOpenLossAbilityCircles(__instance);
            Rt.LiftOpenLossSelectorArrow(__instance);
        }
    }
}
