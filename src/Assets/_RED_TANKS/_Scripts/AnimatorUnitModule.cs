/*
 * Drives a unit's Animator from its owner's state. Update runs every frame and writes the moving
 * and dead bools using parameter hashes built once in Awake. Other code can also set any parameter
 * by name. Awake and SetAnimator both make sure the Animator's GameObject carries an
 * AnimationEventRouter and force AlwaysAnimate culling. Until Initialize supplies the owner,
 * Update only writes not-moving and not-dead.
 */
using Unity.Netcode;
using UnityEngine;

public class AnimatorUnitModule : NetworkBehaviour, IUnitModule
{
    protected Unit _owner;
    
    [SerializeField] protected Animator _animator;
    
    [Header("Animator Params")]
    public string isMovingParam = "isMoving";
    public string isDeadBool = "isDead";

    /// <summary>
    /// Built from the inspector strings only in Awake, so editing those strings later has no effect
    /// on Update.
    /// </summary>
    private int _isMovingHash;
    private int _isDeadHash;

    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    protected virtual void Awake()
    {
        // Lookup order is the serialized reference, then this GameObject, then children, including
        // inactive ones because of the true argument.
        if (_animator == null)
        {
            _animator = GetComponent<Animator>();
            if (_animator == null) _animator = GetComponentInChildren<Animator>(true);
        }

        if (_animator && _animator.GetComponent<AnimationEventRouter>() == null)
            _animator.gameObject.AddComponent<AnimationEventRouter>();

        // AlwaysAnimate keeps the state machine and its events running while the renderer is
        // off-screen.
        if (_animator)
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        InitHashes();
    }

    public void SetAnimator(Animator animator)
    {
        _animator = animator;
        if (_animator == null) return;
        
        if (_animator.GetComponent<AnimationEventRouter>() == null)
            _animator.gameObject.AddComponent<AnimationEventRouter>();

        if (_animator)
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    private void InitHashes()
    {
        _isMovingHash = Animator.StringToHash(isMovingParam);
        _isDeadHash = Animator.StringToHash(isDeadBool);
    }

    /// <summary>
    /// As a Netcode ClientRpc, a call made on the server runs on the clients. It looks the
    /// parameter up by name, not by cached hash.
    /// </summary>
    [ClientRpc]
    public void SetBoolClientRPC(string paramName, bool value)
    {
        if(_animator != null)
            _animator.SetBool(paramName, value);
    }

    public void SetInt(string paramName, int value)
    {
        if (_animator != null) _animator.SetInteger(paramName, value);
    }

    public void SetFloat(string paramName, float value)
    {
        if (_animator != null) _animator.SetFloat(paramName, value);
    }

    public void SetTrigger(string paramName)
    {
        if (_animator != null) _animator.SetTrigger(paramName);
    }

    public virtual void TriggerAbility(int index, bool persistent = false)
    {
    }

    public virtual void ResetAbility(int index)
    {
    }

    public void TriggerAbilityHit()
    {
         _animator.SetTrigger("isAttackSpellHit");
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }
    
    // State Loop
    protected virtual void Update()
    {
        if (_animator == null) return;

        // Only non-player units are shown dead by this loop. A dead player character takes the
        // else branch, so isDead is cleared and movement is still reflected.
        if (_owner != null && _owner.IsDead && !_owner.isPlayerCharacter)
        {
            _animator.SetBool(_isMovingHash, false);
            _animator.SetBool(_isDeadHash, true);
        }
        else
        {
            _animator.SetBool(_isDeadHash, false);

            if (_owner != null && _owner.Movement != null)
            {
                _animator.SetBool(_isMovingHash, _owner.Movement.IsMoving);
            }
            else
            {
                _animator.SetBool(_isMovingHash, false);
            }
        }
    }
}
