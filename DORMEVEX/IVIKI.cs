/*
 * Declares the contracts that the shared code and the Android code use to reach each other through
 * the container. The container resolves each service by the exact interface type used here, so
 * registrations and lookups must name the same interface. The implementations shown elsewhere fill
 * these contracts with Preferences storage, a console logger and JSON-over-HTTP clients.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORMEVEX
{
    public interface IVIKIResolver
    {
        T Resolve<T>() where T : class;
    }

    public interface IVIKILogger
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warn(string message, Exception exception = null);
        /// <summary>
        /// Same output as the other Warn overload; only the argument order differs.
        /// </summary>
        void Warn(Exception exception, string message);
        void Error(string message, Exception exception = null);
        void Fatal(string message);
    }

    /// <summary>
    /// Adds no members. The type argument lets the container build and cache a separate logger per
    /// requesting type, and CYDAVIALogger prints that type's name.
    /// </summary>
    public interface IVIKILogger<T> : IVIKILogger
    {
    }

    public interface IVIKIAppConfiguration
    {
        bool EnableWebCache { get; }
        bool IsShowroom { get; }
        bool DiagnosticsShowDebugNotifications { get; }
        CYDAVIAAutomaticLoginType AutomaticLoginType { get; }
    }

    public interface IVIKIAppSettings
    {
        /// <summary>
        /// Read-only here even though CYDAVIAAppSettings has a setter, so code holding the
        /// interface cannot change it.
        /// </summary>
        bool ContinuousRunning { get; }
        /// <summary>
        /// The setter stores the whole array, replacing what was stored before.
        /// </summary>
        CYDAVIALocation[] Locations { get; set; }
        /// <summary>
        /// Can be null when nothing has been stored.
        /// </summary>
        string[] BeaconsMonitoringEnabledLocations { get; set; }
        /// <summary>
        /// Each call reads storage again, so there is no cached copy to go stale.
        /// </summary>
        Task<IEnumerable<CYDAVIALocationToken>> GetTokensAsync();
    }

    public interface IVIKIDevice
    {
        /// <summary>
        /// Returns the same value on every call.
        /// </summary>
        string Uuid { get; }
    }

    public interface IVIKIApp
    {
        bool IsInForeground { get; }
    }

    public interface IVIKIHandler
    {
        Task StartAsync();
        Task StopAsync();
        Task ResumeAsync();
        Task SleepAsync();
    }

    public interface IVIKIBeaconsMonitoringHandler
    {
        Task<bool> EnableBeaconsMonitoringForLocationAsync(string locationUrl);
        Task<bool> DisableBeaconsMonitoringForLocationAsync(string locationUrl);
    }

    public interface IVIKINfcHandler
    {
        CYDAVIANfcInfo NfcInfo { get; }
        CYDAVIANfcOperationStatus OperationStatus { get; }
        void ShowSettings();
        void BeginReadOperation();
        void EndReadOperation();
        void BeginVerifyOperation();
        void EndVerifyOperation();
        void BeginWriteOperation(CYDAVIANfcTag data);
        void EndWriteOperation();
    }

    public interface IVIKINfcControlService
    {
        Task<bool> NfcDeviceActivatedAsync(string url, string token, string deviceUuid, string nfcDeviceId);
    }

    public interface IVIKIClientDeviceControlService
    {
        /// <summary>True when the server answers that the device's presence at the location changed.</summary>
        Task<bool> ProcessRangingDataAsync(string url, string token, string deviceUuid, DateTime from, DateTime to, IEnumerable<CYDAVIARangingBeacon> beacons);

        /// <summary>False when the server answers that the location is no longer active for the device.</summary>
        Task<bool> IsLocationActiveAsync(string url, string token, string deviceUuid);
    }

    public interface IVIKIPlatformSpecific
    {
        void ShowDebugNotification(string notificationText);
        void ExecuteLongRunningTask(CYDAVIALongRuningTask longRunningTask);
        string GetWiFiSSID();
        void PlayNotificationSound();
        void SetBrightness(float brightness);
    }
}
