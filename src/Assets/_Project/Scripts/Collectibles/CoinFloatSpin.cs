using UnityEngine;

namespace SiegeOfSundown.Collectibles {
    /// <summary>
    /// Косметическая анимация для монеты: парение по вертикали, вращение вокруг оси Y (yaw) и лёгкие покачивания.
    /// Работает от своей локальной базы (родительский трансформ), чтобы не мешать основной ротации/позиции монет.
    /// </summary>
    public class CoinFloatSpin : MonoBehaviour {
        [Header("Парение (Y)")]
        [Tooltip("Амплитуда вертикального парения в юнитах (метрах).")]
        [SerializeField] private float hoverAmplitude = 0.15f;
        [Tooltip("Скорость вертикального парения в циклах/с (Гц).")]
        [SerializeField] private float hoverFrequency = 1.2f;

        [Header("Вращение (Yaw)")]
        [Tooltip("Градусы в секунду для вращения по оси Y (yaw).")]
        [SerializeField] private float spinSpeed = 180f;
        [Tooltip("Случайное направление вращения при Awake.")]
        [SerializeField] private bool randomizeSpinDirection = true;

        [Header("Покачивание (наклон)")]
        [Tooltip("Максимальный угол наклона (в градусах) вокруг осей X/Z.")]
        [SerializeField] private float swayAngle = 8f;
        [Tooltip("Скорость покачивания (наклонов) в циклах/с (Гц).")]
        [SerializeField] private float swayFrequency = 0.8f;
        [Tooltip("Необязательно: фазовый сдвиг между покачиваниями по X и Z (в градусах).")]
        [SerializeField] private float swayPhaseOffsetDeg = 90f;

        [Header("Десинхронизация")]
        [Tooltip("Случайный фазовый сдвиг для рассинхронизации нескольких монет.")]
        [SerializeField] private bool randomizePhase = true;

        private Vector3 _startLocalPos;
        private Quaternion _startLocalRot;
        private float _phase;
        private int _spinDir = 1;

        private void OnEnable() {
            // Кэшируем базовый локальный трансформ, чтобы анимировать от базы (родительский трансформ — база)
            _startLocalPos = transform.localPosition;
            _startLocalRot = transform.localRotation;

            if (randomizePhase) {
                // The phase is added to time in seconds, so each coin is shifted by up to 2π ≈
                // 6.28 s of its hover and sway cycles.
                _phase = Random.value * Mathf.PI * 2f;
            }
            if (randomizeSpinDirection) {
                _spinDir = (Random.value < 0.5f) ? -1 : 1;
            }
        }

        private void OnDisable() {
            // Возвращаем базовый локальный трансформ, чтобы при повторном включении кэшировалась именно база
            transform.localPosition = _startLocalPos;
            transform.localRotation = _startLocalRot;
        }

        private void Update() {
            // Time.time is scaled time, so the animation freezes while timeScale is 0.
            float t = Time.time;

            // 1) Парение по Y вокруг базы
            float yOffset = Mathf.Sin((t + _phase) * 2f * Mathf.PI * hoverFrequency) * hoverAmplitude;
            Vector3 pos = _startLocalPos;
            pos.y = _startLocalPos.y + yOffset;
            transform.localPosition = pos;

            // Компоненты вращения/наклона
            float spinDeg = spinSpeed * _spinDir * t; // yaw вокруг Y
            float phase2 = swayPhaseOffsetDeg * Mathf.Deg2Rad;
            float swayX = Mathf.Sin((t + _phase) * 2f * Mathf.PI * swayFrequency) * swayAngle;
            // With the default 90° offset X and Z peak a quarter cycle apart, so the tilt circles
            // instead of rocking along one diagonal.
            float swayZ = Mathf.Sin((t + _phase) * 2f * Mathf.PI * swayFrequency + phase2) * swayAngle;

            // Независимые повороты: yaw вокруг локального Y + наклоны вокруг базовых осей
            Quaternion yaw = Quaternion.Euler(0f, spinDeg, 0f);
            Quaternion tilt = Quaternion.Euler(swayX, 0f, swayZ);

            // Quaternion products do not commute: with this order the tilt is applied first and
            // then carried round by the yaw, so swapping yaw and tilt changes the wobble.
            transform.localRotation = _startLocalRot * yaw * tilt;
        }
    }
}
