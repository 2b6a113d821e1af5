// Stand-in for Unity's uGUI graphics: Graphic, MaskableGraphic, Image, RawImage, Text (state only, nothing is drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [field: SerializeField] public virtual Color color { get; set; } = Color.white;
        [field: SerializeField] public virtual bool raycastTarget { get; set; } = true;
        [field: SerializeField] public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// Empty here; in Unity this queues the graphic for a material rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] private float fill = 1f;
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class RawImage : MaskableGraphic
    {
        [field: SerializeField] public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        [field: SerializeField] public virtual string text { get; set; } = "";
    }
}
