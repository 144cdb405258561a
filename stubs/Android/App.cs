// Stand-in for Android.App and Android.App.Job of Mono.Android: application, activities, services,
// pending intents, alarms, notifications and the job scheduler, run by AndroidSystem.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute { public bool Debuggable { get; set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute { public string Name { get; set; } public string Permission { get; set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute { public bool Exported { get; set; } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute { public IntentFilterAttribute(string[] actions) { Actions = actions; } public string[] Actions { get; } }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : Context
    {
        public Application() { }
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        public static Context Context { get; internal set; }

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public virtual void OnLowMemory() { }

        /// <summary>What Application.ActivityLifecycleCallbacks report.</summary>
        internal event Action<Activity> ActivityCreated, ActivityResumed, ActivityDestroyed;
        internal void Created(Activity a) => ActivityCreated?.Invoke(a);
        internal void Resumed(Activity a) => ActivityResumed?.Invoke(a);
        internal void Destroyed(Activity a) => ActivityDestroyed?.Invoke(a);
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public bool IsFinishing { get; internal set; }
        public Views.Window Window { get; } = new Views.Window();
        internal bool Resumed, Stopped;

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnNewIntent(Intent intent) { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public void Finish() => AndroidSystem.Finish(this);
        /// <summary>
        /// Does nothing in this stub, unlike Android, which applies the two animations to the
        /// activity transition.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }
        public void StartActivityForResult(Intent intent, int requestCode) => AndroidSystem.StartActivityForResult(this, intent, requestCode);
    }

    public abstract class Service : Context { }

    [Flags]
    public enum PendingIntentFlags { OneShot = 0x40000000, UpdateCurrent = 0x8000000, Immutable = 0x4000000, Mutable = 0x2000000 }

    public class PendingIntent : Java.Lang.Object
    {
        Intent _intent;
        int _requestCode;
        bool _broadcast;

        /// <summary>
        /// The flags are ignored here, and each call makes a new object. Android returns the
        /// existing matching PendingIntent, lets UpdateCurrent replace its extras, and, for apps
        /// targeting Android 12, throws when neither Immutable nor Mutable is given.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { _intent = intent, _requestCode = requestCode };
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { _intent = intent, _requestCode = requestCode, _broadcast = true };

        /// <summary>Two pending intents are the same when their kind, component, action and request code are.</summary>
        public override bool Equals(object obj) => obj is PendingIntent p && p._broadcast == _broadcast && p._requestCode == _requestCode && p._intent.Component == _intent.Component && p._intent.Action == _intent.Action;
        public override int GetHashCode() => _requestCode;

        /// <summary>Sends the intent, with the extras of fillIn added, as the system does.</summary>
        internal void Send(Intent fillIn)
        {
            // The fill-in's action always replaces the stored one here, whereas Android's
            // Intent.fillIn sets the action only when the stored intent has none, unless
            // FILL_IN_ACTION is allowed.
            var intent = new Intent(null, _intent.Component) { Action = fillIn?.Action ?? _intent.Action, Flags = _intent.Flags };
            intent.PutExtras(_intent);
            if (fillIn != null) intent.PutExtras(fillIn);
            if (_broadcast) AndroidSystem.SendBroadcast(intent); else AndroidSystem.StartActivity(intent);
        }
    }

    public enum AlarmType { Rtc = 1 }

    public class AlarmManager : Java.Lang.Object
    {
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            AndroidSystem.Alarms.RemoveAll(a => a.Intent.Equals(operation));
            AndroidSystem.Alarms.Add((triggerAtMillis, operation));
            AndroidSystem.Print($"[system] alarm set in {triggerAtMillis - Java.Lang.JavaSystem.CurrentTimeMillis()} ms");
        }
    }

    public enum NotificationImportance { Low = 2, Default = 3, High = 4 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public void EnableVibration(bool vibration) { Vibration = vibration; }
        public void SetShowBadge(bool showBadge) { ShowBadge = showBadge; }
        internal bool Vibration, ShowBadge;
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public static Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();
        public static Dictionary<int, Notification> Posted { get; } = new Dictionary<int, Notification>();
        internal static void Reset() { Channels.Clear(); Posted.Clear(); }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            Channels[channel.Id] = channel;
            AndroidSystem.Print($"[system] notification channel {channel.Id} \"{channel.Name}\" ({channel.Importance}, vibration {channel.Vibration}, badge {channel.ShowBadge})");
        }

        /// <summary>From Android O a notification without an existing channel is dropped.</summary>
        public void Notify(int id, Notification notification)
        {
            // Checks the device's SDK here; Android drops a notification without a channel only
            // for apps that target API 26 or later.
            if ((int)Build.VERSION.SdkInt >= 26 && !Channels.ContainsKey(notification.ChannelId ?? ""))
            {
                AndroidSystem.Print($"[system] notification {id} dropped: no channel {notification.ChannelId}");
                return;
            }
            var replaced = Posted.ContainsKey(id);
            Posted[id] = notification;
            AndroidSystem.Print($"[system] notification {id} {(replaced ? "replaced" : "posted")} on {notification.ChannelId}: {notification.Title} | {notification.Text}");
        }
    }
}

