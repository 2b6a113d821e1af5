// Stand-in for Unity's SRP post-processing Volume and URP's DecalProjector (state only).
namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        [field: SerializeField] public float weight { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : Behaviour
    {
        [field: SerializeField] public Material material { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }
}
