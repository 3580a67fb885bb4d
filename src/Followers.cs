using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MultiAbilitySlots
{
    /// <summary>
    /// Stands in place of a copied slot's hover/click handler, which was wired with the third
    /// slot's index. Pointer enter selects this slot at its real index; a click also enters the
    /// ability grid.
    /// </summary>
    internal sealed class SlotPointer : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        internal CharacterSelectBox Box;
        internal SelectAbility Slot;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Box == null || Slot == null) return;
            var selectables = Rt.GetField<List<SelectableMonoBehaviour>>(Box, "selectables");
            int index = selectables == null ? -1 : selectables.IndexOf(Slot);
            if (index >= 0) Box.SetSelectedHover(index);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            OnPointerEnter(eventData);
            if (Box != null) Box.ClickEnterAbilityGrid();
        }
    }

    // Pointer enter on an extra between-round circle hovers its own row.
    internal sealed class MidGamePointer : MonoBehaviour, IPointerEnterHandler
    {
        internal MidGameAbilitySelect Selector;
        internal int Row;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Selector != null) Selector.HoverCircle(Row);
        }
    }

    // Each frame the TMP text on this object takes Source's colour.
    internal sealed class MatchTeamTextColor : MonoBehaviour
    {
        internal TMP_Text Source;

        private void LateUpdate()
        {
            TMP_Text own = GetComponent<TMP_Text>();
            if (Source != null && own != null) own.color = Source.color;
        }
    }

    // Shows Target exactly when Source is shown, every frame.
    internal sealed class IndicatorVisibilityFollower : MonoBehaviour
    {
        internal AbilityReadyIndicator Source;
        internal AbilityReadyIndicator Target;

        private void LateUpdate() { SyncNow(); }

        internal void SyncNow()
        {
            if (Source == null || Target == null) return;
            bool shown = Source.gameObject.activeSelf;
            if (Target.gameObject.activeSelf != shown) Target.gameObject.SetActive(shown);
        }
    }

    /// <summary>
    /// Keeps the extra between-round rows in step with the third row: its visibility, scale and
    /// look, each row keeping its own ability icon.
    /// </summary>
    internal sealed class MidGameRowFollower : MonoBehaviour
    {
        internal RectTransform Third;
        internal Image ThirdImage;
        internal RectTransform[] Extras;
        internal Image[] ExtraImages;

        private void LateUpdate()
        {
            if (Third == null || Extras == null) return;
            bool shown = Third.gameObject.activeSelf;
            for (int i = 0; i < Extras.Length; i++)
            {
                RectTransform row = Extras[i];
                if (row == null) continue;
                if (row.gameObject.activeSelf != shown) row.gameObject.SetActive(shown);
                row.localScale = Third.localScale;
                Rt.CopyUiTreeAppearance(Third, row, ThirdImage, ExtraImages != null && ExtraImages.Length > i ? ExtraImages[i] : null);
            }
        }
    }
}
