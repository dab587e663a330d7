namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A laser line of a laser module: the light of one laser beam (&lt;BeamID&gt;) through an AOTF
    /// channel. Its position is its intensity; the scale with unit "%" (&lt;Scale Unit="%" .../&gt;)
    /// gives the intensity the channel is set to.
    /// </summary>
    public class MTBRTCtrlLaserLine : MTBCtrlContinual
    {
        public MTBRTCtrlLaserLine(MTBCtrlDevice device)
            : base(device)
        {
        }

        public string BeamID { get; private set; }

        /// <summary>
        /// The line of the AOTF that carries this line's beam.
        /// </summary>
        public MTBRTCtrlAOTFLaserLine AOTFLaserLine { get; set; }

        /// <summary>
        /// The laser whose beam this line is.
        /// </summary>
        public MTBRTCtrlLaser Laser { get; set; }

        /// <summary>
        /// A line can be used while an AOTF channel is allocated to it.
        /// </summary>
        public bool IsActive
        {
            get { return AOTFLaserLine != null && AOTFLaserLine.AOTFChannel != null; }
        }

        public MTBScale IntensityScale
        {
            get { return m_PositionScales["%"]; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            BeamID = node["BeamID"].InnerText;
        }

        /// <summary>
        /// The AD value of a position given in the unit of one of the scales; a unit without a
        /// scale gives the position as it is.
        /// </summary>
        public int GetPositionADValue(double position, string unit, MTBCmdSetModes mode)
        {
            MTBScale scale;
            if (!m_PositionScales.TryGetValue(unit, out scale))
            {
                return (int)Math.Round(position);
            }
            return (int)Math.Round(scale.GetADValue(position));
        }

        /// <summary>
        /// On/off and intensity the line was set to by a setting: the module's current setting
        /// holds them, the line keeps no copy.
        /// </summary>
        public void UpdateLaserLineParameters(MTBOnOff onOff, double intensity)
        {
        }

        /// <summary>
        /// Switches the line's AOTF channel; false when the line has none.
        /// </summary>
        public bool SetOnOff(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return IsActive && AOTFLaserLine.AOTFChannel.SetOnOff(onOff);
        }
    }
}
