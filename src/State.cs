using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace MultiAbilitySlots
{
    // Per-CharacterSelectBox extras.
    internal sealed class BoxState
    {
        internal CharacterSelectBox        Box;
        internal readonly List<SelectAbility> Extras = new List<SelectAbility>();
        /// <summary>
        /// One entry per vanilla slot, so always three.
        /// </summary>
        internal Vector3[]                 VanillaScales = new Vector3[Rt.VanillaAbilities];
        internal float[]                   Targets = new float[Rt.VanillaAbilities];
        internal float                     SignedSpacing;
    }

    /// <summary>
    /// Maps an inserted SelectAbility back to its box and its position in that box.
    /// </summary>
    internal sealed class SlotRef
    {
        internal CharacterSelectBox Box;
        internal int Index;
    }

    // The plug-in's config entries, bound in MultiAbilityPlugin.Awake.
    internal static class Cfg
    {
        internal static ConfigEntry<int>   Extra;
        internal static ConfigEntry<int>   HudColumns;
        internal static ConfigEntry<float> HudSpacing;
        internal static ConfigEntry<bool>  ShowCountButton;
    }

    /// <summary>
    /// What BeforeMidGameSetPlayer changed for vanilla SetPlayer, so RestoreMidGameSetPlayer can
    /// put it back.
    /// </summary>
    internal sealed class MidGameState
    {
        internal Settings        Settings;
        internal FieldInfo       RawAbilityCountField;
        internal int             RawAbilityCount;
        internal bool            ChangedRawAbilityCount;
        internal RectTransform[] FullCircles;
    }

    // Per-AbilitySelectController bookkeeping of the circles' lift while the selector is open.
    internal sealed class LossCircleLiftState : MonoBehaviour
    {
        internal bool            Applied;
        internal RectTransform[] Circles;
        internal Vector2[]       BasePositions;
        internal Vector2[]       ShiftedPositions;
    }

    // Per-AbilitySelectController bookkeeping of the selector arrow's lift.
    internal sealed class LossArrowLiftState : MonoBehaviour
    {
        internal bool          Applied;
        internal RectTransform ArrowRoot;
        internal Vector2       ArrowBase;
        internal Vector2       ArrowShifted;
    }
}
