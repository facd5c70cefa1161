/*
 * Quartz job factory that resolves each job type from the SimpleInjector container. It then lets
 * PropertySettingJobFactory copy job data onto the job's public properties, which is how settings
 * such as AutoPurgeDaysToExpired and Drive reach the jobs.
 */
using Quartz;
using Quartz.Simpl;
using Quartz.Spi;
using SimpleInjector.Lifestyles;
using SimpleInjector.Diagnostics;
using IContainer = SimpleInjector.Container;

namespace CalneVo.Interview.Data.WebApi.QuartzJobs
{
    public class JobFactory : PropertySettingJobFactory
    {
        private SimpleInjector.Container container;

        public JobFactory(SimpleInjector.Container container)
        {
            this.container = container;
        }

        public override IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            try
            {
                using (AsyncScopedLifestyle.BeginScope(container))
                {
                    var job = (IJob)container.GetInstance(bundle.JobDetail.JobType);

                    var jobData = new JobDataMap();

                    // Later PutAll calls overwrite matching keys, so trigger data beats job detail
                    // data, which beats the scheduler context.
                    jobData.PutAll(scheduler.Context);
                    jobData.PutAll(bundle.JobDetail.JobDataMap);
                    jobData.PutAll(bundle.Trigger.JobDataMap);

                    SetObjectProperties(job, jobData);

                    return job;
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
