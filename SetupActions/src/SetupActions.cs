using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows.Forms;

namespace SetupActions
{
    /// <summary>
    /// Deriving from MarshalByRefObject makes remote callers run ShutdownApp inside this process.
    /// </summary>
    public class RemotingClass : MarshalByRefObject
    {

        // Held here so that a garbage collection within the delay cannot collect the timer.
        protected System.Threading.Timer PostFinishTimer;

        public RemotingClass() { }

        public void ShutdownApp()
        {
            try
            {
                // This timer causes the DelayedShutdownApp method to be invoked after 5s
                PostFinishTimer = new System.Threading.Timer(DelayedShutdownApp, this, 5000, Timeout.Infinite);
            }
            catch
            {
            }
        }

        public void DelayedShutdownApp(object stateInfo)
        {
            Application.Exit();
        }
    }
    public class SetupActions
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 0)
                return;

            switch (args[0])
            {
                case "StopRunningInstance":
                    // With no process name given, nothing is stopped.
                    if (args.Length > 1)
                        StopRunningInstance(args[1]);
                    
                    break;

                default:
                    return;
            }
        }

        public static void StopRunningInstance(string processName)
        {
            try
            {
                // The name is matched without the ".exe" extension.
                Process[] processes = Process.GetProcessesByName(processName);

                if (processes == null || processes.Length == 0)
                    return;

                foreach (Process process in processes)
                {
                    // Kill only requests termination, so the wait makes sure each copy has really
                    // ended before the next one is handled and before setup continues.
                    // A copy that has already exited or denies access is skipped, not the rest.
                    try
                    {
                        process.Kill();
                        process.WaitForExit();
                        process.Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
