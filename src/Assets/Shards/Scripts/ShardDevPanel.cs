/*
 * Forwards two developer actions, unlocking all content and resetting meta progression, to the
 * ShardService.I object.
 */
using UnityEngine;

public class ShardDevPanel : MonoBehaviour
{
    public void DevUnlockAllContent()
    {
        ShardService.I.DevUnlockAllContent();
    }

    public void DevResetMetaProgression()
    {
        ShardService.I.DevResetMetaProgression();
    }
}
