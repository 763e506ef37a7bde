// Stand-in for Prism.Events (Prism is not served by the registry): an event aggregator holding
// one event object per type, whose subscribers run on the publisher's thread, on the thread pool,
// or on the thread that made the aggregator (the window's), through its synchronization context.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        /// <summary>The synchronization context of the thread that made the aggregator, on which UIThread subscribers run.</summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType { SynchronizationContext = _context };
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private readonly List<Tuple<Action<object>, ThreadOption>> _subscribers = new List<Tuple<Action<object>, ThreadOption>>();

        /// <summary>The context that UIThread subscribers run on; without one they run on the publisher's thread.</summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        protected void InternalSubscribe(Action<object> action, ThreadOption threadOption)
        {
            lock (_subscribers)
            {
                _subscribers.Add(Tuple.Create(action, threadOption));
            }
        }

        protected void InternalPublish(object payload)
        {
            Tuple<Action<object>, ThreadOption>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                if (subscriber.Item2 == ThreadOption.BackgroundThread)
                {
                    ThreadPool.QueueUserWorkItem(_ => subscriber.Item1(payload));
                }
                else if (subscriber.Item2 == ThreadOption.UIThread && SynchronizationContext != null && SynchronizationContext.Current != SynchronizationContext)
                {
                    SynchronizationContext.Post(_ => subscriber.Item1(payload), null);
                }
                else
                {
                    subscriber.Item1(payload);
                }
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        /// <summary>
        /// Subscribers are held strongly whatever keepSubscriberReferenceAlive says.
        /// </summary>
        public void Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false)
        {
            InternalSubscribe(_ => action(), threadOption);
        }

        public void Publish()
        {
            InternalPublish(null);
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        /// <summary>
        /// Subscribers are held strongly whatever keepSubscriberReferenceAlive says.
        /// </summary>
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false)
        {
            InternalSubscribe(payload => action((TPayload)payload), threadOption);
        }

        public void Publish(TPayload payload)
        {
            InternalPublish(payload);
        }
    }
}
