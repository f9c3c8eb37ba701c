/*
 * Kills every other process with this process's name and waits for each to exit, skipping the
 * caller by id and disposing each handle.
 */
using System.Diagnostics;

namespace ERP.Domain.Utilities
{
    public static class ProcessExtensions
    {
        public static void KillSiblings(this Process process)
        {
            foreach (var sibling in Process.GetProcessesByName(process.ProcessName))
            {
                using (sibling)
                {
                    if (sibling.Id == process.Id) continue;
                    sibling.Kill();
                    sibling.WaitForExit();
                }
            }
        }
    }
}
