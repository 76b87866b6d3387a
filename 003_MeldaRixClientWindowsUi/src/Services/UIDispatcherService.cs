/*
 * Runs actions on the WPF UI thread through MvvmLight's DispatcherHelper. The CheckBeginInvoke
 * methods queue an action without waiting and map the caller's priority enum onto the helper's.
 * RunAsync runs the action inline when already on the UI thread. Otherwise it queues the action
 * and returns a task that becomes true on completion or false on abort.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
   public class UIDispatcherService : IUIDispatcherService
   {
      public void CheckBeginInvokeOnUI(Action action)
      {
         DispatcherHelper.CheckBeginInvokeOnUI(action, UiThreadPriority.Normal);
      }

      public void CheckBeginInvokeOnUI(Action action, UiDispatcherPriority priority)
      {
         DispatcherHelper.CheckBeginInvokeOnUI(action, ToThreadPriority(priority));
      }

      public Task<bool> RunAsync(Action action)
      {
         if (action == null)
         {
            // A null action completes as false without touching the dispatcher.
            return Task.FromResult(false);
         }

         if (DispatcherHelper.UIDispatcher == null)
         {
            throw new InvalidOperationException("The DispatcherHelper is not initialized");
         }

         if (DispatcherHelper.UIDispatcher.CheckAccess())
         {
            // On the UI thread, an exception from the action escapes RunAsync directly instead of
            // faulting the returned task.
            action();
            return Task.FromResult(true);
         }

         var op = DispatcherHelper.UIDispatcher.BeginInvoke(action);
         var waiter = new TaskCompletionSource<bool>();

         // TrySetResult lets only the first outcome win, so later events or the status checks
         // below cannot throw.
         op.Aborted += (s, e) => { waiter.TrySetResult(false); };

         op.Completed += (s, e) => { waiter.TrySetResult(true); };

         // The status is checked after the handlers are attached, to catch an operation that
         // finished or aborted before it could be observed.
         if (op.Status == DispatcherOperationStatus.Completed)
         {
            waiter.TrySetResult(true);
         }
         else if (op.Status == DispatcherOperationStatus.Aborted)
         {
            waiter.TrySetResult(false);
         }

         return waiter.Task;
      }

      public bool IsInitialized()
      {
         return DispatcherHelper.UIDispatcher != null;
      }

      private UiThreadPriority ToThreadPriority(UiDispatcherPriority priority)
      {
         switch (priority)
         {
            case UiDispatcherPriority.Low:
               return UiThreadPriority.Low;
            case UiDispatcherPriority.High:
               return UiThreadPriority.High;
            // Any value that is not mapped falls back to Normal.
            default:
               return UiThreadPriority.Normal;
         }
      }
   }
}
