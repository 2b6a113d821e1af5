// Stand-in for Unity.Mathematics: float3 and the math functions src calls.
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Unlike Unity.Mathematics, this float3 has no arithmetic operators.
    /// </summary>
    [Serializable]
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
    }

    public static class math
    {
        public static int max(int a, int b) => Math.Max(a, b);
        public static int min(int a, int b) => Math.Min(a, b);
        public static float floor(float x) => MathF.Floor(x);
    }
}
