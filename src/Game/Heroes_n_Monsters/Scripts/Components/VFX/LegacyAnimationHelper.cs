using UnityEngine;

public class LegacyAnimationHelper : MonoBehaviour
{
    /// <summary>
    /// GetStateByIndex relies on this index order. Any other index yields null.
    /// </summary>
    [Header("Clips Mapping (0=Move, 1=Death, 2=Idle, 3=Ability)")]
    public AnimationClip moveClip;
    public AnimationClip deathClip;
    public AnimationClip idleClip;
    public AnimationClip abilityClip;
    
    // По умолчанию ищем Animation на себе, но позволяем переназначить.
    [SerializeField] private Animation _animation;

    /// <summary>
    /// Reset runs in the editor when the component is added or reset, so the reference is filled
    /// before play.
    /// </summary>
    private void Reset()
    {
        // Автоматически подцепляем Animation при добавлении компонента
        if (_animation == null)
            _animation = GetComponent<Animation>();
    }

    private void Awake()
    {
        if (_animation == null)
            _animation = GetComponent<Animation>();
            
        // Регистрируем клипы при старте, 
        // так как Legacy-аниматор может не содержать ссылок на нужные AnimationClip'ы.
        EnsureClipsRegistered();
    }

    /// <summary>
    /// Проверяет и регистрирует все хранимые клипы в Animation компоненте.
    /// </summary>
    public void EnsureClipsRegistered()
    {
        if (_animation == null) return;

        RegisterClip(moveClip);
        RegisterClip(deathClip);
        RegisterClip(idleClip);
        RegisterClip(abilityClip);
    }

    /// <summary>
    /// Защищенная регистрация клипа с проверкой.
    /// В обычном Legacy API для AddClip он дублирует клип, если такое имя уже есть. 
    /// Мы предварительно проверяем, что данный AnimationState не добавлен В ЭТОТ компонент.
    /// </summary>
    private void RegisterClip(AnimationClip clip)
    {
        if (clip == null || _animation == null) return;
        
        // Ищем, добавлен ли уже этот клип в этот компонент (по ссылке)
        foreach (AnimationState state in _animation)
        {
            if (state != null && state.clip == clip)
            {
                return; // Уже зарегистрирован, пропускаем
            }
        }

        // Индексация по имени для AddClip (в Legacy это ключ для AnimationState)
        string clipName = clip.name;
        
        // Проверяем, нет ли уже состояния с таким именем, чтобы Unity не выдал предупреждение о дубликате (даже если это другой клип)
        if (_animation[clipName] != null)
        {
            return;
        }

        _animation.AddClip(clip, clipName);
    }

    /// <summary>
    /// Searches the Animation passed in, which may differ from _animation. Returns null for an
    /// unassigned clip.
    /// </summary>
    public AnimationState GetStateByIndex(Animation animation, int index)
    {
        if (animation == null) return null;

        AnimationClip targetClip = null;

        switch (index)
        {
            case 0: targetClip = moveClip; break;
            case 1: targetClip = deathClip; break;
            case 2: targetClip = idleClip; break;
            case 3: targetClip = abilityClip; break;
        }

        if (targetClip == null) return null;

        // Ищем state в коллекции по ссылке на клип.
        foreach (AnimationState state in animation)
        {
            if (state != null && state.clip == targetClip)
            {
                return state;
            }
        }

        // Зафоллбечимся на индексацию по имени клипа
        return animation[targetClip.name]; 
    }
}
