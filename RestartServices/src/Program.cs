using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace RestartServices
{
    class Program
    {
        private static bool noRestart;

        /// <summary>
        /// Only a Running service is stopped; any other state, including pending ones, is just
        /// reported as not running.
        /// </summary>
        private static void StopService(ServiceController sc)
        {
            // check if service stopped already; if not, stop service and wait for it to stop running
            if (sc.Status == ServiceControllerStatus.Running)
            {
                Console.WriteLine("Stopping " + sc.ServiceName);
                sc.Stop();
                // No timeout is given, so this blocks until the service reports Stopped.
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            else
                Console.WriteLine(@"{0} service is not running", sc.ServiceName);
        }

        /// <summary>
        /// A start is attempted for every installed service, including those that were not running
        /// before the stop pass; a service that cannot be started is reported and skipped.
        /// </summary>
        private static void StartService(ServiceController sc)
        {
            Console.WriteLine("Starting " + sc.ServiceName);
            try
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running);
            }
            catch (InvalidOperationException e)
            {
                Console.WriteLine("{0} service could not be started: {1}", sc.ServiceName, e.Message);
            }
        }

        static void Main(string[] args)
        {
            var servicesList = new List<string>
            {
                "InterviewerButtonService",
                "CalneVoInterviewerLauncherService",
                "InterviewerStreamingService",
                "InterviewRecorderService",
                "W3SVC"
            };
            args.ToList()
                .ForEach(a =>
                {
                    // Only an exact "-n" counts, in any position; other arguments are ignored.
                    if (a == "-n")
                    {
                        noRestart = true;
                    }
                });

            servicesList.ForEach(s =>
            {
                // Service names must match exactly, case included; otherwise the service is
                // reported as not installed.
                var sc = ServiceController.GetServices().FirstOrDefault(sc1 => sc1.ServiceName == s);
                if (null != sc) StopService(sc);
                else Console.WriteLine("{0} service is not installed", s);
            });
            if (noRestart)
            {
                Console.WriteLine("Not restarting services");
                return;
            }
            // Reverse reorders the list in place; the stop pass is already finished, so only the
            // start order changes, with W3SVC first.
            servicesList.Reverse();
            servicesList.ForEach(s =>
            {
                var sc = ServiceController.GetServices().FirstOrDefault(sc1 => sc1.ServiceName == s);
                if (null != sc) StartService(sc);
                else
                    Console.WriteLine("{0} service is not installed", s);
            });
            Console.WriteLine(@"Done");
        }
    }
}
