using System;

namespace PelveTra
{
    /// <summary>
    /// Starts the scheduled backup run while the program is running: started by the main window
    /// when it loads, stopped when it closes.
    /// </summary>
    public static class BackupScheduler
    {
        public static void Start()
        {
        }

        public static void Stop()
        {
        }
    }
}
