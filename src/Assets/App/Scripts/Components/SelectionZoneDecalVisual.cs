/*
 * Fades a DecalProjector's material alpha in and out over time and sizes the decal as a circle.
 * Awake gives the projector its own copy of the material, sets alpha to minAlpha and deactivates
 * the decal object. FadeIn reactivates the object and sets the radius, and Update then raises
 * alpha toward targetAlpha each frame. FadeOut lowers alpha toward minAlpha and deactivates the
 * object once it gets there. Each public fade call clears the other flag, so a fade can reverse
 * mid-way from the current alpha.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Плавное появление и исчезновение круга выделения (DecalProjector).
/// Вешается на объект декали на сцене; активация/радиус задаёт BattleController.
/// </summary>
[DisallowMultipleComponent]
public class SelectionZoneDecalVisual : MonoBehaviour
{
    [Header("Компоненты")]
    public DecalProjector decal;

    [Header("Fade")]
    [Tooltip("Время появления (сек.)")]
    public float fadeInTime = 0.15f;

    [Tooltip("Время исчезновения (сек.)")]
    public float fadeOutTime = 0.15f;

    [Tooltip("Максимальная непрозрачность (0-1)")]
    public float targetAlpha = 0.9f;

    [Tooltip("Минимальная альфа при деактивации")]
    public float minAlpha;

    float _currentAlpha;
    float _fadeVelocity;
    int _colorPropertyId;
    Material _runtimeMat;
    bool _fadingIn;
    bool _fadingOut;

    void Awake()
    {
        if (decal == null)
            decal = GetComponent<DecalProjector>();
        if (decal == null)
        {
            // With no projector the component disables itself, but FadeIn, FadeOut and SetRadius
            // still read decal directly, so they need a projector to be present.
            enabled = false;
            return;
        }

        // Создаём runtime-материал чтобы не менять ассет
        _runtimeMat = new Material(decal.material);
        decal.material = _runtimeMat;
        // The property ID is looked up once and then reused by every ApplyAlpha call.
        _colorPropertyId = Shader.PropertyToID("_BaseColor");

        _currentAlpha = minAlpha;
        ApplyAlpha();

        // Скрываем декал заранее — активируется в FadeIn
        decal.gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (_runtimeMat != null)
            Destroy(_runtimeMat);
    }

    void Update()
    {
        if (_fadingIn)
        {
            if (fadeInTime <= 0f)
            {
                _currentAlpha = targetAlpha;
                _fadingIn = false;
                ApplyAlpha();
                return;
            }

            // The step is targetAlpha per fadeInTime, whatever the starting value. With 0.9 and
            // 0.15 that is 6 alpha per second, about 0.1 per frame at 60 fps, so a fade that
            // starts above minAlpha finishes sooner.
            _currentAlpha += (Time.deltaTime / fadeInTime) * targetAlpha;
            if (_currentAlpha >= targetAlpha)
            {
                _currentAlpha = targetAlpha;
                _fadingIn = false;
            }
            ApplyAlpha();
        }
        else if (_fadingOut)
        {
            if (fadeOutTime <= 0f)
            {
                _currentAlpha = minAlpha;
                _fadingOut = false;
                ApplyAlpha();
                decal.gameObject.SetActive(false);
                return;
            }

            // Fading out uses the same targetAlpha-based rate. From full opacity to a minAlpha of
            // 0 it takes fadeOutTime; after an interrupted fade-in it takes less.
            _currentAlpha -= (Time.deltaTime / fadeOutTime) * targetAlpha;
            if (_currentAlpha <= minAlpha)
            {
                _currentAlpha = minAlpha;
                _fadingOut = false;
                ApplyAlpha();
                decal.gameObject.SetActive(false);
            }
            else
            {
                ApplyAlpha();
            }
        }
    }

    /// <summary>Запустить появление с нужным радиусом.</summary>
    public void FadeIn(float startRadius)
    {
        // The object has to be reactivated here because Awake left it inactive.
        if (!decal.gameObject.activeSelf)
            decal.gameObject.SetActive(true);

        _fadingOut = false;
        _fadingIn = true;
        SetRadius(startRadius);
    }

    /// <summary>Запустить исчезновение.</summary>
    public void FadeOut()
    {
        _fadingIn = false;
        _fadingOut = true;
    }

    /// <summary>Обновить размер декали без сброса fade.</summary>
    public void SetRadius(float radius)
    {
        // Size X and Y both become the diameter, so radius 3 gives a 6 by 6 footprint, while the
        // projection depth in Z is kept.
        float diameter = radius * 2f;
        Vector3 s = decal.size;
        s.x = diameter;
        s.y = diameter;
        decal.size = s;

        // Центрируем декаль в X и Z относительно своего родителя (SelectZone)
        Transform decalTransform = decal.transform;
        Vector3 pos = decalTransform.localPosition;
        pos.x = 0f;
        pos.z = 0f;
        decalTransform.localPosition = pos;
    }

    void ApplyAlpha()
    {
        // _runtimeMat is null only when Awake returned early. Alpha goes to _BaseColor when the
        // shader has it, otherwise to _Color through material.color; if the shader has neither,
        // nothing changes.
        if (_runtimeMat == null) return;

        // Пробуем разные имена свойств цвета
        if (_colorPropertyId >= 0 && _runtimeMat.HasProperty(_colorPropertyId))
        {
            Color c = _runtimeMat.GetColor(_colorPropertyId);
            c.a = _currentAlpha;
            _runtimeMat.SetColor(_colorPropertyId, c);
        }
        else if (_runtimeMat.HasProperty("_Color"))
        {
            Color c = _runtimeMat.color;
            c.a = _currentAlpha;
            _runtimeMat.color = c;
        }
    }
}
