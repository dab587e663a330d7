namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Base of the lasers: a component with beams and features (components of the same device,
    /// named in the configuration: &lt;Beam&gt;ID&lt;/Beam&gt;, &lt;Feature&gt;ID&lt;/Feature&gt;),
    /// its on/off state and warm-up.
    /// </summary>
    public class MTBRTCtrlLaser : MTBCtrlComponent, IMTBRTLaser
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private List<string> m_BeamIDs = new List<string>();

        /// <summary>
        /// The IDs of the laser's own features.
        /// </summary>
        protected List<string> m_FeatureIDs = new List<string>();

        protected bool m_HasOnOff;

        private string m_ShutterID;

        protected bool m_IsWarmingUp;

        /// <summary>
        /// The output power (mW); -1 when not available.
        /// </summary>
        protected int m_Power = -1;

        public MTBRTCtrlLaser(MTBCtrlDevice device)
            : base(device)
        {
        }

        public event MTBRTLaserOnOffChangedHandler MTBRTLaserOnOffChangedEvent;

        public event MTBRTLaserWarmingUpChangedHandler MTBRTLaserWarmingUpChangedEvent;

        /// <summary>
        /// The beams, from Init on.
        /// </summary>
        public IMTBRTLaserBeam[] LaserBeams { get; private set; }

        /// <summary>
        /// True when the laser can be switched on and off.
        /// </summary>
        public bool HasOnOff
        {
            get { return m_HasOnOff; }
        }

        /// <summary>
        /// The laser's shutter, a component of the same device (&lt;Shutter&gt;ID&lt;/Shutter&gt;);
        /// null when it has none.
        /// </summary>
        public MTBRTCtrlInternalShutter LaserShutter
        {
            get { return m_ShutterID == null ? null : m_Device.GetComponentFullConfig(m_ShutterID) as MTBRTCtrlInternalShutter; }
        }

        /// <summary>
        /// The laser's shutter as the host sees it.
        /// </summary>
        public IMTBComponent Shutter
        {
            get { return LaserShutter; }
        }

        public bool HasShutter
        {
            get { return LaserShutter != null; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node == null)
            {
                return;
            }
            m_BeamIDs = node.SelectNodes("Beam").Cast<XmlNode>().Select(n => n.InnerText).ToList();
            m_FeatureIDs = node.SelectNodes("Feature").Cast<XmlNode>().Select(n => n.InnerText).ToList();
            m_ShutterID = node["Shutter"] != null ? node["Shutter"].InnerText : null;
        }

        /// <summary>
        /// Finds the beams on the device.
        /// </summary>
        public override void Init()
        {
            base.Init();
            List<IMTBRTLaserBeam> beams = new List<IMTBRTLaserBeam>();
            foreach (string beamID in m_BeamIDs)
            {
                IMTBRTLaserBeam beam = m_Device.GetComponentFullConfig(beamID) as IMTBRTLaserBeam;
                if (beam == null)
                {
                    log.ErrorFormat("{0}: No beam \"{1}\" on the device.", ID, beamID);
                    continue;
                }
                beams.Add(beam);
            }
            LaserBeams = beams.ToArray();
        }

        /// <summary>
        /// The first feature of the laser of the given type; null when there is none.
        /// </summary>
        public T GetFeature<T>() where T : class
        {
            return m_FeatureIDs.Select(id => m_Device.GetComponentFullConfig(id) as T).FirstOrDefault(f => f != null);
        }

        /// <summary>
        /// A laser without its own on/off control is on while the system runs.
        /// </summary>
        public virtual MTBOnOff GetOnOff()
        {
            return MTBOnOff.On;
        }

        /// <summary>
        /// Switches the laser on or off; false when it cannot.
        /// </summary>
        public virtual bool InternalSetOnOff(MTBOnOff onOff)
        {
            return false;
        }

        /// <summary>
        /// The time (ms) the laser has been enabled; -1 when not available.
        /// </summary>
        public virtual int GetLaserEnableTime()
        {
            return -1;
        }

        public virtual TimeSpan RemainingWarmUpTime
        {
            get { return TimeSpan.Zero; }
        }

        public virtual DateTime WarmUpFinishTime
        {
            get { return DateTime.Now; }
        }

        /// <summary>
        /// Tells the clients the on/off state, whether it changed or not.
        /// </summary>
        protected void OnLaserOnOffChangedForced(MTBOnOff onOff)
        {
            MTBRTLaserOnOffChangedHandler handler = MTBRTLaserOnOffChangedEvent;
            if (handler != null)
            {
                handler(this, onOff);
            }
        }

        /// <summary>
        /// Tells the clients whether the laser warms up, whether it changed or not.
        /// </summary>
        protected void OnWarmingUpChangedForced(bool isWarmingUp)
        {
            MTBRTLaserWarmingUpChangedHandler handler = MTBRTLaserWarmingUpChangedEvent;
            if (handler != null)
            {
                handler(this, isWarmingUp);
            }
        }
    }
}
