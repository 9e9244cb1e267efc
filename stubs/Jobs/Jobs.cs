// Stand-in for Unity.Jobs: a scheduled job runs Execute for every index at once, so its handle is already complete.
using System;

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// innerloopBatchCount is ignored here, while Unity uses it to split indices into batches
        /// for its worker threads.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            Run(jobData, arrayLength);
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            if (arrayLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(arrayLength));
            }

            for (int index = 0; index < arrayLength; index++)
            {
                jobData.Execute(index);
            }
        }
    }
}
