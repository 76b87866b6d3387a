/*
 * Shows and closes conflict resolution windows for remote actions, doing all window work through
 * the UI dispatcher service. Each window opened here is recorded in a concurrent map keyed by the
 * action's Id. The window's Closed handler removes its entries again, so the map tracks windows
 * that are still open. Checks for an open window go through WindowManager.GetExisting, while
 * closing the window for a given action goes through the map.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public class ConflictResolutionWindowManager : IConflictResolutionWindowManager
    {
        private readonly IConflictResolutionViewModelFactory conflictResolutionViewModelFactory;
        private readonly IUIDispatcherService dispatcherService;

        private readonly ConcurrentDictionary<MeldaRix.Client.Windows.Models.Types.LocalId, ConflictResolutionWindow> existingWindows = new ConcurrentDictionary<MeldaRix.Client.Windows.Models.Types.LocalId, ConflictResolutionWindow>();

        public ConflictResolutionWindowManager(IConflictResolutionViewModelFactory conflictResolutionViewModelFactory, IUIDispatcherService dispatcherService)
        {
            this.conflictResolutionViewModelFactory = conflictResolutionViewModelFactory;
            this.dispatcherService = dispatcherService;
        }

        public void ShowResolutionWindow(IRemoteAction remoteAction)
        {
            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Replaces whatever conflict window is open, even one for a different action,
                // before showing the window for this action.
                ConflictResolutionWindow conflictResolutionWindow = WindowManager.GetExisting<ConflictResolutionWindow>();
                if (conflictResolutionWindow != null)
                {
                    conflictResolutionWindow.Close();
                }

                this.ShowNewWindow(remoteAction);
            });
        }

        public void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction)
        {
            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Any open conflict window, whichever action it belongs to, stops the new one from
                // being shown.
                if (WindowManager.GetExisting<ConflictResolutionWindow>() != null)
                {
                    return;
                }

                this.ShowNewWindow(remoteAction);
            });
        }

        public void CloseResolutionWindow(IRemoteAction remoteAction)
        {
            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Does nothing when the Id has no entry, for example when its window was already
                // closed or was never opened here.
                if (this.existingWindows.TryGetValue(remoteAction.Id, out var window))
                {
                    window.Close();
                }
            });
        }

        private void ShowNewWindow(IRemoteAction conflictedAction)
        {
            var window = WindowManager.Show(() => new ConflictResolutionWindow(GetConflictResolutionViewModel(conflictedAction)), false);
            // Writing by Id replaces an earlier window for the same action in the map without
            // closing that window.
            this.existingWindows[conflictedAction.Id] = window;

            window.Closed += this.Window_Closed;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!(sender is ConflictResolutionWindow closedWindow))
            {
                return;
            }

            // sometimes the same window somehow gets stored with different keys, so iterate over all windows and clean all of them
            // in the rare cases that this happens
            foreach (var entry in this.existingWindows.Where(kvp => kvp.Value == closedWindow).ToList())
            {
                if (this.existingWindows.TryRemove(entry.Key, out var existingWindow))
                {
                    existingWindow.Closed -= this.Window_Closed;
                }
            }
        }

        ConflictResolutionViewModelBase GetConflictResolutionViewModel(IRemoteAction conflictedAction)
        {
            return conflictResolutionViewModelFactory.GetViewModel(conflictedAction);
        }

    }
}
