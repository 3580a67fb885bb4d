using System.Collections.Generic;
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
        internal Vector3[]                 VanillaScales = new Vector3[3];
        internal float[]                   Targets = new float[3];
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
}
