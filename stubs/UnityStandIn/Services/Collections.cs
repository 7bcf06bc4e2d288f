// Plain stand-in for the Unity Collections package (com.unity.collections), not the real one.
// The game only imports the namespace, so one placeholder type keeps `using Unity.Collections;` valid.
namespace Unity.Collections
{
    /// <summary>
    /// Placeholder for Unity's memory allocator kinds; the stand-in allocates nothing natively.
    /// </summary>
    public enum Allocator
    {
        // No allocation.
        None,

        // Lives for one frame.
        Temp,

        // Lives for a job's run.
        TempJob,

        // Lives until freed.
        Persistent
    }
}
