/*
 * Tracks movement by polling. Start turns the pending request, clamped to the range, into a
 * target, and later readings clear the target once they come within Tolerance of it. IsMoving is
 * true exactly while a target is held, and Stop drops the target without waiting for a reading.
 * Value reports where the property is heading: a pending request first, then the target, then the
 * last reading.
 */
using System;

namespace ZENLELIO.MTB.MicControl
{
    public class HardwarePropertyWithPolling : HardwarePropertyBase
    {
        private Int32? m_TargetValue;
        private readonly Object m_LockTarget = new Object();
        private Int32 m_Tolerance;

        public HardwarePropertyWithPolling()
        {
            m_TargetValue = null;
            // A tolerance of zero means a reading must equal the target exactly to end the move.
            m_Tolerance = 0;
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
                lock (m_LockTarget)
                {
                    // Example: target 500 and Tolerance 3; a reading of 497 ends the move, while
                    // 496 does not.
                    if (m_TargetValue.HasValue && Math.Abs(m_TargetValue.Value - CurrentValue) <= m_Tolerance)
                    {
                        m_TargetValue = null;
                    }
                }
            }
        }

        public override Int32 Value
        {
            get
            {
                if (MustMove)
                {
                    return RequestedValue;
                }

                lock (m_LockTarget)
                {
                    if (m_TargetValue.HasValue)
                    {
                        return m_TargetValue.Value;
                    }
                }
                return CurrentValue;
            }
        }

        protected Int32 Tolerance
        {
            get
            {
                return m_Tolerance;
            }
            set
            {
                m_Tolerance = value;
            }
        }

        public override void Start()
        {
            // Throws if the range is unset or inverted, even when nothing is pending.
            CheckRange();
            if (!MustMove)
            {
                return;
            }
            lock (m_LockTarget)
            {
                m_TargetValue = MakeValid(RequestedValue);
                // Clearing the request makes MustMove false, so Value now falls back to the
                // target.
                Reset();
            }
        }

        public override void Stop()
        {
            lock (m_LockTarget)
            {
                m_TargetValue = null;
            }
        }

        public override Boolean IsMoving
        {
            get
            {
                lock (m_LockTarget)
                {
                    return m_TargetValue.HasValue;
                }
            }
        }
    }
}
