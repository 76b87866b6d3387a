/*
 * Turns a semicolon-separated address string into new ContactViewModel entries, one for each piece
 * that parses as a MailAddress and passes WeakEmailValidation. Pieces that fail either check are
 * skipped without notice, so the result can be shorter than the input or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class FormattedEmailParser
    {
        public static List<ContactViewModel> ParseListOfAddresses(string s)
        {
            var appService = ServiceLocator.Current.GetInstance<IAppService>();
            var result = new List<ContactViewModel>();

            if (string.IsNullOrWhiteSpace(s))
            {
                return result;
            }

            var validStrings = s.Split(';').Where(str => !string.IsNullOrWhiteSpace(str)).Select(str => str);
            foreach (var validString in validStrings)
            {
                MailAddress address;
                try
                {
                    address = new MailAddress(validString.Trim());
                    if (!WeakEmailValidation.IsValidEmailAddress(address.Address))
                    {
                        continue;
                    }
                }
                catch (FormatException)
                {
                    continue;
                }

                // Each entry gets a fresh GUID id, uses the address's display name as its first
                // name, and is flagged to be added to the personal address book.
                var newContact = new ContactViewModel(
                    Guid.NewGuid().ToString(),
                    appService, 
                    Ioc.Messenger,
                    Ioc.DispatcherService,
                    Ioc.ServiceLocator.GetInstance<IIdentityService>()
                )
                {
                    Contact = new MeldaRix.Api.Client.Models.Contact
                    {
                        Email = address.Address,
                        FirstName = address.DisplayName,
                    },
                    AddToPersonalAddressBook = true
                };

                result.Add(newContact);
            }

            return result;
        }
    }
}
