/*
 * Shows a system tray message asking the user to log in while the drive is mounted, the network is
 * available and actions are pending, but no user is authenticated. Reminders are triggered by app
 * state changes, by the remote action queue reporting pending actions, and by an optional
 * repeating timer. All of these go through RemindIfNeeded, which holds a lock and suppresses a
 * reminder shown less than the ignore interval ago. It also restarts the timer after each
 * reminder. Nothing happens until Start is called, and only the first call has any effect.
 */
using System;
using System.Timers;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class LoginReminder : ILoginReminder
    {
        private const string LogTag = "[LoginReminder]";

        private bool started;
        /// <summary>
        /// Starts at its default value, so the first check sees a very large gap since the last
        /// reminder and does not suppress it.
        /// </summary>
        private DateTime lastReminderTime;
        private TimeSpan ignoreReminderInterval;
        private Timer reminderTimer;
        private readonly object remindIfNeededLock = new object();

        private readonly IMessenger messenger;
        private readonly IRemoteActionQueue remoteActionQueue;
        private readonly IAppStateMaintainer appStateMaintainer;
        private readonly ILoginReminderSettings loginReminderSettings;
        private readonly ILogger logger;

        public LoginReminder(
            IAppStateMaintainer appStateMaintainer,
            IRemoteActionQueue remoteActionQueue,
            IMessenger messenger,
            ILoginReminderSettings loginReminderSettings,
            ILogger logger)
        {
            this.appStateMaintainer = appStateMaintainer;
            this.messenger = messenger;
            this.remoteActionQueue = remoteActionQueue;
            this.loginReminderSettings = loginReminderSettings;
            this.logger = logger;
        }

        public void Start()
        {
            if (this.started)
            {
                return;
            }

            this.ignoreReminderInterval = this.loginReminderSettings.GetIgnoreReminderInterval();
            var reminderFrequency = this.loginReminderSettings.GetReminderFrequency();
            SetupReminderTimer(reminderFrequency);
            this.RegisterEventHandlers();
            this.started = true;

            this.logger.Info($"{LogTag} - started with ignoreReminderInterval: {this.ignoreReminderInterval} & reminderFrequency: {reminderFrequency}");
        }

        private void SetupReminderTimer(TimeSpan reminderFrequency)
        {
            // A zero frequency turns off periodic reminders; state and action count events still
            // trigger them.
            if (reminderFrequency.Equals(TimeSpan.Zero))
            {
                return;
            }

            this.reminderTimer = new Timer()
            {
                Interval = reminderFrequency.TotalMilliseconds,
                AutoReset = true,
                Enabled = true,
            };

            // With no synchronizing object set, System.Timers.Timer raises Elapsed on a thread
            // pool thread, which can overlap the event handlers; this is why RemindIfNeeded takes
            // a lock.
            this.reminderTimer.Elapsed += (sender, args) => this.RemindIfNeeded(this.appStateMaintainer.GetAppState());
        }

        private void RegisterEventHandlers()
        {
            this.appStateMaintainer.AppStateChanged += this.AppStateChanged;
            this.remoteActionQueue.ActionCountChanged += this.ActionCountChanged;
        }

        private void AppStateChanged(object sender, AppStatesEventArgs e)
        {
            // Leaving a reminder state clears the last reminder time, so the next entry into one
            // reminds at once. Staying within a reminder state does nothing. Arriving from any
            // other state checks for a reminder using the new state.
            if (this.IsReminderAppState(e.PreviousAppState))
            {
                if (!this.IsReminderAppState(e.CurrentAppState))
                {
                    this.lastReminderTime = default;
                }
            }
            else
            {
                this.RemindIfNeeded(e.CurrentAppState);
            }
        }

        private void ActionCountChanged(object sender, int actionCount)
        {
            // Only a count of one or more pending actions can call for a reminder.
            if (actionCount < 1)
            {
                return;
            }

            this.RemindIfNeeded(this.appStateMaintainer.GetAppState());
        }

        private void RemindIfNeeded(Cbfs.Enums.AppState currentAppState)
        {
            lock (this.remindIfNeededLock)
            {
                // Both checks and the time update happen under the lock, so two triggers at the
                // same moment produce at most one message.
                if (this.IgnoreReminder() || !this.IsReminderAppState(currentAppState))
                {
                    return;
                }

                this.logger.Info($"{LogTag} - Reminding user");
                this.Remind();
                this.lastReminderTime = DateTime.Now;
                this.ResetTimer();
            }
        }

        private bool IgnoreReminder()
        {
            // With a two minute interval, a reminder at time t suppresses another at t plus one
            // minute but not at t plus two minutes.
            return (DateTime.Now - this.lastReminderTime) < this.ignoreReminderInterval;
        }

        private bool IsReminderAppState(Cbfs.Enums.AppState appState)
        {
            // HasFlag with the combined value requires all three flags to be set, not just one of
            // them, and the authenticated flag must be clear.
            return
                appState.HasFlag(Cbfs.Enums.AppState.DriveMounted
                    | Cbfs.Enums.AppState.NetworkAvailable
                    | Cbfs.Enums.AppState.HasPendingActions) &&
                !appState.HasFlag(Cbfs.Enums.AppState.UserAuthenticated);
        }

        private void Remind()
        {
            this.messenger.Send(new ShowSystemTrayMessage(AppResources.Login_Reminder_Message, AppResources.Login_Reminder_Title));
        }

        /// <summary>
        /// Restart the reminder timer to make sure we wait for the full duration between now and the next reminder notification
        /// Not thread safe, intended to be called in remindIfNeededLock
        /// </summary>
        private void ResetTimer()
        {
            if (this.reminderTimer == null)
            {
                return;
            }

            this.reminderTimer.Stop();
            this.reminderTimer.Start();
        }
    }
}
