/*
 * Keeps an Android JobScheduler job that runs the active-location check over and over. Each run
 * executes the check on a thread-pool task, schedules the next run 15 to 16 minutes out under the
 * same job id, and then reports the job finished. Scheduling under an id that already has a
 * pending job replaces that job, so at most one of these checks waits at a time. The static
 * helpers let other code start the check at once or ask whether one is pending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.Util;
using DORMEVEX.Android;

namespace DORMEVEX.Droid
{
    /// <summary>
    /// One-shot job that runs CheckActiveLocationChanges and re-arms itself on every run.
    /// </summary>
    [Service(Name = "com.vallemex.cydavia.CYDAVIAGenericLongRunningTaskScheduledService", Permission = "android.permission.BIND_JOB_SERVICE")]
    public class CYDAVIAGenericLongRunningTaskScheduledService : JobService
    {
        private const string TAG = nameof(CYDAVIAGenericLongRunningTaskScheduledService);

        /// <summary>
        /// Created on each start and cleared when that run's work ends; OnStopJob uses it to
        /// cancel.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// runAsSoonAsPossible: no delay, as the beacon worker asks; otherwise 15 to 16 minutes.
        /// </summary>
        public static bool ScheduleCheckActiveLocationJob(Context context, bool runAsSoonAsPossible)
        {
            try
            {
                // The id comes from CYDAVIAServiceId, so an immediate schedule and the periodic
                // re-arm replace each other rather than stacking.
                var jobBuilder = context.CreateJobBuilderUsingJobId<CYDAVIAGenericLongRunningTaskScheduledService>((int)CYDAVIAServiceId.CHECK_ACTIVE_LOCATION);
                if (runAsSoonAsPossible)
                    jobBuilder.SetOverrideDeadline(0);
                else
                    jobBuilder.SetMinimumLatency(900000).SetOverrideDeadline(960000);
                // The linear backoff, with a 10 ms base, applies only when the job is finished
                // with wantsReschedule set. Any exception, including one from the scheduler, gives
                // false.
                return context.Schedule(jobBuilder.SetBackoffCriteria(10, BackoffPolicy.Linear).Build());
            }
            catch (Exception ex)
            {
                Log.Error(TAG, $"{nameof(ScheduleCheckActiveLocationJob)} method failed with error:{ex}.");
                return false;
            }
        }

        public static bool IsCheckActiveLocationJobScheduled(Context context)
        {
            try
            {
                return context.IsScheduled((int)CYDAVIAServiceId.CHECK_ACTIVE_LOCATION);
            }
            catch (Exception ex)
            {
                Log.Error(TAG, $"{nameof(IsCheckActiveLocationJobScheduled)} method failed with error:{ex}.");
                return false;
            }
        }

        public override bool OnStartJob(JobParameters jobParams)
        {
            _cts = new CancellationTokenSource();
            // The task is not awaited; returning true below tells the system the work goes on
            // until JobFinished is called.
            var _ = Task.Run(() =>
            {
                // Without a built container this is null, so the log calls are conditional.
                var log = Resolver.Resolve<IVIKILogger<CYDAVIAGenericLongRunningTaskScheduledService>>();
                log?.Trace($"{CYDAVIALongRuningTask.CheckActiveLocationChanges} job starting.");
                try
                {
                    // Blocks this thread-pool thread until the check has finished.
                    CYDAVIAGenericLongRunningTaskWorker.RunTask(this, CYDAVIALongRuningTask.CheckActiveLocationChanges);
                }
                catch (Exception ex)
                {
                    log?.Error($"{CYDAVIALongRuningTask.CheckActiveLocationChanges} job failed.", ex);
                }
                finally
                {
                    _cts = null;
                    // Re-arms before reporting the job finished, so the next run is already
                    // pending when this one ends.
                    var scheduled = ScheduleCheckActiveLocationJob(this, false);
                    // Asks the system to retry this job only when the re-arm failed.
                    CYDAVIAJobSchedulerExtensions.JobFinished(this, jobParams, !scheduled);
                }
            }, _cts.Token);
            return true;
        }

        public override bool OnStopJob(JobParameters jobParams)
        {
            _cts?.Cancel();
            // Returning false tells the system not to retry the stopped job; a body that is
            // already running is not interrupted.
            return false;
        }
    }
}
