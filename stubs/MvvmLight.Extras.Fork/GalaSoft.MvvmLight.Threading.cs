// Stand-in for the product's fork of MvvmLight: GalaSoft.MvvmLight.Threading (DispatcherHelper with UiThreadPriority).
extern alias MvvmLightExtras;

using System;
using System.Windows.Threading;
using PackageDispatcherHelper = MvvmLightExtras::GalaSoft.MvvmLight.Threading.DispatcherHelper;

namespace GalaSoft.MvvmLight.Threading
{
    public enum UiThreadPriority
    {
        Low,
        Normal,
        High
    }

    /// <summary>
    /// MvvmLight's DispatcherHelper, with a priority for actions queued from another thread.
    /// </summary>
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher => PackageDispatcherHelper.UIDispatcher;

        public static void Initialize()
        {
            PackageDispatcherHelper.Initialize();
        }

        public static void CheckBeginInvokeOnUI(Action action)
        {
            PackageDispatcherHelper.CheckBeginInvokeOnUI(action);
        }

        /// <summary>
        /// Runs the action at once on the UI thread, otherwise queues it there at the given priority.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action, UiThreadPriority priority)
        {
            if (action == null)
            {
                return;
            }

            if (UIDispatcher == null)
            {
                throw new InvalidOperationException("The DispatcherHelper is not initialized.");
            }

            if (UIDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                UIDispatcher.BeginInvoke(action, ToDispatcherPriority(priority));
            }
        }

        private static DispatcherPriority ToDispatcherPriority(UiThreadPriority priority)
        {
            switch (priority)
            {
                case UiThreadPriority.Low:
                    return DispatcherPriority.Background;
                case UiThreadPriority.High:
                    return DispatcherPriority.Send;
                default:
                    return DispatcherPriority.Normal;
            }
        }
    }
}
