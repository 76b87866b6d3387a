/*
 * Stores notification text typed in the UI. When ChangeNotificationText is called, it broadcasts
 * the text over the messenger as a CustomNotificationTextChangedMessage. Setting the property only
 * stores the text and raises a change notification, so nothing is sent until that call.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.ViewModels;

public class CustomNotificationTextViewModel : SFViewModelBase
{

    public CustomNotificationTextViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService) : base(appService, messenger, dispatcherService, identityService)
    {
    }
    
    public void ChangeNotificationText()
    {
        // Sends whatever the property holds at the time of the call, which is still null if the
        // text was never set.
        MessengerInstance.Send(new CustomNotificationTextChangedMessage(NotificationText));
    }

    private string _notificationText;
    public string NotificationText
    {
        get => _notificationText;
        set
        {
            if (_notificationText != value)
            {
                _notificationText = value;
                OnPropertyChanged(nameof(NotificationText));
            }
        }
    }

}
