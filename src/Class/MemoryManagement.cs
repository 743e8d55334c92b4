using System;

namespace GarvaRen.Class
{
    public static class MemoryManagement
    {
        /// <summary>
        /// Collects garbage and runs pending finalizers, so a long run of jobs frees its memory.
        /// </summary>
        public static void FlushMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
