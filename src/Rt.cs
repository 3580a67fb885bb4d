/*
 * Gives each player up to six ability slots beyond the three stock ones by editing game objects'
 * private fields through reflection. On the character-select screen it clones the third stock
 * square once per extra, re-spaces the column and stores each input device's picks.
 * AddExtrasToPlayers then writes those picks into the player's loadout, and FinishSpawn gives each
 * spawned controller matching ready indicators and cooldown timers. Online and in replays only one
 * extra exists: its pick travels in small tagged packets resent every half second, and its button
 * rides in the select bit of the input packet. Shared state sits in static collections keyed by
 * Unity instance ID, by device key (-1 for keyboard, a pad's deviceId) or by player ID, so a box
 * must pass through BuildBox before SaveChoice or MaintainExtraSlots act on it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace MultiAbilitySlots
{
    // Extra ability slots: character select, key bindings, online sync, spawning and the between-round selector
    internal static partial class Rt
    {
        /// <summary>
        /// Receives every log line here, and none of the methods checks it for null, so it has to
        /// be assigned before any of them runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Number of stock ability slots; extras occupy loadout, indicator and cooldown indexes
        /// starting at this value, so extra i sits at index 3 + i.
        /// </summary>
        internal const int VanillaAbilities = 3;
        /// <summary>
        /// Number of stock binding rows; in menu order the extras come first and these eight
        /// follow, so menu row extraCount + k is stock binding k.
        /// </summary>
        internal const int VanillaBindings = 8;
        /// <summary>
        /// Packet type stored at byte 4; a hello carries one payload byte, the protocol version, at
        /// byte 5.
        /// </summary>
        internal const byte PacketHello = 1;
        /// <summary>
        /// Packet type stored at byte 4; a choice carries two 4-byte integers, the player ID at
        /// byte 5 and the icon index at byte 9, for 13 bytes in all.
        /// </summary>
        internal const byte PacketChoice = 2;
        /// <summary>
        /// Compared with the byte a peer's hello carries; a mismatch only logs a warning, and that
        /// peer's choice packets are still processed.
        /// </summary>
        internal const byte ProtocolVersion = 20;
        /// <summary>
        /// Ability icon list read from a select square's abilityIcons field; picks are indexes into
        /// its sprites, and AddExtrasToPlayers turns index 0 or any out-of-range pick into 1.
        /// </summary>
        internal static NamedSpriteList AllIcons;
        /// <summary>
        /// Added to each between-round circle's y while the selector is open, in anchored-position
        /// units.
        /// </summary>
        private const float LossCircleLift = 105f;
        /// <summary>
        /// Added to the selector arrow's y while the selector is open.
        /// </summary>
        private const float LossArrowLift = 95f;
        /// <summary>
        /// Base upward lift of the between-round circles in LiftLossSelector, and the default row
        /// step in CloneUiAbove when there is only one row to measure from.
        /// </summary>
        private const float LossBaseLift = 34f;

        /// <summary>
        /// Per-box layout state keyed by the CharacterSelectBox's instance ID; BuildBox creates an
        /// entry on the first build and AnyBoxAlive drops entries whose box was destroyed.
        /// </summary>
        internal static readonly Dictionary<int, BoxState> SlotsByBox = new Dictionary<int, BoxState>();
        /// <summary>
        /// Maps each extra square's instance ID to its box and extra index; BuildBox fills it and
        /// RemoveExtras deletes the entries of the squares it destroys.
        /// </summary>
        internal static readonly Dictionary<int, SlotRef> BoxesBySlot = new Dictionary<int, SlotRef>();
        /// <summary>
        /// First four bytes of every packet sent here; IsOurPacket rejects data that does not start
        /// with them.
        /// </summary>
        internal static readonly byte[] PacketMagic = new byte[] { 77, 65, 83, 49 };
        /// <summary>
        /// Player ID to icon index of the first extra slot in online games. Local entries come from
        /// SaveChoice, AddExtrasToPlayers and SaveMidGameChoice, remote ones from choice packets
        /// whose sender owns the player ID, and NetworkUpdate resends every entry.
        /// </summary>
        internal static readonly Dictionary<int, int> OnlineChoices = new Dictionary<int, int>();
        /// <summary>
        /// Steam IDs, as strings, of peers whose hello has arrived; only a peer's first hello is
        /// logged.
        /// </summary>
        internal static readonly HashSet<string> SeenOnlinePeers = new HashSet<string>();
        /// <summary>
        /// Device key to six icon indexes, one per extra slot; ChoicesFor creates and widens the
        /// arrays, and callers write straight into the array it returns.
        /// </summary>
        internal static readonly Dictionary<int, int[]> Choices = new Dictionary<int, int[]>();
        /// <summary>
        /// Device key to six controls, one per extra slot; EnsureExtraBindings fills null entries
        /// with the device defaults.
        /// </summary>
        internal static readonly Dictionary<int, InputControl[]> ExtraBindings = new Dictionary<int, InputControl[]>();
        /// <summary>
        /// Holds player.Id * 16 + slot for inputs already logged, so player 2 slot 1 gives 33. Keys
        /// stay distinct because slots run from 0 to 5.
        /// </summary>
        internal static readonly HashSet<int> VerifiedInput = new HashSet<int>();
        /// <summary>
        /// Instance IDs of between-round selectors already lifted; BeforeMidGameSetPlayer removes a
        /// selector's ID so that its next setup lifts it again.
        /// </summary>
        private static readonly HashSet<int> LossSelectorLiftApplied = new HashSet<int>();

        /// <summary>
        /// Reports whether any tracked box still exists and prunes dead entries along the way.
        /// Unity's overloaded == makes a destroyed box compare equal to null, which is how
        /// destroyed boxes are caught. Keys are gathered first and removed after the loop, because
        /// removing from a Dictionary while enumerating it throws. The list is only allocated when
        /// something is dead, and an empty dictionary returns false.
        /// </summary>
        internal static bool AnyBoxAlive()
        {
            bool any = false;
            List<int> dead = null;
            foreach (KeyValuePair<int, BoxState> entry in SlotsByBox)
            {
                if (entry.Value != null && entry.Value.Box != null)
                {
                    any = true;
                }
                else
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(entry.Key);
                }
            }
            if (dead != null)
            {
                foreach (int k in dead) SlotsByBox.Remove(k);
            }
            return any;
        }

        // 1..6 extra squares; every live box is rebuilt right away
        internal static void SetExtraCount(int n)
        {
            // Out-of-range requests are clamped before being stored, so 0 becomes 1 and 9 becomes
            // 6.
            n = Mathf.Clamp(n, 1, 6);
            Cfg.Extra.Value = n;
            // Enumerates a copy of the values so the rebuild can write to SlotsByBox without
            // breaking this loop.
            foreach (BoxState st in new List<BoxState>(SlotsByBox.Values))
            {
                // Rebuilds with Effective() rather than n, so online or during a replay every box
                // still shows one extra, whatever was just configured.
                if (st != null && st.Box != null) BuildBox(st.Box, Effective());
            }
            Log.LogInfo("Extra ability count set to " + n + ".");
        }

        // Vanilla spacing up to four slots; beyond that the column shares a fixed span (never below 0.45)
        static float SpacingFactor(int totalSlots)
        {
            const float crammedFactor = 0.78f;
            // Up to four slots in all, which means one extra, the stock factor is returned; 2.34 /
            // 3 is also 0.78, so the curve is continuous at four.
            if (totalSlots <= 4)
            {
                return crammedFactor;
            }
            // Shares a span of 2.34 among the gaps: 5 slots give 2.34 / 4 = 0.585, 6 give 0.468,
            // and 7 give 0.39, which the floor raises to 0.45.
            return Mathf.Max(0.45f, 2.34f / (totalSlots - 1));
        }

        // Moves a slot's animation target from oldTarget to newTarget
        internal static void AdjustAnimationTarget(SelectAbility slot, float oldTarget, float newTarget)
        {
            if (slot == null) return;
            // Both steps below apply this same offset; for an old target of 100 and a new one of
            // 70 the delta is -30.
            float delta = newTarget - oldTarget;

            // Shift the animator's cached heights unless it animates horizontally
            var anim = slot.GetComponent<AnimateInOutUI>();
            if (anim != null)
            {
                // Read by reflection; when the field is missing, GetField yields false, so the
                // heights are treated as vertical.
                bool horizontal = GetField<bool>(anim, "horizontalInstead");
                // The cached array is edited in place, so the animator sees the new values without
                // any write-back.
                var origHeights = GetField<float[]>(anim, "originalHeights");
                if (!horizontal && origHeights != null)
                {
                    for (int i = 0; i < origHeights.Length; i++)
                    {
                        origHeights[i] += delta;
                    }
                }
            }

            // Snap the rect as well if it still sits at the old target
            var rt = slot.GetComponent<RectTransform>();
            // The 1-unit tolerance snaps only a slot resting at its old target; a slot currently
            // elsewhere, such as one animated out, keeps its position.
            if (rt != null && Mathf.Abs(rt.anchoredPosition.y - oldTarget) < 1f)
            {
                Vector2 p = rt.anchoredPosition;
                p.y = newTarget;
                rt.anchoredPosition = p;
            }
        }

        // Inserts item right after `after`, or at the end when `after` is not in the array
        internal static AnimateInOutUI[] InsertAnimation(AnimateInOutUI[] source, AnimateInOutUI after, AnimateInOutUI item)
        {
            // With no source array the result is just the item, or null when the item is null too.
            if (source == null) return item == null ? null : new AnimateInOutUI[] { item };
            // Defaults to the end, so an `after` that is missing from the array makes the item
            // append.
            int index = source.Length;
            for (int i = 0; i < source.Length; i++)
            {
                if (source[i] == after)
                {
                    index = i + 1;
                    break;
                }
            }
            // Builds a new array one entry longer; the source is left unchanged, so callers must
            // store the returned array. A null item is still inserted as a null entry.
            var inserted = new AnimateInOutUI[source.Length + 1];
            for (int i = 0; i < index; i++) inserted[i] = source[i];
            inserted[index] = item;
            for (int i = index; i < source.Length; i++) inserted[i + 1] = source[i];
            return inserted;
        }

        /// <summary>
        /// Looks only at persistent listeners, the ones configured on the object rather than added
        /// from code with AddListener, and matches the method name exactly and case-sensitively. A
        /// null event counts as not calling it.
        /// </summary>
        internal static bool EventCalls(UnityEvent callback, string methodName)
        {
            if (callback == null) return false;
            for (int i = 0; i < callback.GetPersistentEventCount(); i++)
            {
                if (string.Equals(callback.GetPersistentMethodName(i), methodName, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Name prefix of every cloned square; FixCharacterArrow recognises extras by it, so clone
        /// names must keep starting with it.
        /// </summary>
        internal const string ExtraSlotName = "Extra Ability Slot";
        /// <summary>
        /// Sends pointer input on an extra square to a SlotPointer that holds its box and slot, in
        /// place of the stock handlers the square inherited by being cloned.
        /// </summary>
        internal static void InstallSlotPointer(CharacterSelectBox box, SelectAbility slot)
        {
            if (box == null || slot == null) return;

            bool redirected = false;
            // Replace the vanilla hover/click handlers with a SlotPointer
            foreach (var hover in slot.GetComponentsInChildren<CallOnHover>(true))
            {
                if (hover == null) continue;
                // Only handlers wired to the stock hover or click methods are replaced; any other
                // CallOnHover on the clone is left alone.
                if (!EventCalls(hover.onHover, "SetSelectedHover") && !EventCalls(hover.onClick, "ClickEnterAbilityGrid")) continue;
                GameObject target = hover.gameObject;
                // Unity defers the destroy to the end of the frame, so the component is only gone
                // from the next frame on.
                UnityEngine.Object.Destroy(hover);
                // An existing pointer is reused, so installing twice on the same object never
                // stacks components.
                SlotPointer pointer = target.GetComponent<SlotPointer>();
                if (pointer == null) pointer = target.AddComponent<SlotPointer>();
                pointer.Box = box;
                pointer.Slot = slot;
                redirected = true;
            }

            // No matching handler: attach the pointer to the icon, or to the slot itself
            if (!redirected)
            {
                // The icon renderer is looked up by its private field name; when it is absent, the
                // pointer goes on the slot object itself.
                Image icon = GetField<Image>(slot, "abilityIconRenderer");
                GameObject target = icon == null ? slot.gameObject : icon.gameObject;
                SlotPointer pointer = target.GetComponent<SlotPointer>();
                if (pointer == null) pointer = target.AddComponent<SlotPointer>();
                pointer.Box = box;
                pointer.Slot = slot;
            }
        }

        // Only the selectables/animator entries we added (tracked per box) are removed
        static void RemoveExtras(BoxState st)
        {
            CharacterSelectBox box = st.Box;
            var selectables = GetField<List<SelectableMonoBehaviour>>(box, "selectables");
            var arrowSeparations = GetField<List<Vector2>>(box, "arrow_Separation_YPos");
            var imagesToDisable = GetField<List<Image>>(box, "imagesToDisable");
            // The animator array is copied into a filtered array once per removed square and
            // written back only at the end.
            var animators = GetField<AnimateInOutUI[]>(box, "animateSelectables");

            foreach (SelectAbility slot in st.Extras)
            {
                if (slot == null) continue;
                if (selectables != null)
                {
                    // selectables, arrow_Separation_YPos and imagesToDisable are parallel lists,
                    // so the square's index is found in selectables and removed from all three;
                    // the length checks leave a shorter side list as it is.
                    int idx = selectables.IndexOf(slot);
                    if (idx >= 0)
                    {
                        selectables.RemoveAt(idx);
                        if (arrowSeparations != null && idx < arrowSeparations.Count) arrowSeparations.RemoveAt(idx);
                        if (imagesToDisable != null && idx < imagesToDisable.Count) imagesToDisable.RemoveAt(idx);
                    }
                }
                if (animators != null)
                {
                    var anim = slot.GetComponent<AnimateInOutUI>();
                    var list = new List<AnimateInOutUI>();
                    // Filters out the square's own animator; if the square has none, anim is null
                    // and only null entries are dropped.
                    foreach (AnimateInOutUI a in animators) if (a != anim) list.Add(a);
                    animators = list.ToArray();
                }
                BoxesBySlot.Remove(slot.GetInstanceID());
                // The GameObject is destroyed at the end of the frame, but by then the square is
                // already out of every list here.
                UnityEngine.Object.Destroy(slot.gameObject);
            }
            st.Extras.Clear();
            // Write the trimmed animator list back so repeated rebuilds don't accumulate dead entries
            if (animators != null) SetField(box, "animateSelectables", animators);
            // Keep the selected index inside the shortened list
            if (selectables != null && GetField<int>(box, "selectedIndex") >= selectables.Count)
            {
                // Index 4 is the third stock square; a list that shrank to five entries puts the
                // selection there, and shorter lists use their last entry.
                SetField(box, "selectedIndex", Math.Min(4, selectables.Count - 1));
            }
        }

        // Rebuilds the n extra squares of one character-select box
        internal static void BuildBox(CharacterSelectBox box, int n)
        {
            // Any earlier build is torn down first, so calling this again with a new n replaces
            // the squares rather than adding more.
            if (box == null) return;
            try
            {
                var selectables = GetField<List<SelectableMonoBehaviour>>(box, "selectables");
                // Indexes 2, 3 and 4 must hold the three stock ability squares, so a list of fewer
                // than five entries aborts with a warning.
                if (selectables == null || selectables.Count < 5)
                {
                    Log.LogWarning("CharacterSelectBox has an unexpected 'selectables' list ("
                        + (selectables == null ? "null" : selectables.Count.ToString()) + "); extra slots not built.");
                    return;
                }
                var base3 = new SelectAbility[] { selectables[2] as SelectAbility, selectables[3] as SelectAbility, selectables[4] as SelectAbility };
                // If any of them is not a SelectAbility, the build stops silently before any state
                // is created.
                for (int i = 0; i < base3.Length; i++) if (base3[i] == null) return;

                // First build for this box: remember the vanilla scales and targets
                int boxKey = box.GetInstanceID();
                // originalAbilitySelectPos holds the stock animation targets, indexed like the
                // three stock squares.
                float[] vanillaTargets = GetField<float[]>(box, "originalAbilitySelectPos");
                BoxState st;
                // The stock scales and targets are recorded once per box; later rebuilds scale
                // from these saved values, so repeated rebuilds never compound the shrink.
                if (!SlotsByBox.TryGetValue(boxKey, out st) || st == null)
                {
                    st = new BoxState { Box = box };
                    for (int b = 0; b < VanillaAbilities; b++)
                    {
                        st.VanillaScales[b] = base3[b].transform.localScale;
                        st.Targets[b] = vanillaTargets != null && vanillaTargets.Length > b ? vanillaTargets[b] : 0f;
                    }
                    SlotsByBox[boxKey] = st;
                }

                // Drop the old build but keep each square's chosen ability so the rebuild doesn't reroll it
                var ownedBefore = new List<int>();
                // Picks are captured before RemoveExtras destroys the squares; a null entry falls
                // back to the third stock square's pick.
                foreach (SelectAbility old in st.Extras)
                    ownedBefore.Add(old != null ? old.SelectedIndex : base3[2].SelectedIndex);
                RemoveExtras(st);

                int totalSlots = VanillaAbilities + n;
                float newFactor = SpacingFactor(totalSlots);
                // The stock squares shrink with the spacing: one extra (4 slots, factor 0.78)
                // gives 0.76, while four extras (7 slots, factor 0.45) give 0.76 * 0.45 / 0.78,
                // about 0.44.
                float squeeze = 0.76f * Mathf.Min(1f, newFactor / 0.78f);
                for (int i = 0; i < VanillaAbilities; i++)
                    base3[i].transform.localScale = st.VanillaScales[i] * squeeze;

                var arrowSeparations = GetField<List<Vector2>>(box, "arrow_Separation_YPos");
                var imagesToDisable = GetField<List<Image>>(box, "imagesToDisable");
                var animators = GetField<AnimateInOutUI[]>(box, "animateSelectables");

                // Each new animator is inserted after the previous one, so the chain runs third
                // square, extra 4, extra 5 and so on.
                AnimateInOutUI lastAnimator = base3[2].GetComponent<AnimateInOutUI>();

                for (int i = 0; i < n; i++)
                {
                    // Each extra is a full copy of the third stock square, already scaled down,
                    // under the same parent.
                    GameObject clone = UnityEngine.Object.Instantiate(base3[2].gameObject, base3[2].transform.parent);
                    clone.name = ExtraSlotName + " " + (4 + i);
                    // Siblings follow the third square in order, so hierarchy order matches column
                    // order.
                    clone.transform.SetSiblingIndex(base3[2].transform.GetSiblingIndex() + 1 + i);
                    SelectAbility se = clone.GetComponent<SelectAbility>();
                    if (se == null)
                    {
                        UnityEngine.Object.Destroy(clone);
                        // Skipped clones leave no gaps, because the indexes below come from
                        // st.Extras.Count, not from i.
                        continue;
                    }
                    // Point the clone at this box and make sure navigation does not skip it
                    SetField(se, "csb", box);
                    SetField(se, "Skip", false);
                    se.transform.localScale = base3[2].transform.localScale;

                    // Extras sit right after the third stock square at index 4, so the first is at
                    // 5 and the second at 6.
                    int index = 5 + st.Extras.Count;
                    selectables.Insert(index, se);

                    // Side lists are extended only when they already cover the stock entries,
                    // which keeps them index-aligned with selectables; the arrow separation at
                    // index 4 is reused.
                    if (arrowSeparations != null && arrowSeparations.Count >= 5)
                    {
                        // Reuse the third slot's arrow separation
                        arrowSeparations.Insert(Math.Min(index, arrowSeparations.Count), arrowSeparations[4]);
                    }
                    if (imagesToDisable != null && imagesToDisable.Count >= 5)
                    {
                        // A null image entry keeps the index aligned without adding anything to
                        // disable.
                        imagesToDisable.Insert(Math.Min(index, imagesToDisable.Count), null);
                    }
                    AnimateInOutUI animator = se.GetComponent<AnimateInOutUI>();
                    animators = InsertAnimation(animators, lastAnimator, animator);
                    lastAnimator = animator;
                    st.Extras.Add(se);
                }

                // InsertAnimation returns new arrays, so the final array has to be written back to
                // the box.
                SetField(box, "animateSelectables", animators);

                // Lays all slots out evenly around the stock centre. With stock targets 100, 0 and
                // -100 and one extra, the half-span is -100, the centre 0 and the new offset -78,
                // so the stock squares go to 117, 39 and -39 and the extra goes to -117.
                if (vanillaTargets != null && vanillaTargets.Length >= VanillaAbilities)
                {
                    float oldOffset = (vanillaTargets[2] - vanillaTargets[0]) * 0.5f;
                    float center = (vanillaTargets[0] + vanillaTargets[2]) * 0.5f;
                    float newOffset = oldOffset * newFactor;
                    // MaintainExtraSlots places extra i at the third square's live position plus
                    // this value times i + 1; its sign follows the direction of the stock column.
                    st.SignedSpacing = newOffset;
                    // Clones start with the third square's animation heights, so they are shifted
                    // from its current target; this is read before the loop below overwrites
                    // Targets[2].
                    float oldAnchorTarget = st.Targets[2];
                    for (int i = 0; i < st.Extras.Count; i++)
                    {
                        float target = center + newOffset * (VanillaAbilities + i - (totalSlots - 1) * 0.5f);
                        AdjustAnimationTarget(st.Extras[i], oldAnchorTarget, target);
                    }
                    for (int i = 0; i < VanillaAbilities; i++)
                    {
                        float target = center + newOffset * (i - (totalSlots - 1) * 0.5f);
                        AdjustAnimationTarget(base3[i], st.Targets[i], target);
                        // Stored so that the next rebuild shifts from these targets rather than
                        // from the stock ones.
                        st.Targets[i] = target;
                    }
                }

                // Refreshes the shared icon list, taking it from the first extra when one was
                // built.
                AllIcons = GetField<NamedSpriteList>(st.Extras.Count > 0 ? st.Extras[0] : base3[2], "abilityIcons");
                for (int i = 0; i < st.Extras.Count; i++)
                {
                    // Squares that existed before keep their pick; new squares start with the
                    // third stock square's pick.
                    int pick = i < ownedBefore.Count ? ownedBefore[i] : base3[2].SelectedIndex;
                    st.Extras[i].Select(pick);
                    BoxesBySlot[st.Extras[i].GetInstanceID()] = new SlotRef { Box = box, Index = i };
                    InstallSlotPointer(box, st.Extras[i]);
                }
                // Records the picks just restored, so a rebuild also updates the saved column and,
                // online, the broadcast choice.
                SaveChoice(box);
                Log.LogInfo("Character select box " + boxKey + " now shows " + st.Extras.Count + " extra ability slot(s).");
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed; changes made before it stay in place.
                Log.LogError("Could not build the extra character-select slots: " + ex);
            }
        }

        // Persist what this device is showing (online version lives in OnlineChoices)
        internal static void SaveChoice(CharacterSelectBox box)
        {
            if (box == null) return;
            BoxState st;
            if (!SlotsByBox.TryGetValue(box.GetInstanceID(), out st) || st == null)
                return;
            // The box's device key must be known; a box with neither keyboard nor pad gives
            // int.MinValue and nothing is stored.
            int key = GetBoxKey(box);
            if (key == int.MinValue) return;
            int[] col = ChoicesFor(key);
            // At most six picks are stored, the length of the array ChoicesFor returns.
            for (int i = 0; i < st.Extras.Count && i < col.Length; i++)
            {
                if (st.Extras[i] != null) col[i] = st.Extras[i].SelectedIndex;
            }

            // Online only the first extra exists, so only its pick is shared.
            if (!IsOnline() || st.Extras.Count == 0 || st.Extras[0] == null)
                return;
            PlayerHandler ph = PlayerHandler.Get();
            List<Player> players = ph == null ? null : ph.PlayerList();
            if (players == null) return;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                // The box is matched to a local player through the same device key; the first
                // match is recorded, sent at once and then resent on each heartbeat.
                if (p == null || !p.IsLocalPlayer || GetPlayerKey(p) != key) continue;
                OnlineChoices[p.Id] = st.Extras[0].SelectedIndex;
                SendChoice(p.Id, st.Extras[0].SelectedIndex);
                return;
            }
        }

        // True when selectables[index] is one of this box's extra Select boxes
        internal static bool IsExtraIndex(BoxState st, List<SelectableMonoBehaviour> selectables, int index)
        {
            // Null inputs and out-of-range indexes count as not extra, so callers can pass any
            // index.
            if (st == null || selectables == null || index < 0 || index >= selectables.Count) return false;
            SelectAbility sel = selectables[index] as SelectAbility;
            return sel != null && st.Extras.Contains(sel);
        }

        // Copies colour, material, visibility and alpha, not the sprite
        internal static void CopyImageAppearance(Image source, Image target)
        {
            if (source == null || target == null) return;
            target.color = source.color;
            target.material = source.material;
            target.enabled = source.enabled;
            // Alpha is copied separately because the CanvasRenderer alpha, which fades such as
            // CrossFadeAlpha change, is independent of the colour's alpha.
            target.canvasRenderer.SetAlpha(source.canvasRenderer.GetAlpha());
        }

        // Keeps the extra squares in step with the third vanilla slot's visibility, position and look
        internal static void MaintainExtraSlots(CharacterSelectBox box)
        {
            BoxState st;
            if (box == null || !SlotsByBox.TryGetValue(box.GetInstanceID(), out st) || st == null || st.Extras.Count == 0)
                return;
            var selectables = GetField<List<SelectableMonoBehaviour>>(box, "selectables");
            // Index 4 is the third stock square, the one every extra was cloned from.
            SelectAbility original = selectables != null && selectables.Count > 4 ? selectables[4] as SelectAbility : null;
            if (original == null) return;

            bool originalVisible = original.gameObject.activeSelf;
            RectTransform originalRect = original.GetComponent<RectTransform>();
            CanvasGroup originalGroup = original.GetComponent<CanvasGroup>();
            Image originalIcon = GetField<Image>(original, "abilityIconRenderer");
            Image originalBorder = GetField<Image>(original, "BorderRenderer");
            Image originalCircles = GetField<Image>(original, "circlesRenderer");
            for (int i = 0; i < st.Extras.Count; i++)
            {
                SelectAbility clone = st.Extras[i];
                if (clone == null) continue;
                // Visibility follows the source square; hidden clones skip everything else, so
                // their layout and look are only refreshed while they are shown.
                if (clone.gameObject.activeSelf != originalVisible) clone.gameObject.SetActive(originalVisible);
                if (originalVisible)
                {
                    RectTransform cloneRect = clone.GetComponent<RectTransform>();
                    if (cloneRect != null && originalRect != null)
                    {
                        Vector2 p = originalRect.anchoredPosition;
                        // For example, a third square at y -39 with SignedSpacing -78 puts extra 0
                        // at -117 and extra 1 at -195; x is copied unchanged.
                        p.y += st.SignedSpacing * (i + 1);
                        cloneRect.anchoredPosition = p;
                    }
                    CanvasGroup cloneGroup = clone.GetComponent<CanvasGroup>();
                    if (cloneGroup != null && originalGroup != null)
                    {
                        // Fade, interactivity and raycast blocking follow the third square, so the
                        // clones fade and respond together with it.
                        cloneGroup.alpha = originalGroup.alpha;
                        cloneGroup.interactable = originalGroup.interactable;
                        cloneGroup.blocksRaycasts = originalGroup.blocksRaycasts;
                    }
                    Image cloneIcon = GetField<Image>(clone, "abilityIconRenderer");
                    if (originalIcon != null && cloneIcon != null)
                    {
                        // The clone shows a different ability, so its own sprite is saved before
                        // the look is copied and put back afterwards.
                        Sprite assigned = cloneIcon.sprite;
                        CopyImageAppearance(originalIcon, cloneIcon);
                        cloneIcon.sprite = assigned;
                    }
                    CopyImageAppearance(originalBorder, GetField<Image>(clone, "BorderRenderer"));
                    CopyImageAppearance(originalCircles, GetField<Image>(clone, "circlesRenderer"));
                }
            }
        }

        // Moves the box's arrows to the height of a selected extra square
        internal static void FixCharacterArrow(CharacterSelectBox box, int selectedIndex)
        {
            if (box == null) return;
            var selectables = GetField<List<SelectableMonoBehaviour>>(box, "selectables");
            if (selectables == null || selectedIndex < 0 || selectedIndex >= selectables.Count) return;
            SelectAbility slot = selectables[selectedIndex] as SelectAbility;
            // Only clones are handled, recognised by their name prefix; stock squares keep the
            // game's own arrow placement.
            if (slot == null || !slot.gameObject.name.StartsWith(ExtraSlotName, StringComparison.Ordinal)) return;
            RectTransform arrows = GetField<RectTransform>(box, "arrows");
            RectTransform slotRect = slot.GetComponent<RectTransform>();
            if (arrows != null && slotRect != null)
            {
                Vector2 p = arrows.anchoredPosition;
                // Only y changes; the arrows keep their x.
                p.y = slotRect.anchoredPosition.y;
                arrows.anchoredPosition = p;
            }
        }

        /// <summary>
        /// AccessTools.Field finds fields whatever their access modifier and returns null when no
        /// field has that name; every reflective read and write in this class goes through it.
        /// </summary>
        internal static FieldInfo Field(Type type, string name)
        {
            return AccessTools.Field(type, name);
        }

        /// <summary>
        /// Returns default(T) when the instance, the field or its value is null, so a missing field
        /// reads as false, 0 or null. A value of another type makes the cast throw, and value types
        /// must match exactly because of unboxing.
        /// </summary>
        internal static T GetField<T>(object instance, string name)
        {
            if (instance == null) return default(T);
            FieldInfo field = Field(instance.GetType(), name);
            if (field == null) return default(T);
            object value = field.GetValue(instance);
            if (value == null) return default(T);
            return (T)value;
        }

        /// <summary>
        /// Does nothing when the instance or the field is missing; a value of the wrong type makes
        /// SetValue throw.
        /// </summary>
        internal static void SetField(object instance, string name, object value)
        {
            if (instance == null) return;
            FieldInfo field = Field(instance.GetType(), name);
            if (field != null) field.SetValue(instance, value);
        }

        /// <summary>
        /// Copies the first min(old, new) entries into a fresh array; with a null source every
        /// entry is the default.
        /// </summary>
        internal static T[] Resize<T>(T[] source, int length)
        {
            T[] resized = new T[length];
            if (source != null) Array.Copy(source, resized, Math.Min(source.Length, length));
            return resized;
        }

        /// <summary>
        /// For example, [a, b] with count 2 and value v gives [v, v, a, b]; a null source gives
        /// just the copies.
        /// </summary>
        internal static T[] PrependCopies<T>(T[] source, int count, T value)
        {
            int length = source != null ? source.Length : 0;
            T[] result = new T[length + count];
            for (int i = 0; i < count; i++) result[i] = value;
            for (int i = 0; i < length; i++) result[count + i] = source[i];
            return result;
        }

        /// <summary>
        /// Reads GameLobby's static isOnlineGame by reflection, hence GetValue(null); any failure,
        /// including a missing field or a non-bool value, counts as offline.
        /// </summary>
        internal static bool IsOnline()
        {
            try
            {
                FieldInfo field = Field(typeof(GameLobby), "isOnlineGame");
                return field != null && (bool)field.GetValue(null);
            }
            catch
            {
                return false;
            }
        }

        // Online games and replays always use a single extra slot
        internal static int Effective()
        {
            if (IsOnline() || GameLobby.isPlayingAReplay) return 1;
            // Otherwise the configured count is clamped to 1..6, with 4 when the setting is
            // absent.
            return Mathf.Clamp(Cfg.Extra != null ? Cfg.Extra.Value : 4, 1, 6);
        }

        /// <summary>
        /// Extra slots are numbered after the three stock ones: index 0 gives A4 and index 5 gives
        /// A9.
        /// </summary>
        internal static string SlotLabel(int extraIndex)
        {
            return "A" + (4 + extraIndex);
        }

        /// <summary>
        /// Needs at least five bytes, the four marker bytes plus the type, so the type byte can be
        /// read afterwards.
        /// </summary>
        internal static bool IsOurPacket(byte[] data)
        {
            return data != null && data.Length >= 5 && data[0] == PacketMagic[0] && data[1] == PacketMagic[1]
                && data[2] == PacketMagic[2] && data[3] == PacketMagic[3];
        }

        /// <summary>
        /// The layout is marker bytes 0 to 3, the type at 4 and the payload from 5; the payload
        /// starts zeroed.
        /// </summary>
        internal static byte[] NewPacket(byte type, int payloadBytes)
        {
            byte[] data = new byte[5 + payloadBytes];
            for (int i = 0; i < PacketMagic.Length; i++) data[i] = PacketMagic[i];
            data[4] = type;
            return data;
        }

        /// <summary>
        /// Writes in the machine's byte order, the same order BitConverter.ToInt32 reads in
        /// ReceivePacket.
        /// </summary>
        internal static void WriteInt(byte[] data, int offset, int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            for (int i = 0; i < 4; i++) data[offset + i] = bytes[i];
        }
        internal static void SendHello()
        {
            // Six bytes in all: the header plus the version.
            byte[] data = NewPacket(PacketHello, 1);
            data[5] = ProtocolVersion;
            SendPacket(data);
        }
        internal static void SendChoice(int playerId, int choice)
        {
            // Thirteen bytes, matching the length ReceivePacket requires.
            byte[] data = NewPacket(PacketChoice, 8);
            WriteInt(data, 5, playerId);
            WriteInt(data, 9, choice);
            SendPacket(data);
        }
        /// <summary>
        /// Unscaled time keeps the heartbeat running while the game's time scale is changed or set
        /// to zero.
        /// </summary>
        internal static float nextNetworkHeartbeat = 0f;

        /// <summary>
        /// Every half second while online, this repeats the hello and every known choice, so peers
        /// that arrived late or missed a packet catch up. Choices learned from peers are sent too,
        /// and receivers drop those because SenderMatchesPlayer requires the sender to own the
        /// player ID.
        /// </summary>
        internal static void NetworkUpdate()
        {
            if (!IsOnline() || Time.unscaledTime < nextNetworkHeartbeat) return;
            nextNetworkHeartbeat = Time.unscaledTime + 0.5f;
            SendHello();
            foreach (KeyValuePair<int, int> choice in OnlineChoices) SendChoice(choice.Key, choice.Value);
        }

        /// <summary>
        /// Accepts a choice only when the player ID belongs to a remote player whose Steam ID
        /// equals the sender's, so no peer can set a local player's choice or another peer's. Any
        /// exception, including a missing player handler, counts as no match.
        /// </summary>
        internal static bool SenderMatchesPlayer(int playerId, Steamworks.Data.NetIdentity identity)
        {
            try
            {
                PlayerHandler ph = PlayerHandler.Get();
                Player player = ph == null ? null : ph.GetPlayer(playerId);
                if (player == null || player.IsLocalPlayer) return false;
                return string.Equals(player.steamId.ToString(), identity.SteamId.ToString(), StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }
        internal static void ReceivePacket(byte[] data, Steamworks.Data.NetIdentity identity)
        {
            if (!IsOurPacket(data)) return;
            try
            {
                // The type byte follows the marker; IsOurPacket has already ensured that it
                // exists.
                byte type = data[PacketMagic.Length];
                switch (type)
                {
                    case PacketHello:
                    {
                        string peer = identity.SteamId.ToString();
                        // A hello without its version byte is reported as version 0.
                        int version = data.Length > 5 ? data[5] : 0;
                        // HashSet.Add returns false for a peer already seen, so only the first
                        // hello from each peer is logged.
                        if (SeenOnlinePeers.Add(peer))
                        {
                            if (version == ProtocolVersion) Log.LogInfo("Multi Ability Slots handshake received from online peer " + peer + ".");
                            else Log.LogWarning("Online peer " + peer + " runs a different Multi Ability Slots version.");
                        }
                        break;
                    }
                    case PacketChoice:
                        // Shorter choice packets are ignored without an error.
                        if (data.Length >= 13)
                        {
                            int playerId = BitConverter.ToInt32(data, 5);
                            if (SenderMatchesPlayer(playerId, identity)) OnlineChoices[playerId] = BitConverter.ToInt32(data, 9);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure while decoding is logged as a warning and the packet is dropped.
                Log.LogWarning("Ignored malformed network packet: " + ex.Message);
            }
        }

        // Keyed by device: the keyboard is -1, a pad is its deviceId
        internal static int GetBoxKey(CharacterSelectBox box)
        {
            // Keyboard and mouse take precedence over a pad; a box with neither gives
            // int.MinValue, which every caller treats as having no key.
            if (GetField<bool>(box, "UseskeyboardMouse")) return -1;
            Gamepad gp = GetField<Gamepad>(box, "currentGamePad");
            if (gp != null) return gp.deviceId;
            return int.MinValue;
        }
        /// <summary>
        /// Uses the same keys as GetBoxKey, so choices saved from a box reach the player on that
        /// device.
        /// </summary>
        internal static int GetPlayerKey(Player player)
        {
            if (player.UsesKeyboardAndMouse) return -1;
            Gamepad gp = player.inputDevice as Gamepad;
            if (gp != null) return gp.deviceId;
            return int.MinValue;
        }
        /// <summary>
        /// For example, extra 0 gets icon 1 and extra 5 gets icon 6, unless the icon list has six
        /// or fewer entries, which sends that index back to 1; before AllIcons is known there is no
        /// wrap.
        /// </summary>
        internal static int DefaultChoice(int extraIndex)
        {
            int idx = 1 + extraIndex; // a different ability per extra, back to 1 past the end of the icon list
            if (AllIcons != null && AllIcons.sprites != null && idx >= AllIcons.sprites.Count) idx = 1;
            return idx;
        }
        /// <summary>
        /// Returns the live stored array, so writes by callers persist. A stored array shorter than
        /// six, or a missing one, is replaced by a six-entry array.
        /// </summary>
        internal static int[] ChoicesFor(int key)
        {
            int[] col;
            if (!Choices.TryGetValue(key, out col) || col == null || col.Length < 6)
            {
                // Grow a shorter array to 6, keeping any choices already made
                var grown = new int[6];
                // For example, a stored [7, 3] becomes [7, 3, 3, 4, 5, 6], with the tail filled by
                // DefaultChoice.
                for (int i = 0; i < grown.Length; i++) grown[i] = col != null && i < col.Length ? col[i] : DefaultChoice(i);
                Choices[key] = grown;
                col = grown;
            }
            return col;
        }

        // Keyboard defaults for extra slots 1 to 5; the first extra slot uses the middle mouse button
        static readonly Key[] KeyboardDefaults = { Key.R, Key.F, Key.V, Key.G, Key.T };

        /// <summary>
        /// Keyboard slot 0 is the middle mouse button and slots 1 to 5 use the default keys; pad
        /// slots 0 to 5 use the triggers, the stick clicks and dpad up and down. Any other slot, or
        /// a missing keyboard, mouse or pad, gives null.
        /// </summary>
        internal static InputControl DefaultBinding(bool keyboardMouse, Gamepad pad, int slot)
        {
            if (keyboardMouse)
            {
                if (slot == 0) return Mouse.current != null ? Mouse.current.middleButton : null;
                Keyboard kb = Keyboard.current;
                int idx = slot - 1;
                return kb != null && idx >= 0 && idx < KeyboardDefaults.Length ? kb[KeyboardDefaults[idx]] : null;
            }
            if (pad == null) return null;
            switch (slot)
            {
                case 0: return pad.rightTrigger;
                case 1: return pad.leftTrigger;
                case 2: return pad.rightStickButton;
                case 3: return pad.leftStickButton;
                case 4: return pad.dpad.up;
                case 5: return pad.dpad.down;
            }
            return null;
        }
        /// <summary>
        /// Prefers the player's input device; otherwise it takes the pad of the first custom
        /// binding that belongs to one, and returns null if none does.
        /// </summary>
        internal static Gamepad ResolvePlayerGamepad(Player player)
        {
            if (player == null) return null;
            Gamepad gp = player.inputDevice as Gamepad;
            if (gp != null) return gp;
            InputControl[] custom = player.CustomKeyBinding;
            if (custom != null)
            {
                for (int i = 0; i < custom.Length; i++)
                {
                    InputControl control = custom[i];
                    if (control == null) continue;
                    Gamepad found = control.device as Gamepad;
                    if (found != null) return found;
                }
            }
            return null;
        }
        /// <summary>
        /// Only local players with a known device key get bindings. The array is widened to six
        /// while keeping existing entries, and null entries then get the device defaults; for a pad
        /// player whose input device is not a Gamepad, those defaults stay null.
        /// </summary>
        internal static void EnsureExtraBindings(Player player)
        {
            if (player == null || !player.IsLocalPlayer) return;
            int key = GetPlayerKey(player);
            if (key == int.MinValue) return;
            InputControl[] bind;
            if (!ExtraBindings.TryGetValue(key, out bind) || bind == null || bind.Length < 6)
            {
                bind = Resize(bind, 6);
                ExtraBindings[key] = bind;
            }
            Gamepad pad = player.inputDevice as Gamepad;
            for (int i = 0; i < bind.Length; i++)
                if (bind[i] == null) bind[i] = DefaultBinding(player.UsesKeyboardAndMouse, pad, i);
        }
        internal static InputControl ControlForPlayer(Player player, int slot)
        {
            if (player == null) return null;
            InputControl configured = null;
            int key = GetPlayerKey(player);
            InputControl[] bind;
            // A configured control is used only if the player's key has stored bindings and the
            // slot falls within them.
            if (key != int.MinValue && ExtraBindings.TryGetValue(key, out bind) && bind != null && slot < bind.Length)
                configured = bind[slot];

            if (player.UsesKeyboardAndMouse)
            {
                // Keyboard players fall back to the default key when nothing is configured.
                if (configured == null) return DefaultBinding(true, null, slot);
                return configured;
            }

            // A pad binding only counts when it belongs to the player's current pad
            Gamepad currentPad = ResolvePlayerGamepad(player);
            if (currentPad != null)
            {
                // A configured control from a different pad is ignored in favour of the default
                // for the current pad.
                if (configured != null && configured.device == currentPad) return configured;
                return DefaultBinding(false, currentPad, slot);
            }
            // With no resolvable pad, the configured control, possibly null, is returned as it is.
            return configured;
        }
        // Extras first, then the 8 vanilla bindings
        internal static InputControl[] ToBindingMenuOrder(Player player, int extraCount)
        {
            if (player == null) return null;
            InputControl[] vanilla = player.CustomKeyBinding;
            // For example, two extras give ten entries: A4 and A5 at 0 and 1 and the stock
            // bindings at 2 to 9; missing stock entries stay null.
            InputControl[] ordered = new InputControl[extraCount + VanillaBindings];
            for (int i = 0; i < extraCount; i++) ordered[i] = ControlForPlayer(player, i);
            for (int i = 0; i < VanillaBindings; i++) ordered[extraCount + i] = vanilla != null && vanilla.Length > i ? vanilla[i] : null;
            return ordered;
        }

        // Drops the extras block again, leaving the 8 vanilla bindings
        internal static InputControl[] ToVanillaBindingOrder(InputControl[] ordered, int extraCount)
        {
            // Expects ordered to hold at least extraCount + 8 entries; arrays of eight or fewer
            // are returned unchanged.
            if (ordered == null || ordered.Length <= VanillaBindings) return ordered;
            InputControl[] vanilla = new InputControl[VanillaBindings];
            for (int i = 0; i < VanillaBindings; i++) vanilla[i] = ordered[extraCount + i];
            return vanilla;
        }

        // Clones the first row and places the copy one row-step above it
        internal static T CloneUiAbove<T>(T[] source, string objectName) where T : Component
        {
            if (source == null || source.Length == 0 || source[0] == null) return null;
            // The first row is the template, and its step from the second row sets the clone's
            // offset.
            T after = source[0];

            GameObject clone = UnityEngine.Object.Instantiate(after.gameObject, after.transform.parent);
            clone.name = objectName;
            // Taking the first row's sibling index pushes that row one place later, so the clone
            // comes before it in the hierarchy.
            clone.transform.SetSiblingIndex(after.transform.GetSiblingIndex());

            RectTransform cloneRect = clone.GetComponent<RectTransform>();
            RectTransform afterRect = after.GetComponent<RectTransform>();
            if (cloneRect != null && afterRect != null)
            {
                Vector2 shift = new Vector2(0f, LossBaseLift);
                if (source.Length > 1 && source[1] != null)
                {
                    RectTransform second = source[1].GetComponent<RectTransform>();
                    // For example, a first row at y 0 and a second at -30 give a shift of +30,
                    // which puts the clone at 30, one row above; with a single row the shift is
                    // LossBaseLift.
                    if (second != null) shift = afterRect.anchoredPosition - second.anchoredPosition;
                }
                cloneRect.anchoredPosition = afterRect.anchoredPosition + shift;
            }
            return clone.GetComponent<T>();
        }

        /// <summary>
        /// Derived from how far the keyboard key list exceeds eight entries: ten entries give 2,
        /// and a menu not yet extended gives 0.
        /// </summary>
        internal static int ExtraRowsInMenu(KeyBindButton button)
        {
            string[] keys = GetField<string[]>(button, "KeyListKeyboardMouse");
            return keys == null ? 0 : Math.Max(0, keys.Length - VanillaBindings);
        }
        /// <summary>
        /// Prepends one row per extra to every per-row array of the menu and clones a label and a
        /// choice text for each, keeping all arrays index-aligned with the menu order of extras
        /// first, then stock rows.
        /// </summary>
        internal static void PrepareKeyBindMenu(KeyBindButton button)
        {
            if (button == null) return;
            try
            {
                string[] pad = GetField<string[]>(button, "KeyListGamePad");
                string[] mouse = GetField<string[]>(button, "KeyListKeyboardMouse");
                // Already extended: don't add the rows twice
                if (pad == null || mouse == null || pad.Length > VanillaBindings || mouse.Length > VanillaBindings) return;
                int extraCount = Effective();

                // New rows reuse the key text of stock row 3, or of the last row when there are
                // fewer rows.
                string padFallback = pad[Math.Min(3, pad.Length - 1)];
                string mouseFallback = mouse[Math.Min(3, mouse.Length - 1)];
                SetField(button, "KeyListGamePad", PrependCopies(pad, extraCount, padFallback));
                SetField(button, "KeyListKeyboardMouse", PrependCopies(mouse, extraCount, mouseFallback));

                bool[] mouseOnly = GetField<bool[]>(button, "MouseOnlyKeyList");
                // Extra rows are never mouse-only; their circle sprites copy stock row 3's, and
                // their rotations start at 0.
                SetField(button, "MouseOnlyKeyList", PrependCopies(mouseOnly, extraCount, false));
                Sprite[] gamepadCircles = GetField<Sprite[]>(button, "CircleIndicators_gamePad");
                Sprite[] keyboardCircles = GetField<Sprite[]>(button, "CircleIndicators_keyboard");
                Sprite gamepadFallback = gamepadCircles != null && gamepadCircles.Length > 3 ? gamepadCircles[3] : null;
                Sprite keyboardFallback = keyboardCircles != null && keyboardCircles.Length > 3 ? keyboardCircles[3] : null;
                SetField(button, "CircleIndicators_gamePad", PrependCopies(gamepadCircles, extraCount, gamepadFallback));
                SetField(button, "CircleIndicators_keyboard", PrependCopies(keyboardCircles, extraCount, keyboardFallback));
                SetField(button, "indicatorRotations_keyboard", PrependCopies(GetField<float[]>(button, "indicatorRotations_keyboard"), extraCount, 0f));

                TextMeshProUGUI[] labels = GetField<TextMeshProUGUI[]>(button, "bindingListLabels");
                TextMeshProUGUI[] choices = GetField<TextMeshProUGUI[]>(button, "bindingListChoices");
                // The anchors are the original first rows, captured before any clone is prepended,
                // so every clone follows the stock row's team colour.
                TMP_Text labelAnchor = labels != null && labels.Length != 0 ? labels[0] : null;
                TMP_Text choiceAnchor = choices != null && choices.Length != 0 ? choices[0] : null;
                // Runs backwards because each clone is placed above the current first row and
                // prepended: with two extras, A5 goes above stock row 0, then A4 goes above A5,
                // which gives A4, A5 and then the stock rows.
                for (int i = extraCount - 1; i >= 0; i--)
                {
                    TextMeshProUGUI clone = CloneUiAbove(labels, "Ability " + (4 + i) + " Binding Label");
                    if (clone != null)
                    {
                        clone.text = SlotLabel(i);
                        MatchTeamTextColor matcher = clone.gameObject.GetComponent<MatchTeamTextColor>();
                        if (matcher == null) matcher = clone.gameObject.AddComponent<MatchTeamTextColor>();
                        matcher.Source = labelAnchor;
                    }
                    // Prepended even when the clone is null, so the arrays stay as long as the key
                    // lists.
                    labels = PrependCopies(labels, 1, clone);
                    TextMeshProUGUI choice = CloneUiAbove(choices, "Ability " + (4 + i) + " Binding Choice");
                    if (choice != null)
                    {
                        choice.text = "";
                        MatchTeamTextColor matcher = choice.gameObject.GetComponent<MatchTeamTextColor>();
                        if (matcher == null) matcher = choice.gameObject.AddComponent<MatchTeamTextColor>();
                        matcher.Source = choiceAnchor;
                    }
                    choices = PrependCopies(choices, 1, choice);
                }
                SetField(button, "bindingListLabels", labels);
                SetField(button, "bindingListChoices", choices);
            }
            catch (Exception ex)
            {
                Log.LogError("Could not extend the in-game keybind menu: " + ex);
            }
        }

        // Labels the extra rows in the spaced key lists
        internal static void FinishKeyBindMenu(KeyBindButton button)
        {
            if (button == null) return;
            int extraCount = ExtraRowsInMenu(button);
            // The spaced lists hold the extras in their first entries; an entry is written only
            // when the list also has room for all eight stock rows after it.
            string[] pad = GetField<string[]>(button, "keyListGamepad_spaced");
            string[] mouse = GetField<string[]>(button, "KeyListKeyboardMouse_spaced");
            for (int i = 0; i < extraCount; i++)
            {
                if (pad != null && pad.Length > VanillaBindings + i) pad[i] = SlotLabel(i);
                if (mouse != null && mouse.Length > VanillaBindings + i) mouse[i] = SlotLabel(i);
            }
        }

        /// <summary>
        /// Reads the configured button directly, whatever the game mode. A missing control, or one
        /// that is not a ButtonControl, reads as not held, and ignored or non-local players always
        /// read false.
        /// </summary>
        internal static bool RawExtraInputHeld(Player player, int slot)
        {
            if (player == null || player.ignoreAllInputs || !player.IsLocalPlayer) return false;
            // Bindings are created on demand, so even the first check already has defaults to
            // read.
            EnsureExtraBindings(player);
            ButtonControl button = ControlForPlayer(player, slot) as ButtonControl;
            bool held = button != null && button.isPressed;
            // Logged once per player and slot
            if (held && VerifiedInput.Add(player.Id * 16 + slot))
                Log.LogInfo("Input for " + SlotLabel(slot) + " detected for local player " + player.Id + ".");
            return held;
        }
        // Online and in replays only the first extra slot exists and follows the select button
        internal static bool ExtraInputHeld(Player player, int slot)
        {
            if (player == null || player.ignoreAllInputs) return false;
            // Remote players' slot 0 comes from that select bit, which PutExtraInputInPacket fills
            // in on their own side.
            if (IsOnline() || GameLobby.isPlayingAReplay) return slot == 0 && player.SelectButton_isDown();
            return RawExtraInputHeld(player, slot);
        }

        // Online, the first extra slot travels in the select bit of the local player's input packet
        internal static void PutExtraInputInPacket(int playerId, ref InputPacket packet)
        {
            if (!IsOnline()) return;
            PlayerHandler ph = PlayerHandler.Get();
            Player player = ph == null ? null : ph.GetPlayer(playerId);
            // Only local players' packets are changed, and the previous select value is
            // overwritten rather than combined.
            if (player != null && player.IsLocalPlayer) packet.select = RawExtraInputHeld(player, 0);
        }

        /// <summary>
        /// Fills loadout indexes 3 onward with the prefabs and icons of the chosen extra abilities.
        /// When no icon list is known yet, it first borrows the one on any built extra square.
        /// </summary>
        internal static void AddExtrasToPlayers(List<Player> players)
        {
            if (players == null) return;
            if (AllIcons == null)
            {
                foreach (BoxState st in SlotsByBox.Values)
                {
                    if (st != null && st.Extras.Count > 0 && st.Extras[0] != null)
                    {
                        AllIcons = GetField<NamedSpriteList>(st.Extras[0], "abilityIcons");
                        if (AllIcons != null) break;
                    }
                }
            }
            // Index 0 is never a valid pick, so a list of one entry or fewer aborts with nothing
            // added.
            if (AllIcons == null || AllIcons.sprites == null || AllIcons.sprites.Count <= 1)
            {
                Log.LogError("The ability icon list was unavailable; extra loadout abilities were not added.");
                return;
            }

            int n = Effective();
            bool online = IsOnline();
            for (int p = 0; p < players.Count; p++)
            {
                Player player = players[p];
                if (player == null) continue;
                if (player.IsLocalPlayer) EnsureExtraBindings(player);
                // Missing lists are created, and lists longer than 3 + n are cut from the end, so
                // a smaller extra count drops the surplus entries.
                if (player.Abilities == null) player.Abilities = new List<GameObject>();
                if (player.AbilityIcons == null) player.AbilityIcons = new List<Sprite>();
                while (player.Abilities.Count > VanillaAbilities + n) player.Abilities.RemoveAt(player.Abilities.Count - 1);
                while (player.AbilityIcons.Count > VanillaAbilities + n) player.AbilityIcons.RemoveAt(player.AbilityIcons.Count - 1);

                // Saved choices are looked up by device only for local players.
                int key = player.IsLocalPlayer ? GetPlayerKey(player) : int.MinValue;
                for (int i = 0; i < n; i++)
                {
                    // The precedence is a local player's saved device choice, then a remote
                    // player's received online choice for slot 0, then the default.
                    int icon = DefaultChoice(i);
                    if (player.IsLocalPlayer && key != int.MinValue) icon = ChoicesFor(key)[i];
                    else if (online && i == 0 && OnlineChoices.TryGetValue(player.Id, out int idx)) icon = idx;
                    // Out-of-range picks become 1, so a stale index from a longer icon list still
                    // maps to an ability.
                    if (icon <= 0 || icon >= AllIcons.sprites.Count) icon = 1;
                    if (online && i == 0)
                    {
                        // Local online picks are recorded and sent now; remote players with no
                        // received pick play with the default and a warning.
                        if (player.IsLocalPlayer) { OnlineChoices[player.Id] = icon; SendChoice(player.Id, icon); }
                        else if (!OnlineChoices.ContainsKey(player.Id)) Log.LogWarning("No extra-ability selection received yet for online player " + player.Id + "; using default.");
                    }

                    NamedSprite namedSprite = AllIcons.sprites[icon];
                    // An icon without a prefab leaves that loadout slot untouched.
                    if (namedSprite.associatedGameObject == null) continue;
                    int slotIndex = VanillaAbilities + i;
                    // SetListSlot pads with nulls when the list is shorter than the slot index,
                    // which keeps icons and abilities index-aligned.
                    SetListSlot(player.Abilities, slotIndex, namedSprite.associatedGameObject);
                    SetListSlot(player.AbilityIcons, slotIndex, namedSprite.sprite);
                }
                Log.LogInfo("Prepared " + n + " extra abilities for player " + player.Id + " (loadout size " + player.Abilities.Count + ").");
            }
        }

        /// <summary>
        /// Pads with default values up to index, then overwrites or appends. For example, a list of
        /// 3 with index 5 gets defaults at 3 and 4 and the value at 5.
        /// </summary>
        static void SetListSlot<T>(List<T> list, int index, T value)
        {
            while (list.Count < index) list.Add(default(T));
            if (list.Count > index) list[index] = value;
            else list.Add(value);
        }

        /// <summary>
        /// Grows the cooldown array to at least four entries and to no fewer than the ability
        /// count, copying the old timers and filling new ones with -1.5; an array that is already
        /// long enough is left alone.
        /// </summary>
        internal static void EnsureCooldownArray(SlimeController controller)
        {
            if (controller == null) return;
            var abilities = GetField<List<AbilityMonoBehaviour>>(controller, "abilities");
            int required = Math.Max(4, abilities == null ? 0 : abilities.Count);
            var cooldowns = GetField<BoplFixedMath.Fix[]>(controller, "abilityCooldownTimers");
            if (cooldowns == null || cooldowns.Length < required)
            {
                var resized = new BoplFixedMath.Fix[required];
                int oldLength = cooldowns == null ? 0 : cooldowns.Length;
                for (int i = 0; i < oldLength; i++) resized[i] = cooldowns[i];
                for (int i = oldLength; i < resized.Length; i++) resized[i] = (BoplFixedMath.Fix)(-1.5f);
                SetField(controller, "abilityCooldownTimers", resized);
            }
        }

        /// <summary>
        /// Uses the FollowTransform's offset once it has initialised, because the transform then
        /// tracks its leader; before that, the local position serves as the offset.
        /// </summary>
        internal static Vector3 IndicatorOffset(AbilityReadyIndicator indicator)
        {
            if (indicator == null) return Vector3.zero;
            var follower = indicator.GetComponent<FollowTransform>();
            if (follower != null && GetField<bool>(follower, "initializedPosition"))
                return GetField<Vector3>(follower, "PositionOffset");
            return indicator.transform.localPosition;
        }

        /// <summary>
        /// Writes the offset to both the transform and the follower and makes the controller the
        /// follower's leader, so the indicator stays at that offset from the controller.
        /// </summary>
        internal static void SetIndicatorOffset(AbilityReadyIndicator indicator, SlimeController controller, Vector3 offset)
        {
            if (indicator == null || controller == null) return;
            indicator.transform.localPosition = offset;
            var follower = indicator.GetComponent<FollowTransform>();
            if (follower != null)
            {
                follower.Leader = controller.transform;
                SetField(follower, "PositionOffset", offset);
            }
        }

        internal static void AppendExtraIndicators(SlimeController controller, Sprite[] sprites)
        {
            // Nothing happens without sprites or without all three stock indicators.
            if (controller == null || sprites == null || sprites.Length == 0) return;
            var existing = GetField<AbilityReadyIndicator[]>(controller, "AbilityReadyIndicators");
            if (existing == null || existing.Length < VanillaAbilities || existing[0] == null || existing[1] == null || existing[2] == null)
                return;

            int extraCount = sprites.Length;
            Vector3 a = IndicatorOffset(existing[0]);
            Vector3 b = IndicatorOffset(existing[1]);
            Vector3 c = IndicatorOffset(existing[2]);
            // Never shrinks: a longer existing array keeps its extra entries.
            var expanded = new AbilityReadyIndicator[Math.Max(VanillaAbilities + extraCount, existing.Length)];
            for (int i = 0; i < existing.Length; i++) expanded[i] = existing[i];
            AbilityReadyIndicator source = existing[2];

            for (int i = 0; i < extraCount; i++)
            {
                int target = VanillaAbilities + i;
                // An indicator already present at the index is reused and given the new sprite;
                // otherwise the third stock indicator is copied and initialised.
                AbilityReadyIndicator indicator = expanded[target];
                if (indicator == null)
                {
                    GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
                    clone.name = "Extra Ability Ready Indicator " + (4 + i);
                    indicator = clone.GetComponent<AbilityReadyIndicator>();
                    if (indicator != null) indicator.Init();
                }
                if (indicator != null)
                {
                    // A null sprite leaves whatever sprite the indicator already shows.
                    if (sprites[i] != null) indicator.SetSprite(sprites[i], true);
                    indicator.gameObject.SetActive(true);
                    // Each follower ties one extra's visibility to the third stock indicator and
                    // syncs it at once.
                    var visibility = controller.gameObject.AddComponent<IndicatorVisibilityFollower>();
                    visibility.Source = source;
                    visibility.Target = indicator;
                    visibility.SyncNow();
                }
                expanded[target] = indicator;
            }

            SetField(controller, "AbilityReadyIndicators", expanded);

            // Lay the third vanilla indicator and the extras out in a grid starting at the third one's offset
            int laidOut = 1 + extraCount;
            // With three extras and three columns, four indicators are laid out: row 0 at -1, 0
            // and +1 steps and row 1 with a single centred one. With stock x values of -1 and 0
            // and a spacing of 1, the step is max(0.38, 0.25) * 2 = 0.76, and rows are 0.684
            // apart.
            int columns = Mathf.Clamp(Cfg.HudColumns != null ? Cfg.HudColumns.Value : 3, 1, 6);
            // Columns never exceed the number of indicators laid out, so a single extra gives one
            // row of two.
            columns = Math.Min(columns, laidOut);
            float vanillaStep = Mathf.Max(0.9f, Mathf.Abs(b.x - a.x));
            float horizontalStep = Mathf.Max(0.38f, vanillaStep * 0.25f) * 2f * (Cfg.HudSpacing != null ? Cfg.HudSpacing.Value : 1f);
            // Rows grow away from the first two stock indicators: when their mean height is at or
            // above the third's, rows go down.
            float rowDirection = ((a + b) * 0.5f).y >= c.y ? -1f : 1f;
            for (int j = 0; j < laidOut; j++)
            {
                int row = j / columns;
                int col = j % columns;
                // The last row may be short; it is centred on its own count.
                int rowCount = Math.Min(columns, laidOut - row * columns);
                float x = (col - (rowCount - 1) * 0.5f) * horizontalStep;
                float y = rowDirection * row * horizontalStep * 0.9f;
                Vector3 offset = c + new Vector3(x, y, 0f);
                // Item 0 moves the third stock indicator itself, and item j moves the extra at
                // index 2 + j.
                SetIndicatorOffset(j == 0 ? expanded[VanillaAbilities - 1] : expanded[VanillaAbilities + j - 1], controller, offset);
            }
        }

        /// <summary>
        /// For each spawned controller with more than three abilities, gathers the extra icons from
        /// the player's loadout, then appends matching indicators and widens the cooldown timers. A
        /// controller with three or fewer abilities is logged as an error and skipped, because the
        /// extras had to be in the loadout before spawning.
        /// </summary>
        internal static void FinishSpawn(GameSessionHandler handler)
        {
            if (handler == null) return;
            SlimeController[] controllers = GetField<SlimeController[]>(handler, "slimeControllers");
            PlayerHandler players = PlayerHandler.Get();
            if (controllers == null || players == null) return;
            foreach (SlimeController controller in controllers)
            {
                if (controller == null) continue;
                var list = GetField<List<AbilityMonoBehaviour>>(controller, "abilities");
                int total = list == null ? 0 : list.Count;
                if (total <= VanillaAbilities)
                {
                    Log.LogError("Player " + controller.GetPlayerId() + " spawned with " + total + " abilities; extra ability injection failed before SpawnPlayers.");
                    continue;
                }
                Player player = players.GetPlayer(controller.GetPlayerId());
                int extraCount = total - VanillaAbilities;
                Sprite[] extraSprites = new Sprite[extraCount];
                for (int i = 0; i < extraCount; i++)
                {
                    int listIndex = VanillaAbilities + i;
                    // A missing player or icon gives a null sprite; the indicator is still
                    // created.
                    extraSprites[i] = player != null && player.AbilityIcons != null && player.AbilityIcons.Count > listIndex
                        ? player.AbilityIcons[listIndex] : null;
                }
                AppendExtraIndicators(controller, extraSprites);
                EnsureCooldownArray(controller);
                Log.LogInfo("Gameplay slots ready for player " + controller.GetPlayerId() + ": abilities=" + total + ".");
            }
        }

        /// <summary>
        /// Holds the extras taken off a controller for a pickup, index-aligned across abilities,
        /// indicators and cooldowns; Active makes EndVanillaPickup restore them only once.
        /// </summary>
        internal sealed class PickupState
        {
            internal bool Active;
            internal List<AbilityMonoBehaviour> Abilities = new List<AbilityMonoBehaviour>();
            internal List<AbilityReadyIndicator> Indicators = new List<AbilityReadyIndicator>();
            internal List<BoplFixedMath.Fix> Cooldowns = new List<BoplFixedMath.Fix>();
        }

        // Shows vanilla only the three vanilla slots during a pickup; EndVanillaPickup puts the extras back
        internal static PickupState BeginVanillaPickup(SlimeController controller)
        {
            if (controller == null) return null;
            var abilities = GetField<List<AbilityMonoBehaviour>>(controller, "abilities");
            var indicators = GetField<AbilityReadyIndicator[]>(controller, "AbilityReadyIndicators");
            var cooldowns = GetField<BoplFixedMath.Fix[]>(controller, "abilityCooldownTimers");
            // Returns null and changes nothing when there are no extras, or when the indicator or
            // cooldown array is shorter than the ability list.
            if (abilities == null || abilities.Count <= VanillaAbilities || indicators == null || cooldowns == null) return null;

            int total = abilities.Count;
            if (indicators.Length < total || cooldowns.Length < total) return null;
            var state = new PickupState { Active = true };
            for (int i = VanillaAbilities; i < total; i++)
            {
                state.Abilities.Add(abilities[i]);
                state.Indicators.Add(indicators[i]);
                state.Cooldowns.Add(cooldowns[i]);
            }

            var vanillaAbilities = new List<AbilityMonoBehaviour>();
            var vanillaIndicators = new AbilityReadyIndicator[VanillaAbilities];
            var vanillaCooldowns = new BoplFixedMath.Fix[VanillaAbilities];
            for (int i = 0; i < VanillaAbilities; i++)
            {
                vanillaAbilities.Add(abilities[i]);
                vanillaIndicators[i] = indicators[i];
                vanillaCooldowns[i] = cooldowns[i];
            }
            // The controller receives new three-entry collections holding the same first three
            // objects; the previous collections are not edited.
            SetField(controller, "abilities", vanillaAbilities);
            SetField(controller, "AbilityReadyIndicators", vanillaIndicators);
            SetField(controller, "abilityCooldownTimers", vanillaCooldowns);
            return state;
        }

        internal static void EndVanillaPickup(SlimeController controller, PickupState state)
        {
            if (controller == null || state == null || !state.Active) return;
            // Cleared first, so a second call with the same state does nothing.
            state.Active = false;

            // Whatever the pickup left in the first three slots is kept; the list is cut or
            // null-padded to exactly three before the extras go back.
            var abilities = GetField<List<AbilityMonoBehaviour>>(controller, "abilities");
            if (abilities == null) abilities = new List<AbilityMonoBehaviour>();
            while (abilities.Count > VanillaAbilities) abilities.RemoveAt(abilities.Count - 1);
            while (abilities.Count < VanillaAbilities) abilities.Add(null);
            abilities.AddRange(state.Abilities);
            SetField(controller, "abilities", abilities);

            int total = VanillaAbilities + state.Abilities.Count;
            var previousIndicators = GetField<AbilityReadyIndicator[]>(controller, "AbilityReadyIndicators");
            var indicators = new AbilityReadyIndicator[total];
            // The first three indicators come from the controller's current array, the rest from
            // the saved state.
            for (int i = 0; i < VanillaAbilities; i++) indicators[i] = previousIndicators != null && previousIndicators.Length > i ? previousIndicators[i] : null;
            for (int i = 0; i < state.Indicators.Count; i++) indicators[VanillaAbilities + i] = state.Indicators[i];
            SetField(controller, "AbilityReadyIndicators", indicators);

            var previousCooldowns = GetField<BoplFixedMath.Fix[]>(controller, "abilityCooldownTimers");
            var cooldowns = new BoplFixedMath.Fix[total];
            // Missing stock timers are filled with -1.5, the same fill EnsureCooldownArray uses.
            for (int i = 0; i < VanillaAbilities; i++) cooldowns[i] = previousCooldowns != null && previousCooldowns.Length > i ? previousCooldowns[i] : (BoplFixedMath.Fix)(-1.5f);
            for (int i = 0; i < state.Cooldowns.Count; i++) cooldowns[VanillaAbilities + i] = state.Cooldowns[i];
            SetField(controller, "abilityCooldownTimers", cooldowns);
        }

        /// <summary>
        /// Gives a cloned controller its own instances of the source's extra abilities, plus
        /// indicators and cooldown timers for them.
        /// </summary>
        internal static void AddExtrasToClone(SlimeController clone, SlimeController source, Player player, AbilityReadyIndicator[] sourceIndicators, int extraCount)
        {
            if (clone == null || source == null || extraCount <= 0) return;
            try
            {
                var cloneAbilities = GetField<List<AbilityMonoBehaviour>>(clone, "abilities");
                if (cloneAbilities == null) { cloneAbilities = new List<AbilityMonoBehaviour>(); SetField(clone, "abilities", cloneAbilities); }

                Sprite[] cloneSprites = new Sprite[extraCount];
                // Records the loadout index of each created ability, since skipped slots leave
                // fewer of them than extraCount.
                var sourceListIndexes = new List<int>();
                for (int i = 0; i < extraCount; i++)
                {
                    int listIndex = VanillaAbilities + i;
                    Sprite sprite = null;
                    // The icon comes from the source's indicator when there is one, otherwise from
                    // the player's loadout icons.
                    if (sourceIndicators != null && sourceIndicators.Length > listIndex && sourceIndicators[listIndex] != null)
                        sprite = sourceIndicators[listIndex].GetPrimarySprite();
                    if (sprite == null && player != null && player.AbilityIcons != null && player.AbilityIcons.Count > listIndex)
                        sprite = player.AbilityIcons[listIndex];
                    cloneSprites[i] = sprite;
                    GameObject prefab = null;
                    if (source.abilityIcons != null && sprite != null)
                    {
                        // The prefab is found through the source's icon list by sprite, falling
                        // back to the player's loadout prefab.
                        int iconIndex = source.abilityIcons.IndexOf(sprite);
                        if (iconIndex >= 0 && iconIndex < source.abilityIcons.sprites.Count) prefab = source.abilityIcons.sprites[iconIndex].associatedGameObject;
                    }
                    if (prefab == null && player != null && player.Abilities != null && player.Abilities.Count > listIndex) prefab = player.Abilities[listIndex];
                    if (prefab == null) continue;
                    // Each ability is a fresh instance created at the origin and left inactive.
                    GameObject instance = FixTransform.InstantiateFixed(prefab, Vec2.zero);
                    instance.SetActive(false);
                    AbilityMonoBehaviour ability = instance.GetComponent<AbilityMonoBehaviour>();
                    cloneAbilities.Add(ability);
                    sourceListIndexes.Add(listIndex);
                }
                // Indicators are made for every extra, including skipped ones, because
                // cloneSprites always has extraCount entries.
                AppendExtraIndicators(clone, cloneSprites);
                EnsureCooldownArray(clone);
                var cloneCooldowns = GetField<BoplFixedMath.Fix[]>(clone, "abilityCooldownTimers");
                var sourceAbilities = GetField<List<AbilityMonoBehaviour>>(source, "abilities");
                for (int i = 0; i < sourceListIndexes.Count; i++)
                {
                    // The player's ReviveInstance is the source's ability, not the new copy.
                    AbilityMonoBehaviour ability = sourceAbilities != null && sourceAbilities.Count > sourceListIndexes[i] ? sourceAbilities[sourceListIndexes[i]] : null;
                    // When the source ability's Revive is the player's ReviveInstance, the clone's
                    // timer for that loadout index is set to zero.
                    Revive revive = ability == null ? null : ability.GetComponent<Revive>();
                    if (revive != null && player != null && player.ReviveInstance != null && revive.GetInstanceID() == player.ReviveInstance.GetInstanceID() && cloneCooldowns != null && cloneCooldowns.Length > sourceListIndexes[i])
                        cloneCooldowns[sourceListIndexes[i]] = BoplFixedMath.Fix.Zero;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Could not restore the extra abilities on a clone: " + ex);
            }
        }

        /// <summary>
        /// Copies the look image by image, pairing the two hierarchies' Image components in the
        /// order GetComponentsInChildren returns them, so both trees need the same structure, and
        /// surplus images on either side are ignored. The target keeps its sprite whenever either
        /// side of the pair is the given ability image.
        /// </summary>
        internal static void CopyUiTreeAppearance(Component sourceRoot, Component targetRoot, Image sourceAbilityImage, Image targetAbilityImage)
        {
            if (sourceRoot == null || targetRoot == null) return;
            Image[] sources = sourceRoot.GetComponentsInChildren<Image>(true);
            Image[] targets = targetRoot.GetComponentsInChildren<Image>(true);
            int count = Math.Min(sources.Length, targets.Length);
            for (int i = 0; i < count; i++)
            {
                if (sources[i] == null || targets[i] == null) continue;
                Sprite assigned = targets[i].sprite;
                CopyImageAppearance(sources[i], targets[i]);
                if (targets[i] == targetAbilityImage || sources[i] == sourceAbilityImage) targets[i].sprite = assigned;
            }
        }

        /// <summary>
        /// Makes SetPlayer see only three abilities: it resets the state, clears the selector's
        /// lift marker, lowers Settings' numberOfAbilities to 3 and hands the selector a
        /// three-entry circle array. RestoreMidGameSetPlayer puts both back afterwards.
        /// </summary>
        internal static void BeforeMidGameSetPlayer(MidGameAbilitySelect selector, ref MidGameState state)
        {
            state = new MidGameState();
            if (selector != null) LossSelectorLiftApplied.Remove(selector.GetInstanceID());
            try
            {
                Settings settings = Settings.Get();
                var raw = settings == null ? null : Field(settings.GetType(), "numberOfAbilities");
                if (settings != null && raw != null)
                {
                    int rawCount = (int)raw.GetValue(settings);
                    state.Settings = settings;
                    state.RawAbilityCountField = raw;
                    state.RawAbilityCount = rawCount;
                    // Only counts above three are changed, and the state records that a restore is
                    // needed.
                    if (rawCount > VanillaAbilities)
                    {
                        raw.SetValue(settings, VanillaAbilities);
                        state.ChangedRawAbilityCount = true;
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning("Could not temporarily vanilla-size SetPlayer's raw ability count: " + ex.Message); }

            var circles = GetField<RectTransform[]>(selector, "Circles");
            if (circles != null && circles.Length > VanillaAbilities)
            {
                state.FullCircles = circles;
                var vanillaCircles = new RectTransform[VanillaAbilities];
                for (int i = 0; i < VanillaAbilities; i++) vanillaCircles[i] = circles[i];
                // The extra circles are hidden while the selector holds only the three stock ones.
                for (int i = VanillaAbilities; i < circles.Length; i++)
                {
                    if (circles[i] != null) circles[i].gameObject.SetActive(false);
                }
                SetField(selector, "Circles", vanillaCircles);
            }
        }

        internal static void RestoreMidGameSetPlayer(MidGameAbilitySelect selector, MidGameState state)
        {
            if (state == null) return;
            if (state.FullCircles != null) SetField(selector, "Circles", state.FullCircles);
            // Put back once only: the Finalizer's second call must not undo the rows that
            // SetupMidGameSelector built in between.
            state.FullCircles = null;
            // ChangedRawAbilityCount is not cleared, so each call writes the recorded raw count
            // back.
            if (state.ChangedRawAbilityCount && state.Settings != null && state.RawAbilityCountField != null)
            {
                try { state.RawAbilityCountField.SetValue(state.Settings, state.RawAbilityCount); }
                catch (Exception ex) { Log.LogError("Could not restore raw NumberOfAbilities after SetPlayer: " + ex.Message); }
            }
        }

        /// <summary>
        /// Rebuilds the between-round circle column with one row per loadout entry, reusing
        /// existing extra circles and cloning the third one wherever none exists. It then fills in
        /// each row's icon and position, extends the saved animation positions, applies the
        /// one-time lift and attaches a follower for the extra rows. It needs the player to have
        /// more than three abilities.
        /// </summary>
        internal static void SetupMidGameSelector(MidGameAbilitySelect selector)
        {
            if (selector == null) return;
            Player player = GetField<Player>(selector, "player");
            if (player == null || player.Abilities == null || player.Abilities.Count <= VanillaAbilities) return;
            var circles = GetField<RectTransform[]>(selector, "Circles");
            if (circles == null || circles.Length < VanillaAbilities || circles[1] == null || circles[2] == null) return;

            int total = player.Abilities.Count;
            var expanded = new RectTransform[total];
            for (int i = 0; i < VanillaAbilities; i++) expanded[i] = circles[i];

            // The row step is the gap from the second circle to the third; if the two coincide,
            // circleDistance pointing down is used, or 60 units when that is near zero.
            Vector2 step = circles[2].anchoredPosition - circles[1].anchoredPosition;
            if (step.sqrMagnitude < 0.0001f)
            {
                float circleDistance = GetField<float>(selector, "circleDistance");
                step = Vector2.down * (Mathf.Abs(circleDistance) > 0.01f ? Mathf.Abs(circleDistance) : 60f);
            }
            float stepMagnitude = Mathf.Abs(step.y);
            for (int i = VanillaAbilities; i < total; i++)
            {
                RectTransform circle = i < circles.Length ? circles[i] : null;
                if (circle == null)
                {
                    GameObject clone = UnityEngine.Object.Instantiate(circles[2].gameObject, circles[2].transform.parent);
                    clone.name = "Extra Between-Round Ability Circle " + (i + 1);
                    // Row i goes i - 2 siblings after the third circle, so row 3 follows it
                    // directly.
                    clone.transform.SetSiblingIndex(circles[2].transform.GetSiblingIndex() + (i - 2));
                    circle = clone.GetComponent<RectTransform>();
                    if (circle == null) { UnityEngine.Object.Destroy(clone); return; }
                }
                // For example, a third circle at y -120 with a step of (0, -60) puts row 3 at -180
                // and row 4 at -240; scale and visibility copy the third circle.
                circle.anchoredPosition = circles[2].anchoredPosition + step * (i - 2);
                circle.localScale = circles[2].localScale;
                circle.gameObject.SetActive(circles[2].gameObject.activeSelf);
                expanded[i] = circle;
                InstallMidGamePointer(selector, circle, i);
            }
            // Circles beyond the loadout, left over from a longer build, are hidden.
            for (int i = total; i < circles.Length; i++)
                if (circles[i] != null) circles[i].gameObject.SetActive(false);

            SetField(selector, "Circles", expanded);
            // EnsureAbilitySelectAnimationTargets reads the new circle array, so Circles must be
            // written first, and it runs before the lift so that the extended saved positions get
            // lifted too.
            PrepareMidGameSelector(selector, player, expanded);
            var owner = selector.GetComponentInParent<AbilitySelectController>();
            EnsureAbilitySelectAnimationTargets(owner);
            LiftLossSelector(selector, owner, stepMagnitude, total);

            // The follower keeps the extra rows in step with the third row
            var images = GetField<Image[]>(selector, "CircleImages");
            var follower = selector.GetComponent<MidGameRowFollower>();
            if (follower == null) follower = selector.gameObject.AddComponent<MidGameRowFollower>();
            follower.Third = expanded[2];
            follower.ThirdImage = images != null && images.Length > 2 ? images[2] : null;
            int extraCount = total - VanillaAbilities;
            follower.Extras = new RectTransform[extraCount];
            follower.ExtraImages = new Image[extraCount];
            for (int i = 0; i < extraCount; i++)
            {
                follower.Extras[i] = expanded[VanillaAbilities + i];
                follower.ExtraImages[i] = images != null && images.Length > VanillaAbilities + i ? images[VanillaAbilities + i] : null;
            }
        }

        /// <summary>
        /// Performs the same swap as InstallSlotPointer, but matches only hover handlers that call
        /// HoverCircle and gives the pointer its row index.
        /// </summary>
        internal static void InstallMidGamePointer(MidGameAbilitySelect selector, RectTransform circle, int row)
        {
            if (selector == null || circle == null) return;
            bool redirected = false;
            foreach (var hover in circle.GetComponentsInChildren<CallOnHover>(true))
            {
                if (hover == null || !EventCalls(hover.onHover, "HoverCircle")) continue;
                GameObject target = hover.gameObject;
                UnityEngine.Object.Destroy(hover);
                MidGamePointer pointer = target.GetComponent<MidGamePointer>();
                if (pointer == null) pointer = target.AddComponent<MidGamePointer>();
                pointer.Selector = selector;
                pointer.Row = row;
                redirected = true;
            }
            if (!redirected)
            {
                MidGamePointer pointer = circle.GetComponent<MidGamePointer>();
                if (pointer == null) pointer = circle.gameObject.AddComponent<MidGamePointer>();
                pointer.Selector = selector;
                pointer.Row = row;
            }
        }

        // Finds the clone's icon image: its first child's image, else the image matching sourceImage by order,
        // else its own image, else the first image under it
        static Image MatchingClonedCircleImage(RectTransform sourceCircle, RectTransform cloneCircle, Image sourceImage)
        {
            if (sourceCircle == null || cloneCircle == null) return null;
            if (cloneCircle.childCount > 0)
            {
                Image firstChild = cloneCircle.GetChild(0).GetComponent<Image>();
                if (firstChild != null) return firstChild;
            }
            var sources = sourceCircle.GetComponentsInChildren<Image>(true);
            var targets = cloneCircle.GetComponentsInChildren<Image>(true);
            if (sourceImage != null)
            {
                int count = Math.Min(sources.Length, targets.Length);
                // Images are paired by hierarchy order, which relies on the clone having the same
                // structure as the source.
                for (int i = 0; i < count; i++) if (sources[i] == sourceImage) return targets[i];
            }
            Image own = cloneCircle.GetComponent<Image>();
            if (own != null) return own;
            return targets.Length == 0 ? null : targets[0];
        }

        /// <summary>
        /// Extends CircleImages and XPos to one entry per circle, where XPos holds each row's icon
        /// index. Extras look theirs up in localAbilityIcons by the name of the loadout prefab, and
        /// a missing or out-of-range result, including index 0, becomes 1. Stock rows keep their
        /// values, or get 1 when none exists.
        /// </summary>
        static void PrepareMidGameSelector(MidGameAbilitySelect selector, Player player, RectTransform[] circles)
        {
            NamedSpriteList all = GetField<NamedSpriteList>(selector, "localAbilityIcons");
            if (all == null || circles == null || circles.Length <= VanillaAbilities) return;
            int total = circles.Length;

            var oldImages = GetField<Image[]>(selector, "CircleImages");
            var oldXPos = GetField<int[]>(selector, "XPos");
            var newImages = new Image[total];
            var newXPos = new int[total];
            for (int i = 0; i < VanillaAbilities; i++)
            {
                newImages[i] = oldImages != null && oldImages.Length > i ? oldImages[i] : null;
                newXPos[i] = oldXPos == null || oldXPos.Length <= i ? 1 : oldXPos[i];
            }
            Image stockFrame = oldImages != null && oldImages.Length > 2 ? oldImages[2] : null;
            for (int i = VanillaAbilities; i < total; i++)
            {
                // The third stock circle's image is the reference for finding each clone's icon
                // image.
                newImages[i] = MatchingClonedCircleImage(circles[2], circles[i], stockFrame);
                int index = 1;
                if (player.Abilities.Count > i && player.Abilities[i] != null)
                    index = all.IndexOf(player.Abilities[i].name);
                if (index <= 0 || all.sprites == null || index >= all.sprites.Count) index = 1;
                newXPos[i] = index;
                if (newImages[i] != null) newImages[i].sprite = all.GetSprite(index);
            }
            SetField(selector, "CircleImages", newImages);
            SetField(selector, "XPos", newXPos);
            selector.SyncArrowPositionToCurrentYPos();
        }

        // Extends the controller's saved circle positions to cover the extra rows
        internal static void EnsureAbilitySelectAnimationTargets(AbilitySelectController controller)
        {
            if (controller == null) return;
            var selector = GetField<MidGameAbilitySelect>(controller, "abilityCirclesParent");
            var circles = selector == null ? null : GetField<RectTransform[]>(selector, "Circles");
            if (circles == null || circles.Length < VanillaAbilities + 1) return;
            var existing = GetField<Vector2[]>(controller, "abilityListOriginalPositions");
            // Arrays that are already long enough are kept, so repeated calls do nothing.
            if (existing != null && existing.Length >= circles.Length) return;
            var positions = new Vector2[circles.Length];
            int known = existing == null ? 0 : Math.Min(existing.Length, positions.Length);
            for (int i = 0; i < known; i++) positions[i] = existing[i];
            for (int i = known; i < positions.Length; i++)
            {
                // Extra rows continue the last step, so saved positions (0, 0), (0, -60) and (0,
                // -120) put row 3 at (0, -180). A zero saved step falls back to the live circles'
                // step, and rows below three copy their circle's position.
                if (i >= VanillaAbilities)
                {
                    Vector2 step = positions[i - 1] - positions[i - 2];
                    if (step.sqrMagnitude < 0.0001f && circles[i - 1] != null && circles[i - 2] != null)
                        step = circles[i - 1].anchoredPosition - circles[i - 2].anchoredPosition;
                    positions[i] = positions[i - 1] + step;
                }
                else positions[i] = circles[i] == null ? Vector2.zero : circles[i].anchoredPosition;
            }
            SetField(controller, "abilityListOriginalPositions", positions);
        }

        // Lifts the between-round circles and their saved positions, once per selector
        static void LiftLossSelector(MidGameAbilitySelect selector, AbilitySelectController owner, float stepMagnitude, int total)
        {
            if (selector == null) return;
            int key = selector.GetInstanceID();
            if (!LossSelectorLiftApplied.Add(key)) return;

            // Beyond four rows, half a row step is added per extra row: six rows with a step of 60
            // add 60, for a lift of 94, while four or fewer rows give 34.
            float extraLift = total > 4 ? (total - 4) * 0.5f * stepMagnitude : 0f;
            float lift = LossBaseLift + extraLift;
            var circles = GetField<RectTransform[]>(selector, "Circles");
            if (circles != null)
            {
                for (int i = 0; i < circles.Length; i++)
                {
                    if (circles[i] == null) continue;
                    Vector2 p = circles[i].anchoredPosition;
                    p.y += lift;
                    circles[i].anchoredPosition = p;
                }
            }
            // The saved positions are raised by the same amount, so they agree with the moved
            // circles.
            if (owner != null)
            {
                var saved = GetField<Vector2[]>(owner, "abilityListOriginalPositions");
                if (saved != null)
                {
                    for (int i = 0; i < saved.Length; i++) saved[i].y += lift;
                    SetField(owner, "abilityListOriginalPositions", saved);
                }
            }
        }

        /// <summary>
        /// While the selector is open, keeps every circle 105 units above its base position on each
        /// call. The base is read again whenever a circle has moved more than 0.5 units from where
        /// the last call put it, so the game's own movement is followed instead of the lift
        /// compounding. When the selector is closed or has fewer than four circles, only the flag
        /// is reset and the circles are not moved back.
        /// </summary>
        internal static void LiftOpenLossAbilityCircles(AbilitySelectController controller)
        {
            if (controller == null) return;
            bool open = GetField<bool>(controller, "isOpen");
            var selector = GetField<MidGameAbilitySelect>(controller, "abilityCirclesParent");
            var circles = selector == null ? null : GetField<RectTransform[]>(selector, "Circles");

            var state = controller.GetComponent<LossCircleLiftState>();
            if (state == null) state = controller.gameObject.AddComponent<LossCircleLiftState>();

            if (circles == null || circles.Length < 4 || !open)
            {
                state.Applied = false;
                state.Circles = circles;
                return;
            }

            // A new circle array or a change in size discards the recorded positions.
            if (state.Circles != circles || state.BasePositions == null || state.ShiftedPositions == null
                || state.BasePositions.Length != circles.Length || state.ShiftedPositions.Length != circles.Length)
            {
                state.Circles = circles;
                state.BasePositions = new Vector2[circles.Length];
                state.ShiftedPositions = new Vector2[circles.Length];
                state.Applied = false;
            }

            for (int i = 0; i < circles.Length; i++)
            {
                RectTransform circle = circles[i];
                if (circle == null) continue;
                Vector2 current = circle.anchoredPosition;
                if (!state.Applied || (current - state.ShiftedPositions[i]).sqrMagnitude > 0.25f)
                    state.BasePositions[i] = current;
                Vector2 lift = state.BasePositions[i];
                lift.y += LossCircleLift;
                circle.anchoredPosition = lift;
                state.ShiftedPositions[i] = lift;
            }
            state.Applied = true;
        }

        /// <summary>
        /// Follows the same pattern for the arrow: it is lifted 95 units while open and put back to
        /// its base on close, but only if it is still where the lift left it. Circle world
        /// positions are recorded first and restored after the arrow moves, so circles placed under
        /// the arrow in the hierarchy are not dragged along.
        /// </summary>
        internal static void LiftOpenLossSelectorArrow(AbilitySelectController controller)
        {
            if (controller == null) return;
            bool open = GetField<bool>(controller, "isOpen");
            RectTransform arrow = GetField<RectTransform>(controller, "arrow");
            var selector = GetField<MidGameAbilitySelect>(controller, "abilityCirclesParent");
            var circles = selector == null ? null : GetField<RectTransform[]>(selector, "Circles");

            var state = controller.GetComponent<LossArrowLiftState>();
            if (state == null) state = controller.gameObject.AddComponent<LossArrowLiftState>();
            if (arrow == null)
            {
                state.Applied = false;
                state.ArrowRoot = null;
                return;
            }

            Vector3[] worldPositions = null;
            if (circles != null)
            {
                worldPositions = new Vector3[circles.Length];
                for (int i = 0; i < circles.Length; i++)
                {
                    if (circles[i] != null) worldPositions[i] = circles[i].position;
                }
            }

            Vector2 currentArrow = arrow.anchoredPosition;
            if (!open)
            {
                if (state.Applied && state.ArrowRoot == arrow && (currentArrow - state.ArrowShifted).sqrMagnitude < 0.25f)
                    arrow.anchoredPosition = state.ArrowBase;
                RestoreWorldPositions(circles, worldPositions);
                state.Applied = false;
                state.ArrowRoot = arrow;
                return;
            }

            Vector2 arrowBase = currentArrow;
            if (state.Applied && state.ArrowRoot == arrow && (currentArrow - state.ArrowShifted).sqrMagnitude < 0.25f)
                arrowBase = state.ArrowBase;
            Vector2 shifted = arrowBase;
            shifted.y += LossArrowLift;
            arrow.anchoredPosition = shifted;
            RestoreWorldPositions(circles, worldPositions);
            state.ArrowRoot = arrow;
            state.ArrowBase = arrowBase;
            state.ArrowShifted = shifted;
            state.Applied = true;
        }

        /// <summary>
        /// Pairs by index up to the shorter array and skips null circles.
        /// </summary>
        static void RestoreWorldPositions(RectTransform[] circles, Vector3[] positions)
        {
            if (circles == null || positions == null) return;
            int count = Math.Min(circles.Length, positions.Length);
            for (int i = 0; i < count; i++)
                if (circles[i] != null) circles[i].position = positions[i];
        }

        /// <summary>
        /// Needs both a loadout longer than three and a circle array longer than three, so a
        /// selector that has not been set up yet reports false.
        /// </summary>
        internal static bool HasExtraRows(MidGameAbilitySelect selector)
        {
            if (selector == null) return false;
            var player = GetField<Player>(selector, "player");
            var circles = GetField<RectTransform[]>(selector, "Circles");
            return player != null && player.Abilities != null && player.Abilities.Count > VanillaAbilities
                && circles != null && circles.Length > VanillaAbilities;
        }

        /// <summary>
        /// Moves the row cursor with wrap-around: with five circles, row 0 moving by -1 lands on 4.
        /// Returns false, without a sound, when there are no extra rows, and true otherwise.
        /// </summary>
        internal static bool MoveMidGameRow(MidGameAbilitySelect selector, int direction)
        {
            if (!HasExtraRows(selector)) return false;
            var circles = GetField<RectTransform[]>(selector, "Circles");
            AudioManager.Get().Play("navigateMenu");
            int yPos = GetField<int>(selector, "YPos");
            SetField(selector, "YPos", (yPos + direction + circles.Length) % circles.Length);
            return true;
        }

        /// <summary>
        /// Stores the icon of a selected extra row in the device's choices; online, the first
        /// extra's icon is also recorded and sent. Stock rows and remote players are ignored.
        /// </summary>
        internal static void SaveMidGameChoice(MidGameAbilitySelect selector)
        {
            if (!HasExtraRows(selector)) return;
            int yPos = GetField<int>(selector, "YPos");
            if (yPos < VanillaAbilities) return;
            Player player = GetField<Player>(selector, "player");
            var xpos = GetField<int[]>(selector, "XPos");
            if (player == null || !player.IsLocalPlayer || xpos == null || xpos.Length <= yPos) return;
            int extraIndex = yPos - VanillaAbilities;
            int icon = xpos[yPos];
            int key = GetPlayerKey(player);
            // The bound of six matches the length of the arrays ChoicesFor returns.
            if (key != int.MinValue && extraIndex < 6) ChoicesFor(key)[extraIndex] = icon;
            if (IsOnline() && extraIndex == 0)
            {
                OnlineChoices[player.Id] = icon;
                SendChoice(player.Id, icon);
            }
        }
    }
}
