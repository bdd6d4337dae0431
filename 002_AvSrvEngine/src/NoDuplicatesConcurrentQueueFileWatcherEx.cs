using System;
using System.Collections.Generic;
using System.IO;

namespace AvSrvEngine
{
    /// <summary>
    /// The event buffer of FileSystemWatcherEx: an event is refused while one of the same change to
    /// the same path is still queued.
    /// </summary>
    public class NoDuplicatesConcurrentQueueFileWatcherEx<T> : NoDuplicatesConcurrentQueue<T> where T : FileSystemEventArgs
    {
        public NoDuplicatesConcurrentQueueFileWatcherEx() : base(new SameChange())
        {
        }

        private class SameChange : IEqualityComparer<T>
        {
            public bool Equals(T x, T y)
            {
                return x.ChangeType == y.ChangeType && string.Equals(x.FullPath, y.FullPath, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(T e)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(e.FullPath);
            }
        }
    }
}
