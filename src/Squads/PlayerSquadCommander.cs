/*
 * Lets the owning player gather nearby same-team units into a squad and later release them, either
 * to a rally point or into siege behaviour. Local state tracks Q and E presses. While Q is held, a
 * selection radius grows, and TickRecruiting periodically sends that radius to the server. The
 * server clamps the radius, scans the spatial grid, admits units through TryAddUnitToSquad and
 * refreshes following. Rally, death and siege all finish by clearing the squad's members. On the
 * server, LateUpdate keeps recording the last position at which the player was alive, so a death
 * rallies the squad there, projected onto the ground.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

// Полная версия для ведения отряда игроком и фиксации выбора.
// Attach to player prefab root or to player (best: near PlayerInputModule / SquadController).
public class PlayerSquadCommander : NetworkBehaviour
{
    [Header("Input")]
    public bool enableDirectInput = false;

    [Tooltip("Источник ввода (New Input System) для кнопок Q/E")]
    public PlayerInputModule input;

    [Tooltip("Компонент визуала зоны (управляет декалью и fade)")]
    public SelectionZoneDecalVisual selectionVisual;

    [Header("Поиск юнитов (общие настройки)")]
    [Tooltip("Слои для поиска юнитов (например, Units)")]
    public LayerMask unitLayerMask = ~0;
    [Tooltip("Как часто выполнять попытку рекрутинга (сек.) пока активна зона")]
    public float recruitTick = 0.15f;

    [Header("Порог удержания")]
    [Tooltip("Минимальная длительность удержания Q (сек.) чтобы перешло в режим расширения")]
    public float holdThreshold = 0.15f;

    [Header("Зона выделения (Q)")]
    [Tooltip("Минимальный радиус зоны при кратком нажатии")]
    public float selectionMinRadius = 3f;
    [Tooltip("Максимальный радиус зоны при удержании")]
    public float selectionMaxRadius = 12f;
    [Tooltip("Скорость расширения радиуса (ед/сек)")]
    public float selectionExpandSpeed = 8f;
    [Tooltip("Смещение центра формации от игрока (вперед/назад/вбок)")]
    public Vector3 formationCenterOffset = new Vector3(0f, 0f, -1.5f);

    [Header("Ралли (E)")]
    [Tooltip("Минимальная длительность удержания E (сек.) чтобы перейти в режим выбора точки")]
    public float rallyHoldThreshold = 0.25f;
    [Tooltip("Максимальная дистанция, до которой уходит маркер при удержании E")]
    public float rallyMaxDistance = 8f;
    [Tooltip("Скорость удаления маркера (ед/сек) при удержании E")]
    public float rallyExpandSpeed = 12f;
    [Tooltip("Префаб / объект маркера ралли (будет инстанцирован как дочерний героя)")]
    public Transform rallyMarkerPrefab;
    [Tooltip("Слой для проверки поверхности под маркером")]
    public LayerMask groundMask = ~0;
    /// <summary>
    /// The ground ray starts this far above the point and runs twice this length. Ground up to this
    /// distance above or below the point is found.
    /// </summary>
    [Tooltip("Высота луча вниз для поиска земли")]
    public float groundRayHeight = 30f;

    [Header("Отряд")]
    public SquadController squad;

    [Header("Ограничения набора")]
    [Tooltip("Минимальный возраст юнита после спауна, чтобы его можно было добавить в отряд (сек.)")]
    public float minRecruitAgeSeconds = 2f;

    // --- RALLY state ---
    private Transform _rallyMarkerInstance = null;
    /// <summary>
    /// _rallyPressInProgress and _rallyDownTime describe the current E press. _rallyHoldActive
    /// turns on once that press outlasts rallyHoldThreshold, and then stops HandleRallyInput from
    /// repeating the setup.
    /// </summary>
    private bool _rallyHoldActive = false;
    private bool _rallyPressInProgress = false;
    private float _rallyDownTime = 0f;
    private Vector3 _rallyCurrentPos = Vector3.zero;
    private float _rallyCurrentDistance = 0f;

    // --- Q (selection) state ---
    private bool _selectionZoneActive = false;
    private bool _selectionPressInProgress = false;
    private float _selectionDownTime = 0f;

    // expansion (Q) state
    private bool _expanding = false;
    /// <summary>
    /// This is the radius sent to the server each recruit tick. It stays at its last value when
    /// growth stops.
    /// </summary>
    private float _currentSelectionRadius = 0f;
    private float _expandStartRadius = 0f;
    private float _expandStartTime = 0f;

    // recruiting timer
    private float _recruitTimer = 0f;

    // ensure we set follow only once per zone (first tick)
    private bool _followSetForThisZone = false;

    // Собственная ссылка на Unit этого объекта
    private Unit playerUnit;
    // Последняя известная позиция объекта (записывается в LateUpdate пока объект жив)
    private Vector3 _lastAlivePosition;

    /// <summary>
    /// Finds or adds a SquadController so squad is normally set before any RPC runs. It subscribes
    /// to the unit's death only if both the Unit and its Damageable exist; OnDestroy unsubscribes
    /// under the same check.
    /// </summary>
    private void Awake()
    {
        if (squad == null)
        {
            squad = GetComponent<SquadController>();
            if (squad == null) squad = gameObject.AddComponent<SquadController>();
        }

        // Получаем ссылку на Unit и подписываемся на смерть
        playerUnit = GetComponent<Unit>();
        if (playerUnit != null && playerUnit.Damageable != null)
        {
            playerUnit.Damageable.Died += OnPlayerUnitDied;
        }
    }

    /// <summary>
    /// Runs when the component is reset in the editor and performs the same squad lookup as Awake.
    /// </summary>
    private void Reset()
    {
        if (squad == null)
        {
            squad = GetComponent<SquadController>();
            if (squad == null) squad = gameObject.AddComponent<SquadController>();
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (playerUnit != null && playerUnit.Damageable != null)
        {
            playerUnit.Damageable.Died -= OnPlayerUnitDied;
        }
    }

    private void Update()
    {
    }

    private void HandleSelectionZoneInput()
    {
    }

    /// <summary>
    /// The start radius is clamped into the configured range; with defaults, 0 becomes 3 and 20
    /// becomes 12. Zeroing _recruitTimer makes the next TickRecruiting send immediately.
    /// </summary>
    private void ActivateSelectionZone(float startRadius)
    {
        _selectionZoneActive = true;
        _currentSelectionRadius = Mathf.Clamp(startRadius, selectionMinRadius, selectionMaxRadius);
        _recruitTimer = 0f;
        _followSetForThisZone = false; // reset per-zone follow flag

        if (selectionVisual != null)
            selectionVisual.FadeIn(_currentSelectionRadius);
    }

    /// <summary>
    /// Growth happens only while Q is held and the zone is active. Letting go freezes the radius at
    /// its current value.
    /// </summary>
    private void UpdateSelectionExpansion()
    {
        // Если в процессе удержания — начинаем expand после порога
        if (_selectionPressInProgress && _selectionZoneActive)
        {
            // если прошло больше holdThreshold и expansion ещё не запущен — запускаем
            if (!_expanding && (Time.time - _selectionDownTime) >= holdThreshold)
            {
                _expanding = true;
                _expandStartRadius = _currentSelectionRadius;
                _expandStartTime = Time.time;
            }

            if (_expanding)
            {
                float distance = selectionMaxRadius - _expandStartRadius;
                // When the start radius already equals the maximum, this branch snaps to the
                // maximum instead of dividing by a zero duration below.
                if (distance <= 0.0001f)
                {
                    _currentSelectionRadius = selectionMaxRadius;
                    _expanding = false;
                }
                else
                {
                    // The radius is interpolated from a fixed start radius and start time, not
                    // stepped each frame. Example: start 3, max 12, speed 8 gives a duration of
                    // 1.125 s. After 0.5 s the fraction is 0.444 and the radius is 3 + 9 × 0.444 =
                    // 7.
                    float baseDuration = distance / selectionExpandSpeed;
                    float elapsed = (Time.time - _expandStartTime) / baseDuration;
                    if (elapsed >= 1f)
                    {
                        elapsed = 1f;
                        _expanding = false;
                    }
                    _currentSelectionRadius = Mathf.Lerp(_expandStartRadius, selectionMaxRadius, elapsed);
                }
            }
        }
    }

    /// <summary>
    /// Counts down by frame time. When the countdown reaches zero, it sends requests and rearms to
    /// recruitTick.
    /// </summary>
    private void TickRecruiting()
    {
        if (!_selectionZoneActive) return;

        _recruitTimer -= Time.deltaTime;
        if (_recruitTimer <= 0f)
        {
            _recruitTimer = recruitTick;

            // ONLY set follow once per zone activation (first tick)
            if (!_followSetForThisZone)
            {
                // In the first tick of a zone the follow request goes out before the recruit
                // request.
                RequestSetFollowServerRpc();
                _followSetForThisZone = true;
            }

            RequestRecruitServerRpc(_currentSelectionRadius);
        }
    }

    // Force immediate server recruit — useful when requested on key press/confirm
    private void ForceImmediateRecruit()
    {
        // Setting the countdown to zero makes the next TickRecruiting call send a recruit request
        // at once.
        _recruitTimer = 0f;
    }

    // Выполнить поиск и добавление юнитов. Возвращает true если добавлен хотя бы один юнит.
    private bool RecruitNearbyUnits(float radius)
    {
        if (squad == null) return false;

        // Точная проверка без перекрытия
        var grid = UnitSpatialManager.I?.SpatialGrid;
        if (grid == null || grid.ActiveCount == 0) return false;

        float sqrRadius = radius * radius;
        Vector3 myPos = transform.position;
        bool anyAdded = false;

        // Проходим по всем записям сетки до ее фактического заполнения
        for (int i = 0, count = grid.ActiveCount; i < count; i++)
        {
            var entity = grid.GetEntity(i);
            if (entity == null || !entity.IsValidTarget) continue;

            // Владелец сущности должен быть юнитом
            var u = entity.Owner;
            if (u == null) continue;

            // Проверка дистанции
            if ((entity.WorldPosition - myPos).sqrMagnitude > sqrRadius) continue;

            if (TryAddUnitToSquad(u))
            {
                anyAdded = true;
            }
        }

        return anyAdded;
    }

    /// <summary>
    /// Попытка добавить конкретный юнит в отряд игрока.
    /// Возвращает true, если юнит был добавлен.
    /// </summary>
    public bool TryAddUnitToSquad(Unit unit)
    {
        if (unit == null) return false;

        // чужой игрок и призраки
        if (unit == playerUnit) return false;
        if (unit.isPlayerCharacter) return false;

        // только своя команда
        if (unit.Team != playerUnit.Team) return false;

        // только подвижные
        if (!unit.CanMove) return false;

        // уже в отряде
        if (squad.HasMember(unit)) return false;

        squad.AddMember(unit);
        // New members are switched to the Standard strategy. The siege conversion sets Siege on
        // members it releases.
        unit.ServerSetCombatStrategy(AICombatStrategyController.CombatStrategy.Standard);
        return true;
    }

    /// <summary>
    /// Draws the minimum and maximum selection radii around the player, plus the rally point while
    /// an E hold is active.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, selectionMinRadius);
        Gizmos.color = new Color(0f, 0.7f, 1f, 0.6f);
        Gizmos.DrawWireSphere(transform.position, selectionMaxRadius);

        if (_rallyHoldActive)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(_rallyCurrentPos, 0.3f);
        }
    }

    [ServerRpc]
    private void RequestSetFollowServerRpc(ServerRpcParams rpcParams = default)
    {
        if (squad == null) return;
        // Binds the squad to this transform with the formation offset and asks for an immediate
        // refresh.
        squad.SetFollow(transform, formationCenterOffset, refresh: true);
    }

    [ServerRpc]
    private void RequestRecruitServerRpc(float radius, ServerRpcParams rpcParams = default)
    {
        if (squad == null) return;
        // Mathf.Clamp would pass NaN through unchanged, because both of its comparisons are false,
        // so NaN is rejected here first.
        if (float.IsNaN(radius)) return;

        radius = Mathf.Clamp(radius, selectionMinRadius, selectionMaxRadius);
        bool added = RecruitNearbyUnits(radius);
        if (added)
        {
            // Follow is refreshed only when at least one unit joined in this request.
            squad.RefreshFollow();
        }
    }

    // -----------------------
    // RALLY (E) - server
    // -----------------------
    [ServerRpc]
    private void RequestRallyServerRpc(Vector3 rallyPoint, ServerRpcParams rpcParams = default)
    {
        if (squad == null) return;
        squad.RallyTo(rallyPoint);
        squad.ClearMembers(); // squad no longer follows
    }

    /// <summary>
    /// Looks on this object first, then up the parent hierarchy, and keeps any reference already
    /// assigned.
    /// </summary>
    private void EnsureInput()
    {
        if (input != null) return;
        input = GetComponent<PlayerInputModule>();
        if (input == null) input = GetComponentInParent<PlayerInputModule>();
    }

    private void HandleRallyInput()
    {
        // Runs only during an E press that has not yet become a hold, so the marker setup happens
        // once per hold.
        if (!_rallyPressInProgress || _rallyHoldActive) return;

        if (Time.time - _rallyDownTime >= rallyHoldThreshold)
        {
            _rallyHoldActive = true;
            EnsureRallyMarkerInstance();
            StartRallyExpansion();
            // The marker is created inactive and shown only after it has been placed at the
            // player's position.
            _rallyMarkerInstance.gameObject.SetActive(true);
        }
    }

    private void UpdateRallyMarker()
    {
        if (!_rallyHoldActive) return;

        if (_rallyCurrentDistance < rallyMaxDistance)
        {
            // The distance grows by frame time and is capped. At speed 12 and 60 frames per
            // second, each frame adds 0.2 units until it reaches 8.
            _rallyCurrentDistance += rallyExpandSpeed * Time.deltaTime;
            if (_rallyCurrentDistance > rallyMaxDistance)
                _rallyCurrentDistance = rallyMaxDistance;
        }

        _rallyCurrentPos = GetRallyWorldPosAtDistance(_rallyCurrentDistance);
        _rallyMarkerInstance.position = _rallyCurrentPos;
    }

    private void EnsureRallyMarkerInstance()
    {
        if (_rallyMarkerInstance == null)
        {
            // The marker is created once as a child of the player and reused for later holds.
            _rallyMarkerInstance = Instantiate(rallyMarkerPrefab, transform);
            _rallyMarkerInstance.gameObject.SetActive(false);
        }
    }

    private void StartRallyExpansion()
    {
        _rallyCurrentDistance = 0f;
        _rallyCurrentPos = GetRallyWorldPosAtDistance(_rallyCurrentDistance);
        _rallyMarkerInstance.position = _rallyCurrentPos;
    }

    // Направление вычисляется от игрока
    private Vector3 GetRallyWorldPosAtDistance(float distance)
    {
        // The point lies along the player's facing, and a negative distance is treated as zero.
        // Example: a player at the origin facing +Z with distance 8 gives (0,0,8). The ray then
        // starts at (0,30,8) and runs 60 units down; a hit replaces the point with the hit point.
        Vector3 dir = transform.forward.normalized;
        Vector3 pos = transform.position + dir * Mathf.Max(0f, distance);

        // Поиск поверхности под точкой
        RaycastHit hit;
        if (Physics.Raycast(pos + Vector3.up * groundRayHeight, Vector3.down, out hit, groundRayHeight * 2f, groundMask, QueryTriggerInteraction.Ignore))
        {
            pos = hit.point;
        }

        return pos;
    }

    // -----------------------
    // Обработка смерти игрока
    // -----------------------
    private void OnPlayerUnitDied(IDamageable dmg)
    {
        // Only the server acts on death; clients ignore the event.
        if (!IsServer) return;
        if (squad == null) return;

        // The rally uses the recorded last-alive position, which LateUpdate stops updating once
        // the unit is dead.
        Vector3 rallyPoint = _lastAlivePosition;
        rallyPoint = ProjectToGround(rallyPoint);
        squad.RallyTo(rallyPoint);
        squad.ClearMembers();
    }

    private void OnEnable()
    {
        // Seeds the position so that a death before the first LateUpdate still has a point to
        // rally to.
        _lastAlivePosition = transform.position;
    }

    private void LateUpdate()
    {
        // Only the server records the position, matching the server-only check in
        // OnPlayerUnitDied.
        if (IsServer && playerUnit != null && !playerUnit.IsDead)
        {
            _lastAlivePosition = transform.position;
        }
    }

    /// <summary>
    /// Uses the same ray as the rally marker and returns the input unchanged when no ground is hit.
    /// </summary>
    private Vector3 ProjectToGround(Vector3 pos)
    {
        RaycastHit hit;
        if (Physics.Raycast(pos + Vector3.up * groundRayHeight, Vector3.down, out hit, groundRayHeight * 2f, groundMask, QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }
        return pos;
    }

    [ServerRpc]
    private void RequestConvertSquadToSiegeServerRpc(ServerRpcParams rpcParams = default)
    {
        if (squad == null || squad.members == null || squad.members.Count == 0) return;

        // Iterating over a copy keeps the loop valid even if calls on a member change
        // squad.members.
        foreach (var member in new List<Unit>(squad.members))
        {
            if (member == null) continue;
            member.ClearFollowMemory();
            member.OrderStop();
            // Each member drops its follow memory, stops, and switches to Siege before the squad
            // lets it go.
            member.ServerSetCombatStrategy(AICombatStrategyController.CombatStrategy.Siege);
        }

        squad.ClearMembers();
    }

    // -----------------------
    // ADD ALL TEAM UNITS TO SQUAD (DEV)
    // -----------------------
    [ServerRpc]
    private void RequestAddAllTeamUnitsServerRpc(ServerRpcParams rpcParams = default)
    {
        // playerUnit is required here because TryAddUnitToSquad compares each unit's team with it.
        if (squad == null || playerUnit == null) return;

        // Scans every active Unit in the scene, unsorted; TryAddUnitToSquad decides which ones
        // join.
        Unit[] allUnits = FindObjectsByType<Unit>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        bool anyAdded = false;

        foreach (var unit in allUnits)
        {
            if (TryAddUnitToSquad(unit))
                anyAdded = true;
        }

        // The squad is rebound to the player if anything was added. Otherwise the existing follow
        // is only refreshed.
        if (anyAdded)
        {
            squad.SetFollow(transform, formationCenterOffset, refresh: true);
        }
        else
        {
            squad.RefreshFollow();
        }
    }

    /// <summary>
    /// Принудительно перепривязать всех членов отряда к игроку с текущими параметрами формации.
    /// </summary>
    public void ForceFollow()
    {
        squad.RefreshFollow();
        squad.SetFollow(transform, formationCenterOffset, true);
    }
}
