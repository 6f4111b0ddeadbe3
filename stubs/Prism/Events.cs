// Stand-in for Prism.Events (Prism.Core is not served here). Only the members that ExcelFlow calls:
// an aggregator that hands out one event object per type, and PubSubEvent<T> whose Publish runs the
// subscribers synchronously on the publisher's thread.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> _events = new Dictionary<Type, object>();

        public TEventType GetEvent<TEventType>() where TEventType : new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out object existing))
                {
                    existing = new TEventType();
                    _events.Add(typeof(TEventType), existing);
                }
                return (TEventType)existing;
            }
        }
    }

    public class SubscriptionToken : IDisposable
    {
        private Action _unsubscribe;

        public SubscriptionToken(Action unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            _unsubscribe?.Invoke();
            _unsubscribe = null;
        }
    }

    public class PubSubEvent<TPayload>
    {
        private readonly List<Tuple<Action<TPayload>, Predicate<TPayload>>> _subscriptions =
            new List<Tuple<Action<TPayload>, Predicate<TPayload>>>();

        public SubscriptionToken Subscribe(Action<TPayload> action, Predicate<TPayload> filter)
        {
            var subscription = Tuple.Create(action, filter);
            lock (_subscriptions)
            {
                // Here the action is held by a strong reference, so a subscriber keeps getting
                // events until its token is disposed. Prism by default holds a weak reference and
                // drops subscribers that have been collected.
                _subscriptions.Add(subscription);
            }
            return new SubscriptionToken(() =>
            {
                lock (_subscriptions)
                {
                    _subscriptions.Remove(subscription);
                }
            });
        }

        public void Publish(TPayload payload)
        {
            Tuple<Action<TPayload>, Predicate<TPayload>>[] subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.ToArray();
            }
            foreach (var subscription in subscriptions.Where(s => s.Item2 == null || s.Item2(payload)))
            {
                subscription.Item1(payload);
            }
        }
    }
}
