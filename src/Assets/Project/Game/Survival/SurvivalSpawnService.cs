/*
 * Tracks survival difficulty for the current stage and chooses which enemy pool to spawn from.
 * Settings come from Database for each stage: Initialize loads them, and
 * GameStageManager.OnStageChanged reloads them. Both reset the stage start time and set the
 * difficulty step to -1. On each unpaused frame, Update passes the session time to UpdateByTime,
 * which turns stage-relative seconds into a step. A change of step picks a new pool and raises
 * OnDifficultyStepChanged. Spawners ask this service for counts, alive limits and intervals, which
 * pass the step and the stage time on to the settings, and for a prefab from the active pool.
 */
using System.Collections.Generic;
using TorreTo.Audio;
using UnityEngine;

public class SurvivalSpawnService: MonoBehaviour,  IService
{
   public static SurvivalSpawnService I =>ServiceLocator.I.GetService<SurvivalSpawnService>();
   
   public static event System.Action<int> OnDifficultyStepChanged;
   
   private SurvivalSpawnSettings _settings;
   /// <summary>
   /// -1 means no step has been computed yet. Real steps are always 0 or more, so the first
   /// UpdateByTime after a load always counts as a change.
   /// </summary>
   private int _currentDifficultyStep = -1;
   private SurvivalSpawningPool _currentPool;
   
   public SurvivalSpawnSettings Settings => _settings;

   private SurvivalSpawningPoolsDatabase _db => _settings.poolsDatabase;
   private void OnEnable()
   {
      Initialize();
   }

   private void OnDisable()
   {
      if (GameStageManager.I != null)
         GameStageManager.I.OnStageChanged -= HandleStageChanged;
   }

   private TorreTo.SessionTimerService sessionTimerService;
   /// <summary>
   /// Session time at which the current stage began. All difficulty and burst timing is measured
   /// from this point.
   /// </summary>
   private float _stageStartTime;

   public void Initialize()
   {
      var stageManager = GameStageManager.I;
      int stage = stageManager != null ? stageManager.CurrentStage : 0;

      _settings = Database.I.GetSurvivalSpawnSettings(stage);
      sessionTimerService = TorreTo.SessionTimerService.I;
      _stageStartTime = sessionTimerService != null ? sessionTimerService.ElapsedTime : 0f;
      _currentDifficultyStep = -1;
      PickRandomPool();

      if (stageManager != null)
      {
         // Removing the handler first stops a repeated Initialize, which runs on every OnEnable,
         // from adding it twice.
         stageManager.OnStageChanged -= HandleStageChanged;
         stageManager.OnStageChanged += HandleStageChanged;
      }
   }

   private void HandleStageChanged(int previousStage, int newStage)
   {
      _settings = Database.I.GetSurvivalSpawnSettings(newStage);
      _stageStartTime = sessionTimerService != null ? sessionTimerService.ElapsedTime : 0f;
      _currentDifficultyStep = -1;
      PickRandomPool();
   }

   public void UpdateByTime(float elapsedSeconds)
   {
      if (_settings == null) return;

      float stageElapsed = elapsedSeconds - _stageStartTime;
      float growth = _settings.difficultyGrowthSeconds > 0f ? _settings.difficultyGrowthSeconds : 30f;
      // Example: growth 30 and 75 s into the stage gives step 2. A non-positive setting falls back
      // to 30 s, the same as SurvivalSpawnSettings.EvaluateDifficulty.
      int difficultyStep = Mathf.FloorToInt(stageElapsed / growth);
      // Clamps the negative step that appears when the timer reads less than the stage start.
      difficultyStep = Mathf.Max(0, difficultyStep);

      if (difficultyStep != _currentDifficultyStep)
      {
         _currentDifficultyStep = difficultyStep;
         PickRandomPool();
         OnDifficultyStepChanged?.Invoke(_currentDifficultyStep);
      }
   }

   private void Update()
   {
      // While timeScale is 0, no step changes or pool picks happen.
      if (Time.timeScale <= 0f) return;

      if (sessionTimerService == null) sessionTimerService = TorreTo.SessionTimerService.I;
      if (sessionTimerService == null) return;

      UpdateByTime(sessionTimerService.ElapsedTime);
   }

   public int CurrentDifficultyStep => _currentDifficultyStep;
   /// <summary>
   /// SurvivalNotificationService uses this same clock for burst warnings, so the warning and the
   /// burst multiplier line up.
   /// </summary>
   public float StageElapsedTime => (sessionTimerService != null ? sessionTimerService.ElapsedTime : 0f) - _stageStartTime;

   public int EvaluateSpawnCount()
   {
      return _settings.EvaluateSpawnCount(_currentDifficultyStep, StageElapsedTime);
   }

   public int EvaluateMaxAlive()
   {
      return _settings.EvaluateMaxAlive(_currentDifficultyStep, StageElapsedTime);
   }

   public float EvaluateInterval()
   {
      // Without settings, the interval falls back to 1 s.
      return _settings != null
         ? _settings.EvaluateInterval(_currentDifficultyStep)
         : 1f;
   }

   public Unit PickEnemyPrefab()
   {
      var pool = GetActivePool();
      return pool != null ? pool.PickRandomPrefab() : null;
   }

   public SurvivalSpawningPool CurrentPool => GetActivePool();

   private SurvivalSpawningPool GetActivePool()
   {
      if (_settings == null) return _currentPool;

      // During the endless night, a configured finalWavePool replaces the difficulty-based pool.
      if (_settings.finalWavePool != null
          && DayNightController.I != null
          && DayNightController.I.IsEndlessNight)
      {
         return _settings.finalWavePool;
      }

      return _currentPool;
   }

   private void PickRandomPool()
   {
      // This also covers the initial step of -1, so when firstPool is set, a stage uses it until
      // step 1.
      if (_settings.firstPool != null && _currentDifficultyStep <= 0)
      {
         _currentPool = _settings.firstPool;
         return;
      }

      if (_db == null || _db.Count == 0)
      {
         _currentPool = null;
         return;
      }

      int currentStep = Mathf.Max(0, _currentDifficultyStep);
      var candidates = new List<SurvivalSpawningPool>(_db.Count);

      for (int i = 0; i < _db.Count; i++)
      {
         var pool = _db.Get(i);
         if (pool == null) continue;
         // A pool becomes a candidate once the step reaches its minDifficultyStep.
         if (currentStep < pool.minDifficultyStep) continue;
         candidates.Add(pool);
      }

      int count = candidates.Count;
      if (count <= 0)
      {
         _currentPool = null;
         return;
      }

      // A single candidate is used even if it is the same as the previous pool.
      if (count == 1)
      {
         _currentPool = candidates[0];
         return;
      }

      // Tries not to repeat the previous pool: up to 8 rerolls, then the first different candidate
      // in list order. Example: with candidates A, B, C and previous pool B, if every roll hits B,
      // A is chosen.
      var prev = _currentPool;
      int idx = Random.Range(0, count);

      if (prev != null)
      {
         for (int guard = 0; candidates[idx] == prev && guard < 8; guard++)
         {
            idx = Random.Range(0, count);
         }

         if (candidates[idx] == prev)
         {
            for (int i = 0; i < count; i++)
            {
               if (candidates[i] != prev)
               {
                  idx = i;
                  break;
               }
            }
         }
      }

      _currentPool = candidates[idx];
   }
}
