using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The dashboard's transfers tab: the transfers of the transfer queues, newest first. Those not
    /// yet complete show their status line; the complete ones are listed as completed transfers.
    /// </summary>
    public class TransferQueueControl : UserControl
    {
        private readonly ObservableCollection<object> entries = new ObservableCollection<object>();

        public TransferQueueControl()
        {
            Content = new ListBox { ItemsSource = entries };

            var transfers = Ioc.ServiceLocator.GetInstance<TransfersViewModel>().Transfers;
            foreach (var transfer in transfers)
            {
                entries.Add(Entry(transfer));
            }

            // Transfers only gains a transfer at the top or replaces one where it stands.
            transfers.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    entries.Insert(e.NewStartingIndex, Entry((TransferViewModel)e.NewItems[0]));
                }
                else
                {
                    entries[e.NewStartingIndex] = Entry((TransferViewModel)e.NewItems[0]);
                }
            };
        }

        private static object Entry(TransferViewModel transfer)
        {
            if (transfer.TransferStatus != TransferStatus.Complete)
            {
                return transfer;
            }

            var locator = Ioc.ServiceLocator;
            return new CompletedTransferViewModel(locator.GetInstance<IAppService>(), locator.GetInstance<IMessenger>(),
                locator.GetInstance<IUIDispatcherService>(), locator.GetInstance<IPathResolver>(), locator.GetInstance<IMountPointService>(),
                locator.GetInstance<ILogger>(), locator.GetInstance<IIdentityService>(), transfer);
        }
    }
}
