using System.Collections.Concurrent;

namespace Lens_Driver_Firmware_Flash_Utility.Logic
{
    /// <summary>
    /// A queue that holds at most limit items; enqueueing onto a full queue drops the oldest.
    /// </summary>
    public class FixedSizedQueue<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly int _limit;

        public FixedSizedQueue(int limit)
        {
            _limit = limit;
        }

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            T dropped;
            while (_queue.Count > _limit && _queue.TryDequeue(out dropped)) { }
        }

        public bool TryDequeue(out T item)
        {
            return _queue.TryDequeue(out item);
        }
    }
}
