/*
 * Plays looping background music and a separate ambience event through FMOD Studio. Music tracks
 * come from a shuffled playlist that depends on the local player's character prefab. Play builds
 * the playlist once, moves a cyclic index forward, creates an event instance, and starts it either
 * at once or after a delay coroutine. Update then watches that instance and, while music is
 * enabled, releases a finished instance and calls Play again for the next track. Stop clears the
 * enabled flag so that Update no longer restarts tracks. The table that maps sound events to paths
 * is loaded lazily into a static field shared by all players.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using Random = System.Random;

namespace TorreTo.Audio
{
    /// <summary>
    /// Проигрывает заданный список музыкальных треков через FMOD.
    /// Поддерживает задержку перед стартом, приоритет песен для конкретных персонажей по локальному игроку
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Audio/FMOD Music Player")]
    public class FmodMusicPlayer : MonoBehaviour, IService
    {
        /// <summary>
        /// Shared by all instances and loaded on first use by EnsureDatabase. It stays null if the
        /// resource is missing, and then Play and PlayAmbience log a warning and return.
        /// </summary>
        private static SoundEventDatabase s_Database;

        public bool DebugPlay;
        public bool DebugRelease;
        [Header("Playback")] [Tooltip("Автоматически запускать музыку при включении объекта.")] [SerializeField]
        private bool playOnEnable = true;

        [Tooltip("Останавливать музыку при уничтожении объекта.")] [SerializeField]
        private bool stopOnDestroy = true;

        [Header("Ambience")] public SoundEvent Ambience = SoundEvent.Ambience;

        [Header("Music")] 
        public List<CharacterPlaylist> CharacterPlaylists;
        public List<SoundEvent> DefaultPlaylist;
        [Tooltip("Задержка перед стартом музыки (секунды).")] [SerializeField]
        private float delaySeconds;
        [Tooltip("Останавливать музыку при выключении объекта.")] [SerializeField]
        private bool stopOnDisable;

        private EventInstance ambienceInstance;
        private EventInstance instance;
        private Coroutine delayedPlayRoutine;
        /// <summary>
        /// GeneratePlaylist builds this once and it is then reused, so the shuffled order stays
        /// fixed for the life of this component.
        /// </summary>
        private List<SoundEvent> _currentPlaylist;
        /// <summary>
        /// Starts at -1 so that the first Play lands on index 0.
        /// </summary>
        private int _lastSoundEventIndex = -1;
        
        /// <summary>
        /// Set by Play and cleared by Stop. While it is true, Update keeps restarting music
        /// whenever the instance is missing or finished.
        /// </summary>
        private bool _isMusicEnabled;

        public static FmodMusicPlayer I => ServiceLocator.I.GetService<FmodMusicPlayer>();
        
        /// <summary>
        /// Music stays muffled while at least one caller's key is in this set.
        /// </summary>
        private HashSet<object> _muffleKeys = new HashSet<object>();
        
        private void OnEnable()
        {
            if (playOnEnable)
                Play();
            
            if(Ambience != SoundEvent.None)
                PlayAmbience();
        }

        private void OnDisable()
        {
            if (stopOnDisable)
                Stop();
            
            StopAmbience();
        }

        private void OnDestroy()
        {
            if (stopOnDestroy)
                Stop(false);

            ReleaseInstance();
        }

        private void Update()
        {
            // Skipped while a delayed start is pending, because the created but not yet started
            // instance would otherwise be seen as stopped and replaced every frame.
            if(!_isMusicEnabled || delayedPlayRoutine != null) return;
            
            // An invalid handle also covers a Play that returned early because no playlist was
            // ready, so the attempt repeats every frame until the local unit exists.
            if (!instance.isValid())
            {
                Play();
                return;
            }
            
            instance.getPlaybackState(out PLAYBACK_STATE fmodPlaybackState);
            // STOPPING counts as finished, so the next track is created as soon as the current one
            // begins fading out.
            if (fmodPlaybackState == PLAYBACK_STATE.STOPPED || fmodPlaybackState == PLAYBACK_STATE.STOPPING)
            {
                // Releasing first invalidates the handle, which makes Play create a fresh instance
                // for the next path instead of reusing the old one.
                ReleaseInstance();
                Play();
            }
        }
        
        private void PlayAmbience()
        {
            if (!EnsureDatabase())
            {
                Debug.LogWarning("FmodMusicPlayer: не найдена SoundEventDatabase в Resources/Audio.", this);
                return;
            }
            
            string ambiencePath = s_Database.GetPath(Ambience);
            // A new ambience instance is created on every enable, and StopAmbience stops it
            // immediately on disable.
            ambienceInstance = RuntimeManager.CreateInstance(ambiencePath);
            ambienceInstance.start();
        }

        private void StopAmbience()
        {
            if (ambienceInstance.isValid())
                ambienceInstance.stop(STOP_MODE.IMMEDIATE);
        }

        #region Public API

        public void Play()
        {
            if (!EnsureDatabase())
            {
                Debug.LogWarning("FmodMusicPlayer: не найдена SoundEventDatabase в Resources/Audio.", this);
                return;
            }
            
            // Set before the playlist check, so a Play that finds no tracks still leaves Update
            // retrying.
            _isMusicEnabled = true;

            if (_currentPlaylist == null)
                _currentPlaylist = GeneratePlaylist();
            
            // An empty list returns here before the modulo below. With three tracks, the index
            // runs 0, 1, 2, 0 and so on.
            if (_currentPlaylist == null || _currentPlaylist.Count == 0)
                return;

            // Циклический перебор плейлиста без повторений пока не пройдет вся очередь
            _lastSoundEventIndex = (_lastSoundEventIndex + 1) % _currentPlaylist.Count;
  
            // Используем SoundEventDatabase
            string musicPath = s_Database.GetPath(_currentPlaylist[_lastSoundEventIndex]);
            if (string.IsNullOrEmpty(musicPath))
            {
                Debug.LogWarning($"FmodMusicPlayer: для события '{_currentPlaylist[_lastSoundEventIndex]}' не назначен FMOD путь.", this);
                return;
            }

            // A valid instance that already exists is kept as it is, so the newly chosen path is
            // used only when no instance is held.
            if (!instance.isValid())
            {
                Debug.Log("FmodMusicPlayer::Play::" + musicPath);
                instance = RuntimeManager.CreateInstance(musicPath);
            }

            // Any pending delayed start is cancelled and replaced, so repeated Play calls restart
            // the full delay instead of stacking several starts.
            if (delaySeconds > 0f)
            {
                if (delayedPlayRoutine != null)
                    StopCoroutine(delayedPlayRoutine);
                
                delayedPlayRoutine = StartCoroutine(PlayDelayed());
                return;
            }

            StartInstance();
        }

        public void Stop(bool allowFadeOut = true)
        {
            // Cleared first so that Update does not restart music while the instance fades out.
            _isMusicEnabled = false;
            
            if (delayedPlayRoutine != null)
            {
                StopCoroutine(delayedPlayRoutine);
                delayedPlayRoutine = null;
            }

            if (!instance.isValid())
                return;

            // ALLOWFADEOUT lets FMOD play the event's fade-out. IMMEDIATE cuts the sound off, as
            // OnDestroy does before releasing.
            STOP_MODE stopMode = allowFadeOut ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE;
            instance.stop(stopMode);
        }
        
        public void SetMuffle(bool state, object key)
        {
            // A HashSet ignores a duplicate Add, so one Remove with the same key ends that
            // caller's muffle however many times it was set. Removing an unknown key changes
            // nothing.
            if(state)
                _muffleKeys.Add(key);
            else
                _muffleKeys.Remove(key);

            // The settings manager receives the current state on every call, even when it did not
            // change.
            if (_muffleKeys.Count > 0)
                GameSettingsManager.I.SetMuffleMusic(true);
            else
                GameSettingsManager.I.SetMuffleMusic(false);
        }

        /// <summary>Устанавливает параметр FMOD-эвента по имени.</summary>
        public void SetParameter(string name, float value)
        {
            if (instance.isValid())
                instance.setParameterByName(name, value);
        }

        #endregion

        #region Private Methods

        private IEnumerator PlayDelayed()
        {
            yield return new WaitForSeconds(delaySeconds);
            // Cleared before starting so that Update resumes watching the instance from the next
            // frame.
            delayedPlayRoutine = null;
            StartInstance();
        }

        private void StartInstance()
        {
            instance.start();
        }

        private void ReleaseInstance()
        {
            if (instance.isValid())
            {
                instance.release();
                instance.clearHandle();
            }
        }

        private static bool EnsureDatabase()
        {
            if (s_Database == null)
                s_Database = Resources.Load<SoundEventDatabase>("Audio/SoundEventDatabase");
            
            return s_Database != null;
        }

        public void ToggleMusic() // For debug
        {
            // Only a PLAYING instance is stopped. Any other state, including having no instance,
            // leads to Play.
            if (instance.isValid())
            {
                instance.getPlaybackState(out PLAYBACK_STATE state);

                if (state == PLAYBACK_STATE.PLAYING)
                {
                    Stop();
                    return;
                }
            }
            
            Play();
        }

        [System.Serializable]
        public class CharacterPlaylist
        {
            public GameObject CharacterPrefab;
            public List<SoundEvent> Events;
        }
        
        private List<SoundEvent> GeneratePlaylist()
        {
            List<SoundEvent> Shuffle(List<SoundEvent> sourceList)
            {
                // OrderBy with one random key per element returns a shuffled copy and leaves the
                // source list unchanged.
                Random rnd = new System.Random();
                return sourceList.OrderBy(v => rnd.Next()).ToList();
            }
            
            // With no character playlists configured, the local unit is never queried.
            if (CharacterPlaylists.Count == 0)
            {
                return Shuffle(DefaultPlaylist);
            }
            
            // Определяем песни для персонажа
            Unit unit = PlayerGameDataManager.I.GetLocalPlayerUnit();
            // Returning null leaves _currentPlaylist unset, so the next Play tries again.
            if(!unit) return null;
            // Instantiated objects carry the "(Clone)" suffix, so removing it lets the unit match
            // a prefab name. The first entry with a matching name wins.
            string prefabName = unit.name.Replace("(Clone)", "");
            
            CharacterPlaylist characterPlaylist = CharacterPlaylists.FirstOrDefault(v => v.CharacterPrefab.name  == prefabName);
            if(characterPlaylist == null)
                return Shuffle(DefaultPlaylist);
            
            return Shuffle(characterPlaylist.Events);
        }

        #endregion
    }
}
