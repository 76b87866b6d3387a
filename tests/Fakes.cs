/*
 * In-memory test doubles for the client's logging, UI dispatch, analytics reporting, settings,
 * drive and app services. Most classes keep only what tests assert on, in concurrent queues or a
 * dictionary. The remaining calls return completed tasks, nulls or fixed values and change
 * nothing. No state is shared between instances; a test creates each double itself and passes in
 * any folder path the code under test should see.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui;

namespace BackEnd.Tests
{
    /// <summary>
    /// Keeps the errors logged; the rest is dropped.
    /// </summary>
    internal class Log : ILogger
    {
        /// <summary>
        /// Concurrent so that messages logged from worker threads can be read by the test
        /// afterwards; entries stay in the order they were logged.
        /// </summary>
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        public void Error(string message) => Errors.Enqueue(message);
        /// <summary>
        /// A null exception enqueues a null entry instead of throwing, because of the
        /// null-conditional access.
        /// </summary>
        public void Error(Exception exception) => Errors.Enqueue(exception?.Message);
        /// <summary>
        /// For this overload and for Fatal only the message text is kept and the exception object
        /// is dropped, so tests match on messages.
        /// </summary>
        public void Error(Exception exception, string message) => Errors.Enqueue(message);
        public void Fatal(Exception exception, string message) => Errors.Enqueue(message);
        /// <summary>
        /// Trace, Debug, Info and Warn record nothing, so Errors reflects only the error and fatal
        /// calls.
        /// </summary>
        public void Trace(string message) { }
        public void Trace(Exception exception, string message) { }
        public void Debug(string message) { }
        public void Debug(Exception exception, string message) { }
        public void Info(string message) { }
        public void Info(Exception exception, string message) { }
        public void Warn(string message) { }
        public void Warn(Exception exception, string message) { }
    }

    /// <summary>
    /// Runs the work at once, on the calling thread.
    /// </summary>
    internal class Dispatcher : IUIDispatcherService
    {
        /// <summary>
        /// Runs synchronously, so work posted to the UI has finished before this returns and a test
        /// can assert straight after; an exception from the action reaches the caller.
        /// </summary>
        public void CheckBeginInvokeOnUI(Action action) => action();

        /// <summary>
        /// The priority is ignored and every priority runs the same way, immediately.
        /// </summary>
        public void CheckBeginInvokeOnUI(Action action, UiDispatcherPriority priority) => action();
    }

    /// <summary>
    /// Keeps the analytics events sent and the exceptions reported; the rest is dropped.
    /// </summary>
    internal class Reporting : IReportingService
    {
        /// <summary>
        /// Every event sent, in send order.
        /// </summary>
        public ConcurrentQueue<EventAction> Events { get; } = new ConcurrentQueue<EventAction>();

        public ConcurrentQueue<(Exception exception, bool isFatal, Dictionary<string, string> data)> Exceptions { get; } =
            new ConcurrentQueue<(Exception exception, bool isFatal, Dictionary<string, string> data)>();

        /// <summary>
        /// Builds a new array of each event's Action name on every read, so an array taken earlier
        /// does not show events sent after it.
        /// </summary>
        public string[] Actions => Events.Select(e => e.Action).ToArray();

        /// <summary>
        /// No request id is tracked; PushRequestId also returns null, which a using statement
        /// accepts without calling Dispose.
        /// </summary>
        public string RequestId => null;

        public void SendEvent(EventAction action) => Events.Enqueue(action);

        public IDisposable PushRequestId(string suffix) => null;
        public void SetMetadataForSession(CustomDimension key, string value) { }
        public void LeaveBreadcrumb(string breadcrumb) { }
        /// <summary>
        /// Stores the exception, its fatal flag and the extra data exactly as given, including a
        /// null dictionary when the caller passes none.
        /// </summary>
        public void HandledException(Exception exception, bool isFatal = false, Dictionary<string, string> extraLogData = null) => Exceptions.Enqueue((exception, isFatal, extraLogData));
        public void SendView(AnalyticsPage screenName) { }
        public void StartTiming(EventTiming key) { }
        public TimeSpan? StopAndSendTiming(EventTiming key) => null;
        /// <summary>
        /// Log upload completes at once with a null id.
        /// </summary>
        public Task<string> SendLogsAsync(string shareId, bool isFatal, string description, string appVersion, string logId = null) => Task.FromResult<string>(null);
        public void Dispose() { }
    }

    /// <summary>
    /// Log options with the folder a test names.
    /// </summary>
    internal class LogSettingsProbe : ILogSettingsProvider
    {
        public LogSettingsProbe(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Trace and Debug are not part of the combined levels.
        /// </summary>
        public LogLevel LogLevel => LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
        public int MaxFileLogSizeMB => 10;
        public int MaxNumZipFiles => 15;
        public int MaxLogFiles => 8;
        /// <summary>
        /// Returns the folder passed to the constructor unchanged.
        /// </summary>
        public string Path { get; }
        public string LogFileNamePrefix => "VelvaNo";
    }

    /// <summary>
    /// Settings held in memory; the local storage is the folder a test names, if any.
    /// </summary>
    internal class Settings : ISettingsProvider
    {
        /// <summary>
        /// Backs the indexer and the typed accessors; Save writes nothing, so values last only as
        /// long as this instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public Settings(string root = null)
        {
            LocalStorageRootDirectoryPath = root;
        }

        public object this[string key]
        {
            // Reading a key that was never set throws KeyNotFoundException from the dictionary
            // indexer rather than returning null.
            get => values[key];
            set => values[key] = value;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a missing key and InvalidCastException when the stored
        /// value is not a T.
        /// </summary>
        public T Get<T>(string key) => (T)values[key];

        public bool TryGetValue<T>(string key, out T value)
        {
            // The is T test is false for a stored null, so a key set to null reports not found
            // with default(T). A stored value of another type is also reported as not found,
            // without throwing.
            var found = values.TryGetValue(key, out var stored) && stored is T;
            value = found ? (T)stored : default(T);
            return found;
        }

        /// <summary>
        /// Returns false when the key is absent.
        /// </summary>
        public bool Remove(string key) => values.TryRemove(key, out _);

        public void Save() { }

        public string LocalStorageRootDirectoryPath { get; }
        /// <summary>
        /// Roaming storage resolves to the same folder as local storage, and is null when no root
        /// was given.
        /// </summary>
        public string RoamingStorageRootDirectoryPath => LocalStorageRootDirectoryPath;
        public string WorkspaceCustomerId { get; set; }
        public string WorkspaceUsername { get; set; }
        public bool BetaFeaturesEnabledByUser { get; set; }
        public bool BetaFeaturesEnabledByAdmin { get; set; }
        public bool OfflineBetaBannerDismissed { get; set; }
        public string AnalyticsId => null;
    }

    /// <summary>
    /// A drive mounted at the folder a test names.
    /// </summary>
    internal class MountedDrive : IFilesystemProvider
    {
        private readonly string root;

        public MountedDrive(string root)
        {
            this.root = root;
        }

        public Task LoadAsync() => Task.CompletedTask;
        public Task Mount() => Task.CompletedTask;
        public Task UnloadAsync(FileSystemUnloadMode unloadMode) => Task.CompletedTask;
        public bool IsMounted() => true;
        /// <summary>
        /// Each call builds a new MountPointPath from the constructor's root. IsMounted is always
        /// true and load, mount and unload finish at once, so code waiting on the drive continues
        /// immediately.
        /// </summary>
        public MountPointPath GetCurrentMountPoint() => new MountPointPath(root);
    }

    /// <summary>
    /// The app: it does nothing asked of it, and a test raises its login.
    /// </summary>
    internal class AppProbe : ISfWindowsApp
    {
        public event EventHandler<bool> LoginFinished;
        public event EventHandler LogoutFinished;
        public event EventHandler DriveMountStarted;

        /// <summary>
        /// Raises LoginFinished with true on the caller's thread, so handlers the code under test
        /// subscribed run before this returns. Nothing here raises LogoutFinished or
        /// DriveMountStarted.
        /// </summary>
        public void FinishLogin() => LoginFinished?.Invoke(this, true);

        /// <summary>
        /// Every app command completes immediately without doing anything.
        /// </summary>
        public Task LoginAtAppStartup(bool silent) => Task.CompletedTask;
        public Task Login(bool silent = false) => Task.CompletedTask;
        public Task Logout(LogoutReason logoutReason) => Task.CompletedTask;
        public Task RemountFuse() => Task.CompletedTask;
        public Task HandleAuthFailure() => Task.CompletedTask;
        public Task RestartApp(params string[] arguments) => Task.CompletedTask;
        public Task ExitApp() => Task.CompletedTask;
    }
}
