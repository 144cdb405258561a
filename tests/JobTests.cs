/*
 * Drives the simulated device through boot, launch, home and job runs and checks what the
 * scheduled jobs do. The continuous running job opens the app or brings it forward and then
 * reschedules itself. The watchdog schedules only the jobs the settings ask for. The location
 * check job prunes locations that their servers report as inactive. Each test reads the combined
 * text output returned by Run and asserts on fragments of it.
 */
using System.Linq;
using Android;
using DORMEVEX.Host;
using Xunit;

namespace DORMEVEX.Tests
{
    public class JobTests : DeviceTest
    {
        [Fact]
        public void ContinuousRunningJobOpensTheAppBringsItToFrontOrLeavesItAndReschedules()
        {
            var output = Run("boot", "call continuous-schedule", "jobs");
            Assert.Contains("Continuous running - Application launch.", output);
            Assert.Contains("SplashScreenActivity created", output);
            // Searching only after "job 1002 starts" proves the job reschedules itself after it
            // runs, not just that the first call scheduled it.
            Assert.Contains("job 1002 scheduled", output.Substring(output.IndexOf("job 1002 starts")));

            output = Run("home", "jobs");
            Assert.Contains("Application bring to foreground.", output);
            Assert.Contains("MainActivity brought to front", output);
            // Bringing the app forward reuses the existing MainActivity, so exactly one activity
            // remains.
            Assert.Single(AndroidSystem.Activities);
            Assert.True(Resolve<IVIKIApp>().IsInForeground);

            output = Run("jobs");
            Assert.Contains("job 1002 starts", output);
            // With the app already in the foreground, the job still runs but neither launches the
            // app nor brings it forward.
            Assert.DoesNotContain("Continuous running - Application", output);

            Assert.Contains("continuous-scheduled -> false", Run("call continuous-cancel", "call continuous-scheduled"));
        }

        [Fact]
        public void WatchdogSchedulesTheJobThatTheSettingsCallFor()
        {
            var output = Run("set ContinuousRunning true", "launch", "jobs");
            Assert.Contains("continuous running job not scheduled. Will schedule.", output);
            Assert.Contains("job 1002 scheduled", output);
            Assert.Contains("job 1003 finished", output);

            // A fresh Session keeps the ContinuousRunning setting from the first part out of the
            // next run.
            Device = new Session();
            output = WithOffice(5201, "launch", "jobs");
            Assert.Contains("CheckActiveLocationChanges job not scheduled. Will schedule.", output);
            Assert.Contains("job 1001 scheduled: CYDAVIAGenericLongRunningTaskScheduledService in 900000..960000 ms", output);
            Assert.Contains("CheckActiveLocationChanges job already scheduled.", Run("jobs"));

            Device = new Session();
            output = Run("launch", "jobs");
            // With default settings, the output after job 1003 starts has no scheduling message,
            // so the watchdog schedules nothing.
            Assert.DoesNotContain("scheduled.", output.Substring(output.IndexOf("job 1003 starts")));
            Assert.Contains("job 1003 finished", output);
        }

        [Fact]
        public void CheckActiveLocationJobRemovesInactiveLocationsAndDisablesTheirMonitoring()
        {
            // Lab is served by the office port and then marked inactive. Gone points at a port
            // with no server behind it.
            WithOffice(5202, "server add lab tok2", "location 21111111-2222-3333-4444-555555555555 http://127.0.0.1:5202/lab Lab", "token http://127.0.0.1:5202/lab tok2",
                "location 31111111-2222-3333-4444-555555555555 http://127.0.0.1:5299/gone Gone", "token http://127.0.0.1:5299/gone tok3",
                "launch", "call beacons-enable http://127.0.0.1:5202/lab", "server inactive lab");

            var output = Run("call check-location-schedule now", "jobs");

            Assert.Contains("[server] office: active for", output);
            Assert.Contains("[ui] LocationsChanged: removed http://127.0.0.1:5202/lab", output);
            Assert.Contains("Location with URL http://127.0.0.1:5202/lab removed from monitored locations.", output);
            Assert.Contains("BLE scan stopped", output);
            // Only Lab is removed. Gone stays even though its server cannot be reached, so only an
            // explicit inactive report removes a location.
            Assert.Equal(new[] { "Office", "Gone" }, new CYDAVIAAppSettings().Locations.Select(l => l.Name));
            // Rescheduling of the check job is expected after the locations change is reported.
            Assert.Contains("job 1001 scheduled", output.Substring(output.IndexOf("LocationsChanged")));
        }
    }
}
