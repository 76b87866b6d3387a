/*
 * Builds display names and initials for a contact or user from separate first and last names. It
 * falls back to splitting a single full name, and then to the email address. The constructors turn
 * null parts into empty strings and parse the full name once, so GetDisplayName and GetInitials
 * only read the stored values. A contact whose id starts with "g" is treated as a group entry and
 * is shown by its full name or its email.
 */
using System;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class FormattedDisplayNameHelper
    {
        private readonly string fullName;

        /// <summary>
        /// A contact counts as from a group only when its Id is non-empty and begins with a
        /// lowercase "g"; the User constructor never sets this flag.
        /// </summary>
        public FormattedDisplayNameHelper(Contact contact)
            : this(contact?.FirstName, contact?.LastName, contact?.Email, contact?.Name, !string.IsNullOrEmpty(contact?.Id) && contact.Id.StartsWith("g"))
        {
        }

        public FormattedDisplayNameHelper(User user)
            : this(user?.FirstName, user?.LastName, user?.Email, user?.Name)
        {
        }

        public FormattedDisplayNameHelper(string fname, string lname, string email, string name, bool fromGroup = false)
        {
            this.fullName = name;
            this.FirstName = fname ?? string.Empty;
            this.LastName = lname ?? string.Empty;
            this.Email = email ?? string.Empty;
            this.IsFromGroup = fromGroup;

            // Parsing runs when either part is blank, and it may overwrite a part that was already
            // given.
            if (string.IsNullOrWhiteSpace(this.FirstName) || string.IsNullOrWhiteSpace(this.LastName))
            {
                this.ExtractFirstAndLastName();
            }
        }

        public string FirstName { get; private set; }

        public string LastName { get; private set; }

        public string Email { get; }

        public bool IsFromGroup { get; }

        /// <summary>
        /// In format, {0} is the first name and {1} the last; a blank format falls back to the
        /// localised last-first resource. With defaultToEmail false, an entry with no name gives an
        /// empty string instead of the email.
        /// </summary>
        public string GetDisplayName(string format = null, bool defaultToEmail = true)
        {
            if (this.IsFromGroup)
            {
                if (!string.IsNullOrEmpty(this.fullName))
                {
                    return this.fullName;
                }
                else if (!defaultToEmail)
                {
                    return string.Empty;
                }
                return this.Email;
            }

            if (string.IsNullOrWhiteSpace(this.FirstName) && string.IsNullOrWhiteSpace(this.LastName))
            {
                if (!defaultToEmail)
                {
                    return string.Empty;
                }
                return this.Email;
            }

            if (string.IsNullOrWhiteSpace(format))
            {
                format = AppResources.DisplayName_LastFirst;
            }

            if (!string.IsNullOrWhiteSpace(this.FirstName) && !string.IsNullOrWhiteSpace(this.LastName))
            {
                return string.Format(format, this.FirstName, this.LastName);
            }

            // When only one part is present, it is returned alone and format is ignored.
            return string.IsNullOrWhiteSpace(this.FirstName) ? this.LastName : this.FirstName;
        }

        /// <summary>
        /// Takes the first character of each non-blank name part, so "ab" and "cd" give "AC". With
        /// no name parts it uses the first character of the email, and the result is upper-cased.
        /// </summary>
        public string GetInitials()
        {
            var initials = string.Empty;
            if (!string.IsNullOrWhiteSpace(this.FirstName))
            {
                initials = this.FirstName.Substring(0, 1);
            }

            if (!string.IsNullOrWhiteSpace(this.LastName))
            {
                initials += this.LastName.Substring(0, 1);
            }

            if (string.IsNullOrWhiteSpace(initials))
            {
                initials = !string.IsNullOrWhiteSpace(this.Email) ? this.Email.Substring(0, 1) : string.Empty;
            }

            return initials.ToUpper();
        }

        /// <summary>
        /// A comma means "Last, First": "Last, First" gives LastName "Last" and FirstName "First".
        /// Otherwise a space means "First Last", and only the first two tokens are used, so "A B C"
        /// gives First "A" and Last "B". A name with neither separator leaves both parts unchanged.
        /// </summary>
        private void ExtractFirstAndLastName()
        {
            if (string.IsNullOrWhiteSpace(this.fullName))
            {
                return;
            }

            if (this.fullName.IndexOf(',') > -1)
            {
                var lastFirst = this.fullName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (lastFirst.Length > 0) //length of 1 occurs when input string ends in ", "
                {
                    this.LastName = lastFirst[0].Trim();
                    if (lastFirst.Length > 1)
                    {
                        this.FirstName = lastFirst[1].Trim();
                    }
                }
            }
            else if (this.fullName.IndexOf(' ') > -1)
            {
                var firstLast = this.fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (firstLast.Length > 0)
                {
                    this.FirstName = firstLast[0].Trim();
                    if (firstLast.Length > 1)
                    {
                        this.LastName = firstLast[1].Trim();
                    }
                }
            }
        }
    }
}
