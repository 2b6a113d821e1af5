using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Элемент выбора модификатора. Советуется повесить на кнопку.
/// Используется контроллером для залива текста, иконки и состояния выбора.
/// </summary>
public class UILobbyModificator : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
{
	[SerializeField] private Image icon;
	[SerializeField] private TextMeshProUGUI label;
	[SerializeField] private Button button;
	[SerializeField] private Image selectedHighlight; // опционально: подсветка выбранного

	/// <summary>
	/// Gold marks a selected item and white an unselected one. Their alpha of 0xFF is later
	/// overridden by the visual mode.
	/// </summary>
	[Header("Visuals")] private static readonly Color32 kSelectedFrame = new Color32(0xD2, 0xA1, 0x45, 0xFF);
	private static readonly Color32 kUnselectedFrame = new Color32(0xFF, 0xFF, 0xFF, 0xFF);

	// Храним без верхнего регистра, чтобы контроллер мог сравнивать
	public string Label { get; private set; }

	// ID пресета баффа (ScriptableObject asset name)
	[SerializeField] private string _buffId;
	public string buffId => _buffId;

	public bool Selected { get; private set; }
	public string Description { get; private set; }
	public Sprite IconSprite => icon != null ? icon.sprite : null;

	// Визуальные режимы, согласно правилам
	public enum ModsVisualMode
	{
		HeroSelecting,   // Только герои; мод-гриды отсутствуют; инфо-панель не используем
		ModsSelecting,
		ModsLocked
	}
	private ModsVisualMode _visualMode = ModsVisualMode.HeroSelecting;

	/// <summary>
	/// Shared by all modificator items, so moving from one item to a neighbour does not hide the
	/// panel.
	/// </summary>
	private static int sHoverCount = 0;
	private static readonly WaitForEndOfFrame sWaitFrame = new WaitForEndOfFrame();

	public void Init(string text, Sprite sprite = null, bool interactable = true, string description = null)
	{
		// Сохраняем id для поиска/трансляции
		_buffId = text;
		Label = text; 
		Description = description;

		// Текст
		if (label != null)
		{
			label.text = text;
		}

		// Иконка
		if (icon != null)
		{
			icon.sprite = sprite;
			icon.enabled = sprite != null;
		}

		// Если иконка не задана, но есть ярлык — попробуем взять из каталога пресетов
		if (sprite == null || string.IsNullOrEmpty(description))
			TryResolveFromPresetByLabel(text, preferExistingSprite: sprite != null);

		// Кнопка
		if (button != null)
		{
			// Listeners are cleared first so that repeated Init calls don't stack handlers.
			button.onClick.RemoveAllListeners();
			button.interactable = interactable;
			if (interactable)
			{
				// The lambda reads _onClick at click time, so a later SetOnClick still takes
				// effect.
				button.onClick.AddListener(() => _onClick?.Invoke(this));
			}
		}

		// По умолчанию сброс выбранности
		SetSelected(false, silent: true);
	}

	private Action<UILobbyModificator> _onClick;

	/// Устанавливает коллбек на клик по кнопке (привязывается при инициализации)
	public void SetOnClick(Action<UILobbyModificator> onClick)
	{
		_onClick = onClick;
		// Перепривязать к кнопке
		if (button != null)
		{
			button.onClick.RemoveAllListeners();
			// Passing null leaves the button with no listeners at all.
			if (onClick != null) button.onClick.AddListener(() => _onClick?.Invoke(this));
		}
	}

	/// Для обновления контента существующего элемента без пересоздания
	public void SetContent(string text, Sprite sprite = null)
	{
		Label = text;
		if (label != null) label.text = text;
		if (icon != null)
		{
			icon.sprite = sprite;
			icon.enabled = sprite != null;
		}
		if (sprite == null)
			TryResolveFromPresetByLabel(text, preferExistingSprite: false);
	}

