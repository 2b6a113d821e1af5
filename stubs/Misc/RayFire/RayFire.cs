// Stand-in for RayFire: src only imports the namespace.
namespace RayFire
{
    public class RayfireRigid : UnityEngine.MonoBehaviour { }
}
