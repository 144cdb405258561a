/*
 * Keeps the app running by chaining one-shot JobScheduler jobs under a single job id. Each run
 * checks whether an activity exists and whether the app is in the foreground, launches or raises
 * it as needed, then schedules the next run. The static helpers schedule, query and cancel that
 * job, and the watchdog service also calls them. OnStartJob hands the work to a thread-pool task,
 * and the task's finally block reports completion through JobFinished, so the reschedule happens
 * whether the check succeeded or failed. The _cts field is shared between OnStartJob, the task and
 * OnStopJob.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using AndroidX.Core.App;
using Plugin.CurrentActivity;
using DORMEVEX.Android;

namespace DORMEVEX.Droid
{
    [Service(Name = "com.vallemex.cydavia.CYDAVIAContinuousRunningTaskScheduledService", Permission = "android.permission.BIND_JOB_SERVICE")]
    public class CYDAVIAContinuousRunningTaskScheduledService : JobService
    {
        private const string TAG = nameof(CYDAVIAContinuousRunningTaskScheduledService);

        /// <summary>
        /// Set for each run in OnStartJob and cleared to null when the task ends, so OnStopJob
        /// cancels only a run still in progress.
        /// </summary>
        private CancellationTokenSource _cts;

        public static bool ScheduleCheckApplicationIsRunningJob(Context context)
        {
            try
            {
                var jobBuilder = context.CreateJobBuilderUsingJobId<CYDAVIAContinuousRunningTaskScheduledService>((int)CYDAVIAServiceId.CHECK_APPLICATION_IS_RUNNING);
                // Runs no sooner than 60 seconds and at the latest 90 seconds after scheduling;
                // the job is not periodic, so it fires once unless rescheduled.
                var jobInfo = jobBuilder
                    .SetMinimumLatency(60000)
                    .SetOverrideDeadline(90000)
                    .SetBackoffCriteria(10, BackoffPolicy.Linear)
                    .SetRequiresCharging(false)
                    .Build();
                return context.Schedule(jobInfo);
            }
            catch (Exception ex)
            {
                Log.Error(TAG, $"{nameof(ScheduleCheckApplicationIsRunningJob)} method failed with error:{ex}.");
                // Returning false lets callers such as the watchdog treat a thrown error the same
                // as a refused schedule.
                return false;
            }
        }

        public static bool IsCheckApplicationIsRunningJobScheduled(Context context)
        {
            try
            {
                return context.IsScheduled((int)CYDAVIAServiceId.CHECK_APPLICATION_IS_RUNNING);
            }
            catch (Exception ex)
            {
                Log.Error(TAG, $"{nameof(IsCheckApplicationIsRunningJobScheduled)} method failed with error:{ex}.");
                return false;
            }
        }

        public static void CancelCheckApplicationIsRunningJob(Context context)
        {
            try
            {
                context.Cancel((int)CYDAVIAServiceId.CHECK_APPLICATION_IS_RUNNING);
            }
            catch (Exception ex)
            {
                Log.Error(TAG, $"{nameof(CancelCheckApplicationIsRunningJob)} method failed with error:{ex}.");
            }
        }

        public override bool OnStartJob(JobParameters jobParams)
        {
            _cts = new CancellationTokenSource();
            // The task is discarded rather than awaited; returning true below tells JobScheduler
            // the work continues here until JobFinished is called.
            var _ = Task.Run(() =>
            {
                var log = Resolver.Resolve<IVIKILogger<CYDAVIAContinuousRunningTaskScheduledService>>();
                var app = Resolver.Resolve<IVIKIApp>();
                log?.Trace($"Continuous running - application running check starting.");
                try
                {
                    // No tracked activity means no UI is alive, so the app starts from the splash
                    // screen, which forwards to MainActivity.
                    if (CrossCurrentActivity.Current == null ||
                       CrossCurrentActivity.Current.Activity == null)
                    {
                        log?.Info($"Continuous running - Application launch.");
                        var intent = new Intent(this, typeof(SplashScreenActivity));
                        intent.AddFlags(ActivityFlags.NewTask);
                        this.StartActivity(intent);
                    }
                    else if (!app.IsInForeground)
                    {
                        log?.Info($"Continuous running - Application bring to foreground.");
                        var intent = new Intent(this, typeof(MainActivity));
                        // ClearTop with SingleTop brings an existing MainActivity forward instead
                        // of stacking a new one; NewTask is needed because a service has no task.
                        intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop | ActivityFlags.NewTask);
                        this.StartActivity(intent);
                    }
                }
                catch (OperationCanceledException)
                {
                    log?.Warn("Continuous running - was canceled.");
                }
                catch (Exception ex)
                {
                    log?.Error("Continuous running - failed.", ex);
                }
                finally
                {
                    log?.Trace($"Continuous running - application running check finished.");
                    _cts = null;
                    // The next run is scheduled before this one finishes; if that fails,
                    // JobFinished asks the system to retry this job under its linear backoff
                    // instead.
                    if (ScheduleCheckApplicationIsRunningJob(this))
                    {
                        log?.Info($"Continuous running - job scheduled.");
                        CYDAVIAJobSchedulerExtensions.JobFinished(this, jobParams, false);
                    }
                    else
                    {
                        log?.Warn($"Continuous running - job could not be scheduled.");
                        CYDAVIAJobSchedulerExtensions.JobFinished(this, jobParams, true);
                    }
                }
            }, _cts.Token);
            return true;
        }

        public override bool OnStopJob(JobParameters jobParams)
        {
            // Cancel only signals the token given to Task.Run; the value returned below decides
            // whether JobScheduler reruns the job.
            _cts?.Cancel();
            try
            {
                // Requests a reschedule (true) only when no follow-up job exists; if one is
                // already scheduled, or the check throws, false drops this run.
                if (!IsCheckApplicationIsRunningJobScheduled(this))
                {
                    try
                    {
                        var log = Resolver.Resolve<IVIKILogger<CYDAVIAContinuousRunningTaskScheduledService>>();
                        log.Warn("Continuous running: has been stopped. It is rescheduled.");
                    }
                    catch { }
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
