/*
 * Wraps a FileSystemWatcher so that change, creation and rename notifications are queued and
 * handed to All handlers by a background consumer task. Deletions and watcher errors are forwarded
 * straight from the watcher's callbacks. Enabling builds a fresh queue and cancellation source and
 * starts the consumer; disabling cancels it, and anything still queued is dropped. Each public
 * event attaches its internal handler to the watcher only for its first subscriber and detaches it
 * when none remain. A rejected enqueue is reported to Error handlers as an overflow exception.
 * Other properties pass straight through to the inner watcher.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AvSrvEngine
{
    /// <summary>
    /// Used here only as the payload of an Error notification when the buffer rejects an event; it
    /// is passed to handlers, not thrown.
    /// </summary>
    internal class EventQueueOverflowException : Exception
    {
        public EventQueueOverflowException()
        {
        }

        public EventQueueOverflowException(string message) : base(message)
        {
        }
    }

    public class FileSystemWatcherEx : Component
    {
        private readonly FileSystemWatcher _watcher;

        // Holds the changes that the watched directory went through
        // when the buffer is not processed fast enough.
        private BlockingCollection<FileSystemEventArgs> _fileSystemEventBuffer;
        /// <summary>
        /// Replaced every time EnableRaisingEvents actually changes. Cancelling it ends the
        /// consumer task that captured it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Combined handlers of All. While it is null, BufferEvent is not attached to the watcher.
        /// </summary>
        private FileSystemEventHandler _onAllChangesHandler;
        private ErrorEventHandler _onErrorHandler;
        private FileSystemEventHandler _onDeletedHandler;
        public FileSystemWatcherEx()
        {
            _watcher = new FileSystemWatcher();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Ends the consumer task and releases the watcher's handle.
                _cancellationTokenSource?.Cancel();
                _watcher.Dispose();
            }
            base.Dispose(disposing);
        }

        // Turns the file system watcher on or off.
        // While off, calling this property won't lead into anything
        // and the internal event buffer will be cleared.
        // When on, buffered events will be passed to the respective
        // handlers within the configured intervals.
        // If not all change events should be removed while the component
        // is off, the buffer needs to be handled differently.
        public bool EnableRaisingEvents
        {
            get { return _watcher.EnableRaisingEvents; }
            set
            {
                // Setting the current value again returns early, so the running consumer and its
                // buffer are kept.
                if (_watcher.EnableRaisingEvents == value)
                {
                    return;
                }

                // clear all buffered events
                if (_cancellationTokenSource != null)
                {
                    // Stops the previous consumer, which holds its own reference to the old
                    // buffer, so that buffer's unread events are discarded.
                    _cancellationTokenSource.Cancel();
                }
                // A new buffer is made on both enable and disable. While disabled the watcher
                // raises nothing, so this buffer stays empty until the next enable.
                _fileSystemEventBuffer = new BlockingCollection<FileSystemEventArgs>(new NoDuplicatesConcurrentQueueFileWatcherEx<FileSystemEventArgs>());
                _cancellationTokenSource = new CancellationTokenSource();

                // The watcher is switched on only after the new buffer and source exist, so the
                // first event lands in the buffer the new consumer reads.
                _watcher.EnableRaisingEvents = value;
                if (value)
                {
                    RaiseBufferedEventsUntilCancelled();
                }
            }
        }

        public event FileSystemEventHandler All
        {
            add
            {
                if (_onAllChangesHandler == null)
                {
                    // Deleted is not part of All; deletions have their own unbuffered event.
                    _watcher.Changed += BufferEvent;
                    _watcher.Created += BufferEvent;
                    _watcher.Renamed += BufferEvent;
                }
                _onAllChangesHandler += value;
            }
            remove
            {
                if (_onAllChangesHandler != null)
                {
                    _onAllChangesHandler -= value;
                }
                // BufferEvent is detached after the last handler is removed.
                if (_onAllChangesHandler == null)
                {
                    _watcher.Changed -= BufferEvent;
                    _watcher.Created -= BufferEvent;
                    _watcher.Renamed -= BufferEvent;
                }
            }
        }
        public event FileSystemEventHandler Deleted
        {
            add
            {
                if (_onDeletedHandler == null)
                {
                    _watcher.Deleted += DeletedEvent;
                }
                _onDeletedHandler += value;
            }
            remove
            {
                _onDeletedHandler -= value;
                if (_onDeletedHandler == null)
                {
                    _watcher.Deleted -= DeletedEvent;
                }
            }
        }

        /// <summary>
        /// Deletions skip the buffer and reach handlers on the watcher's callback thread, or
        /// through SynchronizingObject when it requires marshalling.
        /// </summary>
        private void DeletedEvent(object sender, FileSystemEventArgs e)
        {
            InvokeHandlerDelete(_onDeletedHandler, e);
        }
        private void InvokeHandlerDelete(FileSystemEventHandler eventHandler, FileSystemEventArgs e)
        {
            if (eventHandler != null)
            {
                if (_watcher.SynchronizingObject != null && _watcher.SynchronizingObject.InvokeRequired)
                {
                    _watcher.SynchronizingObject.BeginInvoke(eventHandler, new object[] { this, e });
                }
                else
                {
                    eventHandler.Invoke(this, e);
                }
            }
        }
        /// <summary>
        /// BlockingCollection throws InvalidOperationException when adding has been completed or
        /// the underlying collection refuses the item. Both cases come back as false here, as does
        /// a full bounded collection.
        /// </summary>
        private bool AddItem<T>(BlockingCollection<T> blockingCollection, T item)
        {
            try
            {
                return blockingCollection.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private bool RemoveItem<T>(BlockingCollection<T> blockingCollection, T item)
        {
            try
            {
                T value;
                return blockingCollection.TryTake(out value);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on the watcher's callback thread and only enqueues, so the callback stays short. A
        /// rejected item becomes an Error notification instead of reaching All handlers.
        /// </summary>
        private void BufferEvent(object sender, FileSystemEventArgs e)
        {
            if (!AddItem(_fileSystemEventBuffer, e))
            {
                var exception = new EventQueueOverflowException(string.Format("Event queue size {0} events exceeded.", _fileSystemEventBuffer.BoundedCapacity));
                InvokeHandler(_onErrorHandler, new ErrorEventArgs(exception));
            }
        }

        private void RaiseBufferedEventsUntilCancelled()
        {
            // Runs on a pool thread. Handlers for All are called from here, not from the watcher's
            // thread.
            // The consumer keeps the source and buffer it was started with; re-enabling replaces
            // the fields for the next consumer.
            var cancellationTokenSource = _cancellationTokenSource;
            var fileSystemEventBuffer = _fileSystemEventBuffer;
            Task tmp = Task.Factory.StartNew(() =>
            {
                // GetConsumingEnumerable blocks until an item arrives or the token is cancelled.
                // Cancellation throws OperationCanceledException, and this condition then ends the
                // task.
                while (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        foreach (var e in fileSystemEventBuffer.GetConsumingEnumerable(cancellationTokenSource.Token))
                        {
                            // Checked for each item because handlers can be removed while the
                            // consumer runs. An item taken while no handler is attached is
                            // dropped.
                            if (_onAllChangesHandler != null)
                            {
                                InvokeHandler(_onAllChangesHandler, e);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // If the _cancellationTokenSource was canceled while waiting 
                        // for new events, just move on.
                    }
                    catch (Exception)
                    {
                        if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
                        {
                            // A handler exception is swallowed and another consumer task takes
                            // over from this one, provided the source has not been cancelled.
                            RaiseBufferedEventsUntilCancelled();
                            return;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// When a synchronizing object needs marshalling, BeginInvoke queues the handler without
        /// waiting for it. Otherwise the handler runs on the caller's thread, which for All is the
        /// consumer task.
        /// </summary>
        private void InvokeHandler(FileSystemEventHandler eventHandler, FileSystemEventArgs e)
        {
            if (eventHandler != null)
            {
                if (_watcher.SynchronizingObject != null && _watcher.SynchronizingObject.InvokeRequired)
                {
                    _watcher.SynchronizingObject.BeginInvoke(eventHandler, new object[] { this, e });
                }
                else
                {
                    eventHandler.Invoke(this, e);
                }
            }
        }

        public event ErrorEventHandler Error
        {
            add
            {
                if (_onErrorHandler == null)
                {
                    // Attached only for the first Error subscriber. Queue overflows reach the same
                    // handlers through BufferEvent, whether or not this is attached.
                    _watcher.Error += FileSystemWatcher_Error;
                }
                _onErrorHandler += value;
            }
            remove
            {
                _onErrorHandler -= value;

                if (_onErrorHandler == null)
                {
                    _watcher.Error -= FileSystemWatcher_Error;
                }
            }
        }

        /// <summary>
        /// Watcher errors, such as its own internal buffer overflowing, go to Error handlers
        /// directly, not through the queue.
        /// </summary>
        private void FileSystemWatcher_Error(object sender, ErrorEventArgs e)
        {
            InvokeHandler(_onErrorHandler, e);
        }

        private void InvokeHandler(ErrorEventHandler eventHandler, ErrorEventArgs e)
        {
            if (eventHandler != null)
            {
                if (_watcher.SynchronizingObject != null && _watcher.SynchronizingObject.InvokeRequired)
                {
                    _watcher.SynchronizingObject.BeginInvoke(eventHandler, new object[] { this, e });
                }
                else
                {
                    eventHandler.Invoke(this, e);
                }
            }
        }


        #region "FileSystemWatcher Pass through Members"
        public string Filter
        {
            get { return _watcher.Filter; }
            set { _watcher.Filter = value; }
        }

        public bool IncludeSubdirectories
        {
            get { return _watcher.IncludeSubdirectories; }
            set { _watcher.IncludeSubdirectories = value; }
        }

        /// <summary>
        /// Size of the inner watcher's notification buffer, separate from the queue held by this
        /// class.
        /// </summary>
        public int InternalBufferSize
        {
            get { return _watcher.InternalBufferSize; }
            set { _watcher.InternalBufferSize = value; }
        }

        public NotifyFilters NotifyFilter
        {
            get { return _watcher.NotifyFilter; }
            set { _watcher.NotifyFilter = value; }
        }

        public string Path
        {
            get { return _watcher.Path; }
            set { _watcher.Path = value; }
        }

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return _watcher.SynchronizingObject; }
            set { _watcher.SynchronizingObject = value; }
        }
        #endregion

        /// <summary>
        /// Forwarded to the inner watcher, so a site assigned to this component is stored on the
        /// watcher.
        /// </summary>
        public override ISite Site
        {
            get { return _watcher.Site; }
            set { _watcher.Site = value; }
        }

        public string SettingsTempDir { get; set; }
        public string SettingsTempDirectory { get; set; }
    }
}
