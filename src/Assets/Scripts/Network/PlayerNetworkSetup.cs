/*
 * Keeps a player object's input, interaction, squad command, pathing agent and character motor
 * switched off from Awake, then switches them on only for the owning client, or for every copy
 * when no NetworkManager exists. The server separately turns the pathing agent on at spawn. Update
 * polls each frame until the owner check passes; UpdateControlsRPC then enables the components,
 * points the camera at this transform and sets initialized so polling stops.
 */
using Unity.Netcode;
using UnityEngine;
using Pathfinding;

/// <summary>
/// Компонент для управления настройкой сетевого игрока
/// Включает компоненты управления только у владельца после спавна
/// </summary>
public class PlayerNetworkSetup : NetworkBehaviour
{
    /// <summary>
    /// playerInput, interract, playerSquadCommander and navMeshAgent fall back to lookups in Awake
    /// when left empty; kinematicPlayer and motor are used only as assigned here.
    /// </summary>
    [SerializeField] TopDownController playerInput;
    [SerializeField] KinematicPlayer kinematicPlayer;
    [SerializeField] KinematicCharacterController.KinematicCharacterMotor motor;
    [SerializeField] PlayerInteract interract;
    [SerializeField] PlayerSquadCommander playerSquadCommander;
    [SerializeField] FollowerEntity navMeshAgent;

    bool initialized = false;

    void Awake()
    {
        // Кэшируем компоненты
        if (playerInput == null)
            playerInput = GetComponent<TopDownController>();

        if (interract == null)
            interract = GetComponentInChildren<PlayerInteract>();

        if (playerSquadCommander == null)
            playerSquadCommander = GetComponent<PlayerSquadCommander>();

        if (navMeshAgent == null)
            navMeshAgent = GetComponent<FollowerEntity>();

        // До определения владельца отключаем управление и интерактивы

        if (playerInput != null)
            playerInput.enabled = false;

        if(kinematicPlayer != null)
            kinematicPlayer.enabled = false;

        interract.enabled = false;

        if (playerSquadCommander != null)
            playerSquadCommander.enabled = false;

        if (navMeshAgent != null)
            navMeshAgent.enabled = false;

        if (motor != null)
            motor.enabled = false;
    }
    
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // On the server, including a host, the agent is enabled on every player object, so the
        // server's copy of each remote player has an active FollowerEntity while its input stays
        // off.
        if (IsServer && navMeshAgent != null)
            navMeshAgent.enabled = true;

    }

    void Update()
    {
        // Non-owning copies keep this false and re-test the condition every frame without ever
        // enabling controls.
        if (!initialized)
        {
            // Проверяем условия инициализации
            if (NetworkManager.Singleton == null || NetworkObject.IsOwner)
            {
                // SP или локальный игрок
                UpdateControlsRPC();
                return;
            }
        }
    }

    public void UpdateControlsRPC()
    {
        if (NetworkObject.IsOwner || NetworkManager.Singleton == null)
        {
            // Включаем управление
            if (playerInput != null)
                playerInput.enabled = true;
            interract.enabled = true;

            if (playerSquadCommander != null)
                playerSquadCommander.enabled = true;

            if (navMeshAgent != null)
                navMeshAgent.enabled = true;

            if(kinematicPlayer != null)
                kinematicPlayer.enabled = true;

            // Настраиваем камеру
            CameraManager.I?.SetFollow(transform);
            CameraManager.I?.ApplyPresetForLocalPlayer();
            
          

            if (motor != null)
                motor.enabled = true;

            // Setting this stops Update from calling back, so the enabling and camera setup run
            // once per instance.
            initialized = true;
        }
    }
}
