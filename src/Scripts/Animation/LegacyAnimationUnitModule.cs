/*
 * Plays a legacy Animation component for a unit by picking clip states by position: index 0 is
 * move, 1 is death, 2 is idle and 3 is the ability clip. GetStateByIndex resolves each index
 * through the helper when one is set, or else through the order in which the Animation enumerates
 * its states. Initialize, Awake and SetAnimation find the Animation and set wrap modes and a
 * default clip. Update then chooses one state per frame: death first, then an active ability, then
 * move or idle. TriggerAbility and ResetAbility set and clear the ability fields that Update and
 * PlayDeath read.
 */
using Unity.Netcode;
using UnityEngine;

public class LegacyAnimationUnitModule : NetworkBehaviour, IUnitModule
{
    protected Unit _owner;

    [SerializeField] protected Animation _animation;
    [SerializeField] private LegacyAnimationHelper _helper;

    [Tooltip("Время cross-fade при переходе между любыми анимациями (сек). 0 = мгновенный переход.")]
    [SerializeField] private float crossFadeDuration = 0.1f;

    /// <summary>
    /// These three fields describe the running ability. An index of -1 means none, and ResetAbility
    /// acts only when its argument equals the stored index.
    /// </summary>
    private bool _abilityPlaying;
    private bool _abilityPersistent;
    private int _activeAbilityIndex = -1;

