namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Base of the changer-like NLO laser features (beam on/off, internal changers): positions
    /// MinPosition.. one per configured element (&lt;Element Name="Off" PowerState="Off"/&gt;;
    /// PowerState only on a power switch). The controlling laser reports the current, settled and
    /// target positions; the last reported one is kept.
    /// </summary>
    public class MTBRTCtrlChangerNLO : MTBCtrlComponent, IMTBRTLaserChanger
    {
        private readonly List<IMTBChangerElement> m_Elements = new List<IMTBChangerElement>();

        private int m_Position = -1;

        public MTBRTCtrlChangerNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        public event MTBRTPositionChangedHandler PositionChangedEvent;

        public event MTBRTPositionChangedHandler PositionSettledEvent;

        public event MTBRTPositionChangedHandler TargetPositionChangedEvent;

        /// <summary>
        /// The laser that holds the changer's position.
        /// </summary>
        internal MTBRTCtrlLaserNLO Laser { get; set; }

        public int MinPosition
        {
            get { return 1; }
        }

        public int MaxPosition
        {
            get { return MinPosition + m_Elements.Count - 1; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node == null)
            {
                return;
            }
            m_Elements.Clear();
            foreach (XmlElement element in node.SelectNodes("Element"))
            {
                int position = MinPosition + m_Elements.Count;
                string name = element.GetAttribute("Name");
                m_Elements.Add(element.HasAttribute("PowerState")
                    ? new MTBRTLaserPowerStateElement(position, name,
                        (MTBRTLaserPowerStates)Enum.Parse(typeof(MTBRTLaserPowerStates), element.GetAttribute("PowerState")))
                    : new MTBRTChangerElement(position, name));
            }
        }

        /// <summary>
        /// Takes the controlling laser; it must be an NLO laser.
        /// </summary>
        public void SetControllingLaser(IMTBRTLaser laser)
        {
            Laser = laser as MTBRTCtrlLaserNLO;
        }

        public int GetElementCount()
        {
            return m_Elements.Count;
        }

        public IMTBChangerElement GetElement(int index)
        {
            return index >= 0 && index < m_Elements.Count ? m_Elements[index] : null;
        }

        public int GetPosition()
        {
            return ReadPosition();
        }

        /// <summary>
        /// Moves the changer to a position of MinPosition..MaxPosition.
        /// </summary>
        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// The last position the laser reported; -1 when it reported none yet.
        /// </summary>
        public virtual int ReadPosition()
        {
            return m_Position;
        }

        /// <summary>
        /// Checks the position; the subclass hands it to the laser.
        /// </summary>
        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return position >= MinPosition && position <= MaxPosition;
        }

        internal void UpdatePosition(int position)
        {
            m_Position = position;
            Raise(PositionChangedEvent, position);
        }

        internal void UpdateSettled(int position)
        {
            m_Position = position;
            Raise(PositionSettledEvent, position);
        }

        internal void OnTargetPositionChanged(int position)
        {
            m_TargetPosition = position;
            Raise(TargetPositionChangedEvent, position);
        }

        private void Raise(MTBRTPositionChangedHandler handler, int position)
        {
            if (handler != null)
            {
                handler(this, position);
            }
        }

        private class MTBRTChangerElement : IMTBChangerElement
        {
            public MTBRTChangerElement(int position, string name)
            {
                Position = position;
                Name = name;
            }

            public int Position { get; private set; }

            public string Name { get; private set; }
        }

        private class MTBRTLaserPowerStateElement : MTBRTChangerElement, IMTBRTLaserPowerState
        {
            public MTBRTLaserPowerStateElement(int position, string name, MTBRTLaserPowerStates state)
                : base(position, name)
            {
                State = state;
            }

            public MTBRTLaserPowerStates State { get; private set; }
        }
    }
}
