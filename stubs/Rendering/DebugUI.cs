// Stand-in for Unity's SRP DebugUI: only the class, which src imports with `using static` and does not use.
namespace UnityEngine.Rendering
{
    public class DebugUI { }
}
