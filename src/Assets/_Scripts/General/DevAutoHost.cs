using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Services.Core;
using Unity.Services.Authentication;

/// <summary>
/// Dev helper: автоматически авторизуется в Unity Services, создаёт лобби и стартует игру.
/// По умолчанию работает только в Unity Editor; в билде — если включён enabledInPlayer.
/// </summary>
public class DevAutoHost : MonoBehaviour
{
    [Tooltip("Разрешить автогост в билде (Runtime). Будьте осторожны!")]
    public bool enabledInPlayer = false;

    [Header("Включение")]
    [Tooltip("Запускать автогост только в редакторе Unity")]
    public bool enabledInEditor = true;

    public LobbyManager.GameMode gameMode;

    [Header("Параметры по умолчанию")]
    public string playerName = "Dev";
    public string lobbyName = "DEV-LOBBY";
    [Min(1)] public int maxPlayers = 1;

    [Header("Сцены")]
    [Tooltip("Имя главной сцены, на которую нужно принудительно перейти, если скрипт запущен не там")]
    private string mainMenuSceneName = "UnityRelay lobby";

    [Header("Тайминги")]
    [Tooltip("Небольшая задержка перед стартом автопотока, чтобы всё успело инициализироваться")]
    public float startDelay = 0.2f;

    // Статика для межсценового переноса (при Boot-редиректе и DontDestroyOnLoad)
    private static bool bootRedirectDone = false;
    private static bool pendingRunAfterRedirect = false;

    void Start()
    {
        Scene activeScene = SceneManager.GetActiveScene();

        // Checked first, so a disabled host never switches scenes.
        if (!ShouldRun())
        {
            Destroy(this);
            return;
        }

        // BOOT-РЕДИРЕКТ
        // Если мы не в главной сцене и это первый запуск -> загружаем главную сцену
        if (!bootRedirectDone && !string.IsNullOrWhiteSpace(mainMenuSceneName) && activeScene.name != mainMenuSceneName)
        {
            // Set before the load, so the main scene's own DevAutoHost does not redirect again.
            bootRedirectDone = true;
            pendingRunAfterRedirect = true;

            // Спасаем себя от уничтожения при загрузке Main
            DontDestroyOnLoad(gameObject);
            // Subscribed before LoadScene, so the sceneLoaded callback for the main scene is not
            // missed.
            SceneManager.sceneLoaded += OnSceneLoaded;

            GameManager.I.Unpause();
            
            // Загружаем главную сцену
            SceneManager.LoadScene(mainMenuSceneName, LoadSceneMode.Single);
            return;
        }

        // ЛОГИКА ЗАПУСКА В МЕНЮ
        if (!ShouldRun())
        {
            Destroy(this);
            return;
        }

        DontDestroyOnLoad(gameObject);
        StartCoroutine(Run());
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Сработает, только когда загрузится главная сцена после редиректа
        if (pendingRunAfterRedirect && scene.name == mainMenuSceneName)
        {
            pendingRunAfterRedirect = false;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            
            // Уничтожаем дубликаты, если в сцене висит свой DevAutoHost
            foreach (var h in FindObjectsByType<DevAutoHost>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (h != this) Destroy(h.gameObject);
            }

            if (!ShouldRun())
            {
                Destroy(this);
                return;
            }

            StartCoroutine(Run());
        }
    }

    bool ShouldRun()
    {
        if (Application.isEditor) return enabledInEditor;
        return enabledInPlayer;
    }

    private IEnumerator Run()
    {
        if (startDelay > 0f)
            yield return new WaitForSecondsRealtime(startDelay);
            

        var lm = LobbyManager.Instance ?? FindFirstObjectByType<LobbyManager>(FindObjectsInactive.Include);
        if (lm == null)
        {
            Debug.LogWarning("[DevAutoHost] LobbyManager не найден в сцене. Автозапуск прерван.");
            yield break;
        }

        // 1) Инициализация и вход
        if (UnityServices.State != ServicesInitializationState.Initialized || !IsSignedIn())
        {
            // Sign-in is not awaited here. The loop below polls for it.
            lm.Authenticate(string.IsNullOrWhiteSpace(playerName) ? "Dev" : playerName);

            // Ждём вход (до 20 сек)
            float timeout = 0f;
            // Unscaled time lets the timeout advance even when timeScale is 0.
            while (timeout < 20f)
            {
                if (UnityServices.State == ServicesInitializationState.Initialized && IsSignedIn()) break;
                timeout += Time.unscaledDeltaTime;
                yield return null;
            }

            if (UnityServices.State != ServicesInitializationState.Initialized || !IsSignedIn())
            {
                Debug.LogWarning("[DevAutoHost] Не удалось инициализировать сервисы или войти (таймаут).");
                yield break;
            }
        }

        // 2) Если уже в лобби — выходим/очищаем
        if (lm.GetJoinedLobby() != null)
        {
            lm.DisbandOrLeaveLobby();
            // The leave is not awaited. A fixed half-second of real time passes before the new
            // lobby is requested.
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // 3) Создаём лобби
        lm.CreateLobby(string.IsNullOrWhiteSpace(lobbyName) ? "DEV-LOBBY" : lobbyName,
                       Mathf.Max(1, maxPlayers), false, gameMode);

        // Ждём создания/входа в лобби (до 10 сек)
        float waitLobby = 0f;
        while (lm.GetJoinedLobby() == null && waitLobby < 10f)
        {
            waitLobby += Time.unscaledDeltaTime;
            yield return null;
        }

        if (lm.GetJoinedLobby() == null)
        {
            Debug.LogWarning("[DevAutoHost] Не удалось создать лобби для автозапуска.");
            yield break;
        }

        // 4) Стартуем игру
        lm.StartGame();
    }

    // Проверка авторизации; при любой ошибке считаем, что вход не выполнен
    internal static bool IsSignedIn()
    {
        // Reading the service instance before initialization may throw, so any exception counts as
        // not signed in.
        try
        {
            var svc = Unity.Services.Authentication.AuthenticationService.Instance;
            return svc.IsSignedIn;
        }
        catch { return false; }
    }
}
