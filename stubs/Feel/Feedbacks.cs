// Stand-in for Feel (MoreMountains.Feedbacks, MoreMountains.Tools): MMF_Player records playing for its duration; no effects run.
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    public class MMF_Player : MonoBehaviour
    {
        private bool playing;
        private float endTime;
        /// <summary>Duration of the feedback sequence in seconds (set on the template).</summary>
        [field: SerializeField] public float TotalDuration { get; set; }
        public bool IsPlaying => playing && Time.time < endTime;

        public void Initialization(bool forceInitIfPlaying = false) { }
        public void PlayFeedbacks()
        {
            playing = true;
            endTime = Time.time + Mathf.Max(TotalDuration, Time.deltaTime);
        }
        public void StopFeedbacks() => playing = false;
        public void RestoreInitialValues() { }
    }
}

namespace MoreMountains.Tools
{
    public static class MMListExtensions
    {
        public static T MMRandom<T>(this IList<T> list) => list.Count == 0 ? default : list[Random.Range(0, list.Count)];
    }
}
