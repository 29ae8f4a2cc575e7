/*
 * Keeps a list of string observers and sends each message given to NotifyObservers to every one of
 * them, in the order they subscribed. Subscribe returns a handle whose Dispose removes that
 * observer again. Only subclasses can send messages, and OnError and OnCompleted are never called.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.ApplicationApprovalWorkflow.Common
{
    /// <summary>
    /// Sends each message to every observer subscribed at that time.
    /// </summary>
    public class Observable : IObservable<string>
    {
        private readonly List<IObserver<string>> _observers = new List<IObserver<string>>();

        public IDisposable Subscribe(IObserver<string> observer)
        {
            // Duplicates are not checked. An observer subscribed twice gets each message twice,
            // and each handle's Dispose removes one entry.
            _observers.Add(observer);
            return new Subscription(() => _observers.Remove(observer));
        }

        protected void NotifyObservers(string message)
        {
            // The loop runs over a snapshot, so an observer can subscribe or unsubscribe inside
            // OnNext without breaking it. Such a change takes effect from the next message.
            foreach (var observer in _observers.ToArray())
            {
                observer.OnNext(message);
            }
        }

        private class Subscription : IDisposable
        {
            private readonly Action _unsubscribe;

            public Subscription(Action unsubscribe)
            {
                _unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                _unsubscribe();
            }
        }
    }
}
