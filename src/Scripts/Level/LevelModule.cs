using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Serialization;

// Этот класс реализует функционал уровня объекта
// Следовательно отвечает за связанный функционал - повышение уровня
[DisallowMultipleComponent]
public class LevelModule : NetworkBehaviour, IUnitModule
{
    //Максимальный уровень должен быть строгим
    //Чтобы исключить ВОЗМОЖНОСТЬ поднятия юнита выше установленного лимита
    //(чем больше будет запас, тем выше вероятность досадных ошибок сценария)
    //Лучше установить строгую границу и не давать возможности вовсе
    public int MaxLevel => owner.Stats.MaxLevel;
    
    public int BaseLevelIncreaser = 1;

    Unit _owner;
    public Unit owner => _owner;

    // Текущий уровень (1 = базовый). На сервере - источник истины, клиенты подписаны на NV.
    public int Level => _levelNV.Value;

    [Tooltip("Текущий уровень (1 = базовый)")]
    [SerializeField, FormerlySerializedAs("_level"), FormerlySerializedAs("level")]
    private int _initLevel = 1;
    readonly NetworkVariable<int> _levelNV = new NetworkVariable<int>(1);

    // Событие срабатывает при ЛЮБОМ изменении уровня (на сервере и клиенте).
    public event Action<int> LevelChanged;
    public bool IsMaxLevel => Level >= MaxLevel;
    [SerializeField] private PlayerBuilding _playerBuilding;
    [HideInInspector] public int LastUpgradedUniqueLevel = -1;

    public void Initialize(Unit unit)
    {
        _owner = unit;
        
        if (!_playerBuilding)
        {
            _playerBuilding = GetComponent<PlayerBuilding>();
        }
    }
    
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Сервер - авторитарный источник стартового уровня.
        if (IsServer)
        {
            _initLevel = Mathf.Max(1, _initLevel);
            //если указанный начальный уровень больше максимального, то его не даём обозначить
            if (MaxLevel > 0) _levelNV.Value = Mathf.Min(MaxLevel, _initLevel);
        }

        // The handler is subscribed after the server wrote the start level, so that write does not
        // raise LevelChanged.
        _levelNV.OnValueChanged += OnLevelNvChanged;
    }

    /// <summary>
    /// Повышает уровень на 1.
    /// Если increaseBaseLevel, то также повышается БАЗОВЫЙ уровень команды.
    /// </summary>
    public bool UpgradeLevel(bool increaseBaseLevel)
    {
        // Only the server writes the level. Clients get false.
        if (!IsServer) return false;
        // A MaxLevel of 0 or less means no cap.
        if (MaxLevel > 0 && Level >= MaxLevel) return false;

        _levelNV.Value = _levelNV.Value + 1; // запускает OnValueChanged -> LevelChanged на сервере и всех клиентах
        
        _owner.soundPlayer.PlaySpawn();
        PlayLevelUpFeedbackClientRpc();

        if (increaseBaseLevel)
            PlayerBaseManager.I.ServerIncreaseBaseLevel(_owner.Team, 1);

        LevelChanged?.Invoke(Level);
        return true;
    }
    
    /// <summary>
    /// Запоминает текущий уровень здания как уровень последнего уникального улучшения
    /// </summary>
    public bool UpgradeUniqueLevel()
    {
        if (!IsServer) return false;
        if (MaxLevel > 0 && Level > MaxLevel) return false;
        
        if(_owner.isBuilding)
        {
            var building = _owner.GetComponent<PlayerBuilding>();
            if (building)
            {
                var levelModule = building.LevelModule;
                if (levelModule)
                {
                    // Recording the current level makes IsUniqueLevelNeedUpgrade return false
                    // until the level changes.
                    levelModule.LastUpgradedUniqueLevel = levelModule.Level;
                    return true;
                }
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Вспомогательный метод, который проигрывает эффект повышения уровня для ВСЕХ клиентов
    /// </summary>
    [ClientRpc]
    private void PlayLevelUpFeedbackClientRpc()
    {
        _owner.VFXModule.PlayLevelUpVFX();
        _owner.soundPlayer.PlayLevelUp();
    }

    private void PlayLevelUpFeedback()
    {
        _owner.VFXModule.PlayLevelUpVFX();
        _owner.soundPlayer.PlayLevelUp();
    }

    // сюда сервер попадает напрямую, без лишнего RPC
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    void SetLevelServerRpc(int newLevel)
    {
        // Rejects levels below 1 and levels above a positive MaxLevel. Only the owner may call
        // this.
        if (newLevel < 1 || (MaxLevel > 0 && newLevel > MaxLevel)) return;
        _levelNV.Value = newLevel; // дальше подхватит OnLevelNvChanged
    }

    private void OnLevelNvChanged(int previous, int current)
    {
        LevelChanged?.Invoke(current);
    }
    
    public bool IsUniqueLevelNeedUpgrade()
    {
        if (_playerBuilding == null || _playerBuilding.StatsEntry == null || _playerBuilding.StatsEntry.uniqueBuffPresetsByLevels.Count == 0)
            return false;

        // A unique upgrade is pending when a preset exists for the current level and that level is
        // not yet recorded in LastUpgradedUniqueLevel.
        var upgrade = _playerBuilding.StatsEntry.uniqueBuffPresetsByLevels.FirstOrDefault(v => v.Level == Level);

        if (upgrade != null && LastUpgradedUniqueLevel != Level)
            return true;
        
        return false;
    }
}
