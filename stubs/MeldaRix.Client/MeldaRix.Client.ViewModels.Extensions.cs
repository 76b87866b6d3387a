// Stand-in for the product's shared view-model extensions: MeldaRix.Client.ViewModels.Extensions.
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.ViewModels.Extensions
{
    public static class ContactExtensions
    {
        /// <summary>
        /// Group principals have ids that start with "g".
        /// </summary>
        public static bool IsDistributionGroup(this Contact contact)
        {
            return contact?.Id != null && contact.Id.StartsWith("g", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The recipient as a participant of a workflow, in the given role.
        /// </summary>
        public static (Contact Contact, WorkflowRole Role) ToWorkflowParticipant(this ContactViewModel contactViewModel, WorkflowRole role)
        {
            return (contactViewModel.Contact, role);
        }
    }
}
