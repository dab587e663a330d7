using System;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// For hardware that cannot report its value: Start takes the request as the current value
    /// right away and stays busy until SetIdle or Stop.
    /// </summary>
    public class HardwarePropertyWithoutReadout : HardwarePropertyBase
    {
        private Boolean m_IsBusy;
        private readonly Object m_LockBusy = new Object();

        public HardwarePropertyWithoutReadout()
        {
            m_IsBusy = false;
        }

        public override Boolean IsMoving
        {
            get
            {
                lock (m_LockBusy)
                {
                    return m_IsBusy;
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
                return CurrentValue;
            }
        }

        public override void Start()
        {
            CheckRange();
            if (!MustMove)
            {
                return;
            }
            lock (m_LockBusy)
            {
                m_IsBusy = true;
                // This copy is the only place the current value comes from, since nothing is read
                // back. The request is clamped to the range, as the value sent is.
                CurrentValue = MakeValid(RequestedValue);
                Reset();
            }
        }

        public override void Stop()
        {
            SetIdle();
        }

        public void SetIdle()
        {
            lock (m_LockBusy)
            {
                m_IsBusy = false;
            }
        }
    }
}
