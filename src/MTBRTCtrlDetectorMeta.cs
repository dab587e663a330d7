namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// A detector of several channels (a spectral detector array) on the detector electronics: its
    /// RT detector group (&lt;RtDetectorGroupId&gt;), the DAC of its high-voltage gain
    /// (&lt;RtHvGainDacId&gt;), the digital gain factors of lambda and channel mode
    /// (&lt;LambdaModeDigitalGainFactor&gt;, &lt;ChannelModeDigitalGainFactor&gt;, 1 when not
    /// configured) and its channel detectors (&lt;ChildDetector&gt;ID&lt;/ChildDetector&gt;, one each).
    /// A subclass loads its calibration and configures the channels in InitFromHardware.
    /// </summary>
    public abstract class MTBRTCtrlDetectorMeta : MTBCtrlComponent, IMTBRTDetector
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected string m_RtDetectorGroupId;

        protected string m_RtHvGainDacRtId;

        protected MTBRTDetectorGroupType m_DetectorGroupType;

        protected MTBRTCtrlRTWrapperManager.RtIoDac m_HVGainDac;

        protected bool m_HasHV;

        protected bool m_HVOverload;

        protected string m_CalibrationFilePath;

        protected MTBRTDetectorMetaCalibration m_CalibrationData;

        protected double m_FcsVoltage;

        protected double m_PhotonCountingVoltage;

        protected List<MTBRTCtrlDetector> m_ChildDetectors = new List<MTBRTCtrlDetector>();

        private readonly List<string> m_ChildDetectorIDs = new List<string>();

        private double m_LambdaModeDigitalGainFactor = 1.0;

        private double m_ChannelModeDigitalGainFactor = 1.0;

        protected MTBRTCtrlDetectorMeta(MTBCtrlDevice device)
            : base(device)
        {
        }

        public bool HasHV
        {
            get { return m_HasHV; }
        }

        public double FcsVoltage
        {
            get { return m_FcsVoltage; }
        }

        public double PhotonCountingVoltage
        {
            get { return m_PhotonCountingVoltage; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node == null)
            {
                return;
            }
            m_RtDetectorGroupId = node["RtDetectorGroupId"] != null ? node["RtDetectorGroupId"].InnerText : null;
            m_RtHvGainDacRtId = node["RtHvGainDacId"] != null ? node["RtHvGainDacId"].InnerText : null;
            if (node["LambdaModeDigitalGainFactor"] != null)
            {
                m_LambdaModeDigitalGainFactor = double.Parse(node["LambdaModeDigitalGainFactor"].InnerText, CultureInfo.InvariantCulture);
            }
            if (node["ChannelModeDigitalGainFactor"] != null)
            {
                m_ChannelModeDigitalGainFactor = double.Parse(node["ChannelModeDigitalGainFactor"].InnerText, CultureInfo.InvariantCulture);
            }
            foreach (XmlNode child in node.SelectNodes("ChildDetector"))
            {
                m_ChildDetectorIDs.Add(child.InnerText);
            }
        }

        /// <summary>
        /// Finds the channel detectors.
        /// </summary>
        public override void Init()
        {
            base.Init();
            m_ChildDetectors.Clear();
            foreach (string id in m_ChildDetectorIDs)
            {
                MTBRTCtrlDetector child = m_Device.Root.GetComponentFullConfig(id) as MTBRTCtrlDetector;
                if (child == null)
                {
                    log.Error(UniqueName + ": no channel detector " + id);
                    continue;
                }
                m_ChildDetectors.Add(child);
            }
        }

        /// <summary>
        /// The detector becomes accessible as its device is, also when a subclass's
        /// InitFromHardware does not ask for it.
        /// </summary>
        public override bool FinishInitialization()
        {
            return base.InitFromHardware() && base.FinishInitialization();
        }

        /// <summary>
        /// Reads the high-voltage overload bit of the electronics.
        /// </summary>
        protected void InitHVOverloadFromHardware()
        {
            m_HVOverload = Electronics.HVOverload;
        }

        public bool IsCalibrated()
        {
            return m_CalibrationData != null && m_CalibrationData.IsCalibrated();
        }

        /// <summary>
        /// Sends the calibration to the electronics; false when it holds no lists.
        /// </summary>
        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            if (calibrationData == null || calibrationData.CalibrationList == null)
            {
                return false;
            }
            Electronics.Calibration = calibrationData;
            return true;
        }

        public double GetLambdaModeDigitalGainFactor()
        {
            return m_LambdaModeDigitalGainFactor;
        }

        public double GetChannelModeDigitalGainFactor()
        {
            return m_ChannelModeDigitalGainFactor;
        }

        private DetectorStandIn Electronics
        {
            get { return DetectorStandIn.Get(UniqueName); }
        }
    }
}