	/// <summary>
	/// Выбранность с визуальным обновлением.
	/// </summary>
	public void SetSelected(bool value, bool silent = false)
	{
		Selected = value;
		// Подсветка рамки
		if (selectedHighlight != null)
		{
			// The highlight is always on. Selection shows only through its colour.
			selectedHighlight.enabled = true;
			selectedHighlight.color = value ? kSelectedFrame : kUnselectedFrame;
		}
		// Оттенки текста (оставляем как есть для наглядности при наведении)
		if (label != null)
		{
			// These colours carry alpha 1, replacing the mode alpha until ApplyVisualMode runs
			// again.
			label.color = value ? new Color(0.85f, 0.85f, 0.85f, 1.0f) : Color.white;
		}
	}

	public event Action<UILobbyModificator> HoverEnter;
	public event Action<UILobbyModificator> HoverExit;

	public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
	{
		// Прячем панель героя, если была открыта
		var heroPanel = FindFirstObjectByType<HeroInfoPanel>(FindObjectsInactive.Include);
		if (heroPanel != null)
		{
			heroPanel.gameObject.SetActive(false);
		}

		if (ModificatorInfoPanel.I != null)
		{
			// The count only rises while the info panel exists, but exits always decrement it,
			// floored at 0.
			sHoverCount = Mathf.Max(0, sHoverCount) + 1;
			ModificatorInfoPanel.I.SetInfo(Label, IconSprite, Description);
			ModificatorInfoPanel.I.ShowNearCursor(eventData);
		}
		HoverEnter?.Invoke(this);
	}

	public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
	{
		sHoverCount = Mathf.Max(0, sHoverCount - 1);
		if (sHoverCount == 0 && ModificatorInfoPanel.I != null)
		{
			StartCoroutine(DeferredHideModPanelIfNoHover());
		}
		HoverExit?.Invoke(this);
	}

	private System.Collections.IEnumerator DeferredHideModPanelIfNoHover()
	{
		yield return sWaitFrame;
		// Checked after the end of the frame so that an enter on a neighbouring item in the same
		// frame keeps the panel open.
		if (sHoverCount == 0 && ModificatorInfoPanel.I != null)
		{
			ModificatorInfoPanel.I.Hide();
		}
	}

	private void TryResolveFromPresetByLabel(string lbl, bool preferExistingSprite)
	{
		if (string.IsNullOrEmpty(lbl)) return;
		try
		{
			var svc = TeamUnitBuffPresetService.I;
			var list = svc != null ? svc.GetAvailableBuffs() : null;
			if (list == null) return;
			for (int i = 0; i < list.Count; i++)
			{
				var p = list[i];
				if (p == null) continue;
				// Matches either displayName or asset name, and the first match wins. Only the
				// icon is taken from the preset.
				if (p.displayName == lbl || p.name == lbl)
				{
					// With preferExistingSprite, a sprite that is already set is kept.
					if (icon != null && (!preferExistingSprite || icon.sprite == null))
					{
						icon.sprite = p.icon;
						icon.enabled = p.icon != null;
					}
					break;
				}
			}
		}
		catch { }
	}

	/// <summary>
	/// Переводит элемент в указанный визуальный режим.
	/// Управление интерактивностью кнопок делается отдельно контроллером (правила выбора).
	/// </summary>
	public void ApplyVisualMode(ModsVisualMode mode)
	{
		_visualMode = mode;
		UpdateVisualAlphaFromMode();
	}

	private void UpdateVisualAlphaFromMode()
	{
		float alpha = 1f;
		switch (_visualMode)
		{
			case ModsVisualMode.HeroSelecting:
				alpha = 0.7f; break;
			case ModsVisualMode.ModsSelecting:
				alpha = 1f; break;
			case ModsVisualMode.ModsLocked:
				// Selected is read at call time, so a later selection change does not alter the
				// alpha until the next call.
				alpha = Selected ? 1f : 0.7f; break;
		}
		if (icon != null)
		{
			// Only alpha changes here; the colour channels are kept.
			var c = icon.color; c.a = alpha; icon.color = c;
		}
		if (label != null)
		{
			var c = label.color; c.a = alpha; label.color = c;
		}
		if (selectedHighlight != null)
		{
			var c = selectedHighlight.color; c.a = alpha; selectedHighlight.color = c;
		}
	}

	/// <summary>
	/// Устанавливает интерактивность кнопки (из контроллера правил).
	/// </summary>
	public void SetInteractable(bool interactable)
	{
		if (button != null)
		{
			button.interactable = interactable;
		}
	}
}
