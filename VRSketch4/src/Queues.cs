using System;
using System.Collections.Generic;
using System.Threading;

namespace VRSketch4
{
    /// <summary>
    /// A thread-safe FIFO: producers enqueue at one end, a consumer thread blocks at the other.
    /// </summary>
    public class TwoEndedQueue<T>
    {
        readonly Queue<T> items = new Queue<T>();

        public void Enqueue(T item)
        {
            lock (items)
            {
                items.Enqueue(item);
                Monitor.Pulse(items);
            }
        }

        /// <summary>Waits until an item is there and removes it.</summary>
        public T BlockDequeue()
        {
            lock (items)
            {
                while (items.Count == 0)
                    Monitor.Wait(items);
                return items.Dequeue();
            }
        }

        public bool TryPeek(out T item)
        {
            lock (items)
            {
                bool any = items.Count > 0;
                item = any ? items.Peek() : default(T);
                return any;
            }
        }
    }

    /// <summary>An item whose memory size BoundedSizeQueue can estimate.</summary>
    public interface IBoundedSizeQueueMeasurable
    {
        long SizeEstimate { get; }
    }

    /// <summary>
    /// A thread-safe FIFO holding at most about 'max_size' bytes: the producer waits while it is
    /// full (an item is always accepted into an empty queue), the consumer never waits.
    /// </summary>
    public class BoundedSizeQueue<T> where T : IBoundedSizeQueueMeasurable
    {
        readonly Queue<T> items = new Queue<T>();
        readonly long max_size;
        long size;

        public BoundedSizeQueue(long max_size)
        {
            this.max_size = max_size;
        }

        public void LockEnqueue(T item)
        {
            LockEnqueue(item, bounded: true);
        }

        internal void LockEnqueue(T item, bool bounded)
        {
            long item_size = item.SizeEstimate;
            lock (items)
            {
                while (bounded && items.Count > 0 && size + item_size > max_size)
                    Monitor.Wait(items);
                items.Enqueue(item);
                size += item_size;
            }
        }

        /// <summary>The oldest item, or default (null) if the queue is empty.</summary>
        public T LockNonBlockingDequeue()
        {
            lock (items)
            {
                if (items.Count == 0)
                    return default(T);
                var item = items.Dequeue();
                size -= item.SizeEstimate;
                Monitor.PulseAll(items);
                return item;
            }
        }
    }

    /// <summary>
    /// "Early message mode" of a connection (a model streamed in at the start of a session, until
    /// textures are complete): the receiving thread queues the commands without waiting for the
    /// size bound, because the main thread is busy loading and the output thread is not started
    /// yet. After Done() the bound applies again.
    /// </summary>
    public class EarlyCache
    {
        volatile bool done;

        /// <summary>'send' is how to answer on the connection while the output thread is not
        /// running; no command received early needs an answer, so it is not used.</summary>
        public EarlyCache(Action<KBase> send)
        {
        }

        public void Th_Enqueue(QCommand command, BoundedSizeQueue<QCommand> in_queue)
        {
            in_queue.LockEnqueue(command, bounded: done);
        }

        public void Done()
        {
            done = true;
        }
    }
}
