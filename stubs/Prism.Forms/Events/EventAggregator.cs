// Stands in for Prism.Events (Prism.Core): IEventAggregator, EventAggregator, PubSubEvent<T>,
// SubscriptionToken, written from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Keeps one instance per event type, as Prism does.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    // The new event gets no synchronisation context here, unlike Prism's
                    // aggregator, which hands each new event the context it captured.
                    existing = new TEventType();
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    /// <summary>
    /// Empty in this stub; Prism's EventBase also holds the subscriptions and offers Unsubscribe
    /// and Contains by SubscriptionToken.
    /// </summary>
    public abstract class EventBase
    {
    }

    /// <summary>
    /// Identifies one subscription; the app only stores it.
    /// </summary>
    public sealed class SubscriptionToken
    {
        /// <summary>
        /// Unlike Prism, whose token is disposable and unsubscribes on Dispose, this token carries
        /// no callback and cannot end its subscription.
        /// </summary>
        internal SubscriptionToken()
        {
        }
    }

    /// <summary>
    /// Publish/subscribe on the publisher's thread. Like Prism's default subscription, the
    /// subscriber is held weakly: a view model that is gone stops receiving events.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private sealed class Subscription
        {
            public SubscriptionToken Token;
            public WeakReference Target;   // null for a static method
            public MethodInfo Method;

            public Action<TPayload> GetAction()
            {
                if (Target == null)
                {
                    return (Action<TPayload>)Method.CreateDelegate(typeof(Action<TPayload>));
                }
                var target = Target.Target;
                return target == null ? null : (Action<TPayload>)Method.CreateDelegate(typeof(Action<TPayload>), target);
            }

            public bool Matches(Action<TPayload> action)
            {
                return Method == action.Method && (Target == null ? action.Target == null : ReferenceEquals(Target.Target, action.Target));
            }
        }

        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            var subscription = new Subscription
            {
                Token = new SubscriptionToken(),
                Target = action.Target == null ? null : new WeakReference(action.Target),
                Method = action.Method
            };
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }
            return subscription.Token;
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (_subscriptions)
            {
                var subscription = _subscriptions.FirstOrDefault(s => s.Matches(subscriber));
                if (subscription != null)
                {
                    _subscriptions.Remove(subscription);
                }
            }
        }

        public void Publish(TPayload payload)
        {
            var actions = new List<Action<TPayload>>();
            lock (_subscriptions)
            {
                // Collects the live subscribers and drops the ones whose target was collected.
                for (var i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = _subscriptions[i].GetAction();
                    if (action == null)
                    {
                        _subscriptions.RemoveAt(i);
                    }
                    else
                    {
                        actions.Insert(0, action);
                    }
                }
            }
            foreach (var action in actions)
            {
                action(payload);
            }
        }
    }
}
