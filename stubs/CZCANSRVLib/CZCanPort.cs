// Replacement of the maker's COM CAN server (CZCANSRVLib): a string port of the CAN server. It
// hands each string to the device stand-in attached to it and returns its answer, or times out.
namespace CZCANSRVLib
{
    using System.Threading;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// How the server passes strings: as they are.
    /// </summary>
    public enum CZCom_FormatFilter
    {
        CZC_AS_IS,
    }

    /// <summary>
    /// A string port of the CAN server with the device stand-in attached to it.
    /// </summary>
    public class CZCanPort
    {
        private StringDeviceStandIn m_StandIn;

        private bool m_IsOpen;

        public CZCom_FormatFilter FormatFilter { get; set; }

        /// <summary>
        /// The character that ends a message to and an answer of the device; '\0' for none.
        /// </summary>
        public char TerminationChar { get; set; }

        /// <summary>
        /// Attaches a new stand-in of the named class (from this assembly) to the port and
        /// registers it under the port name. False when there is no such stand-in class.
        /// </summary>
        public bool Attach(string portName, string standInClass)
        {
            m_StandIn = StringDeviceStandIn.Create(portName, standInClass);
            return m_StandIn != null;
        }

        public bool Open()
        {
            m_IsOpen = true;
            return true;
        }

        public void Close()
        {
            m_IsOpen = false;
        }

        /// <summary>
        /// Writes a string to the device without waiting for its answer.
        /// </summary>
        public bool Send(string message, int procID)
        {
            if (!m_IsOpen)
            {
                return false;
            }
            if (m_StandIn != null)
            {
                m_StandIn.Receive(message, TerminationChar);
            }
            return true;
        }

        /// <summary>
        /// Writes a string and reads the answer up to the termination character. When the device
        /// gives no answer the call returns false after the timeout (ms).
        /// </summary>
        public bool SendReadString(string message, out string answer, int procID, int timeout)
        {
            answer = string.Empty;
            if (!m_IsOpen)
            {
                return false;
            }

            string reply = m_StandIn != null ? m_StandIn.Receive(message, TerminationChar) : null;
            if (reply == null)
            {
                Thread.Sleep(timeout > 0 ? timeout : 0);
                return false;
            }

            answer = TerminationChar != '\0' ? reply + TerminationChar : reply;
            return true;
        }
    }
}
