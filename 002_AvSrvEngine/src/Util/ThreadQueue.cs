/*
 * Runs worker threads in a fixed number of slots, reusing a slot once its thread is missing or
 * finished. Each thread starts at below-normal priority and receives the queue itself as its
 * parameter, so the worker can poll IsCancelled; Stop only sets that flag. Callers pair Start or
 * StartAll with WaitForFreeThread or WaitForAllThreads to throttle or finish work.
 */
using System.Linq;
using System.Threading;

namespace AvSrvEngine.Util
{
    public class ThreadQueue
    {
        public ThreadQueue(int capacity)
        {
            _threads = new Thread[capacity];
        }

        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Starts one thread in the first free slot; when every slot is busy it starts nothing and
        /// returns false.
        /// </summary>
        public bool Start(ParameterizedThreadStart action)
        {
            IsCancelled = false;
            for (int i = 0; i < _threads.Length; i++)
            {
                if (_threads[i] == null || !_threads[i].IsAlive)
                {
                    _threads[i] = new Thread(action);
                    _threads[i].Priority = ThreadPriority.BelowNormal;
                    _threads[i].Start(this);
                    return true;
                }
            }
            
            return false;
        }

        public void StartAll(ParameterizedThreadStart action)
        {
            IsCancelled = false;
            for (int i = 0; i < _threads.Length; i++)
            {
                if (_threads[i] == null || !_threads[i].IsAlive)
                {
                    _threads[i] = new Thread(action);
                    _threads[i].Priority = ThreadPriority.BelowNormal;
                    _threads[i].Start(this);
                }
            }
        }

        public void WaitForFreeThread()
        {
            while (true)
            {
                foreach (Thread thread in _threads)
                {
                    if (thread == null || !thread.IsAlive)
                        return;
                }
                // Yields the time slice between polls; the loop spins until some slot is free.
                Thread.Sleep(0);
            }
        }

        public void WaitForAllThreads()
        {
            foreach (Thread thread in _threads)
            {
                // Join blocks until each live thread ends.
                if (thread != null && thread.IsAlive)
                    thread.Join();
            }
        }

        public void Stop()
        {
            IsCancelled = true;
        }

        private Thread[] _threads;
    }
}
