/*
 * Wraps a supplied delegate so callers can get an SfWindowsItemViewModel for each Item through
 * ISfWindowsItemViewModelFactory. Each GetInstance call simply invokes that delegate with the
 * item.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SfWindowsItemViewModelFactory : ISfWindowsItemViewModelFactory
    {
        private readonly Func<Item, SfWindowsItemViewModel> factory;

        public SfWindowsItemViewModelFactory(Func<Item, SfWindowsItemViewModel> suppliedFactory)
        {
            factory = suppliedFactory;
        }

        public SfWindowsItemViewModel GetInstance(Item item)
        {
            return factory(item);
        }
    }
}
