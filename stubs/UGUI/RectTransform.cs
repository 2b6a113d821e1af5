// Stand-in for Unity's UI module core: RectTransform (anchors/pivot/size over Transform), RectTransformUtility, Canvas, CanvasGroup.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 size = new Vector2(100f, 100f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;
        private Vector2 AnchorRef { get { Rect pr = ParentRect; return pr.min + Vector2.Scale(pr.size, aMin + Vector2.Scale(aMax - aMin, piv)); } }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorRef;
            set { Vector2 p = AnchorRef + value; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchorMin { get => aMin; set { Vector2 a = anchoredPosition; aMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => aMax; set { Vector2 a = anchoredPosition; aMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => piv; set { Vector2 a = anchoredPosition; piv = value; anchoredPosition = a; } }

        public Rect rect
        {
            get
            {
                Vector2 s = Canvas.ScreenSizeOf(this) ?? Vector2.Scale(ParentRect.size, aMax - aMin) + size;
                return new Rect(-Vector2.Scale(piv, s), s);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, piv);
            set { Vector2 d = value - offsetMin; size -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - piv);
            set { Vector2 d = value - offsetMax; size += d; anchoredPosition += Vector2.Scale(d, piv); }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }

    public static class RectTransformUtility
    {
        // A null camera means a screen-space-overlay canvas: world units are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // Casts the screen ray onto the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float d)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(d));
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode mode;
        public RenderMode renderMode { get => mode; set { mode = value; Fit(); } }
        [field: SerializeField] public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        /// <summary>
        /// Only pending layout rebuilds run here; Unity's call also performs the canvases' other
        /// pending updates, such as graphic rebuilds.
        /// </summary>
        public static void ForceUpdateCanvases() => UI.LayoutRebuilder.Flush();

        // A root overlay canvas covers the screen: its rect is the screen, centred on the screen's middle.
        private void Awake() => Fit();
        private void Fit()
        {
            if (mode == RenderMode.ScreenSpaceOverlay && isRootCanvas) transform.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
        internal static Vector2? ScreenSizeOf(RectTransform rt)
        {
            Canvas c = rt.GetComponent<Canvas>();
            if (c == null || c.mode != RenderMode.ScreenSpaceOverlay || !c.isRootCanvas) return null;
            return new Vector2(Screen.width, Screen.height);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
    }
}
