using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace AvSrvEngine
{
    /// <summary>
    /// First-in first-out store for a BlockingCollection that refuses an item while an equal one is
    /// still queued (TryAdd returns false, so BlockingCollection.TryAdd throws
    /// InvalidOperationException). Once taken, the item may be queued again.
    /// </summary>
    public class NoDuplicatesConcurrentQueue<T> : IProducerConsumerCollection<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly HashSet<T> _queued;

        public NoDuplicatesConcurrentQueue() : this(EqualityComparer<T>.Default)
        {
        }

        protected NoDuplicatesConcurrentQueue(IEqualityComparer<T> comparer)
        {
            _queued = new HashSet<T>(comparer);
        }

        public bool TryAdd(T item)
        {
            lock (_queue)
            {
                if (!_queued.Add(item))
                {
                    return false;
                }
                _queue.Enqueue(item);
                return true;
            }
        }

        public bool TryTake(out T item)
        {
            lock (_queue)
            {
                if (_queue.Count == 0)
                {
                    item = default(T);
                    return false;
                }
                item = _queue.Dequeue();
                _queued.Remove(item);
                return true;
            }
        }

        public int Count
        {
            get { lock (_queue) return _queue.Count; }
        }

        public object SyncRoot => _queue;

        public bool IsSynchronized => false;

        public T[] ToArray()
        {
            lock (_queue) return _queue.ToArray();
        }

        public void CopyTo(T[] array, int index)
        {
            ToArray().CopyTo(array, index);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ToArray().CopyTo(array, index);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
