/*
 * Drives one Cinemachine virtual camera: SetFollow points it at a target, while SetPreset and
 * SetDefaultRotation store an Euler angle in currentEuler and ApplyCurrentEuler writes it as the
 * camera's absolute rotation. Awake reads the camera's starting active state and rotation, so
 * virtualCamera must be assigned before Awake runs.
 */
using UnityEngine;
using Unity.Cinemachine;
using Unity.Netcode;

public class CameraManager : MonoBehaviour, IService
{
    public bool supressEnableCameraOnStart = false;

    private Vector3 currentEuler;
    [Header("Настройки по умолчанию")]
    [SerializeField] private Vector3 defaultEuler = new Vector3(30f, 115f, 0f);

    [Header("Пресеты по локальному clientId (0..3)")]
    [Tooltip("Угол Эйлера для clientId: 0,1,2,3")]
    [SerializeField]
    private Vector3[] eulerPresets = new[]
    {
        new Vector3(30f, 115f, 0f),
        new Vector3(30f, 115f, 0f),
        new Vector3(30f, 115f, 0f),
        new Vector3(30f, 115f, 0f)
    };

    [Header("References")]
    [SerializeField] private CinemachineCamera virtualCamera;
    [SerializeField] CinemachineOrbitalFollow CinemachineOrbitalFollow;

    public static CameraManager I => ServiceLocator.I.GetService<CameraManager>();

    private void Awake()
    {
        // A camera object that starts inactive stays inactive through SetFollow; only a camera
        // that starts active is activated again there.
        supressEnableCameraOnStart = !virtualCamera.gameObject.activeSelf;
        currentEuler = virtualCamera.transform.rotation.eulerAngles;
    }

    public void SetFollow(Transform target)
    {
        if (virtualCamera == null) return;
        if (!supressEnableCameraOnStart)
            virtualCamera.gameObject.SetActive(true);
        virtualCamera.Follow = target;
    }

    public void ApplyPresetForLocalPlayer()
    {
    }

    public void SetPreset(int presetIndex)
    {
        if (virtualCamera == null) return;
        // Out-of-range indices snap to the nearest preset: with four presets, 7 becomes 3 and -1
        // becomes 0.
        int index = Mathf.Clamp(presetIndex, 0, eulerPresets.Length - 1);
        currentEuler = eulerPresets[index];
        ApplyCurrentEuler();
    }
    public void SetDefaultRotation()
    {
        if (virtualCamera == null) return;
        currentEuler = defaultEuler;
        ApplyCurrentEuler();
    }

    private void ApplyCurrentEuler()
    {
        if (virtualCamera == null) return;

        // Жёстко задаём rotation, а не добавляем дельту.
        virtualCamera.transform.rotation = Quaternion.Euler(currentEuler);
    }
}
