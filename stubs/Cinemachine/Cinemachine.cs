// Stand-in for Unity's Cinemachine 3 (Unity.Cinemachine): camera rig components keeping their settings, no camera driving.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineCamera : MonoBehaviour
    {
        [field: SerializeField] public Transform Follow { get; set; }
    }

    public class CinemachineOrbitalFollow : MonoBehaviour
    {
        public float Radius = 10f;
    }

    public class CinemachineThirdPersonFollow : MonoBehaviour
    {
        public float CameraDistance = 2f;
    }

    public class CinemachineInputAxisController : MonoBehaviour
    {
        [Serializable]
        public class Reader
        {
            public float Gain = 1f;
            public float LegacyGain = 1f;
        }

        [Serializable]
        public class Controller
        {
            public string Name;
            public Reader Input = new Reader();
        }

        public List<Controller> Controllers = new List<Controller>();
    }

    // No camera shake: an impulse is only generated, never felt.
    public class CinemachineImpulseSource : MonoBehaviour
    {
        public void GenerateImpulse() { }
    }
}
