namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A beam of a laser: its wavelength (&lt;Wavelength&gt;nm&lt;/Wavelength&gt;), its state and
    /// its features (components of the same device: &lt;Feature&gt;ID&lt;/Feature&gt;).
    /// </summary>
    public class MTBRTCtrlLaserBeam : MTBCtrlComponent, IMTBRTLaserBeam
    {
        protected List<string> m_FeatureIDs = new List<string>();

        public MTBRTCtrlLaserBeam(MTBCtrlDevice device)
            : base(device)
        {
        }

        public event MTBRTLaserStateChangedHandler MTBRTLaserStateChangedEvent;

        public double Wavelength { get; private set; }

        public MTBRTLaserStates State { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node == null)
            {
                return;
            }
            if (node["Wavelength"] != null)
            {
                Wavelength = double.Parse(node["Wavelength"].InnerText, CultureInfo.InvariantCulture);
            }
            m_FeatureIDs = node.SelectNodes("Feature").Cast<XmlNode>().Select(n => n.InnerText).ToList();
        }

        /// <summary>
        /// The first feature of the beam of the given type; null when there is none.
        /// </summary>
        public T GetFeature<T>() where T : class
        {
            return m_FeatureIDs.Select(id => m_Device.GetComponentFullConfig(id) as T).FirstOrDefault(f => f != null);
        }

        /// <summary>
        /// Takes the state the laser reports and tells the clients when it changed.
        /// </summary>
        protected void SetBeamState(MTBRTLaserStates state)
        {
            if (State == state)
            {
                return;
            }
            State = state;
            MTBRTLaserStateChangedHandler handler = MTBRTLaserStateChangedEvent;
            if (handler != null)
            {
                handler(this, state);
            }
        }
    }
}
