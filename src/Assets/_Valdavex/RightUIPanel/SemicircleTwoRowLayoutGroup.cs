/*
 * Arranges the RectTransform children of a UI layout group along one or two circular arcs. The
 * first MaxPerRow children go on the first arc and any others go on the second. Unity's layout
 * rebuild drives it. SetLayoutHorizontal and SetLayoutVertical both call UpdateLayout, which
 * refreshes the child list, splits the children into rows and passes each row to
 * PlaceChildrenAlongArc. That method turns evenly spaced angles, pulled in toward the arc's middle
 * angle, into anchoredPosition values. Enabling the component or changing its children marks the
 * layout dirty, so positions are recomputed on the next rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Two-row semicircle layout:
/// - First row is placed on an arc with Row1Radius around Row1CenterOffset.
/// - Second row is placed on an arc with Row2Radius, shifted by Row2YOffset and Row2CenterOffset.
/// - Works with any number of children; the classic "6th goes to second row" behavior
///   is achieved with the default MaxPerRow = 5.
///
/// Angles are measured in degrees with 0° = +X (right), 90° = +Y (up). Clockwise is negative.
/// To form the top semicircle, use StartAngle = 180 and EndAngle = 0.
/// </summary>
[RequireComponent(typeof(RectTransform))]
[ExecuteAlways]
public class SemicircleTwoRowLayoutGroup : LayoutGroup
{
    [Header("Distribution")]
    [Tooltip("Max elements in the first row before starting the second row.")]
    public int MaxPerRow = 5;

    [Header("Arc Settings (degrees)")]
    [Tooltip("Start angle of the arc in degrees (0 = +X, 90 = +Y). For a top semicircle use 180.")]
    public float StartAngle = 180f;

    [Tooltip("End angle of the arc in degrees (0 = +X, 90 = +Y). For a top semicircle use 0.")]
    public float EndAngle = 0f;

    /// <summary>
    /// Scales each angle's distance from the middle angle. For example, 0.5 on a 180→0 arc narrows
    /// it to 135→45.
    /// </summary>
    [Tooltip("Flattening factor for the arc span. 1 = full Start->End span (classic semicircle), 0 = all elements at mid-angle.")]
    [Range(0f, 1f)]
    public float ArcSpanFactor = 1f;

    [Tooltip("Flattening factor for the second row arc span. 1 = full Start->End span, 0 = all items at mid-angle.")]
    [Range(0f, 1f)]
    public float ArcSpanFactorRow2 = 1f;

    [Header("Small Count Compactness")]
    [Tooltip("If enabled, rows with 2 or 3 items will be additionally compacted towards the center.")]
    public bool CompactSmallCounts = true;

    /// <summary>
    /// Multiplied with the row's ArcSpanFactor; it takes effect only while CompactSmallCounts is
    /// on.
    /// </summary>
    [Tooltip("Additional span factor when a row has exactly 2 items. 1 = no change, 0 = both at center.")]
    [Range(0f, 1f)]
    public float TwoItemsSpanFactor = 0.6f;

    [Tooltip("Additional span factor when a row has exactly 3 items. 1 = no change, 0 = all at center.")]
    [Range(0f, 1f)]
    public float ThreeItemsSpanFactor = 0.8f;

    [Header("Row Radii & Offsets")]
    [Tooltip("Radius for the first row.")]
    public float Row1Radius = 150f;

    [Tooltip("Radius for the second row.")]
    public float Row2Radius = 130f;

    [Tooltip("Vertical offset for the second row relative to the parent center (negative moves it down).")]
    public float Row2YOffset = -100f;

    [Tooltip("Center offset for the first row (local space). Typically leave at (0,0).")]
    public Vector2 Row1CenterOffset = Vector2.zero;

    [Tooltip("Additional center offset for the second row (local space), applied in addition to Row2YOffset.")]
    public Vector2 Row2CenterOffset = Vector2.zero;

    [Header("Misc")]
    [Tooltip("If true, elements are spaced from StartAngle to EndAngle inclusively. If false and only 1 element, it is placed at the mid-angle.")]
    public bool EvenlyFillEndpoints = false;

    protected override void OnEnable()
    {
        base.OnEnable();
        // Requests a rebuild so children are placed as soon as the component becomes active,
        // including in edit mode because of ExecuteAlways.
        SetDirty();
    }

    public override void CalculateLayoutInputHorizontal() 
    {
        base.CalculateLayoutInputHorizontal();
    }
    /// <summary>
    /// Left empty: the group reports no vertical size input of its own and only positions children.
    /// </summary>
    public override void CalculateLayoutInputVertical() { }

    public override void SetLayoutHorizontal()
    {
        // Both axis passes run the same full placement, so the second pass recomputes identical
        // positions.
        UpdateLayout();
    }

    public override void SetLayoutVertical()
    {
        UpdateLayout();
    }

    protected override void OnTransformChildrenChanged()
    {
        base.OnTransformChildrenChanged();
        SetDirty();
    }

    private void UpdateLayout()
    {
        // Skips placement while the component or its GameObject is inactive.
        if (!IsActive())
            return;

        // The base call rebuilds rectChildren from the current active children; the counts and
        // indices below depend on that fresh list.
        CalculateLayoutInputHorizontal();


        int count = rectChildren.Count;
        if (count == 0)
            return;

        // With 7 children and MaxPerRow 5, the first row gets min(7, 5) = 5 and the second row
        // gets 7 - 5 = 2.
        int firstRowCount = Mathf.Min(count, Mathf.Max(1, MaxPerRow));
        int secondRowCount = Mathf.Max(0, count - firstRowCount);

        // Place first row on its arc
        Vector2 row1Center = Row1CenterOffset;
        PlaceChildrenAlongArc(
            startIndex: 0,
            count: firstRowCount,
            center: row1Center,
            radius: Row1Radius,
            startAngleDeg: StartAngle,
            endAngleDeg: EndAngle,
            arcSpanFactor: ArcSpanFactor
        );

        // Place second row on its arc (if any)
        if (secondRowCount > 0)
        {
            // Row2YOffset and Row2CenterOffset.y add together. With the defaults the second arc is
            // centred at (0, -100).
            Vector2 row2Center = new Vector2(Row2CenterOffset.x, Row2YOffset + Row2CenterOffset.y);
            PlaceChildrenAlongArc(
                startIndex: firstRowCount,
                count: secondRowCount,
                center: row2Center,
                radius: Row2Radius,
                startAngleDeg: StartAngle,
                endAngleDeg: EndAngle,
                arcSpanFactor: ArcSpanFactorRow2
            );
        }
    }

    private void PlaceChildrenAlongArc(
        int startIndex,
        int count,
        Vector2 center,
        float radius,
        float startAngleDeg,
        float endAngleDeg,
        float arcSpanFactor
    )
    {
        if (count <= 0) return;

        float a0 = startAngleDeg;
        // Wraps the end-start difference into [-360, 360] and adds the start back, so a1 - a0 is
        // the signed sweep. With StartAngle 180 and EndAngle 0: -180 stays -180, so a1 = 0 and the
        // arc runs clockwise through 90.
        float a1 = NormalizeDegrees(endAngleDeg - a0) + a0; // signed delta in [-360,360]
        float mid = a0 + (a1 - a0) * 0.5f;

        // Special case: single item and we don't want to force endpoints
        if (count == 1 && !EvenlyFillEndpoints)
        {
            // With the defaults, a single child in row 1 lands at angle 90, which is (0, 150).
            Vector2 p = center + PolarToCartesian(radius, mid);
            SetChildPosition(startIndex, p);
            return;
        }

        // Evenly space from StartAngle to EndAngle inclusively
        float span = a1 - a0;
        // Spaces count points over count-1 gaps. For 5 items on a -180 sweep, delta = -45, giving
        // angles 180, 135, 90, 45 and 0. Clamping to 1 avoids a zero divisor when a lone child is
        // placed with EvenlyFillEndpoints.
        float denom = Mathf.Max(1, count - 1);
        float delta = span / denom;

        // Apply compactness for small counts
        float sizeFactor = GetSmallCountSpanFactor(count);
        // Both factors are clamped to 0..1, so the product never widens the arc past Start..End.
        float effectiveSpanFactor = Mathf.Clamp01(Mathf.Clamp01(arcSpanFactor) * sizeFactor);

        for (int i = 0; i < count; i++)
        {
            float angle = a0 + delta * i;

            // A factor of about 1 would leave each angle unchanged, so the rescale is skipped.
            if (effectiveSpanFactor < 0.999f)
            {
                // Pulls each angle toward mid. For two items at 180 and 0 with factor 0.6 around
                // mid 90: 90 + 90·0.6 = 144 and 90 - 90·0.6 = 36.
                angle = mid + (angle - mid) * effectiveSpanFactor;
            }

            Vector2 p = center + PolarToCartesian(radius, angle);
            SetChildPosition(startIndex + i, p);
        }
    }

    private float GetSmallCountSpanFactor(int count)
    {
        if (!CompactSmallCounts) return 1f;

        if (count == 2) return Mathf.Clamp01(TwoItemsSpanFactor);
        if (count == 3) return Mathf.Clamp01(ThreeItemsSpanFactor);
        return 1f;
    }

    private void SetChildPosition(int childGlobalIndex, Vector2 localPos)
    {
        // Out-of-range indices are ignored rather than thrown on.
        if (childGlobalIndex < 0 || childGlobalIndex >= rectChildren.Count)
            return;

        RectTransform child = rectChildren[childGlobalIndex];

        // Respect padding by offsetting from content center
        Vector2 contentOffset = new Vector2(
            (padding.left - padding.right),
            (padding.bottom - padding.top)
        ) * 0.5f;

        // Half the horizontal and vertical padding difference shifts every child. For example,
        // left 20 and right 0 moves all children +10 in x.
        Vector2 final = localPos + contentOffset;
        child.anchoredPosition = final;
    }

    private static Vector2 PolarToCartesian(float radius, float angleDeg)
    {
        float a = angleDeg * Mathf.Deg2Rad;
        // Standard polar conversion: 0° gives (radius, 0) and 90° gives (0, radius).
        return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
    }

    private static float NormalizeDegrees(float deg)
    {
        while (deg > 360f) deg -= 360f;
        while (deg < -360f) deg += 360f;
        // Each loop removes whole turns until the value is inside [-360, 360]. For example, 450
        // becomes 90 and -370 becomes -10.
        return deg;
    }
}
