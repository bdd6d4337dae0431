using System.Collections.Concurrent;

namespace AvSrvEngine
{
    /// <summary>
    /// ConcurrentQueue has no Clear on .NET Framework.
    /// </summary>
    public static class ConcurrentQueueExtensions
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out _))
            {
            }
        }
    }
}
