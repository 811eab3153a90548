using System.Diagnostics;

namespace Brimerel.Xcalibur.Service.Utilities
{
    public static class ProcessUtilities
    {
        /// <summary>
        /// Kills the process together with its whole tree of child processes.
        /// </summary>
        public static void KillProcessAndChildren(int processId)
        {
            Process.GetProcessById(processId).Kill(true);
        }
    }
}
