/*
 * Reads the optional transmission and reflection successor names for a secondary beam splitter
 * from XML. It appends the ID suffix of this splitter to each, and the interface getters return
 * the stored IDs, which are null when the element is absent.
 */
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// This class represents the secondary beam splitter device.
	/// </summary>
    public class MTBRTCtrlSecondaryBeamSplitterLSM880 : MTBRTCtrlCan29StandAloneFilterChangerLSM, IMTBRTSecondaryBeamSplitter
	{
        private string m_TransmissionSuccessorID;
        private string m_ReflectionSuccessorID;

        #region Constructor
        public MTBRTCtrlSecondaryBeamSplitterLSM880(MTBCtrlDevice device)
            : base(device)
        {
        }
        #endregion Constructor

        #region Public Implementation

        public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            XmlNode transmissionNode = node["TransmissionSuccessor"];
            if (transmissionNode != null)
            {
                // MtbLsmTool.GetMtbIdSuffix(ID) uses this splitter's own ID, so each successor ID
                // carries the same suffix as this splitter.
                m_TransmissionSuccessorID = transmissionNode.InnerText + MtbLsmTool.GetMtbIdSuffix(ID);
            }

            XmlNode reflectionNode = node["ReflectionSuccessor"];
            if (reflectionNode != null)
            {
                m_ReflectionSuccessorID = reflectionNode.InnerText + MtbLsmTool.GetMtbIdSuffix(ID);
            }
        }

        #endregion Public Implementation

        #region IMTBRTSecondaryBeamSplitter Members

        public string GetTransmissionSuccessorID()
        {
            return m_TransmissionSuccessorID;
        }

        public string GetReflectedSuccessorID()
        {
            return m_ReflectionSuccessorID;
        }

        #endregion
    }
}
