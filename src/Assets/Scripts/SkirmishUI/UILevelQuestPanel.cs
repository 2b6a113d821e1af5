/*
 * Shows the level's current quest step as localized text with a pending or checkmark icon. On
 * enable it subscribes to step and locale changes, then shows the manager's current step once
 * localization has initialized. A step change usually shows the finished step with a checkmark for
 * completedDisplayDuration real seconds. After that it shows the next step, or fades the panel out
 * if the next step is Completed. Coroutine handles are kept so that a newer transition or fade
 * stops the older one, and OnDisable stops all of them.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>
/// Квест-панель уровня. Показывает текущую цель игрока.
///
/// Ключи локализации — в таблице "Valdavex_ui":
///   Quest_FindBossLair
///   Quest_SummonBoss
///   Quest_DefeatBoss
///   Quest_ActivateSvetoch
///
/// Переключение шага: выполненный шаг на ~4с остаётся на экране с галочкой,
/// затем заменяется следующим.
/// </summary>
public class UILevelQuestPanel : MonoBehaviour
{
	[Header("References")]
	[SerializeField] private TextMeshProUGUI questText;
	[SerializeField] private GameObject checkmarkIcon;
	[SerializeField] private GameObject pendingIcon;
	[SerializeField] private CanvasGroup canvasGroup;

	[Header("Localization Keys (Valdavex_ui)")]
	[SerializeField] private string findBossLairKey = "Quest_FindBossLair";
	[SerializeField] private string summonBossKey = "Quest_SummonBoss";
	[SerializeField] private string defeatBossKey = "Quest_DefeatBoss";
	[SerializeField] private string activateSvetochKey = "Quest_ActivateSvetoch";

	[Header("Timing")]
	[SerializeField] private float completedDisplayDuration = 4f;
	[SerializeField] private float fadeDuration = 0.3f;

	/// <summary>
	/// The step whose text is re-localized on a locale change. ShowCompleted does not update it, so
	/// during the checkmark phase it holds the step last set by SetQuestImmediate.
	/// </summary>
	private LevelQuestManager.QuestStep _displayedStep;
	private Coroutine _transitionRoutine;
	private Coroutine _fadeRoutine;
	/// <summary>
	/// Non-null while waiting for localization. Locale events are ignored during that time.
	/// </summary>
	private Coroutine _initRoutine;

	private void OnEnable()
	{
		LevelQuestManager.OnQuestStepChanged += HandleQuestStepChanged;
		LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;

		LevelQuestManager mgr = LevelQuestManager.I;
		if (mgr != null)
		{
			// The step is read now, at enable time. If there is no manager, nothing is shown until
			// a step-change event arrives.
			_initRoutine = StartCoroutine(InitAfterLocalizationReady(mgr.CurrentStep));
		}
	}

	private void OnDisable()
	{
		LevelQuestManager.OnQuestStepChanged -= HandleQuestStepChanged;
		LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;

		if (_transitionRoutine != null)
		{
			StopCoroutine(_transitionRoutine);
			_transitionRoutine = null;
		}
		if (_fadeRoutine != null)
		{
			StopCoroutine(_fadeRoutine);
			_fadeRoutine = null;
		}
		if (_initRoutine != null)
		{
			StopCoroutine(_initRoutine);
			_initRoutine = null;
		}
	}

	/// <summary>
	/// Шаг квеста мог смениться ещё до включения панели, поэтому показываем текущий шаг.
	/// Локализация может быть ещё не готова в момент OnEnable — ждём её готовности через InitializationOperation.
	/// </summary>
	private IEnumerator InitAfterLocalizationReady(LevelQuestManager.QuestStep step)
	{
		// Yielding on the initialization operation waits until localization is ready, so the
		// lookups below have tables to read.
		yield return LocalizationSettings.InitializationOperation;
		_initRoutine = null;
		SetQuestImmediate(step);
	}

	private void OnLocaleChanged(Locale locale)
	{
		if (_initRoutine != null)
		{
			return;
		}
		// Completed maps to an empty string, so the text of the hidden panel is left as it is.
		if (_displayedStep != LevelQuestManager.QuestStep.Completed)
		{
			questText.text = GetLocalizedText(_displayedStep);
		}
	}

	private void HandleQuestStepChanged(LevelQuestManager.QuestStep oldStep, LevelQuestManager.QuestStep newStep)
	{
		// Entering FindBossLair from any other step, for example from DefeatBoss, shows it at once
		// with no checkmark phase.
		if (newStep == LevelQuestManager.QuestStep.FindBossLair && oldStep != LevelQuestManager.QuestStep.FindBossLair)
		{
			if (_transitionRoutine != null)
			{
				StopCoroutine(_transitionRoutine);
			}
			_transitionRoutine = null;
			SetQuestImmediate(newStep);
			return;
		}

		// A running transition is stopped so that two transitions do not overlap. The new one
		// starts by showing oldStep with a checkmark.
		if (_transitionRoutine != null)
		{
			StopCoroutine(_transitionRoutine);
		}
		_transitionRoutine = StartCoroutine(TransitionRoutine(oldStep, newStep));
	}

	private IEnumerator TransitionRoutine(LevelQuestManager.QuestStep completedStep,
		LevelQuestManager.QuestStep nextStep)
	{
		ShowCompleted(completedStep);
		// The realtime wait is unaffected by Time.timeScale, so it also runs while the game is
		// paused with a zero time scale.
		yield return new WaitForSecondsRealtime(completedDisplayDuration);

		if (nextStep == LevelQuestManager.QuestStep.Completed)
		{
			HidePanel();
		}
		else
		{
			SetQuestImmediate(nextStep);
		}

		_transitionRoutine = null;
	}

	private void SetQuestImmediate(LevelQuestManager.QuestStep step)
	{
		_displayedStep = step;
		if (step == LevelQuestManager.QuestStep.Completed)
		{
			HidePanel();
			return;
		}
		ShowPanel();
		SetCheckmark(false);
		questText.text = GetLocalizedText(step);
	}

	private void ShowCompleted(LevelQuestManager.QuestStep step)
	{
		ShowPanel();
		SetCheckmark(true);
		questText.text = GetLocalizedText(step);
	}

	private void SetCheckmark(bool completed)
	{
		if (checkmarkIcon != null)
		{
			checkmarkIcon.SetActive(completed);
		}
		if (pendingIcon != null)
		{
			pendingIcon.SetActive(!completed);
		}
	}

	private void ShowPanel()
	{
		// Without a CanvasGroup, fading out deactivates the object, so showing the panel activates
		// it again.
		gameObject.SetActive(true);
		FadeTo(1f);
	}

	/// <summary>
	/// Плавно гасим панель через CanvasGroup; без CanvasGroup просто отключаем GameObject.
	/// </summary>
	private void HidePanel()
	{
		// With a CanvasGroup, the object stays active and only its alpha goes to zero.
		FadeTo(0f);
	}

	private void FadeTo(float target)
	{
		if (canvasGroup == null)
		{
			if (target <= 0f)
				gameObject.SetActive(false);
			return;
		}

		// A new fade stops the previous one and starts from the current alpha.
		if (_fadeRoutine != null)
		{
			StopCoroutine(_fadeRoutine);
		}
		_fadeRoutine = StartCoroutine(FadeRoutine(target));
	}

	private IEnumerator FadeRoutine(float target)
	{
		float start = canvasGroup.alpha;
		float t = 0f;
		while (t < fadeDuration)
		{
			t += Time.unscaledDeltaTime;
			// Example: with fadeDuration 0.3 and a fade from 1 to 0, alpha is 0.5 after 0.15
			// unscaled seconds. A duration of zero or less skips the loop and sets the target at
			// once.
			canvasGroup.alpha = Mathf.Lerp(start, target, Mathf.Clamp01(t / fadeDuration));
			yield return null;
		}
		canvasGroup.alpha = target;
		_fadeRoutine = null;
	}

	/// <summary>
	/// Each call builds a LocalizedString for the Valdavex_ui table and resolves it synchronously.
	/// Any step not listed, Completed included, gives an empty string.
	/// </summary>
	private string GetLocalizedText(LevelQuestManager.QuestStep step)
	{
		switch (step)
		{
			case LevelQuestManager.QuestStep.FindBossLair:
				return new LocalizedString("Valdavex_ui", findBossLairKey).GetLocalizedString();
			case LevelQuestManager.QuestStep.SummonBoss:
				return new LocalizedString("Valdavex_ui", summonBossKey).GetLocalizedString();
			case LevelQuestManager.QuestStep.DefeatBoss:
				return new LocalizedString("Valdavex_ui", defeatBossKey).GetLocalizedString();
			case LevelQuestManager.QuestStep.ActivateSvetoch:
				return new LocalizedString("Valdavex_ui", activateSvetochKey).GetLocalizedString();
			default:
				return string.Empty;
		}
	}
}
