/*
 * Runs the app's long tasks in one of two ways. EnqueueWork hands WorkManager the task's name as
 * input data and DoWork parses it back; RunTask can also be called directly, as the scheduled job
 * service does. RunTask blocks until the async work ends, so it must run on a background thread,
 * such as the worker's or the job's task.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using AndroidX.Work;

namespace DORMEVEX.Droid
{
    /// <summary>
    /// Runs one CYDAVIALongRuningTask as unique work named after the task.
    /// </summary>
    public class CYDAVIAGenericLongRunningTaskWorker : Worker
    {
        private const string Tag = nameof(CYDAVIAGenericLongRunningTaskWorker);
        /// <summary>
        /// The same key is written by EnqueueWork and read by DoWork.
        /// </summary>
        private const string _TaskKey = "longRunningTask";

        public CYDAVIAGenericLongRunningTaskWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
        }

        public static void EnqueueWork(Context context, CYDAVIALongRuningTask longRunningTask)
        {
            var workRequest = OneTimeWorkRequest.Builder.From<CYDAVIAGenericLongRunningTaskWorker>()
                .SetInputData(new Data(new Dictionary<string, object> { { _TaskKey, longRunningTask.ToString() } }))
                .Build();
            // With Replace, enqueuing a task while work of the same name is pending or running
            // cancels that work, so two quick enqueues of CheckActiveLocationChanges leave one
            // request.
            WorkManager.GetInstance(context).EnqueueUniqueWork(longRunningTask.ToString(), ExistingWorkPolicy.Replace, workRequest);
        }

        public override Result DoWork()
        {
            try
            {
                // A missing key or an unknown name throws, and the catch turns that into a failed
                // result.
                RunTask(ApplicationContext, Enum.Parse<CYDAVIALongRuningTask>((string)InputData.KeyValueMap[_TaskKey]));
                return Result.InvokeSuccess();
            }
            catch (Exception exception)
            {
                Log.Error(Tag, exception.ToString());
                // Failure marks the work failed without a WorkManager retry.
                return Result.InvokeFailure();
            }
        }

        /// <summary>
        /// Runs the task to its end; the scheduled service runs its task here too.
        /// </summary>
        public static void RunTask(Context context, CYDAVIALongRuningTask longRunningTask)
        {
            // A value not listed here does nothing and returns normally.
            switch (longRunningTask)
            {
                case CYDAVIALongRuningTask.RefreshPushNotificationToken:
                    // Wait rethrows a failure wrapped in AggregateException.
                    CYDAVIAPushNotification.RefreshTokenAsync(context).Wait();
                    break;
                case CYDAVIALongRuningTask.CheckActiveLocationChanges:
                    // Services are resolved on each run. Before the container is built they are
                    // null, and the check then throws as soon as it reads the settings.
                    CYDAVIABeaconsMonitoringShared.CheckActiveLocationChanges(
                        Resolver.Resolve<IVIKIAppSettings>(),
                        Resolver.Resolve<IVIKIDevice>(),
                        Resolver.Resolve<IVIKILogger<CYDAVIAGenericLongRunningTaskWorker>>(),
                        Resolver.Resolve<IVIKIClientDeviceControlService>()).Wait();
                    break;
            }
        }
    }
}
