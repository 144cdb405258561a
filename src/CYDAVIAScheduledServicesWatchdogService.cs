/*
 * Runs a periodic watchdog job that re-creates the app's other scheduled jobs when they have gone
 * missing. Each run resolves the app configuration and settings, then checks two jobs in order:
 * the active-location check job from the generic long-running service, and the continuous-running
 * job. One condition requires ContinuousRunning to be false and the other requires it to be true,
 * so at most one of the two is scheduled in a run. The work runs on a thread-pool task, and its
 * finally block calls JobFinished.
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
    [Service(Name = "com.vallemex.cydavia.CYDAVIAScheduledServicesWatchdogService", Permission = "android.permission.BIND_JOB_SERVICE")]
    public class CYDAVIAScheduledServicesWatchdogService : JobService
    {
        private const string TAG = nameof(CYDAVIAScheduledServicesWatchdogService);

        /// <summary>
        /// Set in OnStartJob and cleared when the task ends, so OnStopJob cancels only a run still
        /// in progress.
        /// </summary>
        private CancellationTokenSource _cts;

        public static bool ScheduleJob(Context context)
        {
            try
            {
                var jobBuilder = context.CreateJobBuilderUsingJobId<CYDAVIAScheduledServicesWatchdogService>((int)CYDAVIAServiceId.SCHEDULED_SERVICES_WATCHDOG);
                var jobInfo = jobBuilder
                    .SetPeriodic(960000) // Every 16 minutes
                    .SetBackoffCriteria(10, BackoffPolicy.Linear) // On fail wait 10ms
                    .Build();
                return context.Schedule(jobInfo);
            }
            catch (Exception ex)
            {
                Log.Error(TAG, $"{nameof(ScheduleJob)} method failed with error:{ex}.");
                return false;
            }
        }

        public static void CancelJob(Context context)
        {
            try
            {
                context.Cancel((int)CYDAVIAServiceId.SCHEDULED_SERVICES_WATCHDOG);
            }
            catch (Exception ex)
            {
                Log.Error(TAG, $"{nameof(CancelJob)} method failed with error:{ex}.");
            }
        }

        public override bool OnStartJob(JobParameters jobParams)
        {
            _cts = new CancellationTokenSource();
            var _ = Task.Run(() =>
            {
                var log = Resolver.Resolve<IVIKILogger<CYDAVIAScheduledServicesWatchdogService>>();
                log?.Trace($"Scheduled services check: starting.");
                try
                {
                    var appConfiguration = Resolver.Resolve<IVIKIAppConfiguration>();
                    var appSettings = Resolver.Resolve<IVIKIAppSettings>();
                    // Jobs that already exist are left untouched; only a missing one is scheduled,
                    // so repeated watchdog runs do not restart their timing.
                    if (_ShouldScheduleCheckActiveLocationJob(appConfiguration, appSettings))
                    {
                        if (!CYDAVIAGenericLongRunningTaskScheduledService.IsCheckActiveLocationJobScheduled(this))
                        {
                            log.Warn($"Scheduled services check: {CYDAVIALongRuningTask.CheckActiveLocationChanges} job not scheduled. Will schedule.");
                            if (!CYDAVIAGenericLongRunningTaskScheduledService.ScheduleCheckActiveLocationJob(this, false))
                                log.Warn($"GenericLongRunningTaskScheduledService taskName: {CYDAVIALongRuningTask.CheckActiveLocationChanges} job could not be scheduled.");
                            else
                                log.Info($"Scheduled services check: {CYDAVIALongRuningTask.CheckActiveLocationChanges} job scheduled.");
                        }
                        else
                            log.Debug($"Scheduled services check: {CYDAVIALongRuningTask.CheckActiveLocationChanges} job already scheduled.");
                    }
                    if (_ShouldScheduleCheckApplicationIsRunningJob(appSettings))
                    {
                        if (!CYDAVIAContinuousRunningTaskScheduledService.IsCheckApplicationIsRunningJobScheduled(this))
                        {
                            log.Warn("Scheduled services check: continuous running job not scheduled. Will schedule.");
                            if (!CYDAVIAContinuousRunningTaskScheduledService.ScheduleCheckApplicationIsRunningJob(this))
                                log.Warn("GenericLongRunningTaskScheduledService taskName: continuous running job could not be scheduled.");
                            else
                                log.Info("Scheduled services check: continuous running job scheduled.");
                        }
                        else
                            log.Trace("Scheduled services check: continuous running job already scheduled.");
                    }
                }
                catch (OperationCanceledException)
                {
                    log?.Warn("Scheduled services check - was canceled.");
                }
                catch (Exception ex)
                {
                    log?.Error("Scheduled services check - error.", ex);
                }
                finally
                {
                    log?.Trace($"Scheduled services check: application running check finished.");
                    _cts = null;
                    // False asks for no retry; the next check comes from the periodic schedule.
                    CYDAVIAJobSchedulerExtensions.JobFinished(this, jobParams, false);
                }
            }, _cts.Token);
            return true;
        }

        public override bool OnStopJob(JobParameters jobParams)
        {
            _cts?.Cancel();
            // No retry is requested for an interrupted run.
            return false;
        }

        /// <summary>
        /// True only when continuous running is off, automatic login uses Location and at least one
        /// location is stored. For example, two stored locations with ContinuousRunning false and
        /// Location login give true, while a null or empty array gives false.
        /// </summary>
        bool _ShouldScheduleCheckActiveLocationJob(IVIKIAppConfiguration appConfiguration, IVIKIAppSettings appSettings)
        {
            return !appSettings.ContinuousRunning &&
                   appConfiguration.AutomaticLoginType == CYDAVIAAutomaticLoginType.Location &&
                   appSettings.Locations != null &&
                   appSettings.Locations.Length > 0;
        }

        bool _ShouldScheduleCheckApplicationIsRunningJob(IVIKIAppSettings appSettings)
        {
            // Mirrors the setting directly, so turning ContinuousRunning off stops the watchdog
            // from restoring the continuous job but does not cancel one already scheduled.
            return appSettings.ContinuousRunning;
        }
    }
}
