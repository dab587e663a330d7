namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using log4net;

    /// <summary>
    /// Workers requested once and started for each job: a worker runs its callback on a pool
    /// thread, one start after the other in the order of the starts.
    /// </summary>
    public static class MTBThreadPool
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly List<Worker> s_Workers = new List<Worker>();

        /// <summary>
        /// Requests a worker for the callback; the ID starts it.
        /// </summary>
        public static int RequestThread(WaitCallback callback)
        {
            lock (s_Workers)
            {
                s_Workers.Add(new Worker(callback));
                return s_Workers.Count - 1;
            }
        }

        /// <summary>
        /// Runs the worker's callback once with the state, after the runs started before.
        /// </summary>
        public static void StartThread(int threadId, object state)
        {
            Worker worker;
            lock (s_Workers)
            {
                worker = s_Workers[threadId];
            }
            worker.Start(state);
        }

        private class Worker
        {
            private readonly WaitCallback m_Callback;

            private readonly Queue<object> m_States = new Queue<object>();

            private bool m_Running;

            public Worker(WaitCallback callback)
            {
                m_Callback = callback;
            }

            public void Start(object state)
            {
                lock (m_States)
                {
                    m_States.Enqueue(state);
                    if (m_Running)
                    {
                        return;
                    }
                    m_Running = true;
                }
                ThreadPool.QueueUserWorkItem(Run);
            }

            private void Run(object unused)
            {
                while (true)
                {
                    object state;
                    lock (m_States)
                    {
                        if (m_States.Count == 0)
                        {
                            m_Running = false;
                            return;
                        }
                        state = m_States.Dequeue();
                    }
                    try
                    {
                        m_Callback(state);
                    }
                    catch (Exception e)
                    {
                        log.Error("Worker " + m_Callback.Method.Name + " failed", e);
                    }
                }
            }
        }
    }
}
