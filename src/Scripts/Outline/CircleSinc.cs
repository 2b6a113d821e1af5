using UnityEngine;


/// <summary>
/// Each frame, writes the cutout size to the shader: 1 when a Mask collider lies on the ray toward
/// the camera, otherwise 0. It also writes this object's viewport position.
/// </summary>
public class CircleSinc : MonoBehaviour
{
    [Header("Settings")]
    public Renderer TargetRenderer;      // Куда пишем координаты
    public Camera MainCamera;            // Куда смотрим
    public LayerMask Mask; // "ground"

    private static readonly int PosID = Shader.PropertyToID("_Cutout_Position");
    private static readonly int SizeID = Shader.PropertyToID("_Cutout_Size");
    public float MaxDistance = 3000f;
    
    private MaterialPropertyBlock _propBlock;
        
    void Start()
    {
        _propBlock = new MaterialPropertyBlock();

        if (MainCamera == null) MainCamera = Camera.main;
        if (TargetRenderer == null) TargetRenderer = GetComponent<Renderer>();
    }

    void Update()
    {
        // 1. Проверки
        if (TargetRenderer == null || MainCamera == null) return;

        // 2. Вычисление расстояния и луча
        Vector3 dist = MainCamera.transform.position - transform.position;
        // The ray starts at this object and points at the camera. Its length is MaxDistance, not
        // the distance to the camera.
        var ray = new Ray(transform.position, dist.normalized);

        // 3. Чтение существующего блока (чтобы не затереть другие настройки)
        // Это важно, если у объекта есть другие материалы (например, с эмиссией и т.д.)
        TargetRenderer.GetPropertyBlock(_propBlock);

        // 4. Логика Зума (Cutout Size)
        if (Physics.Raycast(ray, MaxDistance, Mask))
        {
            // Препятствие есть -> Cutout закрывает объект
            _propBlock.SetFloat(SizeID, 1f);
        }
        else
        {
            // Препятствия нет -> Объект виден
            _propBlock.SetFloat(SizeID, 0f);
        }

        // 5. Логика Позиции (Cutout Position)
        // WorldToViewportPoint -> 0..1 -> как положено в UV
        Vector3 screenPos = MainCamera.WorldToViewportPoint(transform.position);
        // x and y run 0..1 across the view. z is the distance in front of the camera in world
        // units.
        _propBlock.SetVector(PosID, screenPos);

        // 6. Передача данных на GPU
        TargetRenderer.SetPropertyBlock(_propBlock);
    }
}
