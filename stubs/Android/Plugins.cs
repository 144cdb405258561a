// Stand-ins for Plugin.CurrentActivity, Plugin.PushNotification (the push service makes a token
// on register and clears it on unregister) and the Xamarin.Forms Android platform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public class CurrentActivityImplementation
    {
        /// <summary>The last activity created or resumed, until it is destroyed.</summary>
        public Activity Activity { get; set; }

        public void Init(Application application)
        {
            application.ActivityCreated += a => Activity = a;
            application.ActivityResumed += a => Activity = a;
            application.ActivityDestroyed += a => { if (Activity == a) Activity = null; };
        }
    }

    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; internal set; } = new CurrentActivityImplementation();
    }
}

namespace Plugin.PushNotification
{
    public class NotificationUserCategory { }
    public class NotificationResponse { }

    public class PushNotificationTokenEventArgs : EventArgs
    {
        public PushNotificationTokenEventArgs(string token) { Token = token; }
        public string Token { get; }
    }

    public delegate void PushNotificationTokenEventHandler(object source, PushNotificationTokenEventArgs e);

    public interface IPushNotificationHandler
    {
        void OnError(string error);
        void OnOpened(NotificationResponse response);
        void OnAction(NotificationResponse response);
        void OnReceived(IDictionary<string, object> parameters);
    }

    public class PushNotificationImplementation
    {
        const string _Prefs = "push_standin", _TokenKey = "token";
        public IPushNotificationHandler NotificationHandler { get; set; }
        public event PushNotificationTokenEventHandler OnTokenRefresh;
        public string Token => new Android.Content.SharedPreferences(_Prefs).GetString(_TokenKey, null);

        /// <summary>The push service answers later, on another thread, with a new token.</summary>
        public void RegisterForPushNotifications()
        {
            var token = Guid.NewGuid().ToString("N");
            _SetToken(token);
            AndroidSystem.Print($"[push] registered, token {token}");
            // The token is a random GUID made and stored locally here, while the real plugin gets
            // its token from Firebase.
            Task.Run(() => OnTokenRefresh?.Invoke(this, new PushNotificationTokenEventArgs(token)));
        }

        public void UnregisterForPushNotifications()
        {
            _SetToken(null);
            AndroidSystem.Print("[push] unregistered, token cleared");
            Task.Run(() => OnTokenRefresh?.Invoke(this, new PushNotificationTokenEventArgs(string.Empty)));
        }

        void _SetToken(string token) { var p = new Android.Content.SharedPreferences(_Prefs); p.PutString(_TokenKey, token); p.Commit(); }

        /// <summary>A message from the push service reaches the handler, as FCM's service passes it on.</summary>
        public void Deliver(IDictionary<string, object> parameters)
        {
            AndroidSystem.Print($"[push] message {string.Join(", ", parameters.Select(p => $"{p.Key}={p.Value}"))}");
            NotificationHandler?.OnReceived(parameters);
        }
    }

    public static class CrossPushNotification
    {
        public static PushNotificationImplementation Current { get; internal set; } = new PushNotificationImplementation();
    }

    public static class PushNotificationManager
    {
        public static string DefaultNotificationChannelId { get; set; } = "PushNotificationChannel";
        public static string DefaultNotificationChannelName { get; set; } = "General";
        internal static Context Context;

        /// <summary>With autoRegistration a device that has no token registers at once.</summary>
        public static void Initialize(Context context, NotificationUserCategory[] notificationCategories, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
            Context = context;
            AndroidSystem.Print($"[push] initialized with {notificationCategories.Length} categories");
            if (autoRegistration && string.IsNullOrEmpty(CrossPushNotification.Current.Token)) CrossPushNotification.Current.RegisterForPushNotifications();
        }
    }

    /// <summary>Posts a received message as a notification on the default channel.</summary>
    public class DefaultPushNotificationHandler : IPushNotificationHandler
    {
        static int _nextId = 1;
        public void OnError(string error) => AndroidSystem.Print($"[push] error {error}");
        public void OnOpened(NotificationResponse response) { }
        public void OnAction(NotificationResponse response) { }
        public void OnReceived(IDictionary<string, object> parameters)
        {
            var notification = new AndroidX.Core.App.NotificationCompat.Builder(PushNotificationManager.Context, PushNotificationManager.DefaultNotificationChannelId)
                .SetContentTitle(parameters.TryGetValue("title", out var t) ? t?.ToString() : null)
                .SetContentText(parameters.TryGetValue("body", out var b) ? b?.ToString() : null)
                .Build();
            ((NotificationManager)PushNotificationManager.Context.GetSystemService(Context.NotificationService)).Notify(Interlocked.Increment(ref _nextId), notification);
        }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>Gives Forms its platform services and system resources.</summary>
        static bool _initialized;
        public static void Init(Context activity, Bundle bundle)
        {
            if (_initialized) return;
            _initialized = true;
            Device.PlatformServices = new _PlatformServices();
            DependencyService.Register<Internals.ISystemResourcesProvider, _SystemResources>();
        }

        class _SystemResources : Internals.ISystemResourcesProvider
        {
            public Internals.IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class _PlatformServices : Internals.IPlatformServices
        {
            public bool IsInvokeRequired => !AndroidSystem.IsMainThread;
            /// <summary>
            /// Always Light in this stub, while Xamarin.Forms reads the device's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;
            public void BeginInvokeOnMainThread(Action action) => AndroidSystem.Post(action);
            /// <summary>
            /// Throws here, where Xamarin.Forms returns an Android ticker that drives animations.
            /// </summary>
            public Internals.Ticker CreateTicker() => throw new NotSupportedException();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
            public string GetMD5Hash(string input) => GetHash(input);
            /// <summary>
            /// Every named size is 14 in this stub, while Xamarin.Forms picks a size by the
            /// NamedSize value.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
            public Color GetNamedColor(string name) => Color.Default;
            /// <summary>
            /// The cancellation token is ignored here, unlike Xamarin.Forms, which passes it on to
            /// the request.
            /// </summary>
            public Task<System.IO.Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri);
            public Internals.IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// Only prints the URI; Xamarin.Forms starts a view intent that opens it.
            /// </summary>
            public void OpenUriAction(Uri uri) => AndroidSystem.Print($"[system] opens {uri}");
            public void StartTimer(TimeSpan interval, Func<bool> callback) => Task.Delay(interval).ContinueWith(_ => AndroidSystem.Post(() => { if (callback()) StartTimer(interval, callback); }));
            public void QuitApplication() { }
            /// <summary>
            /// Returns an empty size, while Xamarin.Forms measures the native view against the
            /// constraints.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>Runs the Forms application with the activity: start on the first resume, sleep on
    /// pause, resume on the next resume.</summary>
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        Application _application;
        bool _started, _sleeping;

        protected void LoadApplication(Application application)
        {
            _application = application;
            Application.SetCurrentApplication(application);
        }

        protected internal override void OnResume()
        {
            base.OnResume();
            Resumed = true;
            if (!_started) { _started = true; _application?.SendStart(); }
            else if (_sleeping) { _sleeping = false; _application?.SendResume(); }
        }

        protected internal override void OnPause()
        {
            if (_started && !_sleeping) { _sleeping = true; _application?.SendSleep(); }
            base.OnPause();
        }
    }
}
