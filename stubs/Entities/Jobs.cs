// Stand-in for Unity's job system (Unity.Jobs, UnityEngine.Jobs, Unity.Burst): jobs run at once when scheduled.
using System;
using System.Collections.Generic;
using Unity.Jobs;
using UnityEngine;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute { }
}

namespace Unity.Jobs
{
    // Every job has already run when its handle exists.
    public struct JobHandle
    {
        public void Complete() { }
    }

    public interface IJobParallelFor { void Execute(int index); }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            // Ignores dependsOn and innerloopBatchCount and runs every index in order on the
            // calling thread. Unity queues the job for worker threads after its dependency.
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
    }
}

namespace UnityEngine.Jobs
{
    public struct TransformAccess
    {
        private readonly Transform transform;
        internal TransformAccess(Transform t) { transform = t; }
        public bool isValid => transform != null;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct TransformAccessArray : IDisposable
    {
        private List<Transform> transforms;
        public TransformAccessArray(int capacity, int desiredJobCount = -1) { transforms = new List<Transform>(capacity); }
        public bool isCreated => transforms != null;
        public int length => transforms.Count;
        public Transform this[int index] { get => transforms[index]; set => transforms[index] = value; }
        public void Add(Transform transform) => transforms.Add(transform);
        public void Dispose() => transforms = null;
    }

    public interface IJobParallelForTransform { void Execute(int index, TransformAccess transform); }

    public static class IJobParallelForTransformExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, TransformAccessArray transforms, JobHandle dependsOn = default) where T : struct, IJobParallelForTransform
        {
            for (int i = 0; i < transforms.length; i++) jobData.Execute(i, new TransformAccess(transforms[i]));
            return default;
        }
    }
}
