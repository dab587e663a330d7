/*
 * Extends the polling behaviour with memory of the last started value, so that value can be
 * restored after the hardware changes on its own. An expected value marks a known self-change in
 * progress. While it is set, the property reports moving and drift handling is suspended. Each new
 * reading either finishes that expected change or, with none set, is compared against the
 * remembered value to drive a recovery timer.
 */
using System;
using System.Diagnostics;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Handles hardware that may change the value on its own. While an expected value is set, the
    /// last started value is restored once readings reach the expected value. Otherwise it is
    /// restored after drift, once its target was reached, lasts longer than TimeForAutoRecover.
    /// </summary>
    public class HardwarePropertyWithAutoChange : HardwarePropertyWithPolling
    {
        private Int32? m_LastRequestedValue;
        private readonly Object m_LockRequest = new Object();
        /// <summary>
        /// Null when no self-change is expected; while it is set, IsMoving is always true.
        /// </summary>
        private Int32? m_ExpectedValue;
        private Int32 m_TimeForAutoRecover;
        private Stopwatch m_RecoveryTimer;

        public HardwarePropertyWithAutoChange()
        {
            m_LastRequestedValue = null;
            m_ExpectedValue = null;
            // With the default of 0, the first drifting reading starts the timer, and the next
            // drifting reading after any elapsed time triggers recovery.
            m_TimeForAutoRecover = 0;
            m_RecoveryTimer = new Stopwatch();
        }

        public double TimeForAutoRecover
        {
            set
            {
                // Seconds become milliseconds, so 1.5 gives 1500.
                m_TimeForAutoRecover = (int)(value * 1000);
            }
        }

        public int ExpectedValue
        {
            set
            {
                lock (m_LockRequest)
                {
                    m_ExpectedValue = value;
                }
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
                base.CurrentValue = value;

                lock (m_LockRequest)
                {
                    if (m_ExpectedValue.HasValue)
                    {
                        if (Math.Abs(m_ExpectedValue.Value - CurrentValue) <= Tolerance)
                        {
                            if (!MustMove && m_LastRequestedValue.HasValue)
                            {
                                RequestedValue = m_LastRequestedValue.Value;
                            }
                            // Clearing both ends the expected change; the remembered value is used
                            // at most once, so restoring it again needs a new Start.
                            m_LastRequestedValue = null;
                            m_ExpectedValue = null;
                        }
                        // While an expected value is set, readings never reach the drift check
                        // below, even when they do not match it.
                        return;
                    }

                    // Readings before the started target is reached are travel, not drift.
                    if (m_LastRequestedValue.HasValue && !base.IsMoving)
                    {
                        // The check above uses base.IsMoving because this class's override reports
                        // moving whenever the reading is off by more than Tolerance, which would
                        // block recovery. A reading back within Tolerance resets the timer, so
                        // recovery needs drift across consecutive readings.
                        if (Math.Abs(m_LastRequestedValue.Value - CurrentValue) <= Tolerance)
                        {
                            m_RecoveryTimer.Reset();
                        }
                        else if (m_RecoveryTimer.ElapsedMilliseconds > m_TimeForAutoRecover)
                        {
                            // Example: with 1500 ms, drifting readings at 0 s and at 1.6 s first
                            // start the timer and then restore the value; a matching reading at 1
                            // s in between would reset it.
                            if (!MustMove)
                            {
                                RequestedValue = m_LastRequestedValue.Value;
                            }
                            m_LastRequestedValue = null;
                            m_RecoveryTimer.Reset();
                        }
                        else
                        {
                            if (!m_RecoveryTimer.IsRunning)
                            {
                                // Started only once per stretch of drift, so elapsed time counts
                                // from the first drifting reading.
                                m_RecoveryTimer.Start();
                            }
                        }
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
                }
            }
            base.Start();
        }

        public override Boolean IsMoving
        {
            get
            {
                lock (m_LockRequest)
                {
                    if (m_ExpectedValue.HasValue)
                    {
                        return true;
                    }

                    // Reports moving while the reading is more than Tolerance from the remembered
                    // value, so IsBusy stays true and MustMove keeps a matching request pending.
                    if (m_LastRequestedValue.HasValue && Math.Abs(m_LastRequestedValue.Value - CurrentValue) > Tolerance)
                    {
                        return true;
                    }
                }
                return base.IsMoving;
            }
        }
    }
}
