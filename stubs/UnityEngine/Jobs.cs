// A stand-in for the game engine: the job interfaces, JobHandle and Schedule/Run, which run each job at once.
namespace Unity.Jobs
{
    /// <summary>A job that runs its Execute once.</summary>
    public interface IJob
    {
        /// <summary>The job's work.</summary>
        void Execute();
    }

    /// <summary>A job whose Execute runs once for each index.</summary>
    public interface IJobParallelFor
    {
        /// <summary>The work for one index.</summary>
        void Execute(int index);
    }

    /// <summary>
    /// The handle of a scheduled job. The stand-in runs every job when it is scheduled, so a handle is
    /// always complete.
    /// </summary>
    public struct JobHandle
    {
        /// <summary>Waits for the job; it has already finished.</summary>
        public void Complete()
        {
        }

        /// <summary>Starts the scheduled jobs; they have already run.</summary>
        public static void ScheduleBatchedJobs()
        {
        }
    }

    /// <summary>Schedule and Run for <see cref="IJob"/>.</summary>
    public static class IJobExtensions
    {
        /// <summary>Runs the job at once (its dependency is already complete) and returns a completed handle.</summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return default;
        }

        /// <summary>Runs the job on the calling thread.</summary>
        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
        }
    }

    /// <summary>Schedule and Run for <see cref="IJobParallelFor"/>.</summary>
    public static class IJobParallelForExtensions
    {
        /// <summary>Runs Execute for every index in order, at once, and returns a completed handle.</summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }

        /// <summary>Runs Execute for every index in order on the calling thread.</summary>
        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
        }
    }
}
