namespace ZENLELIO.MTB.MicControl
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A component with a continual position in raw (AD) steps between MinPositionADValue and
    /// MaxPositionADValue (&lt;MinPosition&gt;, &lt;MaxPosition&gt;), shown in further units through
    /// its scales (&lt;Scale&gt;, see MTBScale).
    /// </summary>
    public class MTBCtrlContinual : MTBCtrlComponent, IMTBContinual
    {
        /// <summary>
        /// The scales by unit.
        /// </summary>
        protected IDictionary<string, MTBScale> m_PositionScales = new Dictionary<string, MTBScale>();

        /// <summary>
        /// The last position known.
        /// </summary>
        protected int m_Position;

        public MTBCtrlContinual(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when a move gets a new target: the target by component ID.
        /// </summary>
        public event MTBContinualTargetPositionChangedHandler MTBTargetPositionChangedEvent;

        public int MinPositionADValue { get; protected set; }

        public int MaxPositionADValue { get; protected set; }

        /// <summary>
        /// The position in raw steps.
        /// </summary>
        public int Position
        {
            get { return ReadPosition(); }
        }

        public virtual int ReadPosition()
        {
            return m_Position;
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node == null)
            {
                return;
            }
            if (node["MinPosition"] != null)
            {
                MinPositionADValue = int.Parse(node["MinPosition"].InnerText, CultureInfo.InvariantCulture);
            }
            if (node["MaxPosition"] != null)
            {
                MaxPositionADValue = int.Parse(node["MaxPosition"].InnerText, CultureInfo.InvariantCulture);
            }
            foreach (XmlElement scaleNode in node.SelectNodes("Scale"))
            {
                MTBScale scale = MTBScale.FromXml(scaleNode);
                m_PositionScales[scale.Unit] = scale;
            }
        }

        /// <summary>
        /// The position in a unit of the scales; a unit without a scale gives the raw position.
        /// </summary>
        public virtual double GetPosition(string unit)
        {
            MTBScale scale;
            return m_PositionScales.TryGetValue(unit, out scale) ? scale.GetScaledValue(Position) : Position;
        }

        /// <summary>
        /// Accepts a target within the position range; the component of a device moves to it.
        /// </summary>
        public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return position >= MinPositionADValue && position <= MaxPositionADValue;
        }

        /// <summary>
        /// Takes the new target and tells the subscribers.
        /// </summary>
        protected void OnTargetPositionChanged(int targetPosition)
        {
            m_TargetPosition = targetPosition;
            MTBContinualTargetPositionChangedHandler handler = MTBTargetPositionChangedEvent;
            if (handler != null)
            {
                handler(new Hashtable { { ID, targetPosition } });
            }
        }
    }
}
