/*
 * Filters exceptions and passes the ones that remain to a remote reporter. Besides direct calls,
 * unobserved task faults and failing callbacks posted through the wrapped synchronization context
 * are forwarded to the IReportingService resolved from the service locator. Aggregate exceptions
 * are split and blacklisted types are dropped. Non-fatal exceptions must also pass random sampling
 * and a local exception database check before AddExtraLogData enriches them and the remote
 * reporter sends them. A cached row count, guarded by dbLock, keeps that database trimmed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CommonServiceLocator;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.ErrorReporting;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Util;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class ErrorReportingService : IErrorReportingService, IDisposable
	{
		/// <summary>
		/// Cached row count of the exception database. It stays null until the first non-fatal
		/// exception reaches ShouldReportExceptionAsync while the database is initialized.
		/// </summary>
		public int? NumExceptionsInDb { get; private set; } = null;
		private readonly object dbLock = new object();
		private readonly ErrorReportingOptions options;
		private readonly IRemoteReportingService remoteReporter;
		private readonly Random randomNumberGenerator;
		private readonly IExceptionDatabase exceptionDatabase;

		/// <summary>
		/// Decorates an existing synchronization context. Callbacks queued with Post run inside a
		/// try/catch, and any exception they throw is reported as non-fatal instead of escaping.
		/// Callbacks given to Send pass through unwrapped.
		/// </summary>
		internal class AsyncSynchronizationContext : SynchronizationContext
		{
			private readonly SynchronizationContext syncContext;

			public AsyncSynchronizationContext(SynchronizationContext syncContext)
			{
				this.syncContext = syncContext;
			}

			/// <summary>
			/// Installs the wrapper on the current thread unless it is already installed. Returns
			/// null when the thread has no synchronization context, and in that case nothing is
			/// wrapped.
			/// </summary>
			public static AsyncSynchronizationContext Register()
			{
				var context = SynchronizationContext.Current;
				AsyncSynchronizationContext syncContext = null;
				if (context != null)
				{
					syncContext = context as AsyncSynchronizationContext;
					if (null == syncContext)
					{
						syncContext = new AsyncSynchronizationContext(context);
						try
						{
							SetSynchronizationContext(syncContext);
						}
						catch (Exception)
						{
							//some COM contexts exhibit an issue with creating a new instance of a synchronization context
						}
					}
				}

				return syncContext;
			}

			public override SynchronizationContext CreateCopy()
			{
				// A copy wraps the inner context's copy, so work posted to the copy is still
				// guarded.
				return new AsyncSynchronizationContext(syncContext.CreateCopy());
			}

			public override void OperationCompleted()
			{
				syncContext.OperationCompleted();
			}

			public override void OperationStarted()
			{
				syncContext.OperationStarted();
			}

			public override void Post(SendOrPostCallback d, object state)
			{
				syncContext.Post(WrapCallback(d), state);
			}

			public override void Send(SendOrPostCallback d, object state)
			{
				syncContext.Send(d, state);
			}

			private static SendOrPostCallback WrapCallback(SendOrPostCallback sendOrPostCallback)
			{
				return (state) =>
				{
					Exception unhandledException = null;
					try
					{
						sendOrPostCallback(state);
					}
					catch (Exception e)
					{
						unhandledException = e;
					}

					if (unhandledException == null)
					{
						return;
					}

					// Resolves the reporting service at the time of failure and reports the
					// exception as non-fatal with no extra data. The exception is not rethrown.
					ServiceLocator.Current.GetInstance<IReportingService>().HandledException(unhandledException, false, null);
				};
			}
		}

		public ErrorReportingService(IRemoteReportingService remoteReporter, IExceptionDatabase exceptionDatabase, ErrorReportingOptions options)
		{
			this.remoteReporter = remoteReporter;
			this.options = options;

			AsyncSynchronizationContext.Register();
			// The event is static, so removing the handler before adding it keeps a second
			// instance from subscribing it twice.
			TaskScheduler.UnobservedTaskException -= TaskSchedulerOnUnobservedTaskException;
			TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;

			this.randomNumberGenerator = new Random();
			this.exceptionDatabase = exceptionDatabase;
		}

		public void SetMetadata(KeyValuePair<string, string> metadata)
		{
			this.remoteReporter.SetMetadata(metadata);
		}

		public void SetMetadata(string key, string value)
		{
			this.remoteReporter.SetMetadata(key, value);
		}

		public void SetUsername(string username)
		{
			this.remoteReporter.SetUsername(username);
		}

		private string subDomain = null;

		/// <summary>
		/// Interface callers get fire-and-forget behaviour: the task is discarded, so they do not
		/// wait for sampling, the database or sending.
		/// </summary>
		void IErrorReportingService.HandledException(Exception exception, bool isFatal, Dictionary<string, string> extraLogData)
		{
			HandledException(exception, isFatal, extraLogData).Forget();
		}

		public async Task HandledException(Exception exception, bool isFatal, Dictionary<string, string> extraLogData = null)
		{
			// Each inner exception of the flattened aggregate is reported on its own, one after
			// another, with the same fatal flag and the same extra-data dictionary.
			if (exception is AggregateException ae)
			{
				ae = ae.Flatten();
				foreach (var ex in ae.InnerExceptions)
				{
					await this.HandledException(ex, isFatal, extraLogData);
				}

				return;
			}

			if (this.IsBlacklistedException(exception))
			{
				return;
			}

			// Fatal exceptions skip both sampling and the database check, so every fatal exception
			// that is not blacklisted is sent.
			if (!isFatal)
			{
				// Do not report this exception
				if (this.randomNumberGenerator.Next(0, 100) > this.options.SamplingPercentage)
				{
					// Next(0, 100) returns 0 to 99. With SamplingPercentage 25, draws 0 to 25 (26
					// of 100) continue, and draws 26 to 99 stop here.
					return;
				}

				if (!await this.ShouldReportExceptionAsync(exception))
				{
					return;
				}
			}

			// A null dictionary is replaced so AddExtraLogData has something to add to. A caller's
			// own dictionary is modified in place.
			extraLogData = extraLogData ?? new Dictionary<string, string>();
			this.AddExtraLogData(extraLogData, exception);
			this.remoteReporter.Send(exception, isFatal, extraLogData);
		}

		private async Task<bool> ShouldReportExceptionAsync(Exception exception)
		{
			// While the database is not initialized, every sampled exception is reported.
			if (!this.exceptionDatabase.IsInitialized)
			{
				return true;
			}

			lock (this.dbLock)
			{
				// The count is read once, blocking on GetCount inside the lock. After that it is
				// kept in step locally instead of being queried again.
				if (!this.NumExceptionsInDb.HasValue)
				{
					this.NumExceptionsInDb = this.exceptionDatabase.GetCount().Result;
				}
			}

			var result = await exceptionDatabase.Insert(exception);
			// A Skipped insert result means the database declined this exception, and it is not
			// reported.
			if (result == DatabaseInsertResult.Skipped)
			{
				return false;
			}

			lock (this.dbLock)
			{
				this.NumExceptionsInDb = (this.NumExceptionsInDb + 1);

				// Trims half the rows once the cap is passed. With MaxExceptionsInDb 100, the
				// insert that makes the count 101 deletes 50 rows and leaves the count at 51. The
				// delete is not awaited, so the count is lowered before the rows are gone.
				if (this.NumExceptionsInDb > this.options.MaxExceptionsInDb)
				{
					var numOldExceptions = (this.NumExceptionsInDb ?? 0) / 2;
					this.exceptionDatabase.DeleteExceptions(numOldExceptions).Forget();
					this.NumExceptionsInDb -= numOldExceptions;
				}
			}

			return true;
		}

		/// <summary>
		/// Matches exact runtime types only, on the exception and its immediate inner exception.
		/// Subclasses and deeper inner exceptions do not match.
		/// </summary>
		private bool IsBlacklistedException(Exception ex)
		{
			if (this.options.BlackListedExceptions.IsNullOrEmpty())
			{
				return false;
			}

			return this.options.BlackListedExceptions.Contains(ex.GetType()) ||
				(ex.InnerException != null && this.options.BlackListedExceptions.Contains(ex.InnerException.GetType()));
		}

		private void TaskSchedulerOnUnobservedTaskException(
			object sender,
			UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
		{
			// Passes the task's AggregateException to the reporting service resolved from the
			// service locator.
			ServiceLocator.Current.GetInstance<IReportingService>()
				.HandledException(unobservedTaskExceptionEventArgs.Exception);
		}

		private void AddExtraLogData(Dictionary<string, string> extraLogData, Exception exception)
		{
			// Keys the caller already set in extraLogData are kept as they are, and empty values
			// are not added.
			if (exception is DownloadException downloadException)
			{
				if (!string.IsNullOrEmpty(downloadException.DownloadToken) &&
					!extraLogData.ContainsKey("DownloadToken"))
				{
					extraLogData.Add("DownloadToken", downloadException.DownloadToken);
				}

				if (!string.IsNullOrEmpty(downloadException.CorrelationId) &&
					!extraLogData.ContainsKey("CorrelationId"))
				{
					extraLogData.Add("CorrelationId", downloadException.CorrelationId);
				}
			}

			if (!string.IsNullOrEmpty(subDomain) && !extraLogData.ContainsKey("SubDomain"))
			{
				extraLogData.Add("SubDomain", subDomain);
			}
		}

		public void SetSubDomain(string subDomain) { this.subDomain = subDomain; }

		#region IDisposable Support
		private bool disposedValue = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Disposes the remote reporter given to the constructor, only once and only
					// through Dispose().
					this.remoteReporter.Dispose();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			 Dispose(true);
			 GC.SuppressFinalize(this);
		}
		#endregion
	}
}
