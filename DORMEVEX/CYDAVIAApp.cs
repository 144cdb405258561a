/*
 * Keeps a foreground flag that follows the lifecycle events and passes each event to the resolved
 * NFC handler, then to the beacon monitoring handler. The flag changes before any handler runs, so
 * a handler can already read the new state. An error from one handler is logged under its type
 * name, and the next handler still runs.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DORMEVEX
{
    /// <summary>
    /// The shared app: in the foreground from start or resume until sleep. It starts, puts to
    /// sleep and resumes the platform's NFC and beacon handlers.
    /// </summary>
    public class CYDAVIAApp : Application, IVIKIApp
    {
        public bool IsInForeground { get; private set; }

        protected override async void OnStart()
        {
            IsInForeground = true;
            await _ForEachHandler(h => h.StartAsync());
        }

        protected override async void OnSleep()
        {
            IsInForeground = false;
            await _ForEachHandler(h => h.SleepAsync());
        }

        protected override async void OnResume()
        {
            IsInForeground = true;
            await _ForEachHandler(h => h.ResumeAsync());
        }

        private static async Task _ForEachHandler(Func<IVIKIHandler, Task> action)
        {
            var log = Resolver.Resolve<IVIKILogger<CYDAVIAApp>>();
            // Both handlers are resolved again on every event. A result that is null or is not an
            // IVIKIHandler fails the type test below and is skipped.
            foreach (var handler in new object[] { Resolver.Resolve<IVIKINfcHandler>(), Resolver.Resolve<IVIKIBeaconsMonitoringHandler>() })
            {
                try
                {
                    if (handler is IVIKIHandler h)
                        await action(h);
                }
                catch (Exception ex)
                {
                    log.Error($"{handler.GetType().Name} failed.", ex);
                }
            }
        }
    }
}
