using TorreTo.Audio;
using Unity.Netcode;

public partial class SurvivalNotificationService
{
    // Sent by the server to every client (host included): warning sound and the UI notification.
    [ClientRpc]
    private void ShowNotificationClientRpc(NotificationType type)
    {
        SoundEventService.I?.Play(soundEvent);
        OnNotification?.Invoke(type);
    }
}
