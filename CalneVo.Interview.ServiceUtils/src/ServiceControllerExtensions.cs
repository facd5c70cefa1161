using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;

namespace CalneVo.Interview.ServiceUtils
{
    /// <summary>
    /// Extension methods for <see cref="ServiceController"/>.
    /// </summary>
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// Fill a list of controllers that do not have any dependent services or all of whose dependent services are stopped.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="controllers"></param>
        private static void FillDependencyTreeLeaves(ServiceController controller, List<ServiceController> controllers)
        {
            bool hasDependencies = false;
            foreach (var child in controller.DependentServices)
            {
                switch (child.Status)
                {
                    case ServiceControllerStatus.Stopped:
                    // A dependent that is already stopping counts as stopped, so it is not started
                    // again.
                    case ServiceControllerStatus.StopPending:
                        continue;
                    default:
                        hasDependencies = true;
                        FillDependencyTreeLeaves(child, controllers);
                        break;
                }
            }
            // With no running dependents, this controller is its own leaf, so a service without
            // running dependents restarts itself.
            if (!hasDependencies && !controllers.Exists(c => string.Equals(c.ServiceName, controller.ServiceName, System.StringComparison.OrdinalIgnoreCase)))
            {
                controllers.Add(controller);
            }
        }

        /// <summary>
        /// Restart the service state specified by <paramref name="controller"/>.
        /// </summary>
        /// <remarks>
        /// It first stops the service together with all its dependent services and blocks until it is fully
        /// stopped.  Then, it starts the leaf dependent services that were running, which also starts the service,
        /// and blocks for each of them to be fully running.
        /// </remarks>
        /// <param name="controller">The controller object of the target service state</param>
        /// <param name="delayStartMs">Delay in milliseconds between stop and start</param>
        public static void Restart(this ServiceController controller, int delayStartMs = 0)
        {
            // find dependent services now, since they may not be accurate after stop
            List<ServiceController> controllers = new List<ServiceController>();
            // Collect the leaves before stopping, because after the stop every dependent reads as
            // stopped and the list would hold only this service.
            FillDependencyTreeLeaves(controller, controllers);

            // stop service including all running dependent services
            controller.Stop();
            // This wait has no timeout and blocks indefinitely if the service never reaches
            // Stopped.
            controller.WaitForStatus(ServiceControllerStatus.Stopped);

            // allow optional cool down time before starting again
            Thread.Sleep(delayStartMs);

            // start the leaf dependents, which cascades to all the services they depend on
            foreach(var c in controllers)
            {
                // Starting a leaf also starts the services it depends on, including this one.
                c.Start();
                c.WaitForStatus(ServiceControllerStatus.Running);
            }
        }
    }
}
