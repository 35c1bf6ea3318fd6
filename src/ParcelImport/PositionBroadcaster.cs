/*
 * Fans each published location out to every subscribed observer through a lock-guarded list that
 * Subscribe adds to, Publish and Complete read, and each returned subscription's Dispose removes
 * from. Publish and Complete copy the list under the lock and then call observers outside it, so
 * observer code never runs while the lock is held and may subscribe or unsubscribe freely.
 */
using Core;
using System;
using System.Collections.Generic;

namespace ParcelImport
{
    internal sealed class PositionBroadcaster : IObservable<LocationFix>
    {
        private sealed class Subscription : IDisposable
        {
            private PositionBroadcaster owner;
            private IObserver<LocationFix> observer;
            private bool disposed;

            public Subscription(PositionBroadcaster owner, IObserver<LocationFix> observer)
            {
                this.owner = owner;
                this.observer = observer;
            }

            public void Dispose()
            {
                // This guard makes a second Dispose a no-op, so it cannot remove another entry for
                // the same observer.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                this.owner.Unsubscribe(observer);
            }
        }

        private readonly object sync = new object();
        private readonly List<IObserver<LocationFix>> observers = new List<IObserver<LocationFix>>();

        public IDisposable Subscribe(IObserver<LocationFix> observer)
        {
            lock (sync)
            {
                // Duplicates are allowed: an observer added twice is notified twice, and each
                // subscription removes one entry.
                observers.Add(observer);
            }

            return new Subscription(this, observer);
        }

        public void Publish(LocationFix location)
        {
            IObserver<LocationFix>[] snapshot;

            lock (sync)
            {
                snapshot = observers.ToArray();
            }

            foreach (var observer in snapshot)
            {
                observer.OnNext(location);
            }
        }

        public void Complete()
        {
            IObserver<LocationFix>[] snapshot;

            lock (sync)
            {
                snapshot = observers.ToArray();
                // After clearing, later Dispose calls find nothing to remove, and later Publish
                // calls reach no one until new subscriptions arrive.
                observers.Clear();
            }

            foreach (var observer in snapshot)
            {
                observer.OnCompleted();
            }
        }

        private void Unsubscribe(IObserver<LocationFix> observer)
        {
            lock (sync)
            {
                observers.Remove(observer);
            }
        }
    }

    internal sealed class ActionObserver : IObserver<LocationFix>
    {
        private Action<LocationFix> onNext;
        
        public ActionObserver(Action<LocationFix> onNext)
        {
            this.onNext = onNext;
        }

        /// <summary>
        /// Completion and errors are ignored; only OnNext forwards to the callback.
        /// </summary>
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(LocationFix location)
        {
            onNext(location);
        }
    }
}
