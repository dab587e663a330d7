namespace ZENLELIO.MTB.MicControl
{
    using CZCANSRVLib;
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Implements the MTBRTCtrlDeviceSimpleString class.
    /// </summary>
    internal class MTBRTCtrlDeviceSimpleString : MTBCtrlCanPortDevice
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private sbyte? m_TerminationChar;

        private int m_Timeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTCtrlDeviceSimpleString"/> class.
        /// </summary>
        /// <param name="root">The root.</param>
        public MTBRTCtrlDeviceSimpleString(MTBCtrlRoot root)
            : base(root)
        {
            m_IsCan29 = false;

            m_TerminationChar = null;
            m_Timeout = 0;
        }
                
        /// <summary>
        /// Read from the XML file node info, and config the object
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="toCompare">To compare.</param>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
            {
              return;
            }

            if (log.IsDebugEnabled)
            {
              log.Debug("InitFromXML - MTBRTCtrlDeviceSimpleString");
            }

            try
            {
                sbyte termChar;
                // The attribute is parsed as hex only, with no "0x" prefix allowed. For example,
                // "0D" gives 13. Values above 7F parse as negative sbytes, and unparsable text
                // leaves no termination char.
                if (node.Attributes["TerminationChar"] != null && 
                    SByte.TryParse(node.Attributes["TerminationChar"].InnerText, NumberStyles.AllowHexSpecifier, null, out termChar))
                {
                    m_TerminationChar = termChar;
                }

                int timeout = 0;
                XmlNode currentNode = node["Timeout"];
                if (currentNode != null && Int32.TryParse(currentNode.InnerText, out timeout))
                {
                    // Zero or negative timeouts are ignored, and m_Timeout stays at its previous
                    // value, which is 0 after construction.
                    if (timeout > 0)
                    {
                        m_Timeout = timeout;
                    }
                }
            }
            catch (Exception e)
            {
              throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                     MTBExceptionCode.MTBERR_EXCEPT, e, new object[] {
                                        "NLO Laser Device \"" +
                                        Name + "\"" });
            }

            base.InitFromXML(node, toCompare);

            MTBRTCtrlDeviceSimpleString simpleString = null;
            if (toCompare != null)
            {
                simpleString = (MTBRTCtrlDeviceSimpleString)toCompare;
            }

            if (simpleString != null)
            {
                // A differing termination char or timeout marks the configuration as changed,
                // unless an earlier check has already done so.
                if(!ConfigurationHasChanged)
                {
                    if(m_TerminationChar != simpleString.m_TerminationChar ||
                       m_Timeout != simpleString.m_Timeout)
                    {
                        ConfigurationHasChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// connect to the CAN-Port and send the command to initialize the hardware
        /// </summary>
        /// <returns></returns>
        public override bool Connect()
        {
            // The format filter and termination char must be set before base.Connect opens the
            // port.
            m_CanPort.FormatFilter = CZCom_FormatFilter.CZC_AS_IS;

            if (m_TerminationChar != null)
            {
                m_CanPort.TerminationChar = (char)m_TerminationChar;
            }

            return base.Connect();
        }

        /// <summary>
        /// Sends a message and blocks until the answer of the device is received.
        /// This message may have the termination character appended, but doesn't need to.
        /// The answer does not contain the termination character.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="answer">The answer.</param>
        /// <returns>True on success</returns>
        public override bool SendRead(string message, out string answer)
        {
            answer = string.Empty;
            // Either Writable or Readable access is enough to proceed; with neither, nothing is
            // sent.
            if (0 == (m_Accessibility & (MTBAccessibility.Writable | MTBAccessibility.Readable)))
            {
                return false;
            }

            string msg = message;
            if (m_TerminationChar != null)
            {
                msg += ((char)m_TerminationChar).ToString();
            }

            // Reads are limited by m_Timeout, which stays 0 when no valid Timeout node is
            // configured.
            if (!m_CanPort.SendReadString(msg, out answer, m_CanProcID, m_Timeout))
            {
                return false;
            }

            if (m_TerminationChar != null)
            {
                // TrimEnd removes every trailing copy of the terminator, not just one.
                answer = answer.TrimEnd(new char[] { (char)m_TerminationChar });
            }

            return true;
        }

        /// <summary>
        /// Sends a message without waiting for an answer.
        /// The termination character is appended if one is configured.
        /// </summary>
        /// <param name="message">The string message</param>
        /// <returns>True on success</returns>
        public override bool Send(string message)
        {
            if (0 == (m_Accessibility & (MTBAccessibility.Writable | MTBAccessibility.Readable)))
            {
                return false;
            }

            string msg = message;
            if (m_TerminationChar != null)
            {
                msg += ((char)m_TerminationChar).ToString();
            }

            return m_CanPort.Send(msg, m_CanProcID);
        }
    }
}
