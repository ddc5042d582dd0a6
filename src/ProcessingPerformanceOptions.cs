using System;
using Lumetra_workspace.Workflows;

namespace Lumetra_workspace
{
    /// <summary>
    /// Chooses how many lines a block holds and how many workers process it, from the processor
    /// count and the memory available when a job starts.
    /// </summary>
    internal static class ProcessingPerformanceOptions
    {
        /// <summary>
        /// Used when the available memory cannot be read.
        /// </summary>
        private const double DefaultBudgetMb = 256.0;
        private const double MaximumBudgetMb = 1024.0;

        /// <summary>
        /// The most workers a job may use, set in the performance settings for the rest of the
        /// run; 0 lets every processor work.
        /// </summary>
        internal static int WorkerLimit { get; set; }

        /// <summary>
        /// A block holds unitValueCount floats per line, kept twice (as floats and as bytes), so
        /// about 8 bytes per value; a quarter of the free memory, at most 1 GB, is used. The result
        /// is between 1 and lines, and the byte buffer stays below 2 GB.
        /// </summary>
        internal static ProcessingOptionsSnapshot Resolve(int lines, long largestUnitValueCount)
        {
            long unit = Math.Max(1L, largestUnitValueCount);
            double availableMb = GetAvailableMemoryMb();
            double budgetMb = availableMb > 0 ? Math.Min(MaximumBudgetMb, availableMb / 4.0) : DefaultBudgetMb;
            long blockLines = (long)(budgetMb * 1024.0 * 1024.0 / (unit * 8.0));
            blockLines = Math.Min(blockLines, int.MaxValue / (unit * sizeof(float)));
            blockLines = Math.Max(1L, Math.Min(Math.Max(1, lines), blockLines));
            int workers = WorkerLimit > 0 ? Math.Min(WorkerLimit, Environment.ProcessorCount) : Environment.ProcessorCount;
            return new ProcessingOptionsSnapshot((int)blockLines, Math.Max(1, workers));
        }

        /// <summary>
        /// Free physical memory in MB, or 0 when the system does not report it.
        /// </summary>
        internal static double GetAvailableMemoryMb()
        {
            try
            {
                return new Microsoft.VisualBasic.Devices.ComputerInfo().AvailablePhysicalMemory / (1024.0 * 1024.0);
            }
            catch (Exception)
            {
                return 0.0;
            }
        }
    }
}

namespace Lumetra_workspace.Workflows
{
    /// <summary>
    /// Block size and parallelism fixed for one run.
    /// </summary>
    internal sealed class ProcessingOptionsSnapshot
    {
        internal ProcessingOptionsSnapshot(int blockLines, int workerCount)
        {
            BlockLines = blockLines;
            WorkerCount = workerCount;
        }
        internal int BlockLines { get; private set; }
        internal int WorkerCount { get; private set; }
    }
}
