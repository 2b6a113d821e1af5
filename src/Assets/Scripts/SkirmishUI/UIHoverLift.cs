using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;

// Attach to a UI element (has RectTransform). On hover, lifts the element upward
// by yOffset on the RectTransform anchored Y coordinate using a tween.
// Behaviour:
// - If pointer enters this element, it animates to initialY + yOffset over 'duration'.
// - If pointer leaves, it animates back to initialY over 'duration'.
// - If pointer moves to another UIHoverLift while this one was hovered, this one animates back.
// Captures the initial Y lazily on the first hover, after forcing a layout rebuild.
public class UIHoverLift : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	[SerializeField] private float yOffset = 20f;
	[SerializeField] private float duration = 0.15f;
	[SerializeField] private Ease ease = Ease.InOutSine;

	// Static reference to the currently hovered instance to handle overlapping elements deterministically.
	private static UIHoverLift currentlyHovered;

	private RectTransform rectTransform;
	private float initialY;
	private bool initialYCaptured;
	private Tween activeTween;

	private void Awake()
	{
		rectTransform = GetComponent<RectTransform>();
	}

	// Lazy/late capture to ensure layout has settled before reading anchoredPosition.y
	private void CaptureInitialY()
	{
		if (initialYCaptured)
		{
			return;
		}

		// Canvases and the parent layout are rebuilt first so the baseline is the laid-out
		// position, not a pre-layout one.
		Canvas.ForceUpdateCanvases();
		LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform.parent as RectTransform);

		initialY = rectTransform.anchoredPosition.y;
		initialYCaptured = true;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		// Ensure we have a correct baseline before tweening.
		CaptureInitialY();

		// If another lift was hovered, send it back before lifting self.
		if (currentlyHovered != null && !ReferenceEquals(currentlyHovered, this))
		{
			currentlyHovered.ResetToInitial();
		}

		currentlyHovered = this;

		TweenToY(initialY + yOffset);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		// Clear the hovered reference only if it points to this one.
		if (ReferenceEquals(currentlyHovered, this))
		{
			currentlyHovered = null;
		}

		ResetToInitial();
	}

	private void ResetToInitial()
	{
		TweenToY(initialY);
	}

	private void TweenToY(float targetY)
	{
		// Kill(false) stops the tween where it is without jumping to its end, so the next tween
		// starts from the current mid-way Y.
		activeTween?.Kill(false);
		// SetUpdate(true) runs the tween on unscaled time, so hovering still animates while
		// Time.timeScale is 0.
		activeTween = rectTransform
			.DOAnchorPosY(targetY, duration, false)
			.SetEase(ease)
			.SetUpdate(true)
			.OnComplete(() => activeTween = null);
	}

	private void OnDisable()
	{
		activeTween?.Kill(false);
		activeTween = null;

		if (ReferenceEquals(currentlyHovered, this))
		{
			currentlyHovered = null;
		}

		// The killed tween may have left the element partly lifted, so it snaps back to the
		// baseline.
		if (rectTransform != null && initialYCaptured)
		{
			rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, initialY);
		}
	}
}