    // Флаг: разрешена ли смена на Death во время способности
    // (false при FeedbackReceiveModule, у которого overrideDeath = false)
    private bool abilityOverrideDeath;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Ability state is cleared before PlayIdle so that no ability left from before the spawn
        // keeps Update away from the move and idle branch.
        ResetAbilityState();
        PlayIdle();
    }

    public override void OnNetworkDespawn()
    {
        ResetAbilityState();
        SnapToIdle();

        base.OnNetworkDespawn();
    }

    private void ResetAbilityState()
    {
        _abilityPlaying = false;
        _abilityPersistent = false;
        _activeAbilityIndex = -1;
        abilityOverrideDeath = false;
    }

    // Мгновенно снапит активный клип на Idle.
    private void SnapToIdle()
    {
        if (_animation == null) return;

        var idleState = GetStateByIndex(2) ?? GetStateByIndex(0);
        if (idleState == null) return;

        // Play, then Sample, then Stop poses the object on the first frame of idle and leaves no
        // clip running, so the despawned object holds a still idle pose. When index 2 is missing,
        // index 0 is used instead.
        _animation.clip = idleState.clip;
        _animation.Play(idleState.name);
        _animation.Sample();
        _animation.Stop();
    }

    private AnimationState GetStateByIndex(int index)
    {
        if (_animation == null)
            return null;

        if (_helper != null)
        {
            _helper.EnsureClipsRegistered();
            // The helper's answer wins. The enumeration below is used only when there is no helper
            // or the helper returns null.
            var helperState = _helper.GetStateByIndex(_animation, index);
            if (helperState != null)
                return helperState;
        }

        // The index counts states in the order the Animation enumerates them, so adding or
        // reordering clips on the component changes which clip counts as move, death, idle or
        // ability.
        int i = 0;
        foreach (AnimationState state in _animation)
        {
            if (i == index)
                return state;
            i++;
        }

        return null;
    }

    public void Initialize(Unit owner)
    {
        _owner = owner;
        LoadAnimation();
        ConfigureAnimation();
        EnsureDefaultClipByIndex();
    }

    private void LoadAnimation()
    {
        // An Animation that is already assigned is kept. With a helper, only the helper's own
        // GameObject is checked, and children are searched only when there is no helper.
        if (_animation != null)
            return;

        if (_helper != null)
        {
            _animation = _helper.GetComponent<Animation>();
            return;
        }

        _animation = GetComponentInChildren<Animation>();
    }

    protected virtual void Awake()
    {
        if (_animation == null)
        {
            // The search checks this GameObject first, then its children, including inactive ones.
            _animation = GetComponent<Animation>();
            if (_animation == null)
            {
                _animation = GetComponentInChildren<Animation>(true);
            }
        }

        ConfigureAnimation();
        EnsureDefaultClipByIndex();
    }

    public void SetAnimation(Animation animation)
    {
        _animation = animation;
        // The old helper is dropped so that a helper from another object never resolves states for
        // the new Animation. The new helper comes from the new Animation's GameObject, or stays
        // null.
        _helper = null;

        if (_animation != null)
        {
            _helper = _animation.GetComponent<LegacyAnimationHelper>();
        }

        ConfigureAnimation();
        EnsureDefaultClipByIndex();
    }

    private void ConfigureAnimation()
    {
        // AlwaysAnimate keeps clips advancing while the renderer is offscreen, so the time and
        // IsPlaying checks in Update keep changing there too.
        if (_animation != null)
            _animation.cullingType = AnimationCullingType.AlwaysAnimate;
    }

    private void EnsureDefaultClipByIndex()
    {
        if (_animation == null)
            return;

        var moveState = GetStateByIndex(0);
        var deathState = GetStateByIndex(1);
        var idleState = GetStateByIndex(2);

        if (moveState != null)
            moveState.wrapMode = WrapMode.Loop;

        if (deathState != null)
            deathState.wrapMode = WrapMode.ClampForever;

        if (idleState != null)
            idleState.wrapMode = WrapMode.Loop;

        // A default clip is set only when none is assigned. Idle is preferred, move is the
        // fallback, and death is never chosen; for example, with only a move state the default
        // becomes the move clip.
        if (_animation.clip == null)
        {
            if (idleState != null)
            {
                _animation.clip = idleState.clip;
                return;
            }

            if (moveState != null)
            {
                _animation.clip = moveState.clip;
            }
        }
    }

    [ClientRpc]
    public void SetBoolClientRPC(string paramName, bool value)
    {
        if (_animation == null)
            return;

        // Only isMoving and isDead are handled. Any other name does nothing, and so does isDead
        // set to false.
        if (paramName == "isMoving")
        {
            if (value) PlayMove();
            else
            {
                StopMove();
                PlayIdle();
            }
        }
        else if (paramName == "isDead")
        {
            if (value) PlayDeath();
        }
    }

    public void SetInt(string paramName, int value) { }

    public void SetFloat(string paramName, float value) { }

    public void SetTrigger(string paramName) { }

    /// <param name="persistent">
    /// true  = клип как Loop, сбросится только извне через ResetAbility().
    /// false = ClampForever, сбросится сам при окончании клипа.
    /// </param>
    /// <param name="overrideDeath">
    /// true  = Death может переопределить способность (default, для AbilityModule).
    /// false = способность защищена от смены на Death (для FeedbackReceiveModule и т.п.).
    /// </param>
    public virtual void TriggerAbility(bool persistent = false, bool overrideDeath = true)
    {
        if (_animation == null) return;

        // The death-override flag is stored before the ability state is looked up, so it changes
        // even when index 3 is missing and the method returns.
        abilityOverrideDeath = overrideDeath;

        _helper?.EnsureClipsRegistered();

        int abilityIndex = 3;
        var abilityState = GetStateByIndex(abilityIndex);
        if (abilityState == null) return;

        _activeAbilityIndex = abilityIndex;

        _abilityPlaying = true;
        _abilityPersistent = persistent;

        // A non-persistent clip clamps on its last frame and is ended by Update once its time
        // reaches its length. A persistent clip loops until ResetAbility(3) is called.
        abilityState.wrapMode = persistent
            ? WrapMode.Loop
            : WrapMode.ClampForever;

        // Only the server stops the owner's movement, which keeps the unit in place while the
        // ability plays.
        if (_owner != null && _owner.IsServer && _owner.Movement != null)
            _owner.Movement.Stop();

        if (_animation.clip != abilityState.clip)
            _animation.clip = abilityState.clip;

        if (crossFadeDuration > 0f)
            _animation.CrossFade(abilityState.name, crossFadeDuration, PlayMode.StopAll);
        else
            _animation.Play(abilityState.name);
    }

    /// <summary>Сбрасывает активную способность (вызывается модулем сам).</summary>
    public virtual void ResetAbility(int index)
    {
        if (_animation == null) return;
        if (!_abilityPlaying) return;
        // Nothing happens when no ability runs or when the index differs from the active one;
        // TriggerAbility always uses 3.
        if (index != _activeAbilityIndex) return;

        _abilityPlaying = false;
        _abilityPersistent = false;
        _activeAbilityIndex = -1;

        PlayIdle();
    }

    public void TriggerAbilityHit() { }

    protected virtual void Update()
    {
        if (_animation == null)
            return;

        // Death с приоритетом
        if (_owner != null && _owner.IsDead)
        {
            // While the owner is dead this branch returns every frame. The ability branch below is
            // then never reached, so a protected ability stays set until ResetAbility clears it.
            PlayDeath();
            StopMove();
            return;
        }

        // Активная способность
        if (_abilityPlaying)
        {
            var abilityState = GetStateByIndex(_activeAbilityIndex);
            if (abilityState == null)
            {
                // If the ability state can no longer be found, for example after SetAnimation
                // swapped the Animation, the ability is dropped and idle resumes.
                _abilityPlaying = false;
                _abilityPersistent = false;
                _activeAbilityIndex = -1;
                PlayIdle();
                return;
            }

            // ClampForever keeps the state on its last frame, so the time check is what ends a
            // finished clip, and the IsPlaying check catches a clip stopped elsewhere.
            // _abilityPersistent is already false here, because only non-persistent abilities
            // reach this test.
            if (!_abilityPersistent && (!_animation.IsPlaying(abilityState.name) || abilityState.time >= abilityState.length))
            {
                _abilityPlaying = false;
                _activeAbilityIndex = -1;
                PlayIdle();
            }
            return;
        }

        // Обычная логика
        if (_owner != null && _owner.Movement != null && _owner.Movement.IsMoving)
        {
            // Move needs an owner and a Movement that reports IsMoving; in every other case the
            // unit falls back to idle.
            PlayMove();
            return;
        }

        // StopMove and then PlayIdle run on each idle frame, so PlayIdle calls CrossFade or Play
        // again every frame.
        StopMove();
        PlayIdle();
    }

    private void PlayMove()
    {
        if (_animation == null) return;
        var state = GetStateByIndex(0);
        if (state == null) return;

        state.wrapMode = WrapMode.Loop;

        if (_animation.clip != state.clip)
            _animation.clip = state.clip;

        if (crossFadeDuration > 0f)
            _animation.CrossFade(state.name, crossFadeDuration, PlayMode.StopAll);
        else
            _animation.Play(state.name);
    }

    private void StopMove()
    {
        if (_animation == null) return;
        var state = GetStateByIndex(0);
        // Move is stopped by name and only while it is playing, which leaves any other state
        // untouched.
        if (state != null && _animation.IsPlaying(state.name))
            _animation.Stop(state.name);
    }

    private void PlayIdle()
    {
        if (_animation == null) return;
        var state = GetStateByIndex(2);
        if (state == null) return;

        state.wrapMode = WrapMode.Loop;

        if (_animation.clip != state.clip)
            _animation.clip = state.clip;

        if (crossFadeDuration > 0f)
            _animation.CrossFade(state.name, crossFadeDuration, PlayMode.StopAll);
        else
            _animation.Play(state.name);
    }

    private void PlayDeath()
    {
        if (_animation == null) return;

        // Способность защищена от Death
        if (_abilityPlaying && !abilityOverrideDeath)
            return;

        // This point is reached only when no ability plays or the ability lets death override it.
        // ClampForever then holds the final death frame.
        var state = GetStateByIndex(1);
        if (state == null) return;

        state.wrapMode = WrapMode.ClampForever;

        if (_animation.clip != state.clip)
            _animation.clip = state.clip;

        if (crossFadeDuration > 0f)
            _animation.CrossFade(state.name, crossFadeDuration, PlayMode.StopAll);
        else
            _animation.Play(state.name);
    }
}
