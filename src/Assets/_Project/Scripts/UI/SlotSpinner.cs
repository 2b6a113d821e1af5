/*
 * Lays the active child RectTransforms of a track out as a horizontal ring around the track's
 * local origin and spins them so that a requested index stops in the centre. Spin picks a target
 * phase ahead of the current one in the chosen direction, then a deceleration and a starting
 * speed. Update moves the phase at constant speed during the pre-spin, then decelerates it, and
 * each frame UpdatePositions places and scales the items. At zero speed the phase snaps to the
 * target, and HandleStopped fades the items, raises OnStopped and deactivates the object after a
 * delay. All timing uses unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SiegeOfSundown.UI {
    [DisallowMultipleComponent]
    public class SlotSpinner : MonoBehaviour {
        [Header("References")]
        [Tooltip("Трек (родитель) для элементов. Его локальный (0,0) считается центром кадра.")]
        [SerializeField] private RectTransform track;
        [Tooltip("Опционально: ScrollRect, если спиннер живёт внутри прокрутки (для маскировки).")]
        [SerializeField] private UnityEngine.UI.ScrollRect scrollRect;
        [Header("Layout")]
        [Tooltip("Фиксированная ширина элемента (px). Если 0 — возьмётся из первого дочернего.")]
        [SerializeField] private float itemWidth = 0f;
        [Tooltip("Отступ по Y для всех элементов (локальный).")]
        [SerializeField] private float itemsY = 0f;

        [Header("Spin Settings (items units)")]
        [Tooltip("Базовое замедление (элементов/с^2). Чем больше — тем резче стоп.")]
        [SerializeField] private float deceleration = 12f;
        [Tooltip("Минимальное время остановки (сек), чтобы избежать мгновенного снапа.")]
        [SerializeField] private float minStopTime = 0.8f;
        [Tooltip("Включить фазу равномерного прогона перед торможением.")]
        [SerializeField] private bool usePreSpin = true;
        [Tooltip("Длительность равномерного прогона (сек). При 0 — сразу торможение.")]
        [SerializeField] private float preSpinTime = 0.8f;
        [Tooltip("(Не используется) Ранее допуск смещения по X. Победитель теперь всегда жёстко центрируется.")]
        [SerializeField] private float snapTolerancePx = 0.25f;
        [Tooltip("Минимальное число полных оборотов перед стопом.")]
        [SerializeField] private int defaultLoops = 2;
        [Tooltip("Направление: true = справа налево (классический слот)")]
        [SerializeField] private bool rightToLeft = true;

        /// <summary>
        /// These three lists are index-aligned with each other. InitializeFromChildren is the only
        /// place that clears and refills them together.
        /// </summary>
        private readonly List<RectTransform> _items = new List<RectTransform>();
        private readonly List<CanvasGroup> _itemGroups = new List<CanvasGroup>();
        private readonly List<Vector3> _itemBaseScales = new List<Vector3>();

        [Header("Fade Settings")]
        [Tooltip("Длительность проявления элементов на старте (сек, unscaled).")]
        [SerializeField] private float fadeInDuration = 0.5f;
        [Tooltip("Длительность затухания после остановки спина (сек, unscaled).")]
        [SerializeField] private float fadeOutDuration = 0.5f;
        [Tooltip("Задержка перед началом FadeOut победителя (сек).")]
        [SerializeField] private float winnerFadeDelay = 0.5f;
        [Tooltip("Автоматически добавлять CanvasGroup, если на элементе отсутствует.")]
        [SerializeField] private bool addCanvasGroupIfMissing = true;

        [SerializeField, ReadOnly]
        private int lastWinnerIndex = -1;

        [Tooltip("Через сколько секунд выключить объект после остановки.")]
        [SerializeField] private float disableAfterStopDelay = 2f;
        /// <summary>
        /// Raised just before the GameObject is deactivated by DisableAfterDelay.
        /// </summary>
        public Action OnDisabled;

        [Header("Perspective Scale")]
        [Tooltip("Включить изменение масштаба в зависимости от расстояния до центра.")]
        [SerializeField] private bool useScaleByDistance = true;
        [Tooltip("Масштаб элемента в центре окна.")]
        [SerializeField] private float centerScale = 1.1f;
        [Tooltip("Масштаб элемента на краю окна (и дальше).")]
        [SerializeField] private float edgeScale = 0.8f;
        [Tooltip("Радиус влияния масштаба в \"элементах\" от центра.")]
        [SerializeField] private float scaleRadiusInItems = 2.5f;

        [Header("Debug")]
        [SerializeField, ReadOnly] private int itemsCount;
        /// <summary>
        /// Wrapped into [0, n) by every UpdatePositions call. targetPhase is not wrapped.
        /// </summary>
        [SerializeField, ReadOnly] private float phase; // position in "items" units (floating offset)
        [SerializeField, ReadOnly] private float speed; // items/sec
        [SerializeField, ReadOnly] private bool spinning;
        /// <summary>
        /// Can lie outside [0, n) and be negative for left-to-right spins. For example, winner 1, n
        /// = 5, two loops and dir = -1 give -9.
        /// </summary>
        [SerializeField, ReadOnly] private float targetPhase;
        [SerializeField, ReadOnly] private float decelCurrent;
        /// <summary>
        /// Counts down the constant-speed stage. Braking starts once it reaches zero or below.
        /// </summary>
        [SerializeField, ReadOnly] private float preSpinTimer;

        [Tooltip("Вести подробные логи остановки (для диагностики).")]
        [SerializeField] private bool debugLogs = false;
        /// <summary>
        /// Incremented on each HandleStopped call, including immediate stops from Spin.
        /// </summary>
        [SerializeField, ReadOnly] private int stopInvocations = 0;

        // Callbacks
        public Action<int> OnStopped;

        /// <summary>
        /// Defaults the track to this object's own RectTransform. Outside play mode it builds the
        /// item list once and lays it out, so the arrangement shows in the editor.
        /// </summary>
        private void OnValidate() {
            if (track == null) track = transform as RectTransform;
            if (!Application.isPlaying) {
                // В режиме редактора: автоинициализация и применение позиций, чтобы видеть все элементы
                if (_items.Count == 0 && track != null && track.childCount > 0) {
                    InitializeFromChildren();
                }
                UpdatePositions();
            }
        }

        /// <summary>
        /// Start runs after the first OnEnable. It fills groups only if they are still missing,
        /// because InitializeFromChildren would clear the lists, including base scales.
        /// </summary>
        private void Start() {
            if (_items.Count == 0) InitializeFromChildren();
            // На случай, если OnEnable не был вызван до первого Start, инициализируем группы и скрываем элементы
            if (_itemGroups.Count == 0 && track != null && track.childCount > 0) {
                // Создаём CanvasGroup (если нужно) без вызова InitializeFromChildren (он очищает списки)
                for (int i = 0; i < _items.Count; i++) {
                    var rt = _items[i];
                    var cg = rt.GetComponent<CanvasGroup>();
                    if (cg == null && addCanvasGroupIfMissing) cg = rt.gameObject.AddComponent<CanvasGroup>();
                    _itemGroups.Add(cg);
                }
            }
            for (int i = 0; i < _itemGroups.Count; i++) {
                var cg = _itemGroups[i];
                // Items are hidden only when no spin has started yet, so a Spin called before
                // Start keeps its visible items.
                if (cg != null && !spinning) {
                    cg.alpha = 0f;
                    Debug.Log($"[SlotSpinner] Start fade-in for item {i} with group {cg.name}", this);
                }
            }
        }

        /// <summary>
        /// In play mode, each enable restores any missing CanvasGroups without clearing the lists,
        /// then fades every item in from zero alpha.
        /// </summary>
        private void OnEnable() {
            // Ensure items contract is up to date
            if (!Application.isPlaying) return;
            if (_items.Count == 0) InitializeFromChildren();
            // Ensure per-item CanvasGroup exists (kept between enable/disable)
            if (_itemGroups.Count < _items.Count) {
                for (int i = 0; i < _items.Count; i++) {
                    CanvasGroup cg = null;
                    if (i < _itemGroups.Count) cg = _itemGroups[i];
                    if (cg == null) {
                        var rt = _items[i];
                        cg = rt != null ? rt.GetComponent<CanvasGroup>() : null;
                        if (cg == null && addCanvasGroupIfMissing && rt != null) cg = rt.gameObject.AddComponent<CanvasGroup>();
                        // Either fills an existing slot or appends one, keeping group i paired
                        // with item i. A slot stays empty when no CanvasGroup can be found or
                        // added.
                        if (cg != null) { if (_itemGroups.Count <= i) _itemGroups.Add(cg); else _itemGroups[i] = cg; }
                    }
                }
            }
            for (int i = 0; i < _itemGroups.Count; i++) {
                var cg = _itemGroups[i];
                if (cg != null) {
                    cg.alpha = 0f;
                    StartCoroutine(FadeCanvasGroup(cg, 1f, Mathf.Max(0f, fadeInDuration)));
                }
            }
        }

        // ====== Public API ======

        public void InitializeFromChildren() {
            // All three lists are cleared first, so calling this again replaces the previous items
            // instead of duplicating them.
            _items.Clear();
            _itemGroups.Clear();
            _itemBaseScales.Clear();
            if (track == null) {
                Debug.LogError("SlotSpinner: track is not assigned.", this);
                return;
            }
            for (int i = 0; i < track.childCount; i++) {
                var rt = track.GetChild(i) as RectTransform;
                // Inactive children are skipped, so indices count active children only, in sibling
                // order.
                if (rt != null && rt.gameObject.activeInHierarchy) {
                    _items.Add(rt);
                    // Captured once here, so the perspective scale multiplies the original scale
                    // and does not compound frame after frame.
                    _itemBaseScales.Add(rt.localScale);
                }
            }

            itemsCount = _items.Count;
            if (itemsCount == 0) {
                Debug.LogWarning("SlotSpinner: no items found under track.", this);
                return;
            }

            // Try auto-fit width if not set
            if (Mathf.Approximately(itemWidth, 0f)) {
                var r = _items[0];
                itemWidth = r.rect.width;
            }
            // Layout runs before the CanvasGroup setup, so an early return for zero items also
            // skips group creation.
            UpdatePositions();

            // Setup per-item CanvasGroup (keep on all items)
            for (int i = 0; i < itemsCount; i++) {
                var rt = _items[i];
                var cg = rt.GetComponent<CanvasGroup>();
                if (cg == null && addCanvasGroupIfMissing) {
                    cg = rt.gameObject.AddComponent<CanvasGroup>();
                }
                _itemGroups.Add(cg);
            }
        }

        /// <summary>Запуск крутки, гарантированно останавливается на указанном индексе.</summary>
        public void Spin(int winningIndex, int extraLoops = -1, float customDecel = -1f) {
            if (_items.Count == 0) InitializeFromChildren();
            if (_items.Count == 0) {
                Debug.LogWarning("SlotSpinner: nothing to spin.", this);
                return;
            }

            // Stops fades and any pending DisableAfterDelay left from a previous stop, so the new
            // spin is not faded out or deactivated partway through.
            StopAllCoroutines();

            // Reset alpha for all items at spin start (no fade-in at spin start)
            for (int i = 0; i < _items.Count; i++) {
                CanvasGroup cg = null;
                if (i < _itemGroups.Count) cg = _itemGroups[i];
                if (cg == null) {
                    var rt = _items[i];
                    cg = rt != null ? rt.GetComponent<CanvasGroup>() : null;
                    if (cg == null && addCanvasGroupIfMissing && rt != null) cg = rt.gameObject.AddComponent<CanvasGroup>();
                    if (cg != null) { if (_itemGroups.Count <= i) _itemGroups.Add(cg); else _itemGroups[i] = cg; }
                }
                // Items become fully visible at once, overriding an unfinished fade-in from
                // OnEnable.
                if (cg != null) cg.alpha = 1f;
            }

            // Настройки замедления и времени
            float a = customDecel > 0f ? customDecel : Mathf.Max(0.001f, deceleration);
            // Equals _items.Count, because InitializeFromChildren set it when it built the list.
            int n = itemsCount;
            winningIndex = Mathf.Clamp(winningIndex, 0, n - 1);

            // Нормализуем текущую фазу в [0, n)
            phase = Mathf.Repeat(phase, n);

            // Выбираем минимальное число полных оборотов (расстояние до цели > 0)
            int loops = extraLoops >= 0 ? extraLoops : defaultLoops;
            float target = winningIndex;

            // Направление вращения
            float dir = rightToLeft ? 1f : -1f; // RTL = +1, LTR = -1

            // Строим целевую фазу по направлению с гарантированным перемещением на loops * n
            target = winningIndex + dir * loops * n;
            // Если target оказался за фазой в "противоположную" сторону, добавляем полный оборот
            while (dir * (target - phase) <= 0f) {
                target += dir * n;
            }
            targetPhase = target;

            // Сколько элементов нужно пройти суммарно
            float dist = Mathf.Abs(targetPhase - phase);
            // Catches a target that is within rounding of the current phase: the winner is handled
            // at once, without entering Update.
            if (dist < 0.0001f) {
                // Already at target
                phase = targetPhase;
                UpdatePositions();
                HandleStopped(winningIndex);
                return;
            }

            // Подбираем декель так, чтобы остановка заняла >= minStopTime.
            // При начальной скорости 0: d = 0.5 * a * t^2 → a = 2 d / t^2
            float decelByTime = (minStopTime > 0.01f) ? (2f * dist) / (minStopTime * minStopTime) : a;
            decelCurrent = Mathf.Min(a, Mathf.Max(0.001f, decelByTime));

            if (usePreSpin && preSpinTime > 0.01f) {
                // Рассчитаем начальную скорость, чтобы после preSpinTime начать торможение и остановиться ровно в target
                float vendAbs = -decelCurrent * preSpinTime + Mathf.Sqrt(decelCurrent * decelCurrent * preSpinTime * preSpinTime + 2f * decelCurrent * dist);
                vendAbs = Mathf.Max(0.001f, vendAbs);
                speed = dir * vendAbs;
                preSpinTimer = preSpinTime;
            } else {
                // Готовимся к торможению от текущей скорости (обычно 0)
                speed = dir * Mathf.Sqrt(2f * decelCurrent * dist);
                preSpinTimer = 0f;
            }
            spinning = true;

            if (debugLogs) {
                Debug.Log($"[SlotSpinner] Spin start → winner={winningIndex}, targetPhase={targetPhase:F3}, decel={decelCurrent:F3}, speed0={speed:F3}", this);
            }
        }

        /// <summary>
        /// Only halts motion. HandleStopped is not called, so there are no fades, no OnStopped and
        /// no auto-disable, and phase keeps its fractional value until the next Spin.
        /// </summary>
        public void CancelSpin() {
            spinning = false;
            speed = 0f;
        }

        // ====== Internals ======

        private void Update() {
            // Outside play mode there is no motion: the items are only built if needed and laid
            // out.
            if (!Application.isPlaying) {
                // Editor preview
                if (_items.Count == 0 && track != null && track.childCount > 0) {
                    InitializeFromChildren();
                }
                UpdatePositions();
                return;
            }

            if (!spinning) return;

            // Unscaled time keeps the spin and its fades running while Time.timeScale is zero.
            float dt = Time.unscaledDeltaTime;

            // 1) Glide-фаза с константной скоростью
            // Определяем направление движения и знак скорости
            float dir = Mathf.Sign(speed);
            float dec = Mathf.Max(0.001f, (decelCurrent > 0f) ? decelCurrent : deceleration);

            float vCurrent = speed;
            float dp = 0f;

            // The frame on which the timer runs out does not return. It falls through to the
            // braking step using the same dt.
            if (preSpinTimer > 0f) {
                // Константная скорость, без ускорения
                dp = vCurrent * dt;
                phase += dp; // ограничение фазы выполняем в UpdatePositions()

                // Обновляем таймер предвращения
                preSpinTimer -= dt;
                UpdatePositions();
                if (preSpinTimer > 0f) return; // пока не истечёт preSpinTime — не начинаем торможение

                // После истечения preSpinTimer — переходим к торможению, используя актуальную скорость
                dir = Mathf.Sign(speed);
                vCurrent = speed;
            }

            // 2) Фаза торможения: константное замедление
            float vAbs = Mathf.Abs(vCurrent);
            // Clamped at zero so braking can never reverse the direction of travel.
            float vNextAbs = Mathf.Max(0f, vAbs - dec * dt);
            float vNext = vNextAbs * dir;

            // Перемещение по закону равнозамедленного движения за этот кадр
            dp = 0.5f * (vCurrent + vNext) * dt;
            phase += dp;
            speed = vNext;

            UpdatePositions();

            // Если скорость достигла нуля — фиксируем остановку (дальше торможение не происходит)
            if (spinning && Mathf.Abs(speed) <= 0.0001f) {
                if (debugLogs) Debug.Log($"[SlotSpinner] Speed reached 0 → Stop.", this);
                phase = targetPhase;
                spinning = false;
                UpdatePositions();
                HandleStopped(GetCenteredIndex());
                return;
            }
        }

        private void UpdatePositions() {
            if (track == null || _items.Count == 0) return;

            int n = _items.Count;
            // Length of one full ring in pixels; positions wrap within half of it on either side
            // of the centre.
            float totalLen = n * itemWidth;

            // Нормализуем фазу, чтобы защититься от накопления
            phase = Mathf.Repeat(phase, n);

            for (int i = 0; i < n; i++) {
                var rt = _items[i];
                // Позиция центра элемента i относительно центра окна с циклическим расстоянием
                float pos = Mathf.Repeat((i - phase) * itemWidth + totalLen * 0.5f, totalLen) - totalLen * 0.5f;

                var p = rt.anchoredPosition;
                p.x = pos; p.y = itemsY;
                rt.anchoredPosition = p;

                if (useScaleByDistance) {
                    float di = Mathf.Abs(i - phase);
                    // Cyclic distance, valid because phase is already in [0, n). With phase 0.5,
                    // item 4 and n = 5, di = 3.5 and dc = 1.5. The default radius then gives t =
                    // 0.6 and scale 0.92.
                    float dc = Mathf.Min(di, n - di);
                    float u = Mathf.Max(0.001f, scaleRadiusInItems);
                    float t = Mathf.Clamp01(dc / u);
                    float s = Mathf.Lerp(centerScale, edgeScale, t);
                    var baseScale = (i < _itemBaseScales.Count) ? _itemBaseScales[i] : Vector3.one;
                    rt.localScale = baseScale * s;
                }
            }

            // Жесткая фиксация победителя в центре окна без анимации (когда спин не активен)
            if (!spinning) {
                int cidx = GetCenteredIndex();
                if (cidx >= 0) {
                    var rt = _items[cidx];
                    var p2 = rt.anchoredPosition;
                    p2.x = 0f;
                    rt.anchoredPosition = p2;
                }
            }
        }

        /// <summary>Индекс элемента, ближайшего к центру окна.</summary>
        public int GetCenteredIndex() {
            if (_items.Count == 0) return -1;
            // Округляем фазу в индекс (0..n-1) с нормализацией
            return Mathf.RoundToInt(Mathf.Repeat(phase, _items.Count)) % _items.Count;
        }

        /// <summary>
        /// Every item fades toward zero alpha. The winner waits winnerFadeDelay first, while the
        /// others start at once. Missing groups are filled in the same way as in OnEnable and Spin.
        /// </summary>
        private void HandleStopped(int winnerIndex) {
            stopInvocations++;
            lastWinnerIndex = winnerIndex;

            if (debugLogs) {
                Debug.Log($"[SlotSpinner] Stop invoked. winnerIndex={winnerIndex}, items={_items.Count}, groups={_itemGroups.Count}", this);
            }

            // Fade out all items except winner
            var n = _items.Count;
            for (int i = 0; i < n; i++) {
                CanvasGroup cg = null;
                if (i < _itemGroups.Count) cg = _itemGroups[i];
                if (cg == null) {
                    var rti = _items[i];
                    cg = rti != null ? rti.GetComponent<CanvasGroup>() : null;
                    if (cg == null && addCanvasGroupIfMissing && rti != null) cg = rti.gameObject.AddComponent<CanvasGroup>();
                    if (cg != null) { if (_itemGroups.Count <= i) _itemGroups.Add(cg); else _itemGroups[i] = cg; }
                }
                // An item with no CanvasGroup is skipped and keeps its current alpha.
                if (cg == null) continue;
                if (i == winnerIndex) {
                    // Winner: delayed fade out
                    StartCoroutine(FadeCanvasGroupDelayed(cg, 0f, Mathf.Max(0f, fadeOutDuration), Mathf.Max(0f, winnerFadeDelay)));
                } else {
                    // Others: fade out immediately
                    StartCoroutine(FadeCanvasGroup(cg, 0f, Mathf.Max(0f, fadeOutDuration)));
                }
            }

            OnStopped?.Invoke(winnerIndex);
            // Runs alongside the fades. With the defaults, the winner fades from 0.5 s to 1.0 s
            // and the object is deactivated at 2 s.
            StartCoroutine(DisableAfterDelay(Mathf.Max(0f, disableAfterStopDelay)));
        }

        /// <summary>
        /// Deactivating the GameObject also ends the coroutines running on it. A delay of zero or
        /// less raises OnDisabled and deactivates in the same call.
        /// </summary>
        private System.Collections.IEnumerator DisableAfterDelay(float seconds) {
            if (seconds <= 0f) {
                OnDisabled?.Invoke();
                gameObject.SetActive(false);
                yield break;
            }
            float t = 0f;
            while (t < seconds) {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            OnDisabled?.Invoke();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Starts from the current alpha, so it continues smoothly from a partly faded state. The
        /// final assignment leaves the exact target value after the loop.
        /// </summary>
        private System.Collections.IEnumerator FadeCanvasGroup(CanvasGroup cg, float to, float duration) {
            if (cg == null) yield break;
            float from = cg.alpha;
            if (duration <= 0f) {
                cg.alpha = to;
                yield break;
            }
            float t = 0f;
            while (t < duration) {
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / duration);
                cg.alpha = Mathf.Lerp(from, to, k);
                yield return null;
            }
            cg.alpha = to;
        }

        /// <summary>
        /// The delay counts unscaled time. The nested yield return runs the fade to completion
        /// before this coroutine ends.
        /// </summary>
        private System.Collections.IEnumerator FadeCanvasGroupDelayed(CanvasGroup cg, float to, float duration, float delay) {
            if (cg == null) yield break;
            if (delay > 0f) {
                float tDelay = 0f;
                while (tDelay < delay) {
                    tDelay += Time.unscaledDeltaTime;
                    yield return null;
                }
            }
            yield return FadeCanvasGroup(cg, to, duration);
        }

        // ====== Gizmos / Debug ======
        private void OnDrawGizmosSelected() {
            if (track == null) return;
            Gizmos.color = Color.cyan;
            // Draws a vertical line through the track origin, marking in world space where the
            // centred item ends up.
            Vector3 worldPos = track.TransformPoint(Vector3.zero);
            Gizmos.DrawLine(worldPos + Vector3.up * 1000, worldPos + Vector3.down * 1000);
        }

        // ====== Editor Debug API ======
        [ContextMenu("Initialize Items")] private void ContextInitialize() => InitializeFromChildren();
        [ContextMenu("Test Spin (Random)")]
        private void ContextTestSpin() {
            if (_items.Count == 0) InitializeFromChildren();
            int n = _items.Count;
            if (n == 0) {
                Debug.LogWarning("SlotSpinner: no items to spin.", this);
                return;
            }
            int target = UnityEngine.Random.Range(0, n);
            Spin(target, extraLoops: Mathf.Max(2, defaultLoops));
            // Replaces any existing OnStopped handler. With at least two loops the distance
            // exceeds n, so Spin cannot stop synchronously, and the handler is in place before the
            // stop.
            OnStopped = (idx) => {
                Debug.Log($"[SlotSpinner] Stopped at index {idx}", this);
            };
        }
        [ContextMenu("Cancel Spin")] private void ContextCancelSpin() => CancelSpin();
    }

    /// <summary>
    /// Marker attribute with no members, applied to the inspector debug fields above.
    /// </summary>
    internal sealed class ReadOnlyAttribute : PropertyAttribute { }
}
