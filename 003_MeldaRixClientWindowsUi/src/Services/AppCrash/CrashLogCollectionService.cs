/*
 * Asks the user in a modal dialog whether to send logs, and uploads them through
 * IReportingService. Both steps do nothing when RuntimeEnvironment.IsXenApp is true: UserAllows
 * returns false without showing a dialog, and UploadLogs returns a completed task.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs;
using System.Reflection;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class CrashLogCollectionService : ICrashLogCollectionService
    {
        private readonly IReportingService reportingService;

        public CrashLogCollectionService(IReportingService reportingService)
        {
            this.reportingService = reportingService;
        }

        public bool UserAllows()
        {
            if (!IsSupported()) return false;
            bool uploadLogs = false;

            // ShowDialog blocks until the window closes. Only the OK command sets the captured
            // flag, so Cancel or closing the window leaves the result false.
            Action uploadLogsAction = () =>
            {
                uploadLogs = true;
            };
            new MessageWindow(
string.Format(AppResources.LogsRequest_Message, AppResources.Title_VelvaNo))
            {
                Title = AppResources.Title_VelvaNo,
                OkCommandText = AppResources.Help_SendLogs_Title,
                CancelCommandText = AppResources.Action_Cancel,
                OkCommand = new RelayCommand(uploadLogsAction),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
            }.ShowDialog();

            return uploadLogs;
        }

        public Task UploadLogs(string logId = null)
        {
            if (!IsSupported()) return Task.CompletedTask;
            string ticket = "LOG_UPLOAD_TICKET_PLACEHOLDER";
            // Version of the assembly that contains this class. It is sent with the optional log
            // id, which stays null when the caller omits it.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            return reportingService.SendLogsAsync(ticket, true, string.Empty, version, logId);
        }

        private bool IsSupported()
        {
            return !RuntimeEnvironment.IsXenApp;
        }
    }
}
