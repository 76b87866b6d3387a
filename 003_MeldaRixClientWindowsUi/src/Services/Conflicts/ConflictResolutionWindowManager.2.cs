/*
 * Opens and closes conflict resolution windows for remote actions on the UI thread. Each operation
 * is queued through the dispatcher service. New windows are recorded in a concurrent map by action
 * id and removed again by their Closed handler, which lets CloseResolutionWindow target the window
 * shown for one action.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public class ConflictResolutionWindowManager : IConflictResolutionWindowManager
    {
        private readonly IConflictResolutionViewModelFactory conflictResolutionViewModelFactory;
        private readonly IUIDispatcherService dispatcherService;
        /// <summary>
        /// Maps an action id to the window shown for it; entries are added in ShowNewWindow and
        /// removed only in Window_Closed.
        /// </summary>
        private readonly ConcurrentDictionary<LocalId, ConflictResolutionWindow> existingWindows = new();

        public ConflictResolutionWindowManager(IConflictResolutionViewModelFactory conflictResolutionViewModelFactory, IUIDispatcherService dispatcherService)
        {
            this.conflictResolutionViewModelFactory = conflictResolutionViewModelFactory;
            this.dispatcherService = dispatcherService;
        }

        public void ShowResolutionWindow(IRemoteAction remoteAction)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Finds any open conflict window by type, not by action, so a window showing a
                // different action is replaced too.
                var existingWindow = WindowManager.GetExisting<ConflictResolutionWindow>();
                existingWindow?.Close();
                ShowNewWindow(remoteAction);
            });
        }

        public void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                var existingWindow = WindowManager.GetExisting<ConflictResolutionWindow>();
                // Any open conflict window, for whatever action, suppresses the new one.
                if (existingWindow != null)
                {
                    return;
                }

                ShowNewWindow(remoteAction);
            });
        }

        public void CloseResolutionWindow(IRemoteAction remoteAction)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Closes only the window recorded for this action id; if none is recorded, nothing
                // happens.
                if (existingWindows.TryGetValue(remoteAction.Id, out var existingWindow))
                {
                    existingWindow.Close();
                }
            });
        }

        private void ShowNewWindow(IRemoteAction conflictedAction)
        {
            var conflictResolutionWindow = WindowManager.Show(() => new ConflictResolutionWindow(GetConflictResolutionViewModel(conflictedAction)), false, null);
            // A repeated action id overwrites the earlier mapping.
            existingWindows[conflictedAction.Id] = conflictResolutionWindow;
            conflictResolutionWindow.Closed += Window_Closed;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (sender is ConflictResolutionWindow window)
            {
                // ToList takes a snapshot of the matching entries so that removal does not change
                // the map while it is being enumerated; each removed window then has this handler
                // detached.
                foreach (var windowKvp in existingWindows.Where(kvp => kvp.Value == window).ToList())
                {
                    if (existingWindows.TryRemove(windowKvp.Key, out var existingWindow))
                    {
                        existingWindow.Closed -= Window_Closed;
                    }
                }
            }
        }

        private ConflictResolutionViewModelBase GetConflictResolutionViewModel(IRemoteAction conflictedAction)
        {
            return conflictResolutionViewModelFactory.GetViewModel(conflictedAction);
        }
    }
}
