/*
 * Sets up the process when the app starts. It initializes Xamarin.Essentials, current-activity
 * tracking and Xamarin.Forms, restricts HTTPS certificate acceptance, installs crash handlers,
 * builds the dependency container with the Android-specific services, and prepares notification
 * channels and push notifications. The three crash hooks all lead to _UnhandledExceptionHandler,
 * which logs the error and, when a logger can be resolved, schedules a restart through
 * AlarmManager and exits the process. Other Android classes resolve their services from the
 * container built here.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Util;
using Plugin.CurrentActivity;
using DORMEVEX.Android;
using Xamarin.Essentials;

namespace DORMEVEX.Droid
{
    //You can specify additional application information in this attribute
    [global::Android.App.Application(
            Debuggable = false
        )]
    public class MainApplication : global::Android.App.Application
    {
        private const string _TAG = nameof(MainApplication);

        public MainApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            Xamarin.Essentials.Platform.Init(this); // Essentials.Platform.Init
            CrossCurrentActivity.Current.Init(this); // CrossCurrentActivity.Current.Init
            Xamarin.Forms.Forms.Init(this, null); // IVIKIApp, a Forms Application, is first resolved below

            // The callback accepts a server certificate only when the platform reports no policy
            // errors, so any name mismatch or chain problem rejects the connection.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);

            // Handlers are attached before the container is built, so failures during the rest of
            // setup also reach the shared handler.
            AppDomain.CurrentDomain.UnhandledException += _CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += _TaskScheduler_UnobservedTaskException;
            AndroidEnvironment.UnhandledExceptionRaiser += _AndroidEnvironment_UnhandledExceptionRaiser;
            // Both this assembly and the shared app assembly are passed in, with this one as the
            // base assembly; web caching is turned on here and copied to the WebView renderer
            // below.
            var appConfiguration = new CYDAVIAAppConfiguration(assemblies: new System.Reflection.Assembly[] { GetType().Assembly, typeof(CYDAVIAApp).Assembly }, baseAssembly: GetType().Assembly, enableWebCache: true);
            FormsWebViewRenderer.EnableWebCacheGlobally = appConfiguration.EnableWebCache;
            // The callback registers platform singletons, each given the application context
            // rather than an activity, so they are not tied to an activity's lifetime.
            CYDAVIADependencyContainerBuilder.BuildDependencyContainer(appConfiguration, c =>
            {
                c.RegisterSingle<IVIKIPlatformSpecific>(resolver => new CYDAVIAPlatformSpecific(
                        resolver.Resolve<IVIKIAppConfiguration>(),
                        resolver.Resolve<IVIKILogger<CYDAVIAPlatformSpecific>>(),
                        this.ApplicationContext
                    ));
                c.RegisterSingle<IVIKIBeaconsMonitoringHandler>(resolver => new CYDAVIABeaconsMonitoringHandler(
                        resolver.Resolve<IVIKILogger<CYDAVIABeaconsMonitoringHandler>>(),
                        resolver.Resolve<IVIKIAppConfiguration>(),
                        resolver.Resolve<IVIKIAppSettings>(),
                        this.ApplicationContext
                    ));
                c.RegisterSingle<IVIKINfcHandler>(resolver => new CYDAVIANfcHandler(
                        resolver.Resolve<IVIKIAppSettings>(),
                        resolver.Resolve<IVIKIDevice>(),
                        resolver.Resolve<IVIKINfcControlService>(),
                        resolver.Resolve<IVIKILogger<CYDAVIANfcHandler>>(),
                        this.ApplicationContext
                    ));
            });

            // The debug channel exists only when diagnostics notifications are enabled in the
            // configuration.
            if (appConfiguration.DiagnosticsShowDebugNotifications)
            {
                CYDAVIALocalNotification.InitializeNotificationChannel(
                           this.ApplicationContext,
                           CYDAVIAAndroidGlobals.Notification_DebugChannleId,
                           "Debug",
                           false,
                           true
                       );
            }
            CYDAVIAPushNotification.Initialize(this);
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
        }

        public override void OnLowMemory()
        {
            base.OnLowMemory();
            try
            {
                var log = Resolver.Resolve<IVIKILogger<MainApplication>>();
                // Falls back to the Android log when the container cannot supply a logger; any
                // exception here is swallowed so a low-memory callback does not throw.
                if (log == null)
                {
                    Log.Warn(_TAG, $"***** Low memory! *****");
                    return;
                }
                log.Warn($"***** Low memory! *****");
            }
            catch { }
        }

        private void _CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _UnhandledExceptionHandler(e.ExceptionObject);
        }

        private void _TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            _UnhandledExceptionHandler(e.Exception);
        }

        private void _AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
        {
            // Marking the exception handled stops the Android runtime's default crash path, so the
            // handler below can log and restart instead.
            e.Handled = true;
            _UnhandledExceptionHandler(e.Exception);
        }

        private void _UnhandledExceptionHandler(object exception)
        {
            if (exception == null) return;
            try
            {
                var sb = new StringBuilder();
                // An AggregateException is flattened one level: each inner exception is written
                // under its own heading, falling back to the single inner exception or the
                // aggregate itself.
                if (exception is AggregateException ae)
                {
                    if (ae.InnerExceptions != null)
                    {
                        foreach (var ex in ae.InnerExceptions)
                        {
                            sb.AppendLine("Inner exception:");
                            sb.AppendLine(ex.ToString());
                        }
                    }
                    else if (ae.InnerException != null)
                    {
                        sb.AppendLine("Inner exception:");
                        sb.AppendLine(ae.InnerException.ToString());
                    }
                    else
                        sb.AppendLine(ae.ToString());
                }
                else if (exception is Exception ex)
                {
                    sb.AppendLine(ex.ToString());
                }
                else
                    sb.AppendLine(exception.ToString());
                var log = Resolver.Resolve<IVIKILogger<MainApplication>>();
                // Without a logger the error is only written to the Android log and no restart is
                // scheduled.
                if (log == null)
                {
                    Log.Error(_TAG, $"An unhandled error occurred: {sb}.");
                    return;
                }
                log.Fatal($"An unhandled error occurred: {sb}. Application will restart.");
                var startCrashedActivity = new Intent(Application.Context, typeof(SplashScreenActivity));
                startCrashedActivity.PutExtra("crashDetected", true);
                startCrashedActivity.AddFlags(ActivityFlags.ClearTop | ActivityFlags.ClearTask | ActivityFlags.NewTask);
                // OneShot lets the pending intent fire once; newer Android versions require
                // PendingIntents to declare Immutable or Mutable.
                var startAppPendingIntent = PendingIntent.GetActivity(Application.Context, 0, startCrashedActivity, PendingIntentFlags.OneShot | PendingIntentFlags.Immutable);
                var alarmManager = (AlarmManager)Application.Context.GetSystemService(AlarmService);
                // The alarm fires 100 ms from now on the wall clock, giving the process time to
                // exit before SplashScreenActivity starts with crashDetected set and a cleared
                // task.
                alarmManager.Set(AlarmType.Rtc, Java.Lang.JavaSystem.CurrentTimeMillis() + 100, startAppPendingIntent);
                // Exits with status 2 right after the alarm is set; code after this call does not
                // run.
                Java.Lang.JavaSystem.Exit(2);
            }
            catch (Exception ex)
            {
                // Errors raised inside this handler are logged and not rethrown.
                Log.Error(_TAG, $"Error during {nameof(_UnhandledExceptionHandler)}: {ex}.");
            }
        }
    }
}
