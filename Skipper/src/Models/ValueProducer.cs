/*
 * ValueProducer keeps the latest value and pushes it to subscribers, each wrapped in an
 * ObserverProducer that is also the handle to unsubscribe. A lock guards the observer list during
 * subscribe and remove, while notification runs over a snapshot taken outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skipper.Models
{
    public class ObserverProducer<T> : IDisposable
    {
        /// <summary>
        /// Weak, so a subscription handle does not keep the producer alive; Dispose does nothing
        /// once the producer is gone.
        /// </summary>
        public WeakReference<ValueProducer<T>> Producer { get; internal set; }
        public IObserver<T> Observer { get; internal set; }

        public void Dispose()
        {
            if (Producer.TryGetTarget(out var producer))
                producer.Remove(this);
        }

        internal void TryInvoke(T newValue)
        {
            Observer.OnNext(newValue);
        }
    }

    public abstract class ValueProducer<T> : IObservable<T>
    {
        private readonly List<ObserverProducer<T>> _observers = new List<ObserverProducer<T>>();

        public T Value { get; protected set; }

        protected int ObserverCount => _observers.Count;

        protected void OnValueChanged(T newValue)
        {
            Value = newValue;
            List<ObserverProducer<T>> observers;
            lock (_observers)
            {
                // Copy under the lock so observers may subscribe or dispose from inside OnNext
                // without changing the list being iterated.
                observers = _observers.ToList();
            }
            foreach (var observer in observers)
            {
                observer.TryInvoke(newValue);
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            var observerProducer = new ObserverProducer<T>
            {
                Producer = new WeakReference<ValueProducer<T>>(this),
                Observer = observer
            };
            lock (_observers)
            {
                _observers.Add(observerProducer);
            }
            return observerProducer;
        }

        internal void Remove(ObserverProducer<T> observerProducer)
        {
            lock (_observers)
            {
                _observers.Remove(observerProducer);
            }
        }
    }
}
