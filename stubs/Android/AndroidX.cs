// Stand-in for AndroidX (AppCompat, Core and WorkManager): work requests are kept by AndroidSystem
// and run by the host's "work".
using System;
using System.Collections.Generic;
using Android;
using Android.App;
using Android.Content;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public class Builder
        {
            readonly Notification _notification = new Notification();
            public Builder(Context context, string channelId) { _notification.ChannelId = channelId; }
            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetContentText(string text) { _notification.Text = text; return this; }
            public Notification Build() => _notification;
        }
    }
}

namespace AndroidX.Work
{
    public enum NetworkType { NotRequired, Connected }
    public enum ExistingWorkPolicy { Replace, Keep }

    public class Data : Java.Lang.Object
    {
        public Data(IDictionary<string, object> values) { KeyValueMap = new Dictionary<string, object>(values); }
        public IDictionary<string, object> KeyValueMap { get; }
    }

    public class WorkerParameters : Java.Lang.Object
    {
        public WorkerParameters(Data inputData) { InputData = inputData; }
        public Data InputData { get; }
    }

    public class Constraints : Java.Lang.Object
    {
        public NetworkType RequiredNetworkType { get; private set; }
        public class Builder : Java.Lang.Object
        {
            readonly Constraints _constraints = new Constraints();
            public Builder SetRequiredNetworkType(NetworkType networkType) { _constraints.RequiredNetworkType = networkType; return this; }
            public Constraints Build() => _constraints;
        }
    }

    public class OneTimeWorkRequest : Java.Lang.Object
    {
        public Type WorkerType { get; private set; }
        public Data InputData { get; private set; } = new Data(new Dictionary<string, object>());
        public Constraints Constraints { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly OneTimeWorkRequest _request = new OneTimeWorkRequest();
            public static Builder From<T>() where T : ListenableWorker { var b = new Builder(); b._request.WorkerType = typeof(T); return b; }
            public Builder SetConstraints(Constraints constraints) { _request.Constraints = constraints; return this; }
            public Builder SetInputData(Data inputData) { _request.InputData = inputData; return this; }
            public OneTimeWorkRequest Build() => _request;
        }
    }

    public class WorkManager : Java.Lang.Object
    {
        /// <summary>
        /// Each call gives a new instance, unlike WorkManager's singleton; all queued work lives in
        /// AndroidSystem.Work, so the instances share it.
        /// </summary>
        public static WorkManager GetInstance(Context context) => new WorkManager();

        public void EnqueueUniqueWork(string uniqueWorkName, ExistingWorkPolicy existingWorkPolicy, OneTimeWorkRequest work)
        {
            var queued = AndroidSystem.Work.FindIndex(w => w.Name == uniqueWorkName);
            // Keep and Replace only look at work still queued; work already taken by RunWork is
            // not seen, unlike WorkManager, which also keeps or cancels running work.
            if (queued >= 0 && existingWorkPolicy == ExistingWorkPolicy.Keep) return;
            if (queued >= 0) AndroidSystem.Work.RemoveAt(queued);
            AndroidSystem.Work.Add((uniqueWorkName, work));
            AndroidSystem.Print($"[system] work {uniqueWorkName} queued{(queued >= 0 ? ", replacing the queued one" : "")}");
        }
    }

    public abstract class ListenableWorker : Java.Lang.Object
    {
        protected ListenableWorker(Context context, WorkerParameters workerParams) { ApplicationContext = context; InputData = workerParams.InputData; }
        public Context ApplicationContext { get; }
        public Data InputData { get; }

        public class Result : Java.Lang.Object
        {
            readonly string _name;
            Result(string name) { _name = name; }
            public static Result InvokeSuccess() => new Result("Success");
            public static Result InvokeFailure() => new Result("Failure");
            public override string ToString() => _name;
        }
    }

    public abstract class Worker : ListenableWorker
    {
        protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }
        public abstract Result DoWork();
    }
}
