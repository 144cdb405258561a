/*
 * Wraps Android's JobScheduler system service as Context extension methods and names the job ids
 * the app uses. Each helper fetches the scheduler again through GetSystemService, so callers need
 * only a Context.
 */
using Android.App.Job;
using Android.Content;
using DORMEVEX.Droid;

namespace DORMEVEX.Android
{
    /// <summary>
    /// Each job needs its own distinct value, because scheduling under an id replaces any pending
    /// job with that id.
    /// </summary>
    public enum CYDAVIAServiceId
    {
        CHECK_ACTIVE_LOCATION = CYDAVIAAndroidGlobals.CheckActiveLocationJobId,
        CHECK_APPLICATION_IS_RUNNING = CYDAVIAAndroidGlobals.CheckApplicationIsRunningJobId,
        SCHEDULED_SERVICES_WATCHDOG = CYDAVIAAndroidGlobals.ScheduledServicesWatchdogJobId
    }

    public static class CYDAVIAJobSchedulerExtensions
    {
        public static JobInfo.Builder CreateJobBuilderUsingJobId<T>(this Context context, int jobId) where T : JobService
        {
            // The component targets the JobService subclass T, and the system binds it only if the
            // service is declared with the BIND_JOB_SERVICE permission, as the scheduled service's
            // attribute does.
            var component = new ComponentName(context, Java.Lang.Class.FromType(typeof(T)));
            return new JobInfo.Builder(jobId, component);
        }

        /// <summary>
        /// True when the scheduler accepts the job.
        /// </summary>
        public static bool Schedule(this Context context, JobInfo jobInfo)
        {
            // ResultFailure becomes false.
            return _GetJobScheduler(context).Schedule(jobInfo) == JobScheduler.ResultSuccess;
        }

        public static bool IsScheduled(this Context context, int jobId)
        {
            // Null when no job with that id is pending.
            return _GetJobScheduler(context).GetPendingJob(jobId) != null;
        }

        public static void Cancel(this Context context, int jobId)
        {
            _GetJobScheduler(context).Cancel(jobId);
        }

        public static void JobFinished(JobService jobService, JobParameters jobParameters, bool wantsReschedule)
        {
            // wantsReschedule true makes the system run the job again using its backoff criteria.
            jobService.JobFinished(jobParameters, wantsReschedule);
        }

        private static JobScheduler _GetJobScheduler(Context context)
        {
            return (JobScheduler)context.GetSystemService(Context.JobSchedulerService);
        }
    }
}
