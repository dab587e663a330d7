/*
 * Builds an AOTF of a laser module from its configuration element and wires it up in stages.
 * InitFromXML creates the channels and laser lines but keeps only the names of the on/off switch
 * and the attenuator. Init initializes the channels and then resolves those names into objects, so
 * it must run after InitFromXML. FinishInitialization and Uninitialize pass on to every channel.
 */
namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// An AOTF of a laser module: its channels and the laser lines it serves, in configured
    /// order, its optional on/off switch (a switch of the module, by unique name) and its
    /// optional attenuator (one of its channels, by ID):
    /// &lt;AOTF Class="..." ID="..."&gt;&lt;OnOffSwitch&gt;name&lt;/OnOffSwitch&gt;&lt;Attenuator&gt;ID&lt;/Attenuator&gt;
    ///   &lt;Channel .../&gt;... &lt;LaserLine .../&gt;...&lt;/AOTF&gt;
    /// </summary>
    public class MTBRTCtrlAOTF : MTBCtrlIdent
    {
        /// <summary>
        /// Keyed by configuration position (0, 1, 2, ...), not by AOTFChannelId.
        /// </summary>
        protected SortedList<int, MTBRTCtrlAOTFChannel> m_AOTFChannels = new SortedList<int, MTBRTCtrlAOTFChannel>();

        protected SortedList<int, MTBRTCtrlAOTFLaserLine> m_AOTFLaserLines = new SortedList<int, MTBRTCtrlAOTFLaserLine>();

        /// <summary>
        /// The channel ID allocated to each beam.
        /// </summary>
        protected SortedList<string, int> m_fixedChannelAllocation;

        private string m_OnOffSwitchName;

        private string m_AttenuatorID;

        public MTBRTCtrlAOTF(MTBRTCtrlLaserModule laserModule)
        {
            LaserModule = laserModule;
        }

        public MTBRTCtrlLaserModule LaserModule { get; private set; }

        public SortedList<int, MTBRTCtrlAOTFChannel> Channels
        {
            get { return m_AOTFChannels; }
        }

        public SortedList<int, MTBRTCtrlAOTFLaserLine> LaserLines
        {
            get { return m_AOTFLaserLines; }
        }

        public MTBRTCtrlOnOffSwitch OnOffSwitch { get; private set; }

        public MTBRTCtrlAOTFChannel Attenuator { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            // Kept as text here and resolved against the laser module's switches in Init.
            m_OnOffSwitchName = node["OnOffSwitch"] != null ? node["OnOffSwitch"].InnerText : null;
            m_AttenuatorID = node["Attenuator"] != null ? node["Attenuator"].InnerText : null;
            foreach (XmlElement channelNode in node.SelectNodes("Channel"))
            {
                // Each channel is created through the root's factory with the laser module as
                // owner, then configured from its own element.
                MTBRTCtrlAOTFChannel channel = (MTBRTCtrlAOTFChannel)MTBCtrlRoot.Create(channelNode, LaserModule);
                channel.InitFromXML(channelNode, null);
                // Using Count as the key appends, so three Channel elements get keys 0, 1 and 2 in
                // document order.
                m_AOTFChannels.Add(m_AOTFChannels.Count, channel);
            }
            foreach (XmlElement lineNode in node.SelectNodes("LaserLine"))
            {
                m_AOTFLaserLines.Add(m_AOTFLaserLines.Count, new MTBRTCtrlAOTFLaserLine(this, lineNode));
            }
        }

        public override void Init()
        {
            foreach (MTBRTCtrlAOTFChannel channel in m_AOTFChannels.Values)
            {
                channel.Init();
            }
            // Null when no switch of the module has the configured unique name; the attenuator is
            // likewise null when no channel has the configured ID.
            OnOffSwitch = LaserModule.LaserOnOffSwitches.Values.FirstOrDefault(s => s.UniqueName == m_OnOffSwitchName);
            Attenuator = m_AOTFChannels.Values.FirstOrDefault(c => c.ID == m_AttenuatorID);
        }

        public override bool FinishInitialization()
        {
            bool ok = true;
            foreach (MTBRTCtrlAOTFChannel channel in m_AOTFChannels.Values)
            {
                // &= keeps calling every channel after a failure; the result is false if any
                // channel failed.
                ok &= channel.FinishInitialization();
            }
            return ok;
        }

        public override void Uninitialize()
        {
            foreach (MTBRTCtrlAOTFChannel channel in m_AOTFChannels.Values)
            {
                channel.Uninitialize();
            }
        }
    }
}
