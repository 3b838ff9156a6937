using System;
using System.Threading;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Background work: long-lived threads (Start), one-shot computations polled from the main
    /// thread (Compute), and jobs where only the latest request matters (Dispatcher). Exceptions
    /// in background work are logged, as the engine does for its own threads.
    /// </summary>
    public static class BkgndThread
    {
        /// <summary>Starts 'func' on a new background thread.</summary>
        public static Thread Start(ThreadStart func)
        {
            var thread = new Thread(() => Run(func)) { IsBackground = true };
            thread.Start();
            return thread;
        }

        internal static void Run(ThreadStart func)
        {
            try
            {
                func();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Computes a value on a pool thread; the main thread polls TryGetAnswer.</summary>
        public class Compute<T>
        {
            T answer;
            volatile bool done;

            public Compute(Func<T> func)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Run(() => answer = func());
                    done = true;
                });
            }

            /// <summary>False while the computation runs (then 'result' is default).</summary>
            public bool TryGetAnswer(out T result)
            {
                bool finished = done;
                result = finished ? answer : default(T);
                return finished;
            }
        }

        /// <summary>
        /// Runs the scheduled jobs one after the other on a pool thread. A job scheduled while
        /// another one still waits to start replaces it.
        /// </summary>
        public class Dispatcher
        {
            ThreadStart pending;
            bool running;

            public void Schedule(ThreadStart job)
            {
                Schedule(job, out _);
            }

            /// <summary>'replaced' is the waiting job that 'job' replaces, or null.</summary>
            public void Schedule(ThreadStart job, out ThreadStart replaced)
            {
                lock (this)
                {
                    replaced = pending;
                    pending = job;
                    if (running)
                        return;
                    running = true;
                }
                ThreadPool.QueueUserWorkItem(_ => RunPending());
            }

            void RunPending()
            {
                while (true)
                {
                    ThreadStart job;
                    lock (this)
                    {
                        job = pending;
                        pending = null;
                        if (job == null)
                        {
                            running = false;
                            return;
                        }
                    }
                    Run(job);
                }
            }
        }
    }
}

namespace BkgndThread
{
    /// <summary>The same Dispatcher, for the files that say 'using BkgndThread;'.</summary>
    public class Dispatcher : VRSketch4.BkgndThread.Dispatcher
    {
    }
}
