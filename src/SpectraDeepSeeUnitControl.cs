/*
 * Drives a DeepSee GDD unit over a SpectraCommunication channel, keeping positions and limits as
 * integers in hundredths of the device's reported value. ReadRange fetches the soft limits, and
 * ReadPosition polls the current position. WritePosition clips the requested target and sends it
 * through the model-specific SendMTRCommand. A stopwatch shared by ReadPosition, WritePosition and
 * IsMoving keeps the unit reported as moving until readings stop changing for longer than the idle
 * time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A class that implements the methods for a SpectraPhysics Deepsee Unit to position internal optics and compute the GDD-Laser-Precompensation
    /// </summary>
    public abstract class SpectraDeepSeeUnitControl: HardwarePropertyWithPolling
    {

    #region Variables
        
        protected SpectraCommunication m_Communication;
        private string m_Name;
        /// <summary>
        /// Runs while the unit counts as moving: started by a successful write or a changed
        /// reading, and reset only after the position has stayed unchanged longer than m_IdleTime.
        /// </summary>
        private Stopwatch m_BusyTimer;
        /// <summary>
        /// Last parsed position in device units; starting at -1 makes the first reading count as a
        /// change unless the unit reports exactly -1.
        /// </summary>
        private double m_LastPosition;
        /// <summary>
        /// Idle time in milliseconds; defaults to 1000.
        /// </summary>
        private int m_IdleTime;

    #endregion

    #region Construction
        
        public SpectraDeepSeeUnitControl(SpectraCommunication communication, string name)
        {
            m_Communication = communication;
            m_Name = name;
            Tolerance = 1;
            m_LastPosition = -1;
            m_IdleTime = 1000;
            m_BusyTimer = new Stopwatch();
        }
        
        /// <summary>
        /// Only increments the idle time
        /// </summary>
        /// <value>The idle time.</value>
        public double IdleTime
        {
            set
            {
                // Converts seconds to milliseconds, for example 2.5 to 2500; because it only ever
                // raises the value, setting 0.5 after the default leaves 1000.
                int ms = (int)(value * 1000);
                if (m_IdleTime < ms)
                {
                    m_IdleTime = ms;
                }
            }
        }
        
    #endregion
    
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #region Methods

        public bool ReadRange()
        {
            string slMinAnswer = String.Empty;
            string slMaxAnswer = String.Empty;
            if (m_Communication.SendCommandAndWaitForAnswer("CONT:SLMIN?", out slMinAnswer) && m_Communication.SendCommandAndWaitForAnswer("CONT:SLMAX?", out slMaxAnswer))
            {
                // Cuts each answer at its first space to drop a trailing unit; an answer that
                // starts with a space is left whole.
                int index = slMinAnswer.IndexOf(' ');
                if (index > 0)
                {
                    slMinAnswer = slMinAnswer.Substring(0, index);
                }
                index = slMaxAnswer.IndexOf(' ');
                if (index > 0)
                {
                    slMaxAnswer = slMaxAnswer.Substring(0, index);
                }
                double slMin = 0.0, slMax = 0.0;
                if (double.TryParse(slMinAnswer, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out slMin)
                    && double.TryParse(slMaxAnswer, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out slMax))
                {
                    // Scales to hundredths with truncation toward zero, for example 12.345 becomes
                    // 1234 and -0.509 becomes -50.
                    Min = (int)(slMin * 100.0);
                    Max = (int)(slMax * 100.0);
                    return true;
                }
                else
                {
                    log.ErrorFormat("{0}: Failed to determine GDD limits, wrong response format.", m_Name);
                }
            }
            else
            {
                log.ErrorFormat("{0}: Failed to determine GDD limits, laser is not responding.", m_Name);
            }
            return false;
        }
        
        
        public bool ReadPosition()
        {
            string answer = String.Empty;
            if (m_Communication.SendCommandAndWaitForAnswer("CONT:DSMPOS?", out answer))
            {
                int index = answer.IndexOf(' ');
                if (index > 0)
                {
                    answer = answer.Substring(0, index);
                }
                double posDouble = 0.0;
                if (double.TryParse(answer, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out posDouble))
                {
                    CurrentValue = (int)(posDouble * 100.0);
                    // Any difference from the previous raw reading counts as movement.
                    if (Math.Abs(posDouble - m_LastPosition) > double.Epsilon)
                    {
                        if (m_BusyTimer.IsRunning)
                        {
                            // Restarting measures the idle window from the latest change, not from
                            // the first one.
                            m_BusyTimer.Restart();
                        }
                        else
                        {
                            m_BusyTimer.Start();
                        }
                    }
                    else
                    {
                        // With an idle time of 1000 ms, unchanged readings keep the timer running
                        // until more than one second has passed since the last change.
                        if (m_BusyTimer.ElapsedMilliseconds > m_IdleTime)
                        {
                            m_BusyTimer.Reset();
                        }
                    }
                    m_LastPosition = posDouble;
                    return true;
                }
                else
                {
                    log.ErrorFormat("{0}: Failed to determine GDD position, wrong response format.", m_Name);
                }
            }
            else
            {
                log.ErrorFormat("{0}: Failed to determine GDD position, laser is not responding.", m_Name);
            }
            return false;
        }

        public bool WritePosition()
        {
            // if nothing changed (to be moved) return true, otherwise continue
            if (!MustMove)
            {
                return true;
            }
            // we need to make sure to have a valid range before we can check the position
            if (!HasValidRange)
            {
                // A valid range is needed before IsValid and MakeValid can judge the target; if it
                // can't be read, nothing is sent.
                if (!ReadRange())
                {
                    return false;
                }
            }
            // get the value from request to current (no matter wether changed or not)
            int requestedPosInt = RequestedValue;

            if (!IsValid(requestedPosInt))
            {
                // The clipped value is sent, but RequestedValue itself keeps the original target.
                requestedPosInt = MakeValid(requestedPosInt);
                log.ErrorFormat(CultureInfo.InvariantCulture,
                                "{0}: GDD position out of range ({1:F2}, [{2:F2}, {3:F2}]), clipping to {4:F2}.",
                                m_Name, RequestedValue / 100.0, Min / 100.0, Max / 100.0, requestedPosInt / 100.0);
            }

            // Converts back to device units, for example 1234 becomes 12.34.
            double requestedPosDouble = requestedPosInt / 100.0;

            if (log.IsDebugEnabled)
            {
                log.DebugFormat(CultureInfo.InvariantCulture, "{0}: Set GDD position to {1:F2}.", m_Name, requestedPosDouble);
            }

            string answer = String.Empty;
            if (!SendMTRCommand(requestedPosDouble, out answer))
            {
                log.ErrorFormat(CultureInfo.InvariantCulture,
                                "{0}: Failed to set GDD position to {1:F2}.", m_Name, requestedPosDouble);
                return false;
            }
            // The timer starts before the answer is checked, so even a rejected target reports
            // moving until readings settle.
            m_BusyTimer.Start();
            if (answer != String.Empty)
            {
                if (answer.Contains("Soft limited at"))
                {
                    log.ErrorFormat("{0}: Target GDD position was not accepted: {1}.", m_Name, answer );
                    // WriteGddPositionToHardware catches this exception; the first time it
                    // invalidates the range so the next write rereads it, and a second time it
                    // resets the unit.
                    throw new ArgumentOutOfRangeException(answer);
                }
            }
            Start();
            return true;
        }

        /// <summary>
        /// Sends the move command for a position in device units and returns the unit's answer
        /// text; an empty answer skips the soft-limit check.
        /// </summary>
        protected abstract bool SendMTRCommand(double position, out string answer);
        #endregion

        /// <summary>
        /// Gets a value indicating whether is moving.
        /// </summary>
        /// <value><c>true</c> if is moving; otherwise, <c>false</c>.</value>
        public override bool IsMoving
        {
            get
            {
                // A running timer overrides the base state, so movement inferred from changing
                // readings still counts after the base reports it stopped.
                if (m_BusyTimer.IsRunning)
                {
                    return true;
                }
                return base.IsMoving;
            }
        }

        
    }

}
