using System;
using log4net;
using Quartz;

namespace ZENMEZO.Core.Helpers.Quartz
{
    /// <summary>
    /// Runs actions as repeating Quartz jobs of one job group
    /// </summary>
    public class BackgroundJobManager : IDisposable
    {
        private static readonly ILog s_logger = LogManager.GetLogger("BackgroundJobManager");

        /// <summary>
        /// The key under which a job's action is kept in its data map
        /// </summary>
        private const string ACTION_KEY = "action";

        private readonly IScheduler m_scheduler;
        private readonly string m_group;
        private readonly bool m_waitForJobsToCompleteOnDispose;
        private bool m_disposed;

        /// <summary>
        /// Create a manager for the jobs of a group
        /// </summary>
        /// <param name="scheduler">The scheduler the jobs run on</param>
        /// <param name="group">The job group</param>
        /// <param name="waitForJobsToCompleteOnDispose">Whether Dispose waits for running jobs to end</param>
        public BackgroundJobManager(IScheduler scheduler, string group, bool waitForJobsToCompleteOnDispose)
        {
            m_scheduler = scheduler;
            m_group = group;
            m_waitForJobsToCompleteOnDispose = waitForJobsToCompleteOnDispose;
        }

        /// <summary>
        /// Run an action now and then again every interval, until the manager is disposed;
        /// a run is skipped while the previous one is still going
        /// </summary>
        /// <param name="name">The job's name in the group</param>
        /// <param name="interval">Time between two runs</param>
        /// <param name="action">What the job does</param>
        public void AddInfiniteJob(string name, TimeSpan interval, Action action)
        {
            var job = JobBuilder.Create<ActionJob>()
                .WithIdentity(name, m_group)
                .Build();
            job.JobDataMap.Put(ACTION_KEY, action);

            var trigger = TriggerBuilder.Create()
                .WithIdentity(name, m_group)
                .StartNow()
                .WithSimpleSchedule(schedule => schedule.WithInterval(interval).RepeatForever().WithMisfireHandlingInstructionNextWithRemainingCount())
                .Build();

            m_scheduler.ScheduleJob(job, trigger);
            s_logger.DebugFormat("Scheduled job {0}.{1} every {2}", m_group, name, interval);
        }

        /// <summary>
        /// Shut the scheduler down, which ends the jobs
        /// </summary>
        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
                m_scheduler.Shutdown(m_waitForJobsToCompleteOnDispose);
                s_logger.DebugFormat("Shut down the scheduler of job group {0}", m_group);
            }
        }

        /// <summary>
        /// A Quartz job that runs the action in its data map
        /// </summary>
        [DisallowConcurrentExecution]
        private class ActionJob : IJob
        {
            public void Execute(IJobExecutionContext context)
            {
                try
                {
                    ((Action)context.JobDetail.JobDataMap[ACTION_KEY])();
                }
                catch (Exception e)
                {
                    s_logger.ErrorFormat("Job {0} failed: {1}", context.JobDetail.Key, e);
                }
            }
        }
    }
}
