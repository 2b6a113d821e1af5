/*
 * Each frame compares the squared distance between the local player unit and this object with
 * Radius, and toggles music muffling on FmodMusicPlayer, passing itself as the requester.
 * _isMuffled makes SetMuffle fire only on transitions. Losing the player or disabling this
 * component releases the muffle.
 */
using UnityEngine;
using TorreTo.Audio;

/// <summary>
/// Заглушает музыку, если игрок находится в определенном радиусе от объекта
/// </summary>
public class MusicMuffler : MonoBehaviour
{
    public float Radius;
    private Unit _playerUnit;
    private bool _isMuffled;
    private void Start()
    {
        _playerUnit = PlayerGameDataManager.I.GetLocalPlayerUnit();
    }

    private void Update()
    {
        // Retried every frame because the local player unit may not exist yet when Start runs.
        if (_playerUnit == null)
            _playerUnit = PlayerGameDataManager.I.GetLocalPlayerUnit();

        if (_playerUnit == null)
        {
            // если игрока нет, убедимся, что музыка не заглушена
            if (_isMuffled)
            {
                FmodMusicPlayer.I.SetMuffle(false, this);
                _isMuffled = false;
            }
            return;
        }

        float distSq = (_playerUnit.transform.position - transform.position).sqrMagnitude;
        float radiusSq = Radius * Radius;

        // Strict less-than, so a player exactly at Radius counts as outside. For example, Radius
        // 10 gives radiusSq 100, and a distance of exactly 10 leaves the music unmuffled.
        if (distSq < radiusSq)
        {
            if (!_isMuffled)
            {
                FmodMusicPlayer.I.SetMuffle(true, this);
                _isMuffled = true;
            }
        }
        else
        {
            if (_isMuffled)
            {
                FmodMusicPlayer.I.SetMuffle(false, this);
                _isMuffled = false;
            }
        }
    }

    private void OnDisable()
    {
        // Releases this object's muffle request so an inactive object never leaves the music
        // muffled.
        if (_isMuffled)
        {
            FmodMusicPlayer.I.SetMuffle(false, this);
            _isMuffled = false;
        }
    }
}
