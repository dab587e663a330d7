/*
 * Sends text commands to a controller device and returns its reply. A missing, offline or
 * disconnected device counts as failure, and so does any reply that mentions an error. The
 * constructor drops a laser device that reports itself offline, so every later send on this
 * instance returns false at once. Each exchange adds a carriage return to the command and holds a
 * per-instance lock around the send-and-read. It then strips trailing carriage returns from the
 * reply before checking it.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    public class ChameleonCommunication
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Object m_Lock = new Object();

        private MTBCtrlDevice m_Device;

        /// <summary>
        /// Used only to tag log messages; the getter is private, so callers can set the name but
        /// never read it back.
        /// </summary>
        public String Name
        {
            private get;
            set;
        }
    
        public ChameleonCommunication(MTBCtrlDevice device)
        {
            m_Device = device;
            if (device != null && device is MTBRTCtrlDeviceLaserNLO)
            {
                if ((device as MTBRTCtrlDeviceLaserNLO).IsOffline)
                {
                    m_Device = null;
                }
            }
        }

        public bool SendCommand(string command)
        {
            string answer = string.Empty;
            return SendCommandAndWaitForAnswer(command, out answer);
        }

        public bool SendCommandAndWaitForAnswer(string command, out string answer)
        {
            // m_Device is null here when the constructor got null or an offline laser device.
            if (m_Device == null || !m_Device.IsConnected)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("{0}: Can't send command \"{1}\": Offline or not connected", Name, command);
                }
                answer = string.Empty;
                return false;
            }

            // Commands are terminated here with a carriage return (0x0D), so callers pass bare
            // commands such as "?GDDMIN".
            command += (char)0x0D;

            lock (m_Lock)
            {
                if (!m_Device.SendRead(command, out answer))
                {
                    answer = string.Empty;
                    return false;
                }
            }

            answer = answer.TrimEnd((char)0x0D);

            // The match is case-insensitive and anywhere in the reply, so any reply containing the
            // word fails even though the send itself succeeded.
            if (answer.ToLower().Contains("error"))
            {
                log.ErrorFormat("{0}: Error reported by device: \"{1}\"", Name, answer);
                return false;
            }

            return true;
        }
    }
}
