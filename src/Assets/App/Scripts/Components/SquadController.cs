/*
 * Keeps a list of Unit members and turns squad orders into per-member move or follow orders laid
 * out on a grid. Offsets come from CalculateGridOffsets, using spacing from GetCurrentSpacing.
 * Null members and members that cannot move are skipped without taking a grid slot. With
 * useAnchorForStaticFormations set, MoveSquadTo and RallyTo place a hidden anchor at the target
 * and follow it, so the formation is held by follow orders rather than one-off moves. Adding or
 * removing a member re-issues follow orders when followTarget is set. When a PlayerSquadCommander
 * is on the same object, membership changes also toggle each member's AICombatModule flag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class SquadController : MonoBehaviour
{
    [Header("Members")]
    public List<Unit> members = new List<Unit>();

    [Header("Formation")]
    [Tooltip("Базовый spacing между центрами юнитов (если динамический выключен)")]
    public float spacing = 1.5f;
    public int rowSize = 5;

    [Tooltip("Использовать динамический spacing на основе максимального радиуса NavMeshAgent/CharacterController среди юнитов")]
    public bool dynamicSpacing = true;

    [Tooltip("Множитель к (maxRadius*2). Итоговый spacing = max(базовый spacing, maxRadius*2*multiplier)")]
    public float radiusSpacingMultiplier = 1.15f;

    [Header("Follow")]
    public Transform followTarget;
    public Vector3 followOffset = Vector3.zero;

    [Tooltip("Использовать follow + скрытый anchor вместо одноразовой раздачи MoveTo для Rally/MoveSquadTo (поддерживает удержание формации)")]
    public bool useAnchorForStaticFormations = true;

    [Tooltip("Если включено — обновляет приказы Follow каждый кадр (может конфликтовать с ИИ/боем). По умолчанию выкл.")]
    public bool autoRefreshFollow = false;

    Transform _formationAnchor;

    void Update()
    {
        // When enabled, this resends OrderFollow to every movable member on every frame.
        if (autoRefreshFollow && followTarget != null)
            IssueFollow(followTarget, followOffset);
    }

    public void AddMember(Unit unit)
    {
        if (unit == null) return;
        // Duplicates are ignored, so the combat flag and follow orders are only touched on the
        // first add.
        if (members.Contains(unit)) return;
        members.Add(unit);
        AICombatModule combat = unit.GetComponent<AICombatModule>();
        if (combat != null && IsPlayerCommanderSquad())
            combat.SetInPlayerCommanderSquad(true);

        if (followTarget != null)
            IssueFollow(followTarget, followOffset);
    }

    public void RemoveMember(Unit unit)
    {
        if (unit == null) return;
        // Nothing happens if the unit was not a member. Otherwise the remaining members get new
        // follow orders, so the grid closes the gap.
        if (members.Remove(unit))
        {
            AICombatModule combat = unit.GetComponent<AICombatModule>();
            if (combat != null && IsPlayerCommanderSquad())
                combat.SetInPlayerCommanderSquad(false);

            if (followTarget != null)
                IssueFollow(followTarget, followOffset);
        }
    }

    public bool HasMember(Unit unit)
    {
        return unit != null && members.Contains(unit);
    }

    /// <summary>
    /// Unlike RemoveMember, this issues no new orders and leaves followTarget as it is.
    /// </summary>
    public void ClearMembers()
    {
        // для корректности bookkeeping сбросим флаги боевого модуля
        if (IsPlayerCommanderSquad())
        {
            for (int i = 0; i < members.Count; i++)
            {
                Unit unit = members[i];
                if (unit == null) continue;
                AICombatModule combat = unit.GetComponent<AICombatModule>();
                if (combat != null)
                    combat.SetInPlayerCommanderSquad(false);
            }
        }
        members.Clear();
    }
    public void MoveSquadTo(Vector3 targetPoint)
    {
        if (useAnchorForStaticFormations)
        {
            EnsureAnchor();
            // The anchor is moved rather than recreated, so every squad order reuses the same
            // object.
            _formationAnchor.position = targetPoint;

            // перестроить формацию вокруг anchor
            followTarget = _formationAnchor;
            followOffset = Vector3.zero;
            // Because followTarget now points at the anchor, later AddMember and RemoveMember
            // calls rebuild the formation around this same point.
            IssueFollow(_formationAnchor, Vector3.zero);
            return;
        }

        List<Vector3> offsets = CalculateGridFormation(targetPoint, GetCurrentSpacing(), rowSize);
        int index = 0;
        foreach (Unit member in members)
        {
            if (member == null || !member.CanMove) continue;
            // The offset list has one entry per member (at least one), and index counts only
            // movable members, so members that are skipped simply leave trailing slots unused.
            Vector3 dest = offsets[Mathf.Min(index, offsets.Count - 1)];
            member.OrderMoveTo(dest);
            index++;
        }
    }
    public void RallyTo(Vector3 targetPoint)
    {
        if (useAnchorForStaticFormations)
        {
            EnsureAnchor();
            _formationAnchor.position = targetPoint;

            // Сбросим память следования у юнитов — иначе Follow может игнорировать новый профиль.
            foreach (Unit m in members)
            {
                if (m == null || !m.CanMove) continue;
                m.ClearFollowMemory();
            }

            followTarget = _formationAnchor;
            followOffset = Vector3.zero;
            IssueFollow(_formationAnchor, Vector3.zero);
            return;
        }

        // Clearing followTarget stops Update and membership changes from issuing follow orders
        // that would override these moves.
        followTarget = null;

        List<Vector3> offsets = CalculateGridFormation(targetPoint, GetCurrentSpacing(), rowSize);
        int index = 0;
        foreach (Unit member in members)
        {
            if (member == null || !member.CanMove) continue;
            member.ClearFollowMemory();
            Vector3 dest = offsets[Mathf.Min(index, offsets.Count - 1)];
            member.OrderMoveTo(dest);
            index++;
        }
    }
    public void IssueFollow(Transform target, Vector3 centerOffset)
    {
        // Offsets are relative to the target, and centerOffset shifts the whole grid.
        List<Vector3> offsets = CalculateGridOffsets(GetCurrentSpacing(), rowSize);
        int index = 0;
        foreach (Unit member in members)
        {
            if (member == null || !member.CanMove) continue;
            Vector3 offset = offsets[Mathf.Min(index, offsets.Count - 1)] + centerOffset;
            member.OrderFollow(target, offset);
            index++;
        }
    }
    public void SetFollow(Transform target, Vector3 centerOffset, bool refresh = true)
    {
        followTarget = target;
        followOffset = centerOffset;
        if (refresh && target != null)
            IssueFollow(target, centerOffset);
    }

    public void RefreshFollow()
    {
        if (followTarget != null)
            IssueFollow(followTarget, followOffset);
    }

    public void StopFollowing()
    {
        followTarget = null;
        // Each movable member is stopped, its follow state is cleared, and it is ordered to its
        // own position so that it holds where it stands.
        foreach (var member in members)
        {
            if (member == null || !member.CanMove) continue;
            member.OrderStop();
            member.ClearFollowMemory();
            member.OrderMoveTo(member.transform.position);
        }
    }
    // Размещение вокруг центра
    List<Vector3> CalculateGridFormation(Vector3 center, float s, int width)
    {
        List<Vector3> offsets = CalculateGridOffsets(s, width);
        List<Vector3> result = new List<Vector3>(offsets.Count);
        foreach (var o in offsets)
            result.Add(center + o);
        return result;
    }

    // Относительные оффсеты вокруг нуля (для Follow), вычисляются один раз за приказ
    private List<Vector3> CalculateGridOffsets(float s, int width)
    {
        List<Vector3> offsets = new List<Vector3>();
        // A width of zero or less is treated as a single column.
        if (width <= 0) width = 1;
        // At least one offset is made even with no members, so callers indexing offsets.Count - 1
        // never read from an empty list.
        int count = Mathf.Max(1, members.Count);
        for (int i = 0; i < count; i++)
        {
            int row = i / width;
            // Columns are centred on X and rows extend toward negative Z. With width 5 and s 1.5:
            // i=0 gives x -3, i=4 gives x 3, and i=5 starts row 1 at x -3, z -1.5.
            float colOffsetX = ((i % width) - (width - 1) * 0.5f) * s;
            float colOffsetZ = -(row * s);
            offsets.Add(new Vector3(colOffsetX, 0f, colOffsetZ));
        }
        return offsets;
    }
    float GetCurrentSpacing()
    {
        if (!dynamicSpacing) return spacing;

        float maxRadius = 0f;
        foreach (Unit u in members)
        {
            if (u == null) continue;
            float r = 0f;

            NavMeshAgent agent = u.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled)
                r = Mathf.Max(r, agent.radius);

            CharacterController cc = u.GetComponent<CharacterController>();
            if (cc != null && cc.enabled)
                r = Mathf.Max(r, cc.radius);

            if (r > maxRadius) maxRadius = r;
        }

        // If no member has an enabled NavMeshAgent or CharacterController with a positive radius,
        // the base spacing is used.
        if (maxRadius <= 0f) return spacing;

        // The multiplier is floored at 0.1 and the base spacing acts as a minimum. A radius of 0.5
        // with multiplier 1.15 gives 1.15, so a base of 1.5 wins; a radius of 1 gives 2.3.
        float adaptive = maxRadius * 2f * Mathf.Max(0.1f, radiusSpacingMultiplier);
        return Mathf.Max(spacing, adaptive);
    }
    void EnsureAnchor()
    {
        if (_formationAnchor == null)
        {
            // The anchor is created lazily once, hidden in the hierarchy, and placed at scene root
            // rather than under the squad.
            GameObject go = new GameObject("_SquadFormationAnchor");
            go.hideFlags = HideFlags.HideInHierarchy;
            _formationAnchor = go.transform;
        }
    }

    bool IsPlayerCommanderSquad()
    {
        // A squad counts as the player's only when a PlayerSquadCommander component is on the same
        // object.
        return GetComponent<PlayerSquadCommander>() != null;
    }
}