namespace Android.App.Job
{
    public enum BackoffPolicy { Linear = 0 }

    public class JobParameters : Java.Lang.Object
    {
        public JobParameters(int jobId) { JobId = jobId; }
        public int JobId { get; }
    }

    public abstract class JobService : Service
    {
        public abstract bool OnStartJob(JobParameters @params);
        public abstract bool OnStopJob(JobParameters @params);
        public void JobFinished(JobParameters @params, bool wantsReschedule) => AndroidSystem.JobFinished(@params, wantsReschedule);
    }

    public class JobInfo : Java.Lang.Object
    {
        public int Id { get; private set; }
        public Type Service { get; private set; }
        public long MinLatency { get; private set; }
        public long Deadline { get; private set; } = -1;
        public long Interval { get; private set; }
        public bool IsPeriodic => Interval > 0;

        public class Builder : Java.Lang.Object
        {
            readonly JobInfo _job = new JobInfo();
            public Builder(int jobId, ComponentName jobService) { _job.Id = jobId; _job.Service = jobService.Type; }
            public Builder SetMinimumLatency(long minLatencyMillis) { _job.MinLatency = minLatencyMillis; return this; }
            public Builder SetOverrideDeadline(long maxExecutionDelayMillis) { _job.Deadline = maxExecutionDelayMillis; return this; }
            /// <summary>
            /// Both settings are ignored in this stub; Android stores them on the JobInfo.
            /// </summary>
            public Builder SetBackoffCriteria(long initialBackoffMillis, BackoffPolicy backoffPolicy) => this;
            public Builder SetRequiresCharging(bool requiresCharging) => this;
            public Builder SetPeriodic(long intervalMillis) { _job.Interval = intervalMillis; return this; }
            /// <summary>
            /// Returns the same JobInfo on every call, so later setter calls change jobs already
            /// built. Android builds a new one each time. It throws IllegalArgumentException rather
            /// than IllegalStateException for a periodic job with a latency or deadline. It also
            /// rejects a one-off job with no constraints and raises a periodic interval below 15
            /// minutes to 15.
            /// </summary>
            public JobInfo Build()
            {
                if (_job.IsPeriodic && (_job.MinLatency > 0 || _job.Deadline >= 0)) throw new Java.Lang.IllegalStateException("A periodic job cannot have a latency or deadline.");
                return _job;
            }
        }
    }

    public class JobScheduler : Java.Lang.Object
    {
        public const int ResultSuccess = 1;

        /// <summary>A job with the same id replaces the one scheduled before.</summary>
        public int Schedule(JobInfo job)
        {
            AndroidSystem.Jobs[job.Id] = job;
            AndroidSystem.Print($"[system] job {job.Id} scheduled: {job.Service.Name} " + (job.IsPeriodic ? $"every {job.Interval} ms" : $"in {job.MinLatency}..{job.Deadline} ms"));
            return ResultSuccess;
        }

        public JobInfo GetPendingJob(int jobId) => AndroidSystem.Jobs.TryGetValue(jobId, out var job) ? job : null;

        public void Cancel(int jobId)
        {
            if (AndroidSystem.Jobs.Remove(jobId)) AndroidSystem.Print($"[system] job {jobId} cancelled");
        }
    }
}
