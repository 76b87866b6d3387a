using System;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace MeldaRix.Client.Windows.Ui
{
    public static class MessengerExtensions
    {
        /// <summary>
        /// Registers the action so that it runs on the UI thread; while no UI dispatcher is set up it
        /// runs on the thread that sends the message. The wrapper is kept alive until the recipient
        /// unregisters.
        /// </summary>
        public static void TryRegisterOnUIThread<TMessage>(this IMessenger messenger, object recipient, Action<TMessage> action)
        {
            messenger.Register<TMessage>(recipient, message =>
            {
                if (DispatcherHelper.UIDispatcher == null)
                {
                    action(message);
                }
                else
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() => action(message));
                }
            }, keepTargetAlive: true);
        }
    }
}
