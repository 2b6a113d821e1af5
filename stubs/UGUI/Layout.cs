// Stand-in for Unity's uGUI layout: RectOffset, LayoutGroup, GridLayoutGroup (settings only), LayoutRebuilder.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        [field: SerializeField] public int left { get; set; }
        [field: SerializeField] public int right { get; set; }
        [field: SerializeField] public int top { get; set; }
        [field: SerializeField] public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [field: SerializeField] public RectOffset padding { get; set; } = new RectOffset();
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren { get; } = new List<RectTransform>();

        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (Transform t in transform)
                if (t is RectTransform rt && t.gameObject.activeInHierarchy) rectChildren.Add(rt);
        }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected virtual void OnTransformChildrenChanged() => SetDirty();
    }

    // Grid settings are kept for the code to read; children are not arranged (no layout engine).
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        [field: SerializeField] public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        [field: SerializeField] public Vector2 spacing { get; set; }
        [field: SerializeField] public Constraint constraint { get; set; }
        [field: SerializeField] public int constraintCount { get; set; } = 2;
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() { }
        public override void SetLayoutVertical() { }
    }

    // Runs the layout passes of the LayoutGroups under a rect: at once, or for marked rects after the frame's Update.
    public static class LayoutRebuilder
    {
        private static readonly List<RectTransform> pending = new List<RectTransform>();

        static LayoutRebuilder()
        {
            Engine.UpdateDone += Flush;
            Engine.Resetting += pending.Clear;
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            // The rect itself is queued here, whereas Unity first climbs to the highest parent
            // that still has a layout group and queues that root.
            if (rect != null && !pending.Contains(rect)) pending.Add(rect);
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            LayoutGroup[] groups = layoutRoot.GetComponentsInChildren<LayoutGroup>();
            for (int i = groups.Length - 1; i >= 0; i--) groups[i].CalculateLayoutInputHorizontal();
            foreach (LayoutGroup g in groups) g.SetLayoutHorizontal();
            for (int i = groups.Length - 1; i >= 0; i--) groups[i].CalculateLayoutInputVertical();
            foreach (LayoutGroup g in groups) g.SetLayoutVertical();
        }

        internal static void Flush()
        {
            RectTransform[] todo = pending.ToArray();
            pending.Clear();
            foreach (RectTransform rt in todo)
                if (rt != null && rt.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(rt);
        }
    }
}
