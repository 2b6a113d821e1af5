/*
 * Blends the scene from one stage's look to the next when GameStageManager reports a stage change.
 * Awake snapshots each stage's directional light. The coroutine then clears the spawned
 * interactables and toggles the target stage's objects. Over transitionDuration it shifts Volume
 * weights, moves the single activeLight toward the snapshot and blends the skybox. At the end it
 * snaps all values to their final state and regenerates the interactables. Stage indices index
 * straight into the stages list.
 */
using System.Collections;
using System.Collections.Generic;
using InteractableObjects;
using UnityEngine;
using UnityEngine.Rendering;

public class StageVisualTransition : MonoBehaviour
{
    [System.Serializable]
    public class StageVisuals
    {
        public Volume volume;

        public Light directionalLight;

        public Material skyboxMaterial;

        public List<GameObject> objectsToEnable;

        public List<GameObject> objectsToDisable;
    }

    private struct CachedLightData
    {
        public Quaternion localRotation;

        public Color color;

        public float intensity;

        public float colorTemperature;
    }

    [SerializeField]
    private float transitionDuration = 1f;

    [SerializeField]
    private List<StageVisuals> stages;

    [SerializeField]
    private Light activeLight;

    private Coroutine transitionCoroutine;

    private Material skyboxLerpMaterial;

    private CachedLightData[] cachedLightData;

    private void Awake()
    {
        // Each stage's light is read once here, so later changes to those light objects do not
        // affect transitions; only activeLight is animated.
        cachedLightData = new CachedLightData[stages.Count];
        for (int i = 0; i < stages.Count; i++)
        {
            Light directionalLight = stages[i].directionalLight;
            cachedLightData[i] = new CachedLightData
            {
                localRotation = directionalLight.transform.localRotation,
                color = directionalLight.color,
                intensity = directionalLight.intensity,
                colorTemperature = directionalLight.colorTemperature
            };
        }
    }

    private void OnEnable()
    {
        GameStageManager.I.OnStageChanged += HandleStageChanged;
    }

    private void OnDisable()
    {
        GameStageManager.I.OnStageChanged -= HandleStageChanged;
    }

    /// <summary>
    /// A stage change that arrives while a transition is running is dropped, not queued.
    /// </summary>
    private void HandleStageChanged(int fromStage, int toStage)
    {
        if (!(transitionCoroutine != null))
        {
            transitionCoroutine = StartCoroutine(TransitionCoroutine(fromStage, toStage));
        }
    }

    private IEnumerator TransitionCoroutine(int fromStage, int toStage)
    {
        InteractableObjectsGenerator.I.DestroySpawnedObjects();
        // Objects are toggled before the blend and again after it.
        foreach (GameObject item in stages[toStage].objectsToEnable)
        {
            if (item != null)
            {
                item.SetActive(value: true);
            }
        }
        foreach (GameObject item2 in stages[toStage].objectsToDisable)
        {
            if (item2 != null)
            {
                item2.SetActive(value: false);
            }
        }
        Volume fromVolume = stages[fromStage].volume;
        Volume toVolume = stages[toStage].volume;
        float fromVolumeStartWeight = fromVolume.weight;
        float toVolumeStartWeight = toVolume.weight;
        Quaternion startRotation = activeLight.transform.localRotation;
        Color startColor = activeLight.color;
        float startIntensity = activeLight.intensity;
        CachedLightData cachedLightData = this.cachedLightData[toStage];
        Quaternion endRotation = cachedLightData.localRotation;
        Color endColor = cachedLightData.color;
        float endIntensity = cachedLightData.intensity;
        // Colour temperature jumps to the target value at the start; only rotation, colour and
        // intensity are interpolated.
        activeLight.colorTemperature = cachedLightData.colorTemperature;
        Material fromSkybox = stages[fromStage].skyboxMaterial;
        Material toSkybox = stages[toStage].skyboxMaterial;
        // The skybox is blended only when both stages have a material; otherwise
        // RenderSettings.skybox is left as it is.
        bool lerpSkybox = fromSkybox != null && toSkybox != null;
        if (lerpSkybox)
        {
            if (skyboxLerpMaterial == null)
            {
                // The blend material is copied from the first source skybox and reused for every
                // later transition, with Lerp rewriting its properties each time.
                skyboxLerpMaterial = new Material(fromSkybox);
            }
            RenderSettings.skybox = skyboxLerpMaterial;
        }
        float elapsed = 0f;
        while (elapsed < transitionDuration)
        {
            elapsed += Time.deltaTime;
            // Example with transitionDuration 1 at 0.3 s frames: t goes 0.3, 0.6, 0.9, then 1.2
            // clamped to 1. With a duration of 0 or less the loop is skipped and only the final
            // assignments below apply.
            float t = Mathf.Clamp01(elapsed / transitionDuration);
            fromVolume.weight = Mathf.Lerp(fromVolumeStartWeight, 0f, t);
            toVolume.weight = Mathf.Lerp(toVolumeStartWeight, 1f, t);
            activeLight.transform.localRotation = Quaternion.Slerp(startRotation, endRotation, t);
            activeLight.color = Color.Lerp(startColor, endColor, t);
            activeLight.intensity = Mathf.Lerp(startIntensity, endIntensity, t);
            if (lerpSkybox)
            {
                skyboxLerpMaterial.Lerp(fromSkybox, toSkybox, t);
            }
            yield return null;
        }
        fromVolume.weight = 0f;
        toVolume.weight = 1f;
        activeLight.transform.localRotation = endRotation;
        activeLight.color = endColor;
        activeLight.intensity = endIntensity;
        if (lerpSkybox)
        {
            skyboxLerpMaterial.Lerp(fromSkybox, toSkybox, 1f);
        }
        foreach (GameObject item3 in stages[toStage].objectsToEnable)
        {
            if (item3 != null)
            {
                item3.SetActive(value: true);
            }
        }
        foreach (GameObject item4 in stages[toStage].objectsToDisable)
        {
            if (item4 != null)
            {
                item4.SetActive(value: false);
            }
        }
        // The coroutine field is cleared before RegenerateObjects, so a new stage change can start
        // a transition from that point on.
        transitionCoroutine = null;
        InteractableObjectsGenerator.I.RegenerateObjects();
    }
}
