/*
 * Reports whether any process named cs2 is running, treating any lookup exception as not running.
 */
using System.Diagnostics;

namespace Cfg730.Core.Env
{
    public static class Cs2Process
    {
        public static bool IsRunning()
        {
            try { return Process.GetProcessesByName("cs2").Length > 0; }
            catch { return false; }
        }
    }
}
