/*
 * A bindable menu entry holding a label, a command with its parameter, and an optional collection
 * of child entries of the same type. Nesting child entries forms a menu tree of any depth. Each
 * setter returns early when the new value equals the stored one. Otherwise it stores the value and
 * raises a change notification for that property.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class MenuItemActionViewModel : SFViewModelBase
    {
        private string label;
        private ICommand command;
        private object commandParameter;
        /// <summary>
        /// Nothing here creates this collection, so it stays null until a caller assigns one.
        /// </summary>
        private ObservableCollection<MenuItemActionViewModel> subActions;

        public MenuItemActionViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public string Label
        {
            get => this.label;

            set
            {
                // For strings, == compares content, so setting the same text again raises no
                // notification.
                if (this.label == value)
                {
                    return;
                }

                this.label = value;
                this.OnPropertyChanged(nameof(this.Label));
            }
        }

        public ICommand Command
        {
            get => this.command;

            set
            {
                if (this.command == value)
                {
                    return;
                }

                this.command = value;
                this.OnPropertyChanged(nameof(this.Command));
            }
        }

        public object CommandParameter
        {
            get => this.commandParameter;

            set
            {
                // Here == compares references. Two separately boxed 5s are different objects, so
                // assigning a second boxed 5 still raises a change.
                if (this.commandParameter == value)
                {
                    return;
                }

                this.commandParameter = value;
                this.OnPropertyChanged(nameof(this.CommandParameter));
            }
        }

        public ObservableCollection<MenuItemActionViewModel> SubActions
        {
            get => this.subActions;

            set
            {
                // Only replacing the whole collection is reported here. Adding or removing
                // children relies on ObservableCollection's own notifications.
                if (this.subActions == value)
                {
                    return;
                }

                this.subActions = value;
                this.OnPropertyChanged(nameof(this.SubActions));
            }
        }
    }
}
