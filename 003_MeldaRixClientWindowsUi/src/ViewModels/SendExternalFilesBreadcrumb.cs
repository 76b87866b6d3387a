/*
 * Defines one static breadcrumb for the send-external-files workflow, named by joining a prefix
 * and a step.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    using MeldaRix.Client.Core;
    public class SendExternalFilesBreadcrumb : BreadcrumbBase
    {
        /// <summary>
        /// The resulting name is "SendExternalFilesVM.StartWorkflow".
        /// </summary>
        public static readonly SendExternalFilesBreadcrumb StartWorkflow =
            Create<SendExternalFilesBreadcrumb>(string.Format("{0}.{1}", SendExternalFilesBreadcrumb.Base, "StartWorkflow"));

        /// <summary>
        /// Because this is a const, the initializer above can use it.
        /// </summary>
        private const string Base = "SendExternalFilesVM";
    }
}
