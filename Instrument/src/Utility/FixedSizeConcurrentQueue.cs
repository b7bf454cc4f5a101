/*
 * Bounds a ConcurrentQueue by trimming from the front right after each Enqueue; enumeration passes
 * straight through to the inner queue.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// A thread-safe queue that keeps at most Limit items, dropping the oldest.
    /// </summary>
    public class FixedSizeConcurrentQueue<T> : IEnumerable<T>
    {
        private readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();

        public int Limit { get; set; }

        public void Enqueue(T item)
        {
            queue.Enqueue(item);
            // Limit starts at 0, so unless it is set, every item is removed as soon as it is
            // added.
            while (queue.Count > Limit && queue.TryDequeue(out _))
            {
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
