/*
 * Patches key binding, ability pickup and clone spawning so vanilla code sees the layout it
 * expects during each call. SetToPlayerChoices runs on a reordered binding array that the postfix
 * and finalizer swap back to the player's canonical one. UpdateKeybind is replaced: it copies the
 * extra bindings into Rt.ExtraBindings and writes a vanilla-ordered override into the box's
 * PlayerInit. Pickup is bracketed by BeginVanillaPickup/EndVanillaPickup. SpawnClone briefly trims
 * the revived slime's abilities and indicators to the vanilla count, then restores them and gives
 * the clone its extras.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MultiAbilitySlots
{
    [HarmonyPatch(typeof(KeyBindButton), "Awake")]
    internal static class KeyBindAwakePatch
    {
        private static void Prefix(KeyBindButton __instance)
        {
            Rt.PrepareKeyBindMenu(__instance);
        }

        private static void Postfix(KeyBindButton __instance)
        {
            Rt.FinishKeyBindMenu(__instance);
        }
    }

    [HarmonyPatch(typeof(KeyBindButton), "SetToPlayerChoices")]
    internal static class KeyBindPlayerChoicesPatch
    {
        /// <summary>
        /// Carries the player and the array the prefix replaced from the prefix to the postfix and
        /// finalizer.
        /// </summary>
        internal sealed class BindingState
        {
            internal Player Player;
            internal InputControl[] Canonical;
        }

        private static void Prefix(KeyBindButton __instance, Player player,
                                   ref BindingState __state)
        {
            // Extra bindings are ensured for the player even when no reordering follows.
            Rt.EnsureExtraBindings(player);
            int extras = Rt.ExtraRowsInMenu(__instance);
            if (player == null || extras <= 0)
                return;

            // State is created only when the array is swapped, so otherwise the postfix and
            // finalizer restore nothing.
            __state = new BindingState
            {
                Player = player,
                Canonical = player.CustomKeyBinding
            };
            player.CustomKeyBinding = Rt.ToBindingMenuOrder(player, extras);
        }

        private static void Postfix(BindingState __state)
        {
            if (__state == null || __state.Player == null) return;
            __state.Player.CustomKeyBinding = __state.Canonical;
        }

        private static Exception Finalizer(Exception __exception, BindingState __state)
        {
            // The finalizer also runs after a successful postfix, so the same original reference
            // may be assigned twice.
            if (__state != null && __state.Player != null)
                __state.Player.CustomKeyBinding = __state.Canonical;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(KeyBindButton), "UpdateKeybind")]
    internal static class KeyBindUpdatePatch
    {
        private static bool Prefix(KeyBindButton __instance)
        {
            CharacterSelectBox box = Rt.GetField<CharacterSelectBox>(__instance, "charSelectBox");
            if (box == null) return true;

            bool keyboard = Rt.GetField<bool>(box, "UseskeyboardMouse");
            InputControl[] vanilla = Rt.GetField<InputControl[]>(__instance,
                keyboard ? "newBinding_keyboardMouse" : "newBinding_gamepad");
            // Arrays no longer than the vanilla binding count go through vanilla UpdateKeybind.
            if (vanilla == null || vanilla.Length <= Rt.VanillaBindings) return true;

            // Example: with a vanilla array two entries longer than Rt.VanillaBindings, extras is
            // 2, and its first two entries are copied into the stored row.
            int extras = vanilla.Length - Rt.VanillaBindings;
            int key = Rt.GetBoxKey(box);
            // int.MinValue means the box has no key. No extras are stored, but the override below
            // is still written.
            if (key != int.MinValue)
            {
                InputControl[] row;
                // A missing or short row is resized to 6, the largest extra count the config
                // allows.
                if (!Rt.ExtraBindings.TryGetValue(key, out row) || row == null || row.Length < 6)
                {
                    row = Rt.Resize(row, 6);
                    Rt.ExtraBindings[key] = row;
                }
                for (int i = 0; i < extras && i < row.Length; i++)
                    row[i] = vanilla[i];
            }

            PlayerInit init = Rt.GetField<PlayerInit>(box, "playerInit");
            // PlayerInit is read, changed and written back through SetField so the box holds the
            // new override. Returning false then skips vanilla.
            init.keybindOverride = Rt.ToVanillaBindingOrder(vanilla, extras);
            Rt.SetField(box, "playerInit", init);
            return false;
        }
    }

    [HarmonyPatch(typeof(SlimeController), "AddAdditionalAbility")]
    internal static class AbilityPickupPatch
    {
        /// <summary>
        /// The state from BeginVanillaPickup reaches EndVanillaPickup from both the postfix and the
        /// finalizer, so on success it runs twice with the same state.
        /// </summary>
        private static void Prefix(SlimeController __instance, ref Rt.PickupState __state)
        {
            __state = Rt.BeginVanillaPickup(__instance);
        }

        private static void Postfix(SlimeController __instance, Rt.PickupState __state)
        {
            Rt.EndVanillaPickup(__instance, __state);
        }

        private static Exception Finalizer(SlimeController __instance, Exception __exception, Rt.PickupState __state)
        {
            Rt.EndVanillaPickup(__instance, __state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "SpawnClone")]
    internal static class SpawnClonePatch
    {
        internal sealed class CloneState
        {
            internal SlimeController Source;
            internal List<AbilityMonoBehaviour> Abilities;
            internal AbilityReadyIndicator[] Indicators;
        }

        // SpawnClone() reaches Init(true, ...), which instantiates exactly three vanilla
        // ability prefabs. Temporarily hiding the extra abilities avoids changing vanilla
        // Init's Cooldowns/SortAbilities/Start/UpdateCooldowns lifecycle and therefore
        // duplicate Start calls. The clone gets the same gameplay instances afterwards.
        private static void Prefix(SlimeController slimeContToRevive, ref CloneState __state)
        {
            if (slimeContToRevive == null) return;
            var abilities = Rt.GetField<List<AbilityMonoBehaviour>>(slimeContToRevive, "abilities");
            var indicators = Rt.GetField<AbilityReadyIndicator[]>(slimeContToRevive, "AbilityReadyIndicators");
            // A slime with only vanilla abilities, or with fewer indicators than abilities, keeps
            // __state null and passes through vanilla unchanged.
            if (abilities == null || abilities.Count <= Rt.VanillaAbilities || indicators == null || indicators.Length < abilities.Count) return;

            __state = new CloneState { Source = slimeContToRevive, Abilities = abilities, Indicators = indicators };
            var base3 = new List<AbilityMonoBehaviour>();
            var ind3 = new AbilityReadyIndicator[Rt.VanillaAbilities];
            // Example: with Rt.VanillaAbilities at 3, six abilities and six indicators are swapped
            // for new collections holding the first three. The original references wait in
            // __state.
            for (int i = 0; i < Rt.VanillaAbilities; i++) { base3.Add(abilities[i]); ind3[i] = indicators[i]; }
            Rt.SetField(slimeContToRevive, "abilities", base3);
            Rt.SetField(slimeContToRevive, "AbilityReadyIndicators", ind3);
        }

        private static void Postfix(Player player, SlimeController slimeContToRevive,
                                    ref SlimeController __result, CloneState __state)
        {
            if (__state == null) return;
            Rt.SetField(slimeContToRevive, "abilities", __state.Abilities);
            Rt.SetField(slimeContToRevive, "AbilityReadyIndicators", __state.Indicators);
            // The source's lists are already restored above, so a null clone simply gets no
            // extras.
            if (__result != null)
            {
                // Counted from the original list, e.g. six abilities give the clone three extras.
                int extraCount = __state.Abilities.Count - Rt.VanillaAbilities;
                Rt.AddExtrasToClone(__result, __state.Source, player, __state.Indicators, extraCount);
            }
        }

        private static Exception Finalizer(SlimeController slimeContToRevive, Exception __exception, CloneState __state)
        {
            // Also runs after a successful Postfix, which has already put the same lists back.
            // __state is only set when slimeContToRevive is non-null.
            if (__state != null && slimeContToRevive != null)
            {
                Rt.SetField(slimeContToRevive, "abilities", __state.Abilities);
                Rt.SetField(slimeContToRevive, "AbilityReadyIndicators", __state.Indicators);
            }
            return __exception;
        }
    }
}
