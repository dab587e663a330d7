/*
 * Drives the GDD setting of a laser that gives no position readback, using the communication
 * object for all traffic. WritePosition sends a pending request only after the range is known,
 * reading the range from the device when needed. It clips out-of-range requests and then calls
 * Start, so the base class copies the sent value into CurrentValue and marks the unit busy. The
 * busy state ends by time alone: reading IsMoving clears it once more than the idle time has
 * passed since the last write.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    public class ChameleonGddUnitControl : HardwarePropertyWithoutReadout
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected ChameleonCommunication m_Communication;
        private String m_Name;
        private Int32 m_IdleTime;
        private Stopwatch m_BusyTimer;

        public ChameleonGddUnitControl(ChameleonCommunication communication, String name)
        {
            m_Communication = communication;
            m_Name = name;
            // Default busy period of 5000 ms after each write.
            m_IdleTime = 5000;
            
            m_BusyTimer = new Stopwatch();
        }

        public double IdleTime
        {
            set
            {
                // Seconds become milliseconds with a floor of one second: 2.5 gives 2500 ms, while
                // 0.4 gives 400 and is raised to 1000.
                var time = (int)(value * 1000);
                m_IdleTime = time > 1000 ? time : 1000;
            }
        }

        public bool ReadRange()
        {
			string minAnswer = string.Empty;
			string maxAnswer = string.Empty; 
			// The maximum is queried only if the minimum query succeeded; on any failure Min and
			// Max keep their previous values.
			if (m_Communication.SendCommandAndWaitForAnswer("?GDDMIN", out minAnswer) && m_Communication.SendCommandAndWaitForAnswer("?GDDMAX", out maxAnswer))
			{
				int min = 0;
				int max = 0;
				if (int.TryParse(minAnswer, out min) && int.TryParse(maxAnswer, out max))
				{
					Min = min;
					Max = max;
					return true;
				}

				log.ErrorFormat("{0}: Failed to determine GDD limits, wrong response format.", m_Name);
			}
			else
            {
                log.ErrorFormat("{0}: Failed to determine GDD limits, laser is not responding.", m_Name);
			}
            return false;
        }

        public bool WritePosition()
        {
            // If nothing is pending, or the request already equals the current value while idle,
            // this counts as success and nothing is sent.
            if (!MustMove)
            {
                return true;
            }

            // The range is read on demand, so the first write after construction or
            // InvalidateRange queries the device.
            if (!HasValidRange)
            {
                if (!ReadRange())
                {
                    return false;
                }
            }

            int requestValue = RequestedValue;
            if (!IsValid(requestValue))
            {
                // Example: with range [100, 500], a request of 600 becomes 500 and is sent as
                // GDD=00500.
                requestValue = MakeValid(requestValue);
                
                log.ErrorFormat(CultureInfo.InvariantCulture, "{0}: GDD position out of range ({1:D5}, [{2:D5}, {3:D5}]), clipping to {4:D5}."
                    , m_Name, RequestedValue, Min, Max, requestValue);
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat(CultureInfo.InvariantCulture, "{0}: Set GDD position to {1:D5}.", m_Name, requestValue);
            }

            string command = string.Format("GDD={0:D5}", requestValue);
            if (!m_Communication.SendCommand(command))
            {
                log.ErrorFormat(CultureInfo.InvariantCulture, "{0}: Failed to set GDD position to {1:D5}.", m_Name, requestValue);
                return false;
            }

            // Restarting on every write measures the idle time from the latest command, so
            // back-to-back writes extend the busy period.
            if (m_BusyTimer.IsRunning)
            {
                m_BusyTimer.Restart();
            }
            else
            {
                m_BusyTimer.Start();
            }

            // Must come after a successful send: Start marks the unit busy, copies the clamped
            // request into CurrentValue and clears the request. A failed send returns earlier, so
            // the request stays pending.
            Start();
            return true;
        }

        public override Boolean IsMoving
        {
            get
            {
                // Only reading this property ends the busy state; Reset stops and zeroes the
                // timer, so later reads see zero elapsed time and leave the state alone.
                if (m_BusyTimer.ElapsedMilliseconds > m_IdleTime)
                {
                    m_BusyTimer.Reset();
                    SetIdle();
                }
                return base.IsMoving;
            }
        }
    }
}
