// Plain stand-in for Unity's job system (Unity.Jobs), not the real one. Jobs here run at once.
namespace Unity.Jobs
{
    /// <summary>
    /// Handle of a scheduled job; the stand-in's jobs are already done.
    /// </summary>
    public struct JobHandle
    {
        /// <summary>
        /// Waits for the job; nothing is left to wait for.
        /// </summary>
        public void Complete()
        {
        }
    }
}
