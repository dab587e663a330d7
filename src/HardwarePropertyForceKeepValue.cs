/*
 * Re-issues the last started value when later readings show the hardware has moved away from it.
 * Start records the requested value and opens a grace window during which readings are not
 * compared. After the window, a reading that differs from the recorded value by at least Tolerance
 * turns that value back into a new request. The window and the check only advance when a new
 * reading is set.
 */
using System;
using System.Diagnostics;

namespace ZENLELIO.MTB.MicControl
{
    public class HardwarePropertyForceKeepValue : HardwarePropertyWithPolling
    {
        private Int32? m_LastRequestedValue;
        private readonly Object m_LockRequest = new Object();

        private Int32 m_TimeForMoving;
        private Stopwatch m_MovingTimer;

        public HardwarePropertyForceKeepValue()
        {
            m_LastRequestedValue = null;
            // Default grace window of 100 ms; TimeToIdle sets it in seconds, so 0.25 gives 250 ms.
            m_TimeForMoving = 100;
            m_MovingTimer = new Stopwatch();
        }

        public double TimeToIdle
        {
            set
            {
                m_TimeForMoving = (int)(value * 1000);
            }
        }

        public override Int32 CurrentValue
        {
            get
            {
                return base.CurrentValue;
            }
            set
            {
                // Runs first, so the polling target and the current value are updated before the
                // comparison below.
                base.CurrentValue = value;

                lock (m_LockRequest)
                {
                    // The first reading after the window has passed closes the window.
                    if (m_MovingTimer.IsRunning && m_TimeForMoving < m_MovingTimer.ElapsedMilliseconds)
                    {
                        m_MovingTimer.Reset();
                    }

                    if (!m_MovingTimer.IsRunning && m_LastRequestedValue.HasValue && Math.Abs(m_LastRequestedValue.Value - CurrentValue) >= Tolerance)
                    {
                        if (!MustMove)
                        {
                            // Example: Tolerance 2 and recorded 100; a reading of 103 after the
                            // window requests 100 again. A request already pending takes
                            // precedence, and the record is dropped in either case, so the next
                            // Start must record a value anew.
                            RequestedValue = m_LastRequestedValue.Value;
                        }
                        m_LastRequestedValue = null;
                    }
                }
            }
        }

        public override void Start()
        {
            lock (m_LockRequest)
            {
                if (MustMove)
                {
                    // Recorded before base.Start, because its Reset clears the request.
                    m_LastRequestedValue = RequestedValue;
                    m_MovingTimer.Restart();
                }
            }
            base.Start();
        }
    }
}
