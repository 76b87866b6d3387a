/*
 * Provides disabled implementations of the crash handler and log collection contracts, plus a log
 * collection service that asks the user in a modal dialog before uploading through the reporting
 * service. Also defines the exception type used to report a previous run's crash, with the crash
 * details carried in Data.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    /// <summary>
    /// Reports every previous exit as Normal, records nothing, and completes crash reporting at
    /// once with true.
    /// </summary>
    public class AppCrashDisabledHandler : IAppCrashHandler
    {
        public AppExitType GetLastAppExitType()
        {
            return AppExitType.Normal;
        }

        public void MarkAppExitHandled(bool appCrashing)
        {
        }

        public Task<bool> ReportUnhandledAppCrashAsync(string id)
        {
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Never prompts and never uploads: UserAllows always returns false and UploadLogs completes
    /// immediately.
    /// </summary>
    public class CrashLogCollectionDisabledService : ICrashLogCollectionService
    {
        public System.Threading.Tasks.Task UploadLogs(string logId = null)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public bool UserAllows()
        {
            return false;
        }
    }

	public class CrashLogCollectionService : ICrashLogCollectionService
	{
		private readonly IReportingService reportingService;

		public CrashLogCollectionService(IReportingService reportingService)
		{
			this.reportingService = reportingService;
		}

		/// <summary>
		/// Returns false without prompting when unsupported; otherwise blocks on a modal WPF
		/// dialog, which needs the UI thread, and returns true only if its OK command ran before
		/// the dialog closed.
		/// </summary>
		public bool UserAllows()
		{
			if (!IsSupported())
			{
				return false;
			}

			var uploadLogs = false;

			// The OK command sets the captured local; ShowDialog returns only after the window
			// closes, so the value read below is final.
			var sendLogsAction = new Action(() =>
			{
				uploadLogs = true;
			});

			new MessageWindow(string.Format(AppResources.LogsRequest_Message, AppResources.Title_VelvaNo))
			{
				Title = AppResources.Title_VelvaNo,
				OkCommandText = AppResources.Help_SendLogs_Title,
				CancelCommandText = AppResources.Action_Cancel,
				OkCommand = new RelayCommand(sendLogsAction),
				WindowStartupLocation = WindowStartupLocation.CenterScreen
			}.ShowDialog();

			return uploadLogs;
		}

		public System.Threading.Tasks.Task UploadLogs(string logId = null)
		{
			if (!IsSupported())
			{
				return System.Threading.Tasks.Task.CompletedTask;
			}

			var assuranceKey = "YOUR_ASSURANCE_KEY";
			// The executing assembly's version is sent along with the logs.
			var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			return reportingService.SendLogsAsync(assuranceKey, true, string.Empty, version, logId);
		}

		private bool IsSupported()
		{
			// Both prompting and uploading are turned off when running under XenApp.
			return !RuntimeEnvironment.IsXenApp;
		}
	}

    /// <summary>
    /// Exception to represent an unhandled application crash while the previous application instance was running.
    /// Data for this exceptions is used to show extra details about the crash.
    /// Key is a log friendly name and the value is displayed to the user.
    /// </summary>
    [Serializable]
    public class UnhandledAppCrashException : Exception
    {
        public UnhandledAppCrashException()
            : base("Unhandled crash")
        {
        }
        public UnhandledAppCrashException(string exceptionNameOrCode)
            : base($"Unhandled crash because of {exceptionNameOrCode}")
        {
        }

        protected UnhandledAppCrashException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Appends each Data entry after the standard exception text as the key, a colon and a
        /// newline, then the value and a newline, so a report includes the event log details.
        /// </summary>
        public override string ToString()
        {
            return $"{base.ToString()} \n {GetDataAsText()}";
        }

        private string GetDataAsText()
        {
            var textBuilder = new StringBuilder();
            foreach (var key in Data.Keys)
            {
                textBuilder.Append($"{key} : \n{Data[key]}\n");
            }

            return textBuilder.ToString();
        }
    }
}
