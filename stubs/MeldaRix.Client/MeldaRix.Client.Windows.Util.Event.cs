// Stand-in for the product's change-event channels: MeldaRix.Client.Windows.Util.Event.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Util.Event
{
    /// <summary>
    /// Something whose changes of a value can be subscribed to.
    /// </summary>
    public interface IChannelEventPublisher<T>
    {
        void Subscribe(Action<T> handler);

        void Subscribe(Func<T, Task> handler);

        void Unsubscribe(Action<T> handler);

        void Unsubscribe(Func<T, Task> handler);
    }

    /// <summary>
    /// Hands each published value to the receivers attached to it.
    /// </summary>
    public class ChannelEventSource<T>
    {
        internal event Action<T> Changed;

        public void PublishChangeEvent(T value)
        {
            Changed?.Invoke(value);
        }
    }

    /// <summary>
    /// Runs one handler on the given scheduler for every value its source publishes, until it is
    /// disposed.
    /// </summary>
    public class ChannelEventReceiver<T> : IDisposable
    {
        private readonly ChannelEventSource<T> source;
        private readonly TaskScheduler scheduler;
        private readonly Func<T, Task> handler;

        public ChannelEventReceiver(ChannelEventSource<T> source, TaskScheduler scheduler, Action<T> handler)
            : this(source, scheduler, value =>
            {
                handler(value);
                return Task.CompletedTask;
            })
        {
        }

        public ChannelEventReceiver(ChannelEventSource<T> source, TaskScheduler scheduler, Func<T, Task> handler)
        {
            this.source = source;
            this.scheduler = scheduler ?? TaskScheduler.Default;
            this.handler = handler;
            source.Changed += OnChanged;
        }

        private void OnChanged(T value)
        {
            Task.Factory.StartNew(() => handler(value), CancellationToken.None, TaskCreationOptions.None, scheduler).Unwrap();
        }

        public void Dispose()
        {
            source.Changed -= OnChanged;
        }
    }

    /// <summary>
    /// Keeps one receiver per subscribed handler, so a handler can be unsubscribed again.
    /// </summary>
    public class ChannelEventSubscriptionManager<T>
    {
        private readonly Dictionary<Delegate, ChannelEventReceiver<T>> receivers = new Dictionary<Delegate, ChannelEventReceiver<T>>();

        public void Subscribe(Action<T> handler, Func<Action<T>, ChannelEventReceiver<T>> createReceiver)
        {
            Add(handler, () => createReceiver(handler));
        }

        public void Subscribe(Func<T, Task> handler, Func<Func<T, Task>, ChannelEventReceiver<T>> createReceiver)
        {
            Add(handler, () => createReceiver(handler));
        }

        public void Unsubscribe(Action<T> handler)
        {
            Remove(handler);
        }

        public void Unsubscribe(Func<T, Task> handler)
        {
            Remove(handler);
        }

        private void Add(Delegate handler, Func<ChannelEventReceiver<T>> createReceiver)
        {
            lock (receivers)
            {
                if (!receivers.ContainsKey(handler))
                {
                    receivers[handler] = createReceiver();
                }
            }
        }

        private void Remove(Delegate handler)
        {
            lock (receivers)
            {
                if (receivers.TryGetValue(handler, out var receiver))
                {
                    receivers.Remove(handler);
                    receiver.Dispose();
                }
            }
        }
    }
}
