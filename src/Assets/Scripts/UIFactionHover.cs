using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class UIFactionHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private HeroInfoPanel _panel;
    private FactionDefinition _faction;

    // Overrides for non-faction usage (e.g., weapons from database)
    private string _overrideName;
    private Sprite _overrideIcon;
    private string _overrideClass;
    private string _overrideDescription;
    private List<HeroAbilityData> _overrideAbilities;

    /// <summary>
    /// Shared by every faction card. It counts pointers currently over any card, separately from
    /// the modificator items' counter.
    /// </summary>
    private static int sHoverCount = 0;
    private static readonly WaitForEndOfFrame sWaitFrame = new WaitForEndOfFrame();

    public void Initialize(HeroInfoPanel panel, FactionDefinition faction)
    {
        _panel = panel;
        _faction = faction;
    }

    /// <summary>
    /// Initialize with explicit display overrides (used for weapon cards in Editor).
    /// </summary>
    public void Initialize(HeroInfoPanel panel, string name, Sprite icon, string heroClass, string description, List<HeroAbilityData> abilities)
    {
        _panel = panel;
        _overrideName = name;
        _overrideIcon = icon;
        _overrideClass = heroClass;
        _overrideDescription = description;
        _overrideAbilities = abilities;
        // Clearing the faction makes OnPointerEnter use the override fields.
        _faction = null;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_panel == null) return;

        // Прячем панель с описанием модификатора, если была открыта
        if (ModificatorInfoPanel.I != null)
        {
            ModificatorInfoPanel.I.Hide();
        }

        // Заполняем панель
        if (_faction != null)
        {
            _panel.SetHero(_faction);
        }
        else
        {
            // Zeros fill the remaining stat arguments for non-faction cards.
            _panel.SetHero(_overrideName, _overrideIcon, _overrideClass, _overrideDescription, _overrideAbilities, 0, 0, 0, 0);
        }
        sHoverCount = Mathf.Max(0, sHoverCount) + 1;

        // Если у панели есть размер, можно позиционировать
        var rect = transform as RectTransform;
        if (rect != null)
        {
            _panel.ShowNear(rect); // будет в WorldSpace позиции этого элемента
        }
        else
        {
            _panel.Show();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Floored at 0, so an exit without a matching enter cannot drive the count negative.
        sHoverCount = Mathf.Max(0, sHoverCount - 1);
        if (sHoverCount == 0 && _panel != null)
        {
            StartCoroutine(DeferredHideIfNoHeroHover());
        }
    }

    private System.Collections.IEnumerator DeferredHideIfNoHeroHover()
    {
        // Ждём конец кадра, чтобы дать возможность переключиться на модификатор в этом же кадре
        yield return sWaitFrame;
        // Rechecked because another card may have been entered during the frame.
        if (sHoverCount == 0 && _panel != null)
        {
            _panel.Hide();
        }
    }
}
