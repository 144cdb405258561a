/*
 * Processes one batch of beacon ranging results as a background work item. It reads a JSON list of
 * ranging beacons from the work input and deserializes it. It hands the list, the current time and
 * the resolved services to the shared ranging processor, then blocks until that processing
 * finishes. The callback it supplies lets the processor schedule the active-location check job.
 * Any exception is logged and reported to WorkManager as a failed result.
 */
using System;

using Android.Content;
using Android.Util;

using AndroidX.Work;

using Newtonsoft.Json;

namespace DORMEVEX.Droid
{
    /// <summary>
    /// CYDAVIA Beacon Monitoring Process Beacons Worker
    /// </summary>
    public class CYDAVIABeaconMonitoringProcessBeaconsWorker : Worker
    {
        /// <summary>
        /// Tag.
        /// </summary>
        private const string Tag = "CYDAVIABeaconMonitoringProcessBeaconsWorker";

        /// <summary>
        /// CYDAVIA Beacon Monitoring Process Beacons Worker constructor.
        /// </summary>
        public CYDAVIABeaconMonitoringProcessBeaconsWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
        }

        /// <summary>
        /// Do work.
        /// </summary>
        public override ListenableWorker.Result DoWork()
        {
            // Any exception is caught here and turned into a failure result instead of escaping
            // the worker, including a JSON error or an AggregateException that Wait raises for a
            // faulted task.
            try
            {
                Log.Info(Tag, "********** ProcessBeacons started. **********");
                // The services are resolved from the container on every run, not held in fields.
                IVIKIAppSettings appSettings = Resolver.Resolve<IVIKIAppSettings>();
                IVIKIDevice device = Resolver.Resolve<IVIKIDevice>();
                IVIKILogger<CYDAVIABeaconsMonitoringReceiver> logger = Resolver.Resolve<IVIKILogger<CYDAVIABeaconsMonitoringReceiver>>();
                IVIKIClientDeviceControlService clientDeviceControlService = Resolver.Resolve<IVIKIClientDeviceControlService>();

                // The JSON text is placed in the input data when the work is enqueued. A null
                // value is allowed and leads to processing with a null list.
                string rangingBeaconsJson = (string)this.InputData.KeyValueMap["rangingBeacons"];

                System.Collections.Generic.List<CYDAVIARangingBeacon> rangingBeaconsList = null;

                if (rangingBeaconsJson != null)
                {
                    rangingBeaconsList = JsonConvert.DeserializeObject<System.Collections.Generic.List<CYDAVIARangingBeacon>>(rangingBeaconsJson);

                    // The count is null-safe because DeserializeObject returns null for the JSON
                    // text "null".
                    logger.Info($"ProcessBeacons started: {rangingBeaconsList?.Count ?? 0}.");
                }
                else
                {
                    logger.Info($"ProcessBeacons started: no records.");
                }

                // The lambda captures this worker's ApplicationContext so the shared processor can
                // request the active-location check. When or whether it calls the lambda is
                // decided by ProcessRangingData.
                var processRangingData = CYDAVIABeaconsMonitoringShared.ProcessRangingData(appSettings, device, logger, clientDeviceControlService, DateTime.Now, DateTime.Now, rangingBeaconsList,
                    () =>
                    {
                        CYDAVIAGenericLongRunningTaskScheduledService.ScheduleCheckActiveLocationJob(this.ApplicationContext, true);
                    });

                // DoWork must finish its work before returning. Without this wait, success would
                // be reported while processing was still running.
                processRangingData.Wait();

                logger.Info($"ProcessBeacons finished: {rangingBeaconsList?.Count ?? 0}.");

                return Result.InvokeSuccess();
            }
            catch (Exception exception)
            {
                Log.Error(Tag, exception.ToString());

                return Result.InvokeFailure();
            }
        }
    }
}
