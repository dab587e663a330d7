using ZENLELIO.MTB.Api;
using log4net;
using System.Reflection;
using System.Threading;
using System.Diagnostics;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A simple wrapped of MTBCtrlDevice for Spectra
    /// We must only send one command at a time until answer or timeout has been recieved
    /// </summary>
    public class SpectraCommunication
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region " Fields "
        /// <summary>
        /// Minimum gap, in ms, between the end of one command and the start of the next on the
        /// device.
        /// </summary>
        private const int COMMAND_DELAY_MS = 50;
        private MTBCtrlDevice m_Device;
        private readonly object m_Lock = new object();

        public string Name { private get; set; }
        #endregion
        #region " Construction "
        /// <summary>
        /// This constructor may be used for an offline controller
        /// </summary>
        /// <param name="device"></param>
        public SpectraCommunication(MTBCtrlDevice device)
        {
            m_Device = device;
            // An offline NLO device is dropped, so every send returns false without touching the
            // device.
            if ((device != null) && (device is MTBRTCtrlDeviceLaserNLO) && ((device as MTBRTCtrlDeviceLaserNLO).IsOffline))
                m_Device = null;
            m_CommunicationTimer = new Stopwatch();
        }
        #endregion
        #region " Methods "
        /// <summary>
        /// Send command without evaluating the answer
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool SendCommand(string command)
        {
            if ((m_Device == null) || (!m_Device.IsConnected))
            {
                if(log.IsDebugEnabled)log.DebugFormat("{0}: Can't send command \"{1}\": Offline or not connected", Name, command);
                return false;
            }
            // The lock keeps the delay, the send and the timer restart together, so only one
            // command is in flight at a time.
            lock (m_Lock)
            {
                DelayCommands();
                if (!m_Device.Send(command))
                {
                    return false;
                }
                // The timer restarts only after a successful send. After a failure the next
                // command is sent with no delay.
                m_CommunicationTimer.Start();
            }
            return true;
        }

        /// <summary>
        /// Send command and evaluate the answer
        /// Use this command to send an SCPI query
        /// </summary>
        /// <param name="command"></param>
        /// <param name="answer"></param>
        /// <returns></returns>
        public bool SendCommandAndWaitForAnswer(string command, out string answer)
        {
            if ((m_Device == null) || (!m_Device.IsConnected))
            {
                if (log.IsDebugEnabled) log.DebugFormat("{0}: Can't send command \"{1}\": Offline or not connected", Name, command);
                answer = string.Empty;
                return false;
            }
            lock (m_Lock)
            {
                DelayCommands();
                if (!m_Device.SendRead(command, out answer))
                {
                    answer = string.Empty;
                    return false;
                }
                m_CommunicationTimer.Start();
            }
            return true;
        }

        private Stopwatch m_CommunicationTimer = null;
        private void DelayCommands()
        {
            // Waits until 50 ms have passed since the last successful command, in 10 ms steps, so
            // the actual gap can be up to about 60 ms. The first command waits nothing.
            if(m_CommunicationTimer.IsRunning)
                while(m_CommunicationTimer.ElapsedMilliseconds < COMMAND_DELAY_MS)
                    Thread.Sleep(10);
            m_CommunicationTimer.Reset();
        }

        #endregion

    }
}
