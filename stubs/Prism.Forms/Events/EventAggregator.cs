// Stands in for Prism.Core: the event aggregator and its pub/sub events.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    events[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }

    /// <summary>
    /// This token has no members, so disposing it is not possible, unlike Prism's
    /// SubscriptionToken, which unsubscribes on Dispose; only Unsubscribe removes a handler here.
    /// </summary>
    public class SubscriptionToken
    {
    }

    // Subscribers are held weakly, as Prism does by default: the handler of a collected object drops out.
    public abstract class EventBase
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        protected SubscriptionToken InternalSubscribe(Delegate action)
        {
            var subscription = new Subscription(action);
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }

            return subscription.Token;
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (subscriptions)
            {
                subscriptions.RemoveAll(subscription => subscription.Token == token);
            }
        }

        // A snapshot of the live handlers, taken before any of them runs.
        protected List<Delegate> GetLiveHandlers()
        {
            var handlers = new List<Delegate>();
            lock (subscriptions)
            {
                subscriptions.RemoveAll(subscription =>
                {
                    var handler = subscription.GetHandler();
                    if (handler != null)
                    {
                        handlers.Add(handler);
                    }

                    return handler == null;
                });
            }

            return handlers;
        }

        private class Subscription
        {
            private readonly Delegate staticHandler;
            private readonly WeakReference target;
            private readonly MethodInfo method;
            private readonly Type delegateType;

            public Subscription(Delegate handler)
            {
                if (handler.Target == null)
                {
                    staticHandler = handler;
                }
                else
                {
                    target = new WeakReference(handler.Target);
                    method = handler.Method;
                    delegateType = handler.GetType();
                }
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public Delegate GetHandler()
            {
                if (staticHandler != null)
                {
                    return staticHandler;
                }

                var liveTarget = target.Target;
                return liveTarget == null ? null : Delegate.CreateDelegate(delegateType, liveTarget, method);
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => InternalSubscribe(action);

        public void Publish()
        {
            foreach (Action handler in GetLiveHandlers())
            {
                handler();
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => InternalSubscribe(action);

        public void Publish(TPayload payload)
        {
            foreach (Action<TPayload> handler in GetLiveHandlers())
            {
                handler(payload);
            }
        }
    }
}
