/*
 * Holds one static breadcrumb, created once when the type initializes, through the inherited
 * generic Create method.
 */
using MeldaRix.Client.Core;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SendExternalFilesBreadcrumb : BreadcrumbBase
    {
        private const string Base = "SendExternalFilesVM";
        /// <summary>
        /// The name passed to Create works out to "SendExternalFilesVM.StartWorkflow".
        /// </summary>
        public static readonly SendExternalFilesBreadcrumb StartWorkflow = Create<SendExternalFilesBreadcrumb>($"{Base}.{nameof(StartWorkflow)}");
    }
}
