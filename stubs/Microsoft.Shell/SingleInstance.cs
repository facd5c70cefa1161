// Stand-in for Microsoft.Shell's SingleInstance (the WPF single-instance helper the client's App
// uses; outside code, not served by any registry), compiled into the client (008): the first
// instance holds a global named mutex, a later launch is told it is not the first.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// An application that can be told the command line of a later launch.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Lets one instance of the application run on the machine, across all sessions: the first
    /// instance holds a global named mutex until Cleanup.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;

        /// <summary>True for the first instance; false when another one already runs.</summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            singleInstanceMutex = new Mutex(true, "Global\\" + uniqueName, out bool firstInstance);
            if (!firstInstance)
            {
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            if (singleInstanceMutex == null)
                return;
            singleInstanceMutex.ReleaseMutex();
            singleInstanceMutex.Dispose();
            singleInstanceMutex = null;
        }
    }
}
