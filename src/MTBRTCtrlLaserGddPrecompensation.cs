namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Base of the GDD precompensation of a laser beam: a position within a range that the laser
    /// reports, its target and settling, and the calibrated position table of the laser. The
    /// position is in fs², or in the unit of a &lt;Scale&gt; (see MTBScale) when the laser's raw
    /// position is not the unit it reads its curve in.
    /// </summary>
    public abstract class MTBRTCtrlLaserGddPrecompensation : MTBCtrlComponent, IMTBRTLaserGddPrecompensation
    {
        private MTBScale m_Scale;

        protected MTBRTCtrlLaserGddPrecompensation(MTBCtrlDevice device)
            : base(device)
        {
        }

        public event MTBRTPositionChangedHandler PositionChangedEvent;

        public event MTBRTPositionChangedHandler PositionSettledEvent;

        public event MTBRTPositionChangedHandler TargetPositionChangedEvent;

        public event MTBRTRangeChangedHandler RangeChangedEvent;

        public int MinPositionADValue { get; set; }

        public int MaxPositionADValue { get; set; }

        public int MinPosition
        {
            get { return MinPositionADValue; }
        }

        public int MaxPosition
        {
            get { return MaxPositionADValue; }
        }

        public abstract int ReadPosition();

        public abstract bool StoreCurrentPosition();

        public abstract bool ResetPositionTableToDefault();

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node != null && node["Scale"] != null)
            {
                m_Scale = MTBScale.FromXml(node["Scale"]);
            }
        }

        public int GetPosition()
        {
            return ReadPosition();
        }

        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// The unit of the given index; null past the only one.
        /// </summary>
        public string GetPositionUnit(int index)
        {
            return index != 0 ? null : m_Scale != null ? m_Scale.Unit : "fs²";
        }

        public double GetPosition(string unit)
        {
            if (unit != GetPositionUnit(0))
            {
                throw new ArgumentException("Unknown unit \"" + unit + "\"", "unit");
            }
            return m_Scale != null ? m_Scale.GetScaledValue(ReadPosition()) : ReadPosition();
        }

        /// <summary>
        /// Refuses a send mode that the position command does not allow; the subclass hands the
        /// position to the laser.
        /// </summary>
        public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            MTBCmdSetModes allowed;
            return !m_AvailableCmdSetModes.TryGetValue("SETPOSITION", out allowed) || mode == allowed;
        }

        public virtual void OnTargetPositionChanged(int targetPosition)
        {
            Raise(TargetPositionChangedEvent, targetPosition);
        }

        internal void UpdatePosition(int position)
        {
            Raise(PositionChangedEvent, position);
        }

        internal void UpdateSettled(int position)
        {
            Raise(PositionSettledEvent, position);
        }

        /// <summary>
        /// Tells the clients the range, whether it changed or not.
        /// </summary>
        protected void OnRangeChangedForced(int minPosition, int maxPosition)
        {
            MTBRTRangeChangedHandler handler = RangeChangedEvent;
            if (handler != null)
            {
                handler(this, minPosition, maxPosition);
            }
        }

        private void Raise(MTBRTPositionChangedHandler handler, int position)
        {
            if (handler != null)
            {
                handler(this, position);
            }
        }
    }
}
