/*
 * Billboard panel that shows demo boss-kill progress as a "current/goal" label and a fill bar, and
 * switches to the completed view once the goal is reached or the demo chest is already opened. It
 * redraws when enabled and whenever the tracker reports a count change, and it turns to face the
 * main camera every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class DemoXPInteractionPanel : MonoBehaviour
{
    [FormerlySerializedAs("boccCount")]
    [SerializeField] private TextMeshProUGUI bossKillCountText;
    [SerializeField] private Image fillImage;

    [SerializeField] private GameObject taskGO;
    [SerializeField] private GameObject completedGO;

    private Transform _camera;

    private void OnEnable()
    {
        DemoBossKillTracker tracker = DemoBossKillTracker.I;

        if (tracker != null) tracker.OnCountChanged += HandleCountChanged;

        // Camera.main is cached here, so LateUpdate keeps facing whichever camera was main when
        // the panel was enabled.
        _camera = Camera.main.transform;
        Refresh();
    }

    private void OnDisable()
    {
        DemoBossKillTracker tracker = DemoBossKillTracker.I;
        
        if (tracker != null) tracker.OnCountChanged -= HandleCountChanged;
    }

    private void LateUpdate()
    {
        transform.rotation = Quaternion.LookRotation(_camera.forward, _camera.up);
    }

    public void Refresh()
    {
        DemoBossKillTracker tracker = DemoBossKillTracker.I;
        
        int current = tracker != null ? tracker.BossKillCount : 0;
        // Without a tracker the goal falls back to 1, so the label reads 0/1 and the bar stays
        // empty.
        int goal = tracker != null ? tracker.BossKillGoal : 1;

        bool chestOpened = DemoXpChest.IsOpenedStatic();
        // Completion is decided before the clamp below, so 7 kills against a goal of 5 still count
        // as complete while the label shows 5/5.
        bool fullCount = current >= goal;
        
        if (goal < current) current = goal;

        if (bossKillCountText != null)
            bossKillCountText.text = $"{current}/{goal}";

        if (fillImage != null)
            fillImage.fillAmount = goal > 0 ? Mathf.Clamp01((float)current / goal) : 0f;

        bool showCompleted = chestOpened || fullCount;

        if (taskGO != null) taskGO.SetActive(!showCompleted);
        if (completedGO != null) completedGO.SetActive(showCompleted);
    }

    private void HandleCountChanged(int current, int goal)
    {
        Refresh();
    }
}
