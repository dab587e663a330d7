/*
 * Holds one hardware value as a requested value, a last known current value and an optional
 * inclusive range, all guarded by one reentrant lock. A request stays pending until a subclass's
 * Start consumes it, or until MustMove drops it because the current value already equals it while
 * nothing is moving. IsChanged and IsSettled are one-shot flags that report true once and then
 * clear, so each event is seen a single time. Subclasses supply movement through Start, Stop,
 * Value and IsMoving, and IsMoving is called while the base lock is held.
 */
using System;

namespace ZENLELIO.MTB.MicControl
{
    public abstract class HardwarePropertyBase
    {
        private Int32? m_Minimum = null;
        private Int32? m_Maximum = null;
        private readonly Object m_Lock = new Object();
        /// <summary>
        /// Null means no request is pending; the RequestedValue getter then throws
        /// InvalidOperationException, so callers check MustMove first.
        /// </summary>
        private Int32? m_RequestedValue = null;
        private Int32 m_CurrentValue = 0;
        /// <summary>
        /// Both flags start true, so the first IsChanged and the first IsSettled read each report
        /// true once.
        /// </summary>
        private Boolean m_PendingChanged = true;
        private Boolean m_PendingSettled = true;

        protected HardwarePropertyBase()
        {
        }

        /// <summary>
        /// Throws InvalidOperationException if either bound is missing and ArgumentException if the
        /// minimum exceeds the maximum; HasValidRange runs the same test without throwing.
        /// </summary>
        protected void CheckRange()
        {
            lock (m_Lock)
            {
                if (!m_Minimum.HasValue || !m_Maximum.HasValue)
                {
                    throw new InvalidOperationException("Not initialized");
                }
                else if (m_Minimum.Value > m_Maximum.Value)
                {
                    throw new ArgumentException("Invalid range");
                }
            }
        }

        public Boolean IsValid(int value)
        {
            lock (m_Lock)
            {
                CheckRange();
                // Both bounds are inclusive: with range [0, 10], the values 0 and 10 are valid and
                // 11 is not.
                return m_Minimum.Value <= value && value <= m_Maximum.Value;
            }
        }

        public int MakeValid(int value)
        {
            lock (m_Lock)
            {
                CheckRange();
                int result = value;
                // Clamps into the range: with [0, 10], -3 gives 0, 14 gives 10 and 7 stays 7.
                if (m_Minimum.Value > value)
                    result = m_Minimum.Value;
                if (m_Maximum.Value < value)
                    result = m_Maximum.Value;
                return result;
            }
        }

        public Int32 RequestedValue
        {
            get
            {
                lock (m_Lock)
                {
                    return m_RequestedValue.Value;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    m_RequestedValue = value;
                    // Any new request, even one with the same value, re-arms IsSettled.
                    m_PendingSettled = true;
                }
            }
        }

        public int Min
        {
            get
            {
                lock (m_Lock)
                {
                    CheckRange();
                    return m_Minimum.Value;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    // The setters do no checking; an inverted range shows up only when a getter or
                    // CheckRange runs.
                    m_Minimum = value;
                }
            }
        }

        public int Max
        {
            get
            {
                lock (m_Lock)
                {
                    CheckRange();
                    return m_Maximum.Value;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    m_Maximum = value;
                }
            }
        }

        public void Reset()
        {
            lock (m_Lock)
            {
                // Clears the pending request without touching the current value, so MustMove turns
                // false.
                m_RequestedValue = null;
            }
        }

        public void InvalidateRange()
        {
            lock (m_Lock)
            {
                // After this, Min, Max, IsValid and MakeValid throw until both bounds are set
                // again.
                m_Minimum = null;
                m_Maximum = null;
            }
        }

        public Boolean HasValidRange
        {
            get
            {
                lock (m_Lock)
                {
                    if (!m_Minimum.HasValue || !m_Maximum.HasValue)
                    {
                        return false;
                    }
                    else if (m_Minimum.Value > m_Maximum.Value)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        public Boolean IsBusy
        {
            get
            {
                lock (m_Lock)
                {
                    // Busy covers both an ongoing movement and a request that has not been started
                    // yet.
                    return IsMoving || MustMove;
                }
            }
        }

        public Boolean MustMove
        {
            get
            {
                lock (m_Lock)
                {
                    // Checking IsMoving first keeps a request alive while the device is still in
                    // motion; a match only counts as done once at rest. Example: current 5,
                    // request 5 and not moving, so the request is dropped and false is returned.
                    if (m_RequestedValue.HasValue && !IsMoving)
                    {
                        if (m_RequestedValue == m_CurrentValue)
                        {
                            m_RequestedValue = null;
                        }
                    }

                    return m_RequestedValue.HasValue;
                }
            }
        }

        public Boolean IsChanged
        {
            get
            {
                lock (m_Lock)
                {
                    // Read-and-clear: returns true once after CurrentValue changes, then false
                    // until it changes again.
                    if (!m_PendingChanged)
                    {
                        return false;
                    }
                    m_PendingChanged = false;
                    return true;
                }
            }
        }

        public Boolean IsSettled
        {
            get
            {
                lock (m_Lock)
                {
                    // Returns false without using up the flag while busy, so the single true
                    // report comes on the first read after the request has been carried out.
                    if (IsBusy)
                    {
                        return false;
                    }
                    if (!m_PendingSettled)
                    {
                        return false;
                    }
                    m_PendingSettled = false;
                    return true;
                }
            }
        }

        public virtual Int32 CurrentValue
        {
            get
            {
                lock (m_Lock)
                {
                    return m_CurrentValue;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    // Setting the same value again does not raise IsChanged.
                    if (m_CurrentValue != value)
                    {
                        m_PendingChanged = true;
                    }
                    m_CurrentValue = value;
                }
            }
        }

        public abstract void Start();
        public abstract void Stop();

        public abstract Int32 Value
        {
            get;
        }

        public abstract Boolean IsMoving
        {
            get;
        }
    }
}
