// Stand-in for Unity's Visual Effect Graph (UnityEngine.VFX, UnityEngine.VFX.Utility): exposed values kept, nothing simulated.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;
        public void SetFloat(string name, float f) => values[name] = f;
        public float GetFloat(string name) => Get<float>(name);
        public void SetVector3(string name, Vector3 v) => values[name] = v;
        public Vector3 GetVector3(string name) => Get<Vector3>(name);
    }
}

namespace UnityEngine.VFX.Utility
{
    public abstract class VFXBinderBase : MonoBehaviour
    {
        public abstract void UpdateBinding(VisualEffect component);
    }

    // Writes the target's world position into a Vector3 property of the effect each frame.
    public class VFXPositionBinder : VFXBinderBase
    {
        [SerializeField] protected string m_Property = "Position";
        public string Property { get => m_Property; set => m_Property = value; }
        public Transform Target;
        public override void UpdateBinding(VisualEffect component)
        {
            if (Target != null) component.SetVector3(m_Property, Target.position);
        }
    }

    // Binders are the VFXBinderBase components on the same object; bound once per frame.
    public class VFXPropertyBinder : MonoBehaviour
    {
        public IEnumerable<T> GetPropertyBinders<T>() where T : VFXBinderBase => GetComponents<T>();
        private void Update()
        {
            VisualEffect effect = GetComponent<VisualEffect>();
            if (effect != null) foreach (VFXBinderBase b in GetComponents<VFXBinderBase>()) b.UpdateBinding(effect);
        }
    }
}
