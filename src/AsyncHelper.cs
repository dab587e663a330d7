namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Reflection;
    using log4net;

    /// <summary>
    /// Calls event subscribers without waiting for them. The calls are made one after the other
    /// on one worker, so each subscriber gets the events in the order they were fired.
    /// </summary>
    public static class AsyncHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly int s_Worker = MTBThreadPool.RequestThread(Invoke);

        /// <summary>
        /// Calls the delegate with the arguments later; a subscriber that throws is logged.
        /// </summary>
        public static void FireAndForgetRaw(Delegate d, object[] args)
        {
            if (d == null)
            {
                throw new ArgumentNullException("d");
            }
            MTBThreadPool.StartThread(s_Worker, new object[] { d, args });
        }

        /// <summary>
        /// Logs the failure of an event delivery.
        /// </summary>
        public static void TraceEventException(Exception e, Delegate evt)
        {
            log.Warn("Event subscriber failed and was removed", e);
        }

        private static void Invoke(object state)
        {
            object[] call = (object[])state;
            Delegate d = (Delegate)call[0];
            try
            {
                d.DynamicInvoke((object[])call[1]);
            }
            catch (TargetInvocationException e)
            {
                log.Warn("Event subscriber " + d.Method.Name + " failed", e.InnerException);
            }
        }
    }
}
